/*
 * Lets an item decide whether it duplicates another item of type T.
 */
namespace Evvefen.StripLib.Model
{
    public interface IDuplicateCheck<T>
    {
        bool IsDuplicateOf(T item);
    }
}
