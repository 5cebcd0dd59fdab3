using System;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Entry = Evvefen.StripLib.Model.Entry;

#pragma warning disable CA1416

namespace Evvefen.Strip.Windows
{
	public partial class MainWindowViewModel : ViewModelBase
	{
		public partial class LongRunningOperationArgs : EventArgs
		{
			public bool ConcurrentEditsAllowed { get; set; }
		}

		public class MessageSendInfo
		{
			public PublicKey PublicKey { get; set; }
			public Entry Entry { get; set; }
		}

		public class ShareSheetEventArgs : EventArgs
		{
			public IMessageCoordinator MessageCoordinator { get; set; }
			public Entry Entry { get; set; }
		}
	}
}
