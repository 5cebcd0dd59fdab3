/*
 * Describes one kind of stored field: a mode string, a display name, an optional masking flag and
 * an optional idx. Each of these raises PropertyChanged through ModelBase, so listeners see every
 * edit. Identity and duplication are kept apart: Equals and GetHashCode go by the inherited id,
 * while IsDuplicateOf compares name, mode and is_masked. Mode checks compare mode against the
 * strings in Modes. The nested static classes hold defaults, localized labels and the column,
 * property and table names for this type.
 */
using System;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Model
{
    public class FieldType : ModelBase
    {
        private string _mode;
        private string _name;
        private bool? _is_masked;
        private long? _idx;
        private int _usageCount = 40;

        public FieldType()
        {

        }

        /// <summary>
        /// A null item casts to null and returns false, while a non-null item that is not a
        /// FieldType makes the cast throw InvalidCastException. Names and modes compare ordinally,
        /// so "Email" and "email" count as different. is_masked uses Nullable equality, so null
        /// matches null but not false.
        /// </summary>
        public override bool IsDuplicateOf(ModelBase item)
        {
            var fieldTypeItem = (FieldType) item;
            if (fieldTypeItem == null)
            {
                return false;
            }

            return string.CompareOrdinal(name, fieldTypeItem.name) == 0 && string.CompareOrdinal(mode, fieldTypeItem.mode) == 0 && is_masked.Equals(fieldTypeItem.is_masked);
        }

        /// <summary>
        /// Auto-property that raises no PropertyChanged, so setting it is not reported to
        /// listeners.
        /// </summary>
        public int FrequencyIndex { get; set; }

        /// <summary>
        /// Like mode, name, is_masked and idx below, the setter raises PropertyChanged on every
        /// assignment, even of an unchanged value. ModelBase's id setter, by contrast, returns
        /// early on an equal value.
        /// </summary>
        public int UsageCount
        {
            get { return _usageCount; }
            set
            {
                _usageCount = value;
                OnPropertyChanged(this, "UsageCount");
            }
        }

        public string mode
        {
            get { return _mode; }
            set
            {
                _mode = value;
                OnPropertyChanged(this, "mode");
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

        public bool? is_masked
        {
            get { return _is_masked; }
            set
            {
                _is_masked = value;
                OnPropertyChanged(this, "is_masked");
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
        /// Two instances whose id is null compare equal here, since string.Equals(null, null) is
        /// true. When called from Equals(object), other is never null.
        /// </summary>
        protected bool Equals(FieldType other)
        {
            return string.Equals(id, other.id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type must match, so a subclass instance never equals a FieldType
            // with the same id.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((FieldType)obj);
        }

        public override int GetHashCode()
        {
            // Hashes only id to stay consistent with Equals, so every instance with a null id
            // hashes to 0.
            return id?.GetHashCode() ?? 0;
        }

        public bool IsTotp()
        {
            // Ordinal match, so only the exact lowercase "totp" counts.
            return string.CompareOrdinal(mode, Modes.Totp) == 0;
        }

        public bool SupportsAutoComplete()
        {
            // Returns false for the note, pin and password modes and true for any other mode. A
            // null mode also gives true, because comparing null with a non-null string is
            // non-zero.
            return string.Compare(mode, Modes.Note, StringComparison.CurrentCulture) != 0 && string.Compare(mode, Modes.Pin, StringComparison.CurrentCulture) != 0 && string.Compare(mode, Modes.Password, StringComparison.CurrentCulture) != 0;
        }

        /// <summary>
        /// Starting mode and localized name for a new field type.
        /// </summary>
        public static class Defaults
        {
            public static string Mode = Modes.Field;
            public static string Name = Resources.NewFieldType;
        }

        public static class DefaultDisplayName
        {
            public static string Password = Resources.Password;
            public static string Pin = Resources.PIN;
            public static string Username = Resources.Username;
            public static string Note = Resources.Note;
            public static string Website = Resources.Website;
            public static string Account = Resources.Account;
            public static string Email = Resources.Email;
            public static string Phone = Resources.Phone;
            public static string Date = Resources.Date;
            public static string SecretAgentAction = Resources.SecretAgentAction;
            public static string TwoStepCode = Resources._2StepCode;
        }

        /// <summary>
        /// Raw values stored in mode. IsTotp, SupportsAutoComplete and IsDuplicateOf compare
        /// against these, so changing one changes which stored types match.
        /// </summary>
        public static class Modes
        {
            public static string Password = "password";
            public static string Pin = "pin";
            public static string Field = "field";
            public static string Note = "note";
            public static string Url = "url";
            public static string Number = "number";
            public static string Email = "email";
            public static string Phone = "phone";
            public static string Totp = "totp";
            public static string Date = "date";
            public static string Action = "saaction";

            /// <summary>
            /// Localized labels for each mode, plus Account, Website and Username labels that have
            /// no matching mode value.
            /// </summary>
            public static class DisplayName
            {
                public static string Password = Resources.ModeDisplayNamePassword;
                public static string Pin = Resources.ModeDisplayNamePIN;
                public static string Field = Resources.ModeDisplayNameField;
                public static string Note = Resources.ModeDisplayNameNote;
                public static string Url = Resources.ModeDisplayNameURL;
                public static string Number = Resources.ModeDisplayNameNumber;
                public static string Email = Resources.ModeDisplayNameEmail;
                public static string Phone = Resources.ModeDisplayNamePhone;
                public static string Totp = Resources.ModeDisplayNameTOTP;
                public static string Date = Resources.ModeDisplayNameDate;
                public static string Action = Resources.ModeDisplayNameSecretAgentAction;
                public static string Account = Resources.Account;
                public static string Website = Resources.Website;
                public static string Username = Resources.Username;
            }
        }

        /// <summary>
        /// Columns and PropertyNames hold identical strings, so each column name equals the
        /// matching property name on this class or ModelBase.
        /// </summary>
        public static class Columns
        {
            public const string id = "id";
            public const string mode = "mode";
            public const string name = "name";
            public const string created_at = "created_at";
            public const string is_masked = "is_masked";
            public const string updated_at = "updated_at";
            public const string idx = "idx";
        }

        public static class PropertyNames
        {
            public const string id = "id";
            public const string mode = "mode";
            public const string name = "name";
            public const string created_at = "created_at";
            public const string is_masked = "is_masked";
            public const string updated_at = "updated_at";
            public const string idx = "idx";
        }

        public static class Table
        {
            public const string Name = "types";
        }
    }
}
