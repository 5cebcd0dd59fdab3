/*
 * Holds parsed public keys: the ML-KEM key for encapsulation and the ML-DSA key for verification.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

public class MLPublicKeys
{
    public MLKemPublicKeyParameters MlKemPublicKey { get; set; }

    public AsymmetricKeyParameter MlDsaPublicKey { get; set; }
}
