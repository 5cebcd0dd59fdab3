/*
 * Signs bytes with the sender's key pair and checks a signature against a public key.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

public interface ISignatureService
{
    Response<byte[]> Sign(KeyPair keyPair, byte[] contents);
    Response<bool> Verify(byte[] contents, byte[] signature, PublicKey publicKey);
}
