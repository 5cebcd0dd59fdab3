/*
 * Models a scope, name and value setting row for the preferences table, with constants for its
 * columns and for one known preference name. Each setter ignores an equal value and otherwise
 * raises a property change through ModelBase, so a tracker sees only real edits.
 */
namespace Evvefen.StripLib.Model
{
    public class Preference : ModelBase
    {
        private string _scope;
        private string _name;
        private string _value;

        public Preference()
        {

        }

        public static class Columns
        {
            public const string Id = "id";
            public const string Scope = "scope";
            public const string Name = "name";
            public const string Value = "value";
            public const string CreatedAt = "created_at";
            public const string UpdatedAt = "updated_at";
        }

        public static class Table
        {
            public const string Name = "preferences";
        }

        public static class Named
        {
            public const string LocalAuditFieldCleanup = "LocalAuditFieldCleanup";
        }

        /// <summary>
        /// This is a public static field rather than a constant, so it can be reassigned at run
        /// time and the new value then applies to every caller.
        /// </summary>
        public static string DefaultScope = "windows";

        public string scope
        {
            get => _scope;
            set
            {
                // String equality compares contents, so assigning an identical string raises no
                // notification.
                if (_scope == value)
                    return;
                _scope = value;
                OnPropertyChanged(this, "scope");
            }
        }

        public string name
        {
            get => _name;
            set
            {
                if (_name == value)
                    return;
                _name = value;
                OnPropertyChanged(this, "name");
            }
        }

        public string value
        {
            get => _value;
            set
            {
                if (_value == value)
                    return;
                _value = value;
                OnPropertyChanged(this, "value");
            }
        }
    }
}
