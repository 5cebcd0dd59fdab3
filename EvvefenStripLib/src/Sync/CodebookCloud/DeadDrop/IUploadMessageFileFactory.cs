/*
 * Builds the upload file that carries an entry from sender to receiver; Maybe allows for no file
 * at all.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Entry = Evvefen.StripLib.Model.Entry;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

public interface IUploadMessageFileFactory
{
    Maybe<UploadMessageFile> Create(KeyPair sender, PublicKey receiver, Entry entry);
}
