/*
 * Mutable pair of a file name and its size, held as a long.
 */
namespace Evvefen.StripLib.Core
{
    public interface IFileItem
    {
        string Filename { get; set; }
        long   FileSize { get; set; }
    }
}
