/*
 * Holds the email, password and error text that a native login window binds to. Each setter stores
 * the new value and then raises a change notification under the property's own name, so bound
 * controls show it.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows.CodebookCloud
{
	public class NativeLoginWindowViewModel : ViewModelBase
	{
		private string emailAddress;
		private string codebookCloudPassword;
		private string errorMessage;

		public NativeLoginWindowViewModel(IApplicationContext application) : base(application) 
		{
		}

		public string EmailAddress
		{
			get { return emailAddress; }
			set
			{
				emailAddress = value;
				OnPropertyChanged(this, "EmailAddress");
			}
		}

		public string CodebookCloudPassword
		{
			get { return codebookCloudPassword; }
			set
			{
				codebookCloudPassword = value;
				OnPropertyChanged(this, "CodebookCloudPassword");
			}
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
