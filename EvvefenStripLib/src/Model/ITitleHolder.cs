/*
 * Exposes a TitleChanged event whose argument is a string.
 */
using System;

namespace Evvefen.StripLib.Model
{
    public interface ITitleHolder
    {
        event EventHandler<string> TitleChanged;
    }
}
