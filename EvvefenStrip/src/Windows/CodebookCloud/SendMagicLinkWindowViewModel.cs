/*
 * Lets a window ask for a cloud login-link email and holds an error message for it to show. The
 * cloud client is fetched once from the application's services when the model is built.
 */
using System.Threading.Tasks;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync.CodebookCloud;

namespace Evvefen.Strip.Windows.CodebookCloud
{
	public class SendMagicLinkWindowViewModel : ViewModelBase
	{
		private readonly ICodebookCloudClient client;
		private string errorMessage;

		public SendMagicLinkWindowViewModel(IApplicationContext application) : base(application) 
		{
			client = application.GetApplicationService<ICodebookCloudClient>();
		}

		/// <summary>
		/// Runs the client request on a thread-pool task so the UI thread can await it without
		/// blocking.
		/// </summary>
		public Task<Response<Unit>> RequestMagicLinkEmail(string email)
		{
			return Task.Run(() => 
			{
				return client.RequestCodebookCloudLoginLinkEmail(email);
			});
		}

		public string ErrorMessage
		{
			get { return errorMessage; }
			set
			{
				errorMessage = value;
				OnPropertyChanged(this, "ErrorMessage");
			}
		}
	}
}
