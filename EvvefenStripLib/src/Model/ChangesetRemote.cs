/*
 * Describes a remote changeset source as a plain bindable record: its name, identifier and UUID,
 * the LocalCSN and RemoteCSN counters, and status strings and a brush for display. The UUID
 * factory is a settable delegate that defaults to a fresh GUID string, so callers can substitute
 * their own.
 */
using System;
using System.Windows.Media;

namespace Evvefen.StripLib.Model
{
    public class ChangesetRemote
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Identifier { get; set; }
        public string UUID { get; set; }
        public long LocalCSN { get; set; }
        public long RemoteCSN { get; set; }
        public string LocalUnseenChangesStatus { get; set; }
        public bool HasLocalUnseenChanges { get; set; }
        public SolidColorBrush LocalUnseenChangesStatusColor { get; set; }
        public string StatusDetails { get; set; }
        public string UpdatedAt { get; set; }
        public string DeleteRemoteTitle { get; set; }
        public Func<string> CreateUUID { get; set; }

        public ChangesetRemote()
        {
            CreateUUID = () => Guid.NewGuid().ToString();
        }

        public string DisplayName => $"{Name} ({Identifier})";

        /// <summary>
        /// A remote counts as existing only once it has a non-empty UUID; the method is virtual so
        /// subclasses can redefine it.
        /// </summary>
        public virtual bool Exists()
        {
            return !string.IsNullOrEmpty(UUID);
        }

        /// <summary>
        /// Column name strings for the stored remote fields.
        /// </summary>
        public static class Columns
        {
            public const string name = "name";
            public const string identifier = "identifier";
            public const string uuid = "uuid";
            public const string local_csn = "local_csn";
            public const string remote_csn = "remote_csn";
            public const string updated_at = "updated_at";
        }
    }
}
