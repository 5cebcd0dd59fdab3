// Stands in for Dropbox.Api.Users (Dropbox.Api package): the signed-in account.
using System.Threading.Tasks;

namespace Dropbox.Api.Users
{
    public class FullAccount
    {
        internal FullAccount(string email)
        {
            Email = email;
        }

        public string Email { get; }
    }

    public class UsersUserRoutes
    {
        internal UsersUserRoutes()
        {
        }

        public Task<FullAccount> GetCurrentAccountAsync()
        {
            return Task.FromResult(new FullAccount(StandIn.AccountEmail));
        }
    }
}
