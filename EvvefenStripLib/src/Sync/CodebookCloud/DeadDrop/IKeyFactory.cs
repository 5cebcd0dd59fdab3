/*
 * Makes a new key pair for a given user.
 */
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

public interface IKeyFactory
{
    KeyPair Create(User user);
}
