/*
 * Models a user's registered public key, the JSON shapes the server sends for keys and
 * registrations, and the outcome of a registration. A PublicKey is built from a PublicKeyResponse
 * through FromPublicKeyResponse and then refined by UpdateWithSharingContact and
 * UpdateWithMetaData. Its derived properties turn the Verified, TrustType and ContactApproval
 * values into display text, icons and grouping keys. The PEM text in PublicKeyText is parsed
 * lazily into ML-KEM and ML-DSA keys and is also hashed into a short fingerprint.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Media;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Sync.Cloud;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class PublicKey : ModelBase
    {
        /// <summary>
        /// Turns PublicKeyText into key objects, and the result is kept in mlPublicKeys, so both
        /// key getters share one parse per instance.
        /// </summary>
        private readonly MLKeysPemTransformer keyTransformer = new MLKeysPemTransformer();
        private MLPublicKeys mlPublicKeys;

        /// <summary>
        /// Column name strings for a key record, each equal to its field's own name.
        /// </summary>
        public static class Columns
        {
            public static string id = "id";
            public static string user_id = "user_id";
            public static string email = "email";
            public static string first_name = "first_name";
            public static string last_name = "last_name";
            public static string public_key = "public_key";
            public static string key_type = "key_type";
            public static string trust_type = "trust_type";
            public static string status = "status";
            public static string registered_at = "registered_at";
            public static string refreshed_at = "refreshed_at";
            public static string created_at = "created_at";
            public static string updated_at = "updated_at";
            public static string verified = "verified";
            public static string contact_id = "contact_id";
            public static string contact_approval = "contact_approval";
        }

        public string UserId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PublicKeyText { get; set; }
        public string KeyType { get; set; }
        public TrustType TrustType { get; set; }
        public Status Status { get; set; }
        public long RegisteredAt { get; set; }
        public long RefreshedAt { get; set; }
        public Verified Verified { get; set; }
        public string ContactId { get; set; }
        public ContactApproval ContactApproval { get; set; }
        public bool DisplayingDetails { get; set; }

        #region Derived Properties

        /// <summary>
        /// Null names concatenate as empty text, so FirstName "Ada" with a null LastName gives "Ada
        /// " with a trailing space. FullNameWithEmail appends the email in parentheses in the same
        /// way.
        /// </summary>
        public string FullName => FirstName + " " + LastName;
        public string FullNameWithEmail => FirstName + " " + LastName + " (" + Email + ")";
        /// <summary>
        /// A null name yields an empty string rather than null, and lowering follows the current
        /// culture's rules.
        /// </summary>
        public string FirstNameLowerCase => FirstName?.ToLower() ?? "";
        public string LastNameLowerCase => LastName?.ToLower() ?? "";

        /// <summary>
        /// Parses the PEM text on first use of either getter and reuses the cached keys afterwards,
        /// so a PublicKeyText set after that first call does not change what is returned.
        /// </summary>
        public MLKemPublicKeyParameters GetMlKemPublicKey()
        {
            if (mlPublicKeys == null)
            {
                mlPublicKeys = keyTransformer.ParsePublicKeys(PublicKeyText);
            }
            return mlPublicKeys.MlKemPublicKey;
        }

        /// <summary>
        /// Shares the cache with GetMlKemPublicKey, so calling one and then the other parses only
        /// once.
        /// </summary>
        public AsymmetricKeyParameter GetMlDsaPublicKey()
        {
            if (mlPublicKeys == null)
            {
                mlPublicKeys = keyTransformer.ParsePublicKeys(PublicKeyText);
            }
            return mlPublicKeys.MlDsaPublicKey;
        }

        public string TrustTypeString
        {
            get
            {
                // Only Account gets its own label; Contact and any other value read as a contact.
                switch (TrustType)
                {
                    case TrustType.Account:
                        return Resources.TrustTypeAccount;
                    case TrustType.Contact:
                        return Resources.TrustTypeContact;
                    default:
                        return Resources.TrustTypeContact;
                }
            }
        }

        public string VerifiedString
        {
            get
            {
                // Pending, Trusted and Untrusted map to resource strings, and any other value
                // falls back to fixed English text.
                switch (Verified)
                {
                    case Verified.Pending:
                        return Resources.Pending;
                    case Verified.Trusted:
                        return Resources.Trusted;
                    case Verified.Untrusted:
                        return Resources.Untrusted;
                    default:
                        return "Unknown verification";
                }
            }
        }

        public string ContactApprovalString
        {
            get
            {
                // Implicit, Approved and Pending map to resource strings, and any other value
                // falls back to fixed English text.
                switch (ContactApproval)
                {
                    case ContactApproval.Implicit:
                        return Resources.Implicit;
                    case ContactApproval.Approved:
                        return Resources.Approved;
                    case ContactApproval.Pending:
                        return Resources.Pending;
                    default:
                        return "Unknown verification";
                }
            }            
        }

        public Geometry GroupIcon
        {
            get
            {
                // Untrusted shares the pending icon, so among the listed states only Trusted shows
                // the contacts icon; unlisted values also get the contacts icon.
                switch (this.Verified)
                {
                    case Verified.Pending:
                        return ApplicationGeometry.PendingActions;
                    case Verified.Trusted:
                        return ApplicationGeometry.Contacts;
                    case Verified.Untrusted:
                        return ApplicationGeometry.PendingActions;
                    default:
                        return ApplicationGeometry.Contacts;
                }
            }
        }

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public int GroupSort
        {
            get
            {
                // Pending and Untrusted both give 0, so they land in one group. Trusted gives 1,
                // and any other value gives -1, which keeps it apart from both.
                switch (this.Verified)
                {
                    case Verified.Pending:
                        return 0;
                    case Verified.Trusted:
                        return 1;
                    case Verified.Untrusted:
                        return 0;
                    default:
                        return -1;
                }
            }
        }

        public string GroupTitle
        {
            get
            {
                // Untrusted keys are titled as pending, which matches the group key they share
                // with Pending in GroupSort.
                switch (this.Verified)
                {
                    case Verified.Pending:
                        return Resources.PendingContacts;
                    case Verified.Trusted:
                        return Resources.TrustedContacts;
                    case Verified.Untrusted:
                        return Resources.PendingContacts;
                    default:
                        return "Unknown approval";
                }
            }
        }

        public string GroupHelpText
        {
            get
            {
                // Mirrors GroupTitle, so Untrusted keys get the same help text as incoming
                // requests.
                switch (this.Verified)
                {
                    case Verified.Pending:
                        return Resources.RequestsFromOtherCodebookCloudUsersWhoWantToShareEntriesWithYou;
                    case Verified.Trusted:
                        return Resources.ContactsYouCanShareEntriesWith;
                    case Verified.Untrusted:
                        return Resources.RequestsFromOtherCodebookCloudUsersWhoWantToShareEntriesWithYou;
                    default:
                        return "Unknown approval";
                }
            }
        }

        #endregion

        #region Object Construction

        /// <summary>
        /// Copies the server fields one to one and always starts Verified at Pending. ContactId and
        /// ContactApproval keep their defaults until UpdateWithSharingContact runs. A null response
        /// throws when its first field is read.
        /// </summary>
        public static PublicKey FromPublicKeyResponse(PublicKeyResponse response)
        {
            return new PublicKey()
            {
                id = response.Id,
                UserId = response.UserId,
                Email = response.EmailAddress,
                FirstName = response.FirstName,
                LastName = response.LastName,
                PublicKeyText = response.PublicKey,
                KeyType = response.KeyType,
                TrustType = response.TrustType,
                Status = response.Status,
                RegisteredAt = response.RegisteredAt,
                RefreshedAt = response.RefreshedAt,
                Verified = Verified.Pending
            };
        }
        #endregion

        #region Sharing Contact Updates

        public void UpdateWithSharingContact(SharingContact sharingContact)
        {
            // No matching contact means the key's approval is implicit, and ContactId and
            // RefreshedAt are left as they were.
            if (sharingContact == null)
            {
                ContactApproval = ContactApproval.Implicit;
                return;
            }

            this.ContactId = sharingContact.Id;
            this.ContactApproval = sharingContact.Approval;
            // RefreshedAt only moves forward here. With RefreshedAt at 1000, an UpdatedAtMs of
            // 1500 sets it to 1500, while 900 leaves it at 1000.
            if (sharingContact.UpdatedAtMs > this.RefreshedAt)
            {
                this.RefreshedAt = sharingContact.UpdatedAtMs;
            }
        }

        #endregion

        #region Meta Data

        /// <summary>
        /// Overwrites the display fields and RefreshedAt unconditionally, even with an older
        /// timestamp, unlike UpdateWithSharingContact. A null metaData throws
        /// NullReferenceException at the first read.
        /// </summary>
        public void UpdateWithMetaData(PublicKeyMetaData metaData)
        {
            this.Email = metaData.Email;
            this.FirstName = metaData.FirstName;
            this.LastName = metaData.LastName;
            this.Status = metaData.Status;
            this.RefreshedAt = metaData.RefreshedAtMs;
        }

        #endregion

        #region Fingerprint

        public string Fingerprint
        {
            get
            {
                // Null or empty key text returns the literal "Unknown" instead of hashing, so
                // ComputeFingerprint is never reached with null from this property.
                if (string.IsNullOrEmpty(PublicKeyText))
                {
                    return "Unknown";
                }

                return ComputeFingerprint(PublicKeyText);
            }
        }

        /// <summary>
        /// Return an 8-character SHA-256 fingerprint for a PEM encoded public key
        /// </summary>
        public static string ComputeFingerprint(string publicKey)
        {
            // Build the raw key text by removing carriage returns, line feeds and spaces
            // to make sure this stays consistent with any other server-side computation
            StringBuilder publicKeyText = new StringBuilder(publicKey);
            // StringBuilder.Replace edits in place and returns the same builder, so the chained
            // calls strip all three characters from one buffer.
            publicKeyText.Replace("\r", string.Empty)
                         .Replace("\n", string.Empty)
                         .Replace(" ", string.Empty);

            // Compute the sha256 fingerprint and return the first 8 characters
            byte[] bytes = Encoding.UTF8.GetBytes(publicKeyText.ToString());
            // BitConverter.ToString gives uppercase hex pairs joined by dashes, such as
            // "3F-A0-...". Once the dashes are removed, the first 8 characters of the 64-character
            // string cover the first 4 of the 32 hash bytes.
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                // Convert bytes to string and take the first 8 characters, removing the dashes added by BitConverter.ToString
                string hashString = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", string.Empty).Substring(0, 8) ?? "";
                return hashString;
            }
        }

        #endregion
    }

    /// <summary>
    /// Registration reply. JsonProperty maps the server's camelCase names, and the Ms-suffixed
    /// timestamp fields land in RegisteredAt and RefreshedAt.
    /// </summary>
    public class PublicKeyRegistrationResponse
    {
        [JsonProperty("registeredId")]
        public string RegisteredId { get; set; }

        [JsonProperty("registeredAtMs")]
        public long RegisteredAt { get; set; }

        [JsonProperty("refreshedAtMs")]
        public long RefreshedAt { get; set; }
    }

    /// <summary>
    /// Server form of a key record, converted by PublicKey.FromPublicKeyResponse. The JSON field
    /// email maps to EmailAddress, and Json.NET reads Status and TrustType into their enum types.
    /// </summary>
    public class PublicKeyResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("email")]
        public string EmailAddress { get; set; }

        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        [JsonProperty("publicKey")]
        public string PublicKey { get; set; }

        [JsonProperty("keyType")]
        public string KeyType { get; set; }

        [JsonProperty("status")]
        public Status Status { get; set; }

        [JsonProperty("trustType")]
        public TrustType TrustType { get; set; }

        [JsonProperty("registeredAtMs")]
        public long RegisteredAt { get; set; }

        [JsonProperty("refreshedAtMs")]
        public long RefreshedAt { get; set; }
    }

    /// <summary>
    /// Wraps the key list found under the JSON field results, and Results stays null when the reply
    /// lacks that field.
    /// </summary>
    public class PublicKeySearchResult
    {
        [JsonProperty("results")]
        public IList<PublicKeyResponse> Results { get; set; }
    }

    /// <summary>
    /// Only Success fills RegisteredId and RegisteredAt. Failure and PublicKeyAlreadyRegistered
    /// leave them at null and 0, so State tells whether those fields carry data.
    /// </summary>
    public class RegisterResult
    {
        public RegisterResultState State { get; set; }
        public string RegisteredId { get; set; }
        public long RegisteredAt { get; set; }

        public static RegisterResult Failure()
        {
            return new RegisterResult()
            {
                State = RegisterResultState.Failure,
            };
        }

        public static RegisterResult PublicKeyAlreadyRegistered()
        {
            return new RegisterResult()
            {
                State = RegisterResultState.PublicKeyAlreadyRegistered,
            };
        }

        public static RegisterResult Success(string registeredId, long registeredAt)
        {
            return new RegisterResult()
            {
                State = RegisterResultState.Success,
                RegisteredId = registeredId,
                RegisteredAt = registeredAt
            };
        }
    }
}
