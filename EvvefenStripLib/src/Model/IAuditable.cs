/*
 * Exposes creation and update timestamps, both held as strings.
 */
namespace Evvefen.StripLib.Model
{
    public interface IAuditable
    {
        string created_at { get; set; }
        string updated_at { get; set; }
    }
}
