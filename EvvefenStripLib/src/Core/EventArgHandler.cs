/*
 * Generic event delegates that carry a sender with one argument, or with an argument and a value.
 */
namespace Evvefen.StripLib.Core
{
    public delegate void EventArgHandler<T>(object sender, T arg);
    public delegate void EventArgHandler<T, U>(object sender, T arg, U value);
}
