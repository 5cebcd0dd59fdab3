/*
 * Contract that invokes a delegate with arguments and returns its result as an object.
 */
using System;

namespace Evvefen.StripLib.Core
{
    public interface IDispatcher
    {
        object Invoke(Delegate method, params object[] args);
    }
}
