/*
 * Contract for putting a string on a clipboard and reading one from it.
 */
using System;

namespace Evvefen.StripLib.Core
{
    public interface IClipboard
    {
        void SetData(String data);
        String GetData();
    }
}
