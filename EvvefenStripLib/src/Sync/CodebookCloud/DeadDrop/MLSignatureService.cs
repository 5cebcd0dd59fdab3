/*
 * Signs and verifies byte content with ML-DSA-87, using the parameter set from MLKemKeyFactory.
 * Both methods build a new MLDsaSigner on each call and feed the whole of the contents through
 * BlockUpdate. Any exception, from key lookup through signing or verifying, is returned as a
 * Failure response without logging.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

using System;
using Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Model;
using Error = Core.Error;

public class MLSignatureService : ISignatureService
{
    public Response<byte[]> Sign(KeyPair keyPair, byte[] contents)
    {
        try
        {
            var privateKey = keyPair.GetMlDsaPrivateKey();
            var signer = new MLDsaSigner(MLKemKeyFactory.DefaultMLDsaParameters, true);
            // Init with true prepares signing with the private key; Verify below uses false with
            // the public key.
            signer.Init(true, privateKey);
            signer.BlockUpdate(contents, 0, contents.Length);
            var signature = signer.GenerateSignature();
            return Response<byte[]>.Success(signature);
        }
        catch (Exception ex)
        {
            return Response<byte[]>.Failure(new Error(ex.Message));
        }
    }

    public Response<bool> Verify(byte[] contents, byte[] signature, PublicKey publicKey)
    {
        try
        {
            var verifier = new MLDsaSigner(MLKemKeyFactory.DefaultMLDsaParameters, true);
            verifier.Init(false, publicKey.GetMlDsaPublicKey());
            verifier.BlockUpdate(contents, 0, contents.Length);
            // A signature that does not match yields Success(false); Failure reports only an
            // exception thrown along the way.
            return Response<bool>.Success(verifier.VerifySignature(signature));
        }
        catch (Exception ex)
        {
            return Response<bool>.Failure(new Error(ex.Message));
        }
    }
}
