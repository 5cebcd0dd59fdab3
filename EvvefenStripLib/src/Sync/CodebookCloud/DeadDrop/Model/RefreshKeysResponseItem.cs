/*
 * One key-refresh result pairing old and new key data with a sharing contact. The refresh type
 * follows from which side of UpdatedKeys is null, so UpdatedKeys must be set before any of the
 * checks run.
 */
using Newtonsoft.Json;
using System;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class RefreshKeysResponseItem
    {
        [JsonProperty("userKeys")]
        public UpdatedKeys UpdatedKeys { get; set; }

        [JsonProperty("contact")]
        public SharingContact SharingContact { get; set; }

        public bool IsNewKey()
        {
            return this.UpdatedKeys.OldKey == null && this.UpdatedKeys.NewKey != null;
        }

        public bool IsUpdatedKey()
        {
            return this.UpdatedKeys.OldKey != null && this.UpdatedKeys.NewKey == null;
        }

        public bool IsReplacedKey()
        {
            return this.UpdatedKeys.OldKey != null && this.UpdatedKeys.NewKey != null;
        }

        /// <summary>
        /// Old null and new set gives New, old set and new null gives Update, both set gives
        /// Replace; both null reaches the exception.
        /// </summary>
        public RefreshType GetRefreshType()
        {
            if (this.IsNewKey())
            {
                return RefreshType.New;
            }
            else if (this.IsUpdatedKey())
            {
                return RefreshType.Update;
            }
            else if (this.IsReplacedKey())
            {
                return RefreshType.Replace;
            }

            throw new InvalidOperationException("Invalid state, cannot determine Type!");
        }
    }
}
