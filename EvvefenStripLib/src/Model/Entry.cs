/*
 * Models a stored entry, either a standard entry or a note, with its category, fields, attachments
 * and sharing flags. Most setters raise a property-change notification so bound views refresh. An
 * injected IClock supplies time for Touch, which stamps touched_at in UTC, and for GroupTitle,
 * which buckets updated_at by age against local time, so a fixed clock can be passed in. Nullable
 * long values such as type and is_favorite are exposed through bool wrappers that translate to and
 * from their stored numbers, and Columns and Table hold the matching storage names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Model
{
    public class Entry : ModelBase, ITouchable
    {
        #region IClock constructors

        /// <summary>
        /// Uses the system clock; the other constructor accepts a different IClock.
        /// </summary>
        public Entry() : this(new SystemClock()) { }

        /// <summary>
        /// Rejects a null clock up front because Touch and GroupTitle dereference it without
        /// checks. A new entry starts as a standard entry with the shield image, is_favorite 0 and
        /// Touched false; is_template and idx stay null.
        /// </summary>
        public Entry(IClock clock)
        {
            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }

            this.clock = clock;
            _image = Entry.STANDARD_ENTRY_IMAGE;
            _type = Convert.ToInt64(EntryType.Entry);
            _is_favorite = 0;
            Touched = false;
        }

        #endregion

        public const string STANDARD_ENTRY_IMAGE = "icon_shield.png";
        public const string NOTE_ENTRY_IMAGE = "icon_notepad.png";

        private readonly IClock clock;
        private string _category_id;
        private string _name;
        private string _image;
        private string _touched_at;
        private long? _type;
        private long? _is_favorite;
        private long? _is_template;
        private long? _idx;
        private Category category;
        private IList<Field> _Fields;
        private bool _currentlyMasked = true;
        private bool isSelectable = true;
        private IList<Attachment> attachments;
        private bool hasAttachments;
        private string sharedFromToolTip;
        private bool isEntryShared;

        public string category_id
        {
            get { return _category_id; }
            set
            {
                _category_id = value;
                OnPropertyChanged(this, "category_id");
            }
        }

        public string name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(this, "name");
            }
        }

        public string image
        {
            get { return _image; }
            set
            {
                _image = value;
                OnPropertyChanged(this, "image");
            }
        }

        public string touched_at
        {
            get { return _touched_at; }
            set
            {
                _touched_at = value;
                OnPropertyChanged(this, "touched_at");
            }
        }

        public long? type
        {
            get { return _type; }
            set
            {
                _type = value;
                OnPropertyChanged(this, "type");
            }
        }

        public long? is_favorite
        {
            get { return _is_favorite; }
            set
            {
                _is_favorite = value;
                OnPropertyChanged(this, "is_favorite");
            }
        }

        public long? is_template
        {
            get { return _is_template; }
            set
            {
                _is_template = value;
                OnPropertyChanged(this, "is_template");
            }
        }

        public long? idx
        {
            get { return _idx; }
            set
            {
                _idx = value;
                OnPropertyChanged(this, "idx");
            }
        }

        /// <summary>
        /// IsNote and IsStandardEntry are two views of the same type value, and setting either to
        /// false selects the other kind. A null type, or any other number, makes both read false.
        /// Each setter raises its own name and type, but not the sibling flag's name.
        /// </summary>
        public bool IsNote
        {
            get { return type == Convert.ToInt64(EntryType.Note); }
            set
            {
                type = Convert.ToInt64(value ? EntryType.Note : EntryType.Entry);
                OnPropertyChanged(this, "IsNote");
            }
        }

        public bool IsStandardEntry
        {
            get { return type == Convert.ToInt64(EntryType.Entry); }
            set
            {
                type = Convert.ToInt64(value ? EntryType.Entry : EntryType.Note);
                OnPropertyChanged(this, "IsStandardEntry");
            }
        }

        /// <summary>
        /// Only a stored value of exactly 1 reads as favorite; null, 0 or any other number reads
        /// false. Setting it writes 1 or 0.
        /// </summary>
        public bool IsFavorite
        {
            get { return this.is_favorite == 1; }
            set
            {
                this.is_favorite = value ? 1L : 0L;
                OnPropertyChanged(this, "IsFavorite");
            }
        }

        /// <summary>
        /// Records the current UTC time in touched_at using TouchedAtDateFormat and the invariant
        /// culture, so the stored text does not vary with the user's locale, then marks the entry
        /// Touched. Always returns true.
        /// </summary>
        public bool Touch()
        {
            DateTime now = this.clock.GetCurrentUtcDateTime();
            this.touched_at = now.ToString(TouchedAtDateFormat, CultureInfo.InvariantCulture);
            Touched = true;
            return true;
        }

        /// <summary>
        /// Two entries match when either their ids or their TrackingIds are ordinally equal.
        /// string.CompareOrdinal treats two nulls as equal, so two entries that both lack an id
        /// match on that test alone.
        /// </summary>
        public bool EqualsIdOrTrackingId(Entry other)
        {
            if (other == null)
            {
                return false;
            }
            
            return string.CompareOrdinal(id, other.id) == 0 || string.CompareOrdinal(TrackingId, other.TrackingId) == 0;
        }
        
        public bool Touched { get; set; }

        public bool CurrentlyMasked
        {
            get { return _currentlyMasked; }
            set
            {
                _currentlyMasked = value;
                OnPropertyChanged(this, "CurrentlyMasked");
            }
        }

        /// <summary>
        /// Unlike most properties here, changing IsSelectable raises no notification.
        /// </summary>
        public bool IsSelectable
        {
            get { return isSelectable; }
            set
            {
                isSelectable = value;
            }
        }

        /// <summary>
        /// Assigning a category copies its id into category_id; assigning null clears only the
        /// reference and leaves category_id as it was.
        /// </summary>
        public Category Category
        {
            get { return category; }
            set
            {
                category = value;
                if (category != null)
                {
                    category_id = category.id;
                }

                OnPropertyChanged(this, "Category");
            }
        }

        /// <summary>
        /// Buckets updated_at by age against the clock's local time using half-open ranges.
        /// [now-60d, now-30d) is older than 30 days, [now-180d, now-60d) older than 60, and
        /// [now-365d, now-180d) older than 180; anything before now-365d is older than a year.
        /// Everything else, including future dates, counts as within the last 30 days. Empty or
        /// unparseable text gives an empty title. Example: 45 days ago gives OlderThan30Days, and
        /// 200 days ago gives OlderThan180Days.
        /// </summary>
        public string GroupTitle
        {
            get
            {
                DateTime now = clock.GetCurrentDateTime();
                var val = updated_at;
                if (string.IsNullOrEmpty(val))
                {
                    return string.Empty;
                }
                DateTime parsed;
                // TryParse uses the current culture, so the stored text must be in a form that
                // culture understands.
                if (DateTime.TryParse(val, out parsed))
                {
                    if (parsed >= now.AddDays(-60) && parsed < now.AddDays(-30))
                    {
                        return Resources.OlderThan30Days;
                    }
                    if (parsed >= now.AddDays(-180) && parsed < now.AddDays(-60))
                    {
                        return Resources.OlderThan60Days;
                    }
                    if (parsed >= now.AddDays(-365) && parsed < now.AddDays(-180))
                    {
                        return Resources.OlderThan180Days;
                    }
                    if (parsed < now.AddDays(-365))
                    {
                        return Resources.OlderThanAYear;
                    }
                    else
                    {
                        return Resources.WithinLast30Days;
                    }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Raises a change only when a different list instance is assigned; editing the existing
        /// list in place raises nothing here.
        /// </summary>
        public IList<Field> Fields
        {
            get { return _Fields; }
            set
            {
                if (_Fields != value)
                {
                    _Fields = value;
                    OnPropertyChanged(this, "Fields");
                }
            }
        }

        public IList<Attachment> Attachments
        {
            get { return attachments; }
            set
            {
                attachments = value;
                OnPropertyChanged(this, "Attachments");
            }
        }

        public bool HasAttachments
        {
            get { return hasAttachments; }
            set
            {
                hasAttachments = value;
                OnPropertyChanged(this, "HasAttachments");
            }
        }

        public string SharedFromToolTip
        {
            get { return sharedFromToolTip; }
            set
            {
                sharedFromToolTip = value;
                OnPropertyChanged(this, "SharedFromToolTip");
            }
        }

        public bool IsEntryShared
        {
            get { return isEntryShared; }
            set
            {
                isEntryShared = value;
                OnPropertyChanged(this, "IsEntryShared");
            }
        }

        /// <summary>
        /// Storage column names for entries; Table.Name gives the table they belong to.
        /// </summary>
        public static class Columns
        {
            public const string id = "id";
            public const string category_id = "category_id";
            public const string name = "name";
            public const string image = "image";
            public const string touched_at = "touched_at";
            public const string updated_at = "updated_at";
            public const string created_at = "created_at";
            public const string idx = "idx";
            public const string type = "type";
            public const string is_favorite = "is_favorite";
            public const string is_template = "is_template";
        }

        public static class Table
        {
            public const string Name = "entries";
        }
    }
}
