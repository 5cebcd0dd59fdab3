// Stand-in for WPF's weak event pattern (WindowsBase: System.Windows.IWeakEventListener,
// System.ComponentModel.PropertyChangedEventManager), so the library's models run in the tests on
// Linux. Listeners are held weakly; the source holds only its own listener list.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace System.Windows
{
    public interface IWeakEventListener
    {
        bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e);
    }
}

namespace System.ComponentModel
{
    public class PropertyChangedEventManager
    {
        private static readonly ConditionalWeakTable<INotifyPropertyChanged, List<(WeakReference<IWeakEventListener> listener, string name)>> sources = new();

        public static void AddListener(INotifyPropertyChanged source, IWeakEventListener listener, string propertyName)
        {
            var listeners = sources.GetValue(source, s =>
            {
                var list = new List<(WeakReference<IWeakEventListener>, string)>();
                s.PropertyChanged += (sender, e) => Deliver(list, sender, e);
                return list;
            });
            lock (listeners)
            {
                listeners.Add((new WeakReference<IWeakEventListener>(listener), propertyName ?? string.Empty));
            }
        }

        public static void RemoveListener(INotifyPropertyChanged source, IWeakEventListener listener, string propertyName)
        {
            if (!sources.TryGetValue(source, out var listeners)) return;
            lock (listeners)
            {
                listeners.RemoveAll(l => !l.listener.TryGetTarget(out var target) || (target == listener && l.name == (propertyName ?? string.Empty)));
            }
        }

        private static void Deliver(List<(WeakReference<IWeakEventListener> listener, string name)> listeners, object sender, PropertyChangedEventArgs e)
        {
            IWeakEventListener[] targets;
            lock (listeners)
            {
                listeners.RemoveAll(l => !l.listener.TryGetTarget(out _));
                // A null or empty PropertyName reaches only all-property listeners here; WPF sends
                // such an event to every listener.
                targets = listeners.FindAll(l => l.name.Length == 0 || l.name == e.PropertyName)
                                   .ConvertAll(l => l.listener.TryGetTarget(out var t) ? t : null).ToArray();
            }
            foreach (var target in targets)
            {
                // The returned value is ignored here; WPF treats false as an error.
                target?.ReceiveWeakEvent(typeof(PropertyChangedEventManager), sender, e);
            }
        }
    }
}
