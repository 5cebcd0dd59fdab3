/*
 * Reads one row into a PublicKey, taking every column name from the PublicKey.Columns constants
 * rather than writing the names out. The state columns trust_type, status, verified and
 * contact_approval are each read as a 64-bit integer and cast to their enum.
 */
using System.Data.Common;
using Evvefen.StripLib.Data.Mappers;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data
{
    public class PublicKeyMapper : DataMapper<PublicKey>
    {
        public override PublicKey MapItem(DbDataReader reader)
        {
            PublicKey item = new PublicKey();

            item.id = GetString(reader, PublicKey.Columns.id);
            item.UserId = GetString(reader, PublicKey.Columns.user_id);
            item.Email = GetString(reader, PublicKey.Columns.email);
            item.FirstName = GetString(reader, PublicKey.Columns.first_name);
            item.LastName = GetString(reader, PublicKey.Columns.last_name);
            item.PublicKeyText = GetString(reader, PublicKey.Columns.public_key);
            item.KeyType = GetString(reader, PublicKey.Columns.key_type);
            // The enum casts don't check the range, so a stored number outside an enum's named
            // members still comes through as that number.
            item.TrustType = (TrustType)GetInt64(reader, PublicKey.Columns.trust_type);
            item.Status = (Status)GetInt64(reader, PublicKey.Columns.status);
            // RegisteredAt and RefreshedAt stay as raw 64-bit numbers, while the audit fields
            // created_at and updated_at are kept as text.
            item.RegisteredAt = GetInt64(reader, PublicKey.Columns.registered_at);
            item.RefreshedAt = GetInt64(reader, PublicKey.Columns.refreshed_at);
            item.created_at = GetString(reader, PublicKey.Columns.created_at);
            item.updated_at = GetString(reader, PublicKey.Columns.updated_at);
            item.Verified = (Verified)GetInt64(reader, PublicKey.Columns.verified);
            item.ContactId = GetString(reader, PublicKey.Columns.contact_id);
            item.ContactApproval = (ContactApproval)GetInt64(reader, PublicKey.Columns.contact_approval);

            return item;
        }
    }
}
