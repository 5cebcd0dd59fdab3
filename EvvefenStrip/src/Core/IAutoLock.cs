using System;

namespace Evvefen.Strip.Core {

    /// <summary>
    /// Locks the application after a period without user input or when the screen saver starts,
    /// hiding its windows, and keeps count of open edits. See AutoLock.
    /// </summary>
    public interface IAutoLock {
        event EventHandler Locking;
        event EventHandler Unlocking;
        event EventHandler EditEnded;

        bool Locked { get; set; }
        int EditCount { get; }

        void RaiseUnlocking(object sender, EventArgs e);
        void Lock();
        void Start();
        void Stop();
        void Restart();
        void Reset();
        void Shutdown();
        void DisplayWindows();
        void EditBegin();
        void EditEnd();
    }
}
