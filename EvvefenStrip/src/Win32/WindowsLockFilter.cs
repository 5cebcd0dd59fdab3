/*
 * Message filter that calls a supplied handler whenever a session-change message carries the lock
 * code.
 */
using System;
using System.Windows.Forms;

namespace Evvefen.Strip.Win32
{
	public class WindowsLockFilter : IMessageFilter 
	{
		private readonly EventHandler<EventArgs> windowsLockedEvent;

		private const int SessionChangeMessage = 0x02B1;
		private const int SessionLockParam = 0x7;

		public WindowsLockFilter(EventHandler<EventArgs> windowsLockedEvent)
		{
			this.windowsLockedEvent = windowsLockedEvent;
		}

		public bool PreFilterMessage(ref Message m)
		{
			if (m.Msg == SessionChangeMessage)
			{
				if (m.WParam.ToInt32() == SessionLockParam)
				{
					// The handler runs synchronously on the message loop thread.
					windowsLockedEvent(this, EventArgs.Empty);
				}
			}

			// Returning false lets every message continue to normal dispatch.
			return false;
		}
	}
}
