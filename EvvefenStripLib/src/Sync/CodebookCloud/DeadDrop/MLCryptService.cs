/*
 * Wraps ML-KEM key encapsulation. Encapsulate derives a fresh shared secret together with the
 * ciphertext that the public key's owner needs, and Decapsulate recovers that same secret with the
 * matching private key. Each call builds a new BouncyCastle engine with the parameter set fixed in
 * MLKemKeyFactory, and any exception is logged and returned as a Failure response instead of being
 * thrown.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

using System;
using NLog;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Evvefen.StripLib.Core;

public class MLCryptService : IMLCryptService
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public Response<SecretWithEncapsulation> Encapsulate(MLKemPublicKeyParameters publicKeyParameters)
    {
        try
        {
            // Uses the factory's ML-KEM-1024 set, the same one MLKemKeyFactory generates keys
            // with.
            var encapsulator = new MLKemEncapsulator(MLKemKeyFactory.DefaultMLKemParameters);
            encapsulator.Init(publicKeyParameters);

            // Buffer sizes come from the engine, so they follow the parameter set instead of being
            // fixed lengths.
            var encapsulation = new byte[encapsulator.EncapsulationLength];
            var secret = new byte[encapsulator.SecretLength];

            // Fills both buffers in one call: the encapsulation goes to the private key's holder
            // and the secret stays with the caller.
            encapsulator.Encapsulate(encapsulation, 0, encapsulation.Length, secret, 0, secret.Length);

            return Response<SecretWithEncapsulation>.Success(new SecretWithEncapsulation()
                { Secret = secret, Encapsulation = encapsulation });
        }
        catch (Exception ex)
        {
            logger.Error(ex, "An error occurred encapsulating the public key");
            return Response<SecretWithEncapsulation>.Failure(ex.Message);
        }
    }

    public Response<byte[]> Decapsulate(byte[] data, MLKemPrivateKeyParameters privateKeyParameters)
    {
        try
        {
            var decapsulator = new MLKemDecapsulator(MLKemKeyFactory.DefaultMLKemParameters);
            decapsulator.Init(privateKeyParameters);

            var secret = new byte[decapsulator.SecretLength];

            // The whole of data is taken as the ciphertext, so callers must pass exactly the
            // Encapsulation bytes that Encapsulate produced.
            decapsulator.Decapsulate(data, 0, data.Length, secret, 0, secret.Length);

            return Response<byte[]>.Success(secret);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "An error occurred decapuslating data with the private key");
            return Response<byte[]>.Failure(ex.Message);
        }
    }
}
