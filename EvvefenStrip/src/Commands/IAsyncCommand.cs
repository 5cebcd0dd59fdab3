using System.Threading.Tasks;
using System.Windows.Input;

namespace Evvefen.Strip.Commands
{
    /// <summary>
    /// A command whose work is a task the caller can await or continue from.
    /// </summary>
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync();
    }
}
