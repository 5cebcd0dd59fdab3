/*
 * Holds parsed private keys: the ML-KEM key for decapsulation and the ML-DSA key for signing.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

public class MLPrivateKeys
{
    public MLKemPrivateKeyParameters MlKemPrivateKey { get; set; }

    public AsymmetricKeyParameter MlDsaPrivateKey { get; set; }
}
