/*
 * Models one field of an entry: a name, a typed value, and links to its entry and FieldType, with
 * change notifications for bound views. Its masking state follows the assigned FieldType, and
 * DisplayValue turns the value of a Totp-mode type into a current code. Two string helpers derive
 * a short single-line label from a value, or insert a copy marker after its first line; both are
 * capped near ShortValueLength characters.
 */
using System;
using System.Linq;
using System.Text;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Extensions;

namespace Evvefen.StripLib.Model
{
    public class Field : ModelBase
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Upper limit, in characters, on the labels produced by the two string helpers.
        /// </summary>
        public static readonly int ShortValueLength = 30;
        private static readonly char[] NewLines = {'\r', '\n'};
        private string _name;
        private bool masked;
        private string _entry_id;
        private string _type_id;
        private long? _idx;
        private string _value;
        private FieldType _FieldType;
        private bool _currentlyMasked;

        public string name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(this, "name");
                }
            }
        }

        /// <summary>
        /// Setting is_masked also overwrites CurrentlyMasked with the same value. It raises no
        /// notification of its own, only CurrentlyMasked's.
        /// </summary>
        public bool is_masked
        {
            get { return masked; }
            set
            {
                masked = value;
                CurrentlyMasked = value;
            }
        }

        public Entry Entry { get; set; }

        public string entry_id
        {
            get { return _entry_id; }
            set
            {
                if (_entry_id != value)
                {
                    _entry_id = value;
                    OnPropertyChanged(this, "entry_id");
                }
            }
        }

        public string type_id
        {
            get { return _type_id; }
            set
            {
                if (_type_id != value)
                {
                    _type_id = value;
                    OnPropertyChanged(this, "type_id");
                }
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

        public string value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged(this, "value");
            }
        }

        /// <summary>
        /// A new non-null FieldType pushes its is_masked flag into is_masked, and so into
        /// CurrentlyMasked, with false used when the flag is unset. Assigning null keeps the
        /// current masking, and reassigning the same type does nothing.
        /// </summary>
        public FieldType FieldType
        {
            get { return _FieldType; }
            set
            {
                if (_FieldType != value)
                {
                    _FieldType = value;
                    if (_FieldType != null)
                    {
                        this.is_masked = _FieldType.is_masked.GetValueOrDefault(false);
                    }

                    OnPropertyChanged(this, "FieldType");
                }
            }
        }

        /// <summary>
        /// Returns the same result as ShortFirstLineOfValue and assigns nothing itself.
        /// </summary>
        public string UpdateRelatedEntryNameForNote(string fieldValue)
        {
            return ShortFirstLineOfValue(fieldValue);
        }

        /// <summary>
        /// Null or empty input comes back unchanged. Otherwise leading and trailing CR and LF are
        /// trimmed and the text up to the next line break is taken. A first line longer than
        /// ShortValueLength is cut to 27 characters plus "...", 30 in all. Example: "Bank
        /// login\r\nuser" gives "Bank login", and a 40-character single line gives its first 27
        /// characters followed by three dots.
        /// </summary>
        public string ShortFirstLineOfValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue))
            {
                return fieldValue;
            }

            var trimmedValue = fieldValue.Trim(Field.NewLines);
            var startIndex = trimmedValue.IndexOfAnyBut(Field.NewLines);
            if (startIndex == -1)
            {
                startIndex = 0;
            }

            var endIndex = trimmedValue.IndexOfAny(Field.NewLines, startIndex);
            if (endIndex == -1)
            {
                endIndex = trimmedValue.Length - startIndex;
            }

            var firstLine = startIndex == -1 ? trimmedValue : trimmedValue.Substring(startIndex, endIndex);
            if (firstLine.Length <= ShortValueLength)
            {
                return firstLine;
            }

            return firstLine.Substring(0, ShortValueLength - 3) + "...";
        }

        /// <summary>
        /// Puts " copy " where the first line ends and keeps any following lines after it. If the
        /// first line spans more than 24 characters (ShortValueLength minus the marker's 6), the
        /// marker goes after character 24 instead, splitting the line. Null or empty input is
        /// returned as is. Examples: "Mail\nmore" gives "Mail copy \nmore", and "Mail" gives "Mail
        /// copy ".
        /// </summary>
        public string InsertCopyTextAtEndOfFirstLine(string fieldValue)
        {
            var insertText = " copy ";
            var sb = new StringBuilder();

            if (string.IsNullOrEmpty(fieldValue))
            {
                return fieldValue;
            }

            var startIndex = fieldValue.IndexOfAnyBut(Field.NewLines);
            if (startIndex == -1)
            {
                startIndex = 0;
            }

            var endIndex = fieldValue.IndexOfAny(Field.NewLines, startIndex);
            if (endIndex == -1)
            {
                endIndex = fieldValue.Length;
            }

            if ((endIndex - startIndex) > ShortValueLength - insertText.Length)
            {
                endIndex = ShortValueLength - insertText.Length;
            }

            sb.Append(fieldValue.Substring(0, endIndex));
            sb.Append(insertText);
            // When the cut is at the very end of the text, nothing remains to append.
            if (endIndex != fieldValue.Length)
            {
                sb.Append(fieldValue.Substring(endIndex));
            }

            return sb.ToString();
        }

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
        /// Joins the type's name, or an empty name when there is no type, with value rather than
        /// DisplayValue.
        /// </summary>
        public string AutomationName => $"{(this.FieldType == null ? "" : this.FieldType.name)} {value}";

        /// <summary>
        /// For a FieldType in Totp mode, the stored value is passed to Totp as its secret, and a
        /// fresh code is generated on every read from the current TotpClock time. All other fields
        /// return value unchanged.
        /// </summary>
        public string DisplayValue
        {
            get
            {
                if (this.FieldType != null && this.FieldType.mode == FieldType.Modes.Totp)
                {
                    var totp = new Totp(value,  new TotpClock()); 
                    return totp.Generate();
                }
                return value;
            }
        }

        public string EntryTrackingId { get; set; }

        /// <summary>
        /// Columns and PropertyNames hold identical strings; Table.Name is the storage table.
        /// </summary>
        public static class Columns
        {
            public const string id = "id";
            public const string entry_id = "entry_id";
            public const string idx = "idx";
            public const string type_id = "type_id";
            public const string value = "value";
            public const string created_at = "created_at";
            public const string updated_at = "updated_at";
        }

        public static class PropertyNames
        {
            public const string id = "id";
            public const string entry_id = "entry_id";
            public const string idx = "idx";
            public const string type_id = "type_id";
            public const string value = "value";
            public const string created_at = "created_at";
            public const string updated_at = "updated_at";
        }

        public static class Table
        {
            public const string Name = "fields";
        }
    }
}
