/*
 * Converts BouncyCastle keys to and from PEM text; reading needs a KeyType to tell a public key
 * from a private one.
 */
using Org.BouncyCastle.Crypto;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

public interface IPemService
{
    AsymmetricKeyParameter ReadFromPem(string pemContent, KeyType keyType);
    string WriteToPem(AsymmetricKeyParameter keyParameter);
}
