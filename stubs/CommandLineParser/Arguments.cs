// Stands in for the argument classes of CommandLineParser.Arguments (CommandLineArgumentsParser package):
// named arguments given on the command line as --name, a switch on its own and a value argument followed
// by its value (or as --name=value).
using System;
using System.ComponentModel;
using System.Globalization;

namespace CommandLineParser.Arguments
{
    public abstract class Argument
    {
        protected Argument(string longName)
        {
            LongName = longName;
        }

        public string LongName { get; }

        /// <summary>
        /// True once the argument was found on the command line.
        /// </summary>
        public bool Parsed { get; protected set; }

        internal abstract bool TakesValue { get; }

        /// <summary>
        /// value is null for a switch.
        /// </summary>
        internal abstract void Parse(string value);
    }

    public class SwitchArgument : Argument
    {
        public SwitchArgument(string longName, bool defaultValue) : base(longName)
        {
            Value = defaultValue;
        }

        public bool Value { get; private set; }

        internal override bool TakesValue => false;

        internal override void Parse(string value)
        {
            Value = true;
            Parsed = true;
        }
    }

    public class ValueArgument<T> : Argument
    {
        private T value;
        private bool hasValue;

        public ValueArgument(string longName) : base(longName)
        {
        }

        public T DefaultValue { get; set; }

        /// <summary>
        /// Turns the text into a value; without it enums are parsed ignoring case and other types go
        /// through their TypeConverter (invariant culture).
        /// </summary>
        public Func<string, T> ConvertValueHandler { get; set; }

        /// <summary>
        /// DefaultValue until a value is parsed.
        /// </summary>
        public T Value
        {
            get => hasValue ? value : DefaultValue;
            private set
            {
                this.value = value;
                hasValue = true;
            }
        }

        internal override bool TakesValue => true;

        internal override void Parse(string text)
        {
            if (ConvertValueHandler != null)
                Value = ConvertValueHandler(text);
            else if (typeof(T).IsEnum)
                Value = (T)Enum.Parse(typeof(T), text, true);
            else
                Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text);
            Parsed = true;
        }
    }
}
