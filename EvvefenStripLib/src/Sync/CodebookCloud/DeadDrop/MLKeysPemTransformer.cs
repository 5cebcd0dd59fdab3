/*
 * Packs several ML keys into one text of PEM blocks and unpacks such text into typed key holders.
 * WriteToPem concatenates each key's PEM in the order given. ParsePublicKeys and ParsePrivateKeys
 * pull out the first and last blocks that carry the PUBLIC or PRIVATE KEY markers and cast them
 * into the ML-KEM and ML-DSA slots. Text must therefore be written with the KEM key first.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

using System;
using System.Text;
using Evvefen.StripLib.Core.Extensions;
using Model;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using KeyType = Model.KeyType;

public class MLKeysPemTransformer
{
    private readonly IPemService pemService = new MLPemService();

    public string WriteToPem(params AsymmetricKeyParameter[] keys)
    {
        // A null or empty key list yields an empty string instead of an exception.
        if (keys == null || keys.Length == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        keys.EachWithIndex((k, i) =>
        {
            builder.Append(this.pemService.WriteToPem(k));
            // Every block, including the last, ends with Environment.NewLine, so blocks from
            // MLPemService, which strips its trailing newline, stay on separate lines.
            builder.Append(Environment.NewLine);
        });

        return builder.ToString();
    }

    public MLPublicKeys ParsePublicKeys(string publicKeysContent)
    {
        var keys = Parse(publicKeysContent, KeyType.Public);
        // The cast throws if the first block is not an ML-KEM public key; if no block was found,
        // both properties are null.
        return new MLPublicKeys()
        {
            MlKemPublicKey = (MLKemPublicKeyParameters)keys.Item1, MlDsaPublicKey = (AsymmetricKeyParameter)keys.Item2
        };
    }

    public MLPrivateKeys ParsePrivateKeys(string privateKeysContent)
    {
        var keys = Parse(privateKeysContent, KeyType.Private);
        return new MLPrivateKeys()
        {
            MlKemPrivateKey = (MLKemPrivateKeyParameters)keys.Item1,
            MlDsaPrivateKey = (AsymmetricKeyParameter)keys.Item2
        };
    }

    private Tuple<object, object> Parse(string content, KeyType keyType)
    {
        object publicKey = null;
        object privateKey = null;

        // Null or empty content throws for both key kinds.
        if (string.IsNullOrEmpty(content))
        {
            throw new ApplicationException("Missing public keys content");
        }

        var keyLabel = keyType == KeyType.Public ? "PUBLIC" : "PRIVATE";
        var startPemLabel = "-----BEGIN " + keyLabel + " KEY-----";
        var endpemLabel = "-----END " + keyLabel + " KEY-----";
        // The substring runs from the first start marker to the end of the first end marker.
        // Example: a start at 0 and "-----END PUBLIC KEY-----" (24 characters) at 100 gives length
        // 124.
        var index1 = content.IndexOf(startPemLabel, StringComparison.Ordinal);
        var index2 = content.IndexOf(endpemLabel, StringComparison.Ordinal);
        if (index1 != -1 && index2 != -1)
        {
            var pem = content.Substring(index1, (index2 + endpemLabel.Length) - index1);
            publicKey = this.pemService.ReadFromPem(pem, KeyType.Public);

            // LastIndexOf finds the last block. With two blocks this is the second one; with a
            // single block it is the same block, so both items are read from it.
            index1 = content.LastIndexOf(startPemLabel, StringComparison.Ordinal);
            index2 = content.LastIndexOf(endpemLabel, StringComparison.Ordinal);

            if (index1 != -1 && index2 != -1)
            {
                pem = content.Substring(index1,
                    (index2 + endpemLabel.Length) - index1);
                privateKey = this.pemService.ReadFromPem(pem, KeyType.Public);
            }
        }

        // Item1 holds the first block's key and Item2 the last block's key; both are null when
        // either marker is missing.
        return new Tuple<object, object>(publicKey, privateKey);
    }
}
