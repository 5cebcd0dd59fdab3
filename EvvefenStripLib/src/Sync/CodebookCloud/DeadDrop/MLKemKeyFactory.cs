/*
 * Generates a user's key material: an ML-KEM-1024 pair for key encapsulation and an ML-DSA-87 pair
 * for signatures, both drawn from one SecureRandom. ConvertToKeyPair turns them into a KeyPair
 * record tagged "ML". That record stores both public keys in one PEM string and both private keys
 * in another, written through MLKeysPemTransformer.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using KeyPair = Model.KeyPair;
using BounceyKeyPair = Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair;

public class MLKemKeyFactory : IKeyFactory
{
    /// <summary>
    /// These parameter sets are also read by MLCryptService and MLSignatureService, so a change
    /// here changes the sets those services build their engines with.
    /// </summary>
    public static readonly MLKemParameters DefaultMLKemParameters = MLKemParameters.ml_kem_1024;

    public static readonly MLDsaParameters DefaultMLDsaParameters = MLDsaParameters.ml_dsa_87;

    private MLKeysPemTransformer lf;

    public MLKemKeyFactory(MLKeysPemTransformer keyTransformer)
    {
        this.lf = keyTransformer;
    }
    public MLKemKeyFactory() : this(new MLKeysPemTransformer()) { }


    public KeyPair Create(User user)
    {
        var secureRandom = new SecureRandom();
        var keyPairGenerator = new MLKemKeyPairGenerator();
        var parameters = new MLKemKeyGenerationParameters(secureRandom, DefaultMLKemParameters);
        keyPairGenerator.Init(parameters);
        var keyPair = keyPairGenerator.GenerateKeyPair();

        var signatureKeyGenerationParameters =
            new MLDsaKeyGenerationParameters(secureRandom, DefaultMLDsaParameters);
        var mlDsaKeyPairGenerator = new MLDsaKeyPairGenerator();
        mlDsaKeyPairGenerator.Init(signatureKeyGenerationParameters);
        var signKeys = mlDsaKeyPairGenerator.GenerateKeyPair();

        return ConvertToKeyPair(user, keyPair, signKeys);
    }

    /// <summary>
    /// The KEM key is written before the DSA key in both strings. MLKeysPemTransformer.Parse takes
    /// the first PEM block as the KEM key and the last as the DSA key, so this order must be kept.
    /// </summary>
    protected virtual KeyPair ConvertToKeyPair(User user, BounceyKeyPair kemKeyPair, BounceyKeyPair dsaKeyPair)
    {
        var publicPem = this.lf.WriteToPem(
            kemKeyPair.Public, dsaKeyPair.Public);
        var privatePem = this.lf.WriteToPem(
            kemKeyPair.Private, dsaKeyPair.Private);

        return new KeyPair()
        {
            user_id = user.UserId, key_type = "ML", public_key = publicPem, private_key = privatePem
        };
    }
}
