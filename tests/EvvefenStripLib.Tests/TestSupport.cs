using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;

namespace Evvefen.StripLib.Tests
{
    /// <summary>
    /// Test stand-in for the desktop App (the program's IApplicationContext): each property reads
    /// the value the test put under its name; members the test did not set answer their default.
    /// </summary>
    public class TestContext : DispatchProxy
    {
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public static IApplicationContext Create(params (string name, object value)[] values)
        {
            var context = Create<IApplicationContext, TestContext>();
            foreach (var (name, value) in values)
            {
                ((TestContext)(object)context).Values[name] = value;
            }
            return context;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name.StartsWith("get_") ? method.Name.Substring(4) : method.Name;
            // An event's handlers are kept under add_<event>, so a test can raise it.
            if (name.StartsWith("add_")) return Values[name] = Delegate.Combine(Values.GetValueOrDefault(name) as Delegate, (Delegate)args[0]);
            if (Values.TryGetValue(name, out var value)) return value;
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    /// <summary>In-memory registry for tests (the program's own store is the Windows registry).</summary>
    public class MemoryRegistry : IRegistryRepository
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool KeyExists(string key) => values.ContainsKey(key);
        public bool KeyExists(string key, string subKey) => values.ContainsKey(key + "\\" + subKey);
        public void SetValue(string key, string value) => values[key] = value;
        public void SetValue(string key, ListSortDirection value) => values[key] = value;
        public void SetValue(string key, bool value) => values[key] = value;
        public void SetValue(string key, int value) => values[key] = value;
        public void SetValue(string key, long value) => values[key] = value;
        public string GetValue(string key, string defaultValue) => Get(key, defaultValue);
        public ListSortDirection GetValue(string key, ListSortDirection defaultValue) => Get(key, defaultValue);
        public bool GetValue(string key, bool defaultValue) => Get(key, defaultValue);
        public int GetValue(string key, int defaultValue) => Get(key, defaultValue);
        public long GetValue(string key, long defaultValue) => Get(key, defaultValue);
        public void DeleteKey(string key) => values.Remove(key);

        private T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out var v) ? (T)v : defaultValue;
    }

    /// <summary>A clock the test moves by hand.</summary>
    public class TestClock : SystemClock, IClock
    {
        public DateTime Now { get; set; } = DateTime.UtcNow;
        DateTime IClock.GetCurrentUtcDateTime() => Now;
    }

    /// <summary>A folder of its own under the temp folder, removed when the test ends.</summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "strip-tests-" + Guid.NewGuid().ToString("N"));

        public TempFolder() => Directory.CreateDirectory(Path);

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
