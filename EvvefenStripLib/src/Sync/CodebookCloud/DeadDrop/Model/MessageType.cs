/*
 * Direction of a logged message; explicit values make Sent the default zero.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

public enum MessageType
{
    Sent = 0,
    Received = 1
}
