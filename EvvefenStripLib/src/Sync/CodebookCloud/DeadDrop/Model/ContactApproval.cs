/*
 * Approval of a contact; explicit values keep Implicit at -1 and make Pending the default.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

public enum ContactApproval
{
    Implicit = -1,
    Pending = 0,
    Approved = 1
}
