/*
 * Contract for raising an EventHandler<T> with a sender and a value.
 */
using System;

namespace Evvefen.StripLib.Core
{
    public interface IDelegateInvoker
    {
        void Invoke<T>(object sender, EventHandler<T> eventToRaise, T value);
    }
}
