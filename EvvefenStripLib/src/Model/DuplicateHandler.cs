/*
 * Callback receiving an original item and the duplicate found for it.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Model
{
    public delegate void DuplicateHandler<T>(T original, T duplicate);
}
