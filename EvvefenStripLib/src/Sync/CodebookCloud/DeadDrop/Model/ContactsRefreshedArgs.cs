/*
 * Event data giving how many contacts a refresh added, updated or replaced, and whether any are
 * pending; ContainsChanges ignores the pending flag and is true when any count is nonzero.
 */
using System;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class ContactsRefreshedArgs : EventArgs
    {
        public long NewContacts { get; set; }
        public long UpdatedContacts { get; set; }
        public long ReplacedContacts { get; set; }
        public bool HasPendingContacts { get; set; }

        public bool ContainsChanges() { return NewContacts != 0 || UpdatedContacts != 0 || ReplacedContacts != 0; }
    }
}
