using System;

namespace Evvefen.Strip.Annotations
{
    /// <summary>
    /// Indicates that the value of the marked element could be <c>null</c> sometimes,
    /// so checking for <c>null</c> is required before its usage.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter |
        AttributeTargets.Delegate | AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Event |
        AttributeTargets.GenericParameter)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the value of the marked element could never be <c>null</c>.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter |
        AttributeTargets.Delegate | AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Event |
        AttributeTargets.GenericParameter)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that collection or enumerable value does not contain null elements.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate)]
    public sealed class ItemNotNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that collection or enumerable value can contain null elements.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate)]
    public sealed class ItemCanBeNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the integral value falls into the specified interval.
    /// It's allowed to specify multiple non-intersecting intervals.
    /// Values of interval boundaries are inclusive.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter |
        AttributeTargets.Delegate,
        AllowMultiple = true)]
    public sealed class ValueRangeAttribute : Attribute
    {
        /// <summary>
        /// A single value gives the one-point interval From == To.
        /// </summary>
        public ValueRangeAttribute(long value)
        {
            From = To = value;
        }

        /// <summary>
        /// The ulong overloads cover values above long.MaxValue.
        /// </summary>
        public ValueRangeAttribute(ulong value){
            From = To = value;
        }

        /// <summary>
        /// Bounds are stored as given and both are inclusive, so (0, 9) covers ten values.
        /// </summary>
        public ValueRangeAttribute(long from, long to)
        {
            From = from;
            To = to;
        }

        public ValueRangeAttribute(ulong from, ulong to)
        {
            From = from;
            To = to;
        }

        /// <summary>
        /// Typed object, so the boxed value is a long or a ulong depending on the constructor used;
        /// readers must check which before unboxing.
        /// </summary>
        public object From { get; }
        public object To { get; }
    }

    /// <summary>
    /// Indicates that the integral value never falls below zero.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate)]
    public sealed class NonNegativeValueAttribute : Attribute
    {
    }
}
