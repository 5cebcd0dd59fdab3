/*
 * A named string setting stored in the UserSettings table, with its column names kept as
 * constants. IsNew treats a null or empty inherited id as new.
 */
using System;

#pragma warning disable 169

namespace Evvefen.StripLib.Model
{
    public class UserSetting : ModelBase
    {
        public string name { get; set; }
        public string value { get; set; }


        public bool IsNew()
        {
            return String.IsNullOrEmpty(id);
        }

        public static class Table
        {
            public const string Name = "UserSettings";
        }

        public static class Columns
        {
            public const string Id = "id";
            public const string Name = "name";
            public const string Value = "value";
        }
    }
}
