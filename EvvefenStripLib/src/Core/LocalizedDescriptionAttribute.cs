using System;
using System.ComponentModel;
using System.Reflection;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// A description read from a resource class when it is asked for, so it follows the current
    /// UI culture: [LocalizedDescription(nameof(Resources.X), typeof(Resources))].
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly string resourceName;
        private readonly Type resourceType;

        public LocalizedDescriptionAttribute(string resourceName, Type resourceType)
        {
            this.resourceName = resourceName;
            this.resourceType = resourceType;
        }

        /// <summary>
        /// The value of the named static string property; the name itself when there is none.
        /// </summary>
        public override string Description =>
            resourceType.GetProperty(resourceName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as string ?? resourceName;
    }
}
