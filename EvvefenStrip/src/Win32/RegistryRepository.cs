/*
 * Stores and reads named settings as values under one registry key path, opening the 32-bit
 * registry view on each call. Reads look in the current-user hive first, then the local-machine
 * hive, then fall back to the caller's default. Typed writes that take no hive go to the
 * current-user hive. Booleans and sort directions are stored as integers, so their getters read
 * them back through the int path.
 */
namespace Evvefen.Strip.Win32 {
    using System;
    using System.ComponentModel;
    using System.Linq;
    using Microsoft.Win32;
    using Evvefen.StripLib.Data;

    public class RegistryRepository : IRegistryRepository {
        /// <summary>
        /// Key path opened relative to each hive. It is fixed at construction and used by every
        /// method that does not take its own subKey.
        /// </summary>
        private readonly string registryPath;
        public RegistryRepository() : this("Configuration") {}

        public RegistryRepository(string subKey) : this(subKey, true) {}

        /// <summary>
        /// With useCodebookBase true, the subKey is appended to the base software path; with false,
        /// it is used as the whole path under the hive.
        /// </summary>
        public RegistryRepository(string subKey, bool useCodebookBase) {
            if (useCodebookBase) {
                this.registryPath = BuildRegistryPathFromSubKey(subKey);
            } else {
                this.registryPath = subKey;
            }
        }

        /// <summary>
        /// Removes a child key of the settings key. Nothing happens if the settings key cannot be
        /// opened, and the false argument keeps a missing child from throwing.
        /// </summary>
        public void DeleteKey(RegistryKey hive, string key) {
            hive.OpenSubKey(this.registryPath, true)?.DeleteSubKey(key, false);
        }

        public void DeleteValue(RegistryKey hive, string key) {
            hive.OpenSubKey(this.registryPath, true)?.DeleteValue(key, false);
        }

        /// <summary>
        /// Checks for a value name, not a subkey, and returns true if either hive holds it.
        /// </summary>
        public bool KeyExists(string key) {
            return KeyExists(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32), this.registryPath, key)
                || KeyExists(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), this.registryPath, key);
        }

        /// <summary>
        /// Here the subKey is always prefixed with the base path, whatever the constructor was
        /// given.
        /// </summary>
        public bool KeyExists(string key, string subKey) {
            var path = BuildRegistryPathFromSubKey(subKey);
            return KeyExists(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32), path, key)
                   || KeyExists(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), path, key);
        }

        public bool KeyExists(RegistryKey hive, string key) {
            return KeyExists(hive, this.registryPath, key);
        }

        private bool KeyExists(RegistryKey hive, string registryPath, string key) {
            var subKey = hive.OpenSubKey(registryPath, false);
            if (subKey == null) {
                return false;
            }
            // The match uses C# string equality, which is exact and case-sensitive.
            return subKey.GetValueNames().Any(x => x == key);
        }

        public void SetValue(RegistryKey hive, string key, string value) {
            // If the settings key is missing in this hive, CreateKey makes it under the current
            // user, whichever hive was passed.
            var subKey = hive.OpenSubKey(this.registryPath, true) ?? this.CreateKey();
            subKey.SetValue(key, value, RegistryValueKind.String);
        }

        public void SetValue(RegistryKey hive, string key, int value) {
            var subKey = hive.OpenSubKey(this.registryPath, true) ?? this.CreateKey();
            // A boxed int is written as a DWORD, the kind that GetValue<int> can unbox.
            subKey.SetValue(key, value);
        }

        public void SetValue(RegistryKey hive, string key, long value) {
            var subKey = hive.OpenSubKey(this.registryPath, true) ?? this.CreateKey();
            // QWord is given explicitly so the value reads back as a long in GetValue<long>.
            subKey.SetValue(key, value, RegistryValueKind.QWord);
        }

        public void SetValue(string key, string value) {
            this.SetValue(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32), key, value);
        }

        public void SetValue(string key, int value) {
            this.SetValue(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32), key, value);
        }

        public void SetValue(string key, long value) {
            this.SetValue(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32), key, value);
        }

        public void SetValue(string key, ListSortDirection value) {
            // Stored as its enum number, so Ascending becomes 0 and Descending becomes 1.
            var valueAsInt = (int)value;
            this.SetValue(key, valueAsInt);
        }

        public void SetValue(string key, bool value) {
            // true is stored as 1 and false as 0.
            this.SetValue(key, Convert.ToInt32(value));
        }

        public string GetValue(string key, string defaultValue) {
            return this.GetValue<string>(key, defaultValue);
        }

        public ListSortDirection GetValue(string key, ListSortDirection defaultValue) {
            var valueAsInt = (int)defaultValue;
            return (ListSortDirection)this.GetValue(key, valueAsInt);
        }

        public bool GetValue(string key, bool defaultValue) {
            // Reads the int form and maps any non-zero value to true. A stored 0 gives false, and
            // a missing value gives the default.
            return Convert.ToBoolean(this.GetValue(key, Convert.ToInt32(defaultValue)));
        }

        public int GetValue(string key, int defaultValue) {
            return this.GetValue<int>(key, defaultValue);
        }

        public long GetValue(string key, long defaultValue) {
            return this.GetValue<long>(key, defaultValue);
        }

        public void DeleteKey(string key) {
            var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            // The existence check comes first because DeleteValue without the flag throws when the
            // value is absent. Each hive is handled separately, so a value present in both hives
            // is removed from both.
            if (this.KeyExists(hive, key)) {
                var subKey = hive.OpenSubKey(this.registryPath, true);
                subKey?.DeleteValue(key);
            }

            hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            if (this.KeyExists(hive, key)) {
                var subKey = hive.OpenSubKey(this.registryPath, true);
                subKey?.DeleteValue(key);
            }
        }

        private T GetValue<T>(string key, T defaultValue) {
            // The current user wins over the local machine, so a value present in both hives
            // returns the current-user one.
            if (this.KeyExists(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32), key)) {
                return this.GetValue<T>(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32), key);
            }
            if (this.KeyExists(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), key)) {
                return this.GetValue<T>(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), key);
            }
            return defaultValue;
        }

        private T GetValue<T>(RegistryKey hive, string key) {
            var subKey = hive.OpenSubKey(this.registryPath, false);
            if (subKey == null) {
                return default(T);
            }
            // The raw object is unboxed straight to T, so the stored kind must match: a string
            // value read as int throws InvalidCastException.
            return subKey.GetValueNames().Any(x => x == key) ? (T)subKey.GetValue(key) : default(T);
        }

        private RegistryKey CreateKey() {
            // CreateSubKey also opens the key if it already exists, and ReadWriteSubTree returns
            // it writable so the caller can set the value at once.
            return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32)
                              .CreateSubKey(
                                  this.registryPath,
                                  RegistryKeyPermissionCheck.ReadWriteSubTree);
        }

        /// <summary>
        /// For example, "Configuration" gives Software\Evvefen LLC\Strip\Configuration.
        /// </summary>
        private string BuildRegistryPathFromSubKey(string subKey) {
            return $"{"Software\\Evvefen LLC\\Strip\\"}{subKey}";
        }
    }
}
