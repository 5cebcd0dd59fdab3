/*
 * Names four word groups, Group1 through Group4, valued 0 to 3.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Model
{
    public enum WordGroup
    {
        Group1,
        Group2,
        Group3,
        Group4,
    }
}
