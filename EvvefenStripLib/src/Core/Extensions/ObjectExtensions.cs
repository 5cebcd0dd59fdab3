using System;

namespace Evvefen.StripLib.Core.Extensions
{
    /// <summary>
    /// Kind checks used to choose how a value is bound to an SQL parameter. An enum counts as its
    /// underlying integer type, because Type.GetTypeCode reports that type for enums.
    /// </summary>
    public static class ObjectExtensions
    {
        public static bool IsString(this object value)
        {
            return value is string || value is char;
        }

        public static bool Is32BitNumber(this object value)
        {
            switch (GetTypeCode(value))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A ulong above long.MaxValue passes this check but fails when converted to Int64.
        /// </summary>
        public static bool Is64BitNumber(this object value)
        {
            var code = GetTypeCode(value);
            return code == TypeCode.UInt32 || code == TypeCode.Int64 || code == TypeCode.UInt64;
        }

        public static bool IsBoolean(this object value)
        {
            return value is bool;
        }

        private static TypeCode GetTypeCode(object value)
        {
            return value == null ? TypeCode.Empty : Type.GetTypeCode(value.GetType());
        }
    }
}
