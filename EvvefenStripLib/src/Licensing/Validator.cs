/*
 * Checks a license key against an RSA certificate embedded in the assembly. The key is either
 * Base64 text or raw armored text, and either form must hold a signed-message block and a
 * signature block between the marker lines below. The message text is verified with SHA1 against
 * the Base64 signature, using the certificate's public key.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


namespace Evvefen.StripLib.Licensing
{
	public class Validator
	{
		static readonly string StartMessage = "-----BEGIN SIGNED MESSAGE-----";
		static readonly string EndMessage = "-----END SIGNED MESSAGE-----";

		static readonly string BeginSignature = "-----BEGIN SIGNATURE-----";
		static readonly string EndSignature = "-----END SIGNATURE-----";

		public static bool IsLicenseValid(string license)
		{
			if(!String.IsNullOrEmpty(license)) 
			{
				string message;
				string signature;

				try
				{
					string plainText = Encoding.UTF8.GetString(Convert.FromBase64String(license));
					message = ExtractAndTrim(plainText, StartMessage, EndMessage);
					signature = ExtractAndTrim(plainText, BeginSignature, EndSignature);
				}
				catch (FormatException)
				{
					// Input that is not valid Base64 is read as armored text directly, and runs of
					// blank lines are collapsed to one CRLF first.
					message = ExtractAndTrim(license, StartMessage, EndMessage, true);
					signature = ExtractAndTrim(license, BeginSignature, EndSignature, true);
				}

				if(!String.IsNullOrEmpty(message) && !String.IsNullOrEmpty(signature)) 
				{
					// Load certificate
					byte[] certBytes;
					using(Stream certStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(ILicenseService), "license.crt")) 
					{
						var buffer = new Byte[8192];
						int bytesRead = certStream.Read(buffer, 0, buffer.Length);

						certBytes = new byte[bytesRead];
						Array.Copy(buffer, certBytes, bytesRead);
					}
					X509Certificate2 certificate = new X509Certificate2(certBytes);

					// Does the signature decode to match our computed hash?
					if (((RSACryptoServiceProvider)certificate.PublicKey.Key).VerifyData(Encoding.UTF8.GetBytes(message), "SHA1", Convert.FromBase64String(signature))) 
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the text between the first startToken and the next endToken after it, or null
		/// when either marker is missing or nothing lies between them.
		/// </summary>
		static string ExtractAndTrim (string message, string startToken, string endToken, bool fixNewlines = false)
		{
			if(String.IsNullOrEmpty(message)) return null;

			var start = message.IndexOf(startToken);
			if (start >= 0)
			{
				start += startToken.Length;
				var end = message.IndexOf(endToken, start);
				if (end > start)
				{
					string result = message.Substring(start, end - start);
					// Remove extra newlines
					if(fixNewlines) {
						result = Regex.Replace(result, @"(\r\n|\n|\r){2,}", "\r\n");
					}
					// Strips one leading and one trailing line break left over from the marker
					// lines.
					result = Regex.Replace(result, @"(^\r*\n|\r*\n$)", "");
					return result;
				}
			}

			return null;
		}
	}
}
