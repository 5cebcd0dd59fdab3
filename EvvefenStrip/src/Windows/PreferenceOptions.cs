using System.Collections.ObjectModel;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// How Windows Hello is used: only to unlock after the first login of a session, or also for
    /// the first login (the master password is then stored under a Hello key).
    /// </summary>
    public enum HelloLoginType
    {
        UnlockOnly,
        FirstLoginAndUnlock
    }

    /// <summary>
    /// Choices offered by the preferences and setup lists: the text shown and the value stored.
    /// Each Default list is a new collection, so callers can keep and change their own.
    /// </summary>
    public class PreferenceOption<T>
    {
        public PreferenceOption(string description, T value)
        {
            Description = description;
            Value = value;
        }

        public string Description { get; }
        public T Value { get; }

        public override string ToString() => Description;
    }

    /// <summary>
    /// Auto-lock periods in milliseconds.
    /// </summary>
    public class AutoTimeoutOption : PreferenceOption<int>
    {
        private const int Minute = 60 * 1000;

        public AutoTimeoutOption(string description, int value) : base(description, value)
        {
        }

        public static ObservableCollection<AutoTimeoutOption> DefaultAutoTimeoutOptions => new ObservableCollection<AutoTimeoutOption>
        {
            new AutoTimeoutOption("1 minute", Minute),
            new AutoTimeoutOption("5 minutes", 5 * Minute),
            new AutoTimeoutOption("15 minutes", 15 * Minute),
            new AutoTimeoutOption("30 minutes", 30 * Minute),
            new AutoTimeoutOption("1 hour", 60 * Minute)
        };
    }

    public class LabelSortOption : PreferenceOption<LabelSortType>
    {
        public LabelSortOption(string description, LabelSortType value) : base(description, value)
        {
        }

        public static ObservableCollection<LabelSortOption> DefaultLabelSortOptions => new ObservableCollection<LabelSortOption>
        {
            new LabelSortOption("Most used", LabelSortType.FrequencyOfUse),
            new LabelSortOption("Name", LabelSortType.Name)
        };
    }

    public class HelloLoginOption : PreferenceOption<HelloLoginType>
    {
        public HelloLoginOption(string description, HelloLoginType value) : base(description, value)
        {
        }

        public static ObservableCollection<HelloLoginOption> DefaultHelloLoginOptions => new ObservableCollection<HelloLoginOption>
        {
            new HelloLoginOption("Unlock only", HelloLoginType.UnlockOnly),
            new HelloLoginOption("First login and unlock", HelloLoginType.FirstLoginAndUnlock)
        };
    }

    /// <summary>
    /// How many days Windows Hello may be used before the master password is asked for again;
    /// int.MaxValue means never (the preference's default).
    /// </summary>
    public class HelloPasswordReminderPeriod : PreferenceOption<int>
    {
        public HelloPasswordReminderPeriod(string description, int value) : base(description, value)
        {
        }

        public static ObservableCollection<HelloPasswordReminderPeriod> DefaultHelloPasswordReminderPeriods => new ObservableCollection<HelloPasswordReminderPeriod>
        {
            new HelloPasswordReminderPeriod("Every day", 1),
            new HelloPasswordReminderPeriod("Every week", 7),
            new HelloPasswordReminderPeriod("Every 2 weeks", 14),
            new HelloPasswordReminderPeriod("Every month", 30),
            new HelloPasswordReminderPeriod("Never", int.MaxValue)
        };
    }

    /// <summary>
    /// A sync service in the preferences list; services this installation does not support are
    /// listed but not selectable.
    /// </summary>
    public class SyncServiceOption : PreferenceOption<SyncServiceType>
    {
        public SyncServiceOption(string description, SyncServiceType value, bool supported = true) : base(description, value)
        {
            Supported = supported;
        }

        public bool Supported { get; }
    }
}
