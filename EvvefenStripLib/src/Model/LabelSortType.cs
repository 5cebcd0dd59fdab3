/*
 * Orders labels by frequency of use or by name; FrequencyOfUse is 0, the default.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Model
{
    public enum LabelSortType
    {
        FrequencyOfUse,
        Name,
    }
}
