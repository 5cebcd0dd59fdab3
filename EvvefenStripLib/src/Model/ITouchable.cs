/*
 * Marks an object touched through Touch, which returns a bool, and exposes the Touched flag.
 */
namespace Evvefen.StripLib.Model
{
    public interface ITouchable
    {
        bool Touch();
        bool Touched { get; set; }
    }
}
