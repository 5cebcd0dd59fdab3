/*
 * Wraps BouncyCastle ML-KEM: Encapsulate yields a shared secret and its encapsulation for a public
 * key, and Decapsulate recovers the secret with the private key.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

using Org.BouncyCastle.Crypto.Parameters;

public interface IMLCryptService
{
    Response<SecretWithEncapsulation> Encapsulate(MLKemPublicKeyParameters publicKeyParameters);
    Response<byte[]> Decapsulate(byte[] data, MLKemPrivateKeyParameters privateKeyParameters);

}
