/*
 * Holds a user's stored public and private key text and turns it on demand into BouncyCastle
 * ML-KEM and ML-DSA key parameters through MLKeysPemTransformer. Public and private text are
 * parsed separately, each only on first use.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class KeyPair : ModelBase
    {
        private readonly MLKeysPemTransformer keyTransformer = new MLKeysPemTransformer();
        /// <summary>
        /// Filled by the first call to either public-key getter; both then read from the same
        /// parse, so changing public_key afterwards does not change what they return.
        /// </summary>
        private MLPublicKeys mlPublicKeys;
        /// <summary>
        /// Filled by the first call to either private-key getter, with the same caching rule as the
        /// public keys.
        /// </summary>
        private MLPrivateKeys mlPrivateKeys;

        public string user_id { get; set; }
        public string public_key { get; set; }
        public string private_key { get; set; }
        public string key_type { get; set; }
        public string registered_id { get; set; }
        public long registered_at { get; set; }

        public MLKemPublicKeyParameters GetMlKemPublicKey()
        {
            if (mlPublicKeys == null)
            {
                mlPublicKeys = keyTransformer.ParsePublicKeys(public_key);
            }

            return mlPublicKeys.MlKemPublicKey;
        }

        public AsymmetricKeyParameter GetMlDsaPublicKey()
        {
            if (mlPublicKeys == null)
            {
                mlPublicKeys = keyTransformer.ParsePublicKeys(public_key);
            }

            return mlPublicKeys.MlDsaPublicKey;
        }

        public MLKemPrivateKeyParameters GetMlKemPrivateKey()
        {
            if (mlPrivateKeys == null)
            {
                mlPrivateKeys = keyTransformer.ParsePrivateKeys(private_key);
            }

            return mlPrivateKeys.MlKemPrivateKey;
        }

        public AsymmetricKeyParameter GetMlDsaPrivateKey()
        {
            if (mlPrivateKeys == null)
            {
                mlPrivateKeys = keyTransformer.ParsePrivateKeys(private_key);
            }

            return mlPrivateKeys.MlDsaPrivateKey;
        }
    }
}
