/*
 * Converts a single BouncyCastle key to and from PEM text using PemReader and PemWriter.
 * ReadFromPem returns the first PEM object in the text, cast to a key parameter. WriteToPem
 * returns one block with LF line ends and no trailing newline, which MLKeysPemTransformer relies
 * on when it joins blocks.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

using System.IO;
using System.Text;
using Model;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;

public class MLPemService : IPemService
{
    public AsymmetricKeyParameter ReadFromPem(string pemContent, KeyType keyType)
    {
        using (var s = new StringReader(pemContent))
        {
            var pr = new PemReader(s);
            // The cast throws if the first object read is not an AsymmetricKeyParameter.
            return (AsymmetricKeyParameter)pr.ReadObject();
        }
    }

    public string WriteToPem(AsymmetricKeyParameter keyParameter)
    {
        using (var ms = new MemoryStream())
        {
            using (var writer = new StreamWriter(ms))
            {
                var pw = new PemWriter(writer);
                pw.WriteObject(keyParameter);
                // Flush moves the writer's buffered text into the MemoryStream before ToArray;
                // without it the bytes could be empty or cut short.
                writer.Flush();
                byte[] bytes = ms.ToArray();

                // Convert byte array to string
                string pem = Encoding.UTF8.GetString(bytes);

                // Remove carriage return characters
                return pem.Replace("\r", "").TrimEnd('\n');
            }
        }
    }
}
