// Stands in for the Codebook Cloud service's data: accounts, invitations, sign-in grants, the
// changesets each account syncs, sharing keys, contacts and Dead Drop messages. Everything lives in
// memory for as long as the stand-in runs. Billing is not rebuilt: an account is paid only through
// MarkPaid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CodebookCloudServer
{
    public class Account
    {
        public string UserId, Email, FirstName, LastName;
        public byte[] Salt, PasswordHash;
        public bool Paid, ContactsUpdated;
        /// <summary>CSN of the last changeset stored; 0 when the account holds none.</summary>
        public long HighWaterMark;
        /// <summary>When the stored data was last wiped, in Unix ms; 0 when never.</summary>
        public long RestoredAtMs;
        public readonly List<Upload> Changesets = new List<Upload>();
        public long LastMessageCsn;
        public readonly List<Upload> Messages = new List<Upload>();
    }

    /// <summary>
    /// A changeset or a Dead Drop message, put together from the base64 chunks it was sent in.
    /// </summary>
    public class Upload
    {
        public long Csn;
        public string[] Parts;
        public DateTime ReceivedAt;
        public int SchemaVersion;
        public string ClientId;
        public bool IsOverwrite, IsConsolidated;
        public string FromId, SessionKey, Signature;

        public long Size => Parts.Sum(p => (long)p.Length);
        public bool Complete => Parts.All(p => p != null);
    }

    /// <summary>One device's sign-in: its refresh token and the remote CSN it last reported.</summary>
    public class Authorization
    {
        public string Id, RefreshToken, DeviceName;
        public Account Account;
        public long RemoteCsn;
    }

    /// <summary>An account holder's invitation of an e-mail address, accepted once by registering it.</summary>
    public class Invitation
    {
        public string Code, RecipientEmail;
        public Account Sender;
        public bool Accepted;
    }

    /// <summary>A sign-in page session, kept by cookie between the form and the consent.</summary>
    public class LoginSession
    {
        public string Csrf, State, RedirectUri, DeviceName;
        public Account Account;
    }

    public class SharingKey
    {
        public string Id, PublicKey, KeyType, Status = "Active";
        public Account Account;
        public long RegisteredAtMs, RefreshedAtMs;
        public SharingKey ReplacedBy;
    }

    /// <summary>A contact request from the sender's key to the receiver's key.</summary>
    public class Contact
    {
        public string Id, State = "Pending";
        public SharingKey Sender, Receiver;
        public DateTime CreatedAt;
        public long UpdatedAtMs;

        public SharingKey Other(SharingKey key) => Sender == key ? Receiver : Sender;
    }

    public class CloudStore
    {
        public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
        private static readonly TimeSpan LoginLinkLifetime = TimeSpan.FromMinutes(15);

        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LoginSession> sessions = new Dictionary<string, LoginSession>();
        private readonly Dictionary<string, (LoginSession session, Account account)> codes = new Dictionary<string, (LoginSession, Account)>();
        private readonly Dictionary<string, Authorization> authorizations = new Dictionary<string, Authorization>();
        private readonly Dictionary<string, (Authorization authorization, DateTime expiresAt)> accessTokens = new Dictionary<string, (Authorization, DateTime)>();
        private readonly Dictionary<string, (Account account, DateTime expiresAt)> loginLinks = new Dictionary<string, (Account, DateTime)>();
        private readonly Dictionary<string, Upload> partialUploads = new Dictionary<string, Upload>();
        private readonly List<SharingKey> keys = new List<SharingKey>();
        private readonly List<Contact> contacts = new List<Contact>();
        private readonly List<Invitation> invitations = new List<Invitation>();

        public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        #region accounts

        /// <summary>
        /// Registers the address; a pending invitation given with it is accepted.
        /// </summary>
        public bool Register(string email, string password, string firstName, string lastName, Invitation invitation)
        {
            lock (this)
            {
                if (accounts.ContainsKey(email))
                {
                    return false;
                }

                if (invitation != null)
                {
                    invitation.Accepted = true;
                }

                var salt = RandomNumberGenerator.GetBytes(16);
                accounts[email] = new Account
                {
                    UserId = Guid.NewGuid().ToString(), Email = email, FirstName = firstName, LastName = lastName,
                    Salt = salt, PasswordHash = Hash(password, salt)
                };
                return true;
            }
        }

        public Account Find(string email)
        {
            lock (this)
            {
                return email != null && accounts.TryGetValue(email, out var account) ? account : null;
            }
        }

        public Account FindByUserId(string userId)
        {
            lock (this)
            {
                return accounts.Values.FirstOrDefault(a => a.UserId == userId);
            }
        }

        public Account SignIn(string email, string password)
        {
            var account = Find(email);
            return account != null && CryptographicOperations.FixedTimeEquals(account.PasswordHash, Hash(password ?? string.Empty, account.Salt)) ? account : null;
        }

        private static byte[] Hash(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100_000, HashAlgorithmName.SHA256, 32);

        public Invitation Invite(Account sender, string email)
        {
            lock (this)
            {
                var invitation = new Invitation { Code = NewToken(), RecipientEmail = email, Sender = sender };
                invitations.Add(invitation);
                return invitation;
            }
        }

        public Invitation FindInvitation(string code)
        {
            lock (this)
            {
                return invitations.FirstOrDefault(i => i.Code == code);
            }
        }

        /// <summary>
        /// The newest invitation of the address not accepted yet, or with a code only that one.
        /// </summary>
        public Invitation PendingInvitation(string email, string code = null)
        {
            lock (this)
            {
                return invitations.LastOrDefault(i => !i.Accepted && string.Equals(i.RecipientEmail, email, StringComparison.OrdinalIgnoreCase) && (code == null || i.Code == code));
            }
        }

        #endregion

        #region sign-in

        public (string id, LoginSession session) NewSession(string redirectUri, string deviceName)
        {
            lock (this)
            {
                var session = new LoginSession { Csrf = NewToken(), RedirectUri = redirectUri, DeviceName = deviceName };
                var id = NewToken();
                sessions[id] = session;
                return (id, session);
            }
        }

        public LoginSession Session(string id)
        {
            lock (this)
            {
                return id != null && sessions.TryGetValue(id, out var session) ? session : null;
            }
        }

        public string IssueCode(LoginSession session)
        {
            lock (this)
            {
                var code = NewToken();
                codes[code] = (session, session.Account);
                return code;
            }
        }

        /// <summary>
        /// A code is good once, and only with the redirect URI its sign-in started with.
        /// </summary>
        public Authorization RedeemCode(string code, string redirectUri)
        {
            lock (this)
            {
                if (code == null || !codes.Remove(code, out var grant) || grant.session.RedirectUri != redirectUri)
                {
                    return null;
                }

                return NewAuthorization(grant.account, grant.session.DeviceName);
            }
        }

        private Authorization NewAuthorization(Account account, string deviceName)
        {
            var authorization = new Authorization { Id = Guid.NewGuid().ToString(), RefreshToken = NewToken(), DeviceName = deviceName, Account = account };
            authorizations[authorization.RefreshToken] = authorization;
            return authorization;
        }

        public Authorization FindByRefreshToken(string refreshToken)
        {
            lock (this)
            {
                return refreshToken != null && authorizations.TryGetValue(refreshToken, out var a) ? a : null;
            }
        }

        /// <summary>
        /// A device restoring a sign-in from its authorization id gets a sign-in of its own.
        /// </summary>
        public Authorization NewDeviceAuthorization(string authorizationId, string deviceName)
        {
            lock (this)
            {
                var existing = authorizations.Values.FirstOrDefault(a => a.Id == authorizationId);
                return existing == null ? null : NewAuthorization(existing.Account, deviceName);
            }
        }

        public string IssueAccessToken(Authorization authorization)
        {
            lock (this)
            {
                var token = NewToken();
                accessTokens[token] = (authorization, DateTime.UtcNow + AccessTokenLifetime);
                return token;
            }
        }

        /// <summary>
        /// The sign-in an access token belongs to, or null when it is unknown, expired or revoked.
        /// </summary>
        public Authorization AuthorizationFor(string accessToken)
        {
            lock (this)
            {
                return accessToken != null && accessTokens.TryGetValue(accessToken, out var grant) && grant.expiresAt > DateTime.UtcNow &&
                       authorizations.ContainsKey(grant.authorization.RefreshToken) ? grant.authorization : null;
            }
        }

        public void Revoke(string refreshToken)
        {
            lock (this)
            {
                if (refreshToken != null && authorizations.Remove(refreshToken, out var authorization))
                {
                    foreach (var token in accessTokens.Where(t => t.Value.authorization == authorization).Select(t => t.Key).ToList())
                    {
                        accessTokens.Remove(token);
                    }
                }
            }
        }

        public string NewLoginLink(Account account)
        {
            lock (this)
            {
                var token = NewToken();
                loginLinks[token] = (account, DateTime.UtcNow + LoginLinkLifetime);
                return token;
            }
        }

        public Account RedeemLoginLink(string token)
        {
            lock (this)
            {
                return token != null && loginLinks.Remove(token, out var link) && link.expiresAt > DateTime.UtcNow ? link.account : null;
            }
        }

        #endregion

        #region cloud sync

        /// <summary>
        /// Adds one chunk of an upload; returns the upload once its last chunk is in, else null.
        /// A finished changeset takes the next CSN, and an overwrite replaces every earlier one.
        /// </summary>
        public Upload AddChangesetChunk(Account account, string requestId, int index, int count, string payload, Action<Upload> describe)
        {
            lock (this)
            {
                var upload = AddChunk(account.UserId + "/" + requestId, index, count, payload, describe);
                if (upload == null)
                {
                    return null;
                }

                upload.Csn = ++account.HighWaterMark;
                if (upload.IsOverwrite)
                {
                    account.Changesets.Clear();
                }

                account.Changesets.Add(upload);
                return upload;
            }
        }

        private Upload AddChunk(string key, int index, int count, string payload, Action<Upload> describe)
        {
            if (!partialUploads.TryGetValue(key, out var upload))
            {
                upload = new Upload { Parts = new string[count], ReceivedAt = DateTime.UtcNow };
                describe(upload);
                partialUploads[key] = upload;
            }

            upload.Parts[index] = payload;
            if (!upload.Complete)
            {
                return null;
            }

            partialUploads.Remove(key);
            return upload;
        }

        /// <summary>
        /// The part to send after (afterCsn, afterPart): the next part of that upload, else the
        /// first part of the next upload past afterCsn that is not excluded. Null when none is left.
        /// </summary>
        public (Upload upload, int part)? Next(List<Upload> uploads, long afterCsn, long? afterPart, long? exclude)
        {
            lock (this)
            {
                var current = uploads.FirstOrDefault(u => u.Csn == afterCsn);
                if (afterPart.HasValue && current != null && afterPart.Value + 1 < current.Parts.Length)
                {
                    return (current, (int)afterPart.Value + 1);
                }

                var next = uploads.Where(u => u.Csn > afterCsn && u.Csn != exclude).OrderBy(u => u.Csn).FirstOrDefault();
                return next == null ? null : (next, 0);
            }
        }

        public (long parts, long size) Pending(List<Upload> uploads, long afterCsn)
        {
            lock (this)
            {
                var pending = uploads.Where(u => u.Csn > afterCsn).ToList();
                return (pending.Sum(u => (long)u.Parts.Length), pending.Sum(u => u.Size));
            }
        }

        /// <summary>
        /// Wipes the account's synced data. The devices see the refresh through restoredAt and a
        /// high-water mark of 0, and send their data again. False when there was nothing stored.
        /// </summary>
        public bool DeleteData(Account account)
        {
            lock (this)
            {
                var had = account.Changesets.Count > 0;
                account.Changesets.Clear();
                account.HighWaterMark = 0;
                account.RestoredAtMs = NowMs;
                return had;
            }
        }

        #endregion

        #region sharing keys and contacts

        public SharingKey ActiveKey(Account account)
        {
            lock (this)
            {
                return keys.FirstOrDefault(k => k.Account == account && k.Status == "Active");
            }
        }

        public SharingKey FindKey(string id)
        {
            lock (this)
            {
                return keys.FirstOrDefault(k => k.Id == id);
            }
        }

        public IList<SharingKey> ActiveKeys(Account account)
        {
            lock (this)
            {
                return keys.Where(k => k.Account == account && k.Status == "Active").ToList();
            }
        }

        /// <summary>
        /// Registers the account's sharing key; with replace the active key is marked Replaced and
        /// its contacts move to the new key. Null when the account already has a key and replace
        /// is not asked, or has none to replace.
        /// </summary>
        public SharingKey RegisterKey(Account account, string publicKey, string keyType, bool replace)
        {
            lock (this)
            {
                var old = ActiveKey(account);
                if ((old != null) != replace)
                {
                    return null;
                }

                var now = NowMs;
                var key = new SharingKey { Id = Guid.NewGuid().ToString(), PublicKey = publicKey, KeyType = keyType, Account = account, RegisteredAtMs = now, RefreshedAtMs = now };
                keys.Add(key);
                if (old != null)
                {
                    old.Status = "Replaced";
                    old.RefreshedAtMs = now;
                    old.ReplacedBy = key;
                    foreach (var contact in contacts.Where(c => c.Sender == old || c.Receiver == old))
                    {
                        if (contact.Sender == old) contact.Sender = key; else contact.Receiver = key;
                        contact.UpdatedAtMs = now;
                        contact.Other(key).Account.ContactsUpdated = true;
                    }
                }

                return key;
            }
        }

        public IList<Contact> ContactsOf(SharingKey key)
        {
            lock (this)
            {
                return contacts.Where(c => c.Sender == key || c.Receiver == key).ToList();
            }
        }

        public Contact ContactBetween(SharingKey a, SharingKey b)
        {
            lock (this)
            {
                return contacts.FirstOrDefault(c => (c.Sender == a && c.Receiver == b) || (c.Sender == b && c.Receiver == a));
            }
        }

        /// <summary>
        /// A request from one key to another; null when the two already are contacts.
        /// </summary>
        public Contact AddContact(SharingKey sender, SharingKey receiver)
        {
            lock (this)
            {
                if (ContactBetween(sender, receiver) != null)
                {
                    return null;
                }

                var contact = new Contact { Id = Guid.NewGuid().ToString(), Sender = sender, Receiver = receiver, CreatedAt = DateTime.UtcNow, UpdatedAtMs = NowMs };
                contacts.Add(contact);
                receiver.Account.ContactsUpdated = true;
                return contact;
            }
        }

        /// <summary>
        /// Approves (the receiver's answer) or ends a contact; both sides are told their contacts
        /// changed. False when the contact is not one of the key's, or only the sender could
        /// approve it.
        /// </summary>
        public bool Answer(SharingKey key, string contactId, bool approve)
        {
            lock (this)
            {
                var contact = contacts.FirstOrDefault(c => c.Id == contactId && (c.Sender == key || c.Receiver == key));
                if (contact == null || (approve && contact.Receiver != key))
                {
                    return false;
                }

                if (approve)
                {
                    contact.State = "Approved";
                    contact.UpdatedAtMs = NowMs;
                }
                else
                {
                    contacts.Remove(contact);
                }

                contact.Sender.Account.ContactsUpdated = true;
                contact.Receiver.Account.ContactsUpdated = true;
                return true;
            }
        }

        #endregion

        #region Dead Drop messages

        /// <summary>
        /// Adds one chunk of a message for the recipient; returns the message once complete.
        /// </summary>
        public Upload AddMessageChunk(Account sender, Account recipient, string requestId, int index, int count, string payload, Action<Upload> describe)
        {
            lock (this)
            {
                var message = AddChunk(sender.UserId + "/" + recipient.UserId + "/" + requestId, index, count, payload, describe);
                if (message != null)
                {
                    message.Csn = ++recipient.LastMessageCsn;
                    message.FromId = sender.UserId;
                    recipient.Messages.Add(message);
                }

                return message;
            }
        }

        public bool DeleteMessage(Account account, long csn)
        {
            lock (this)
            {
                return account.Messages.RemoveAll(m => m.Csn == csn) > 0;
            }
        }

        #endregion
    }
}
