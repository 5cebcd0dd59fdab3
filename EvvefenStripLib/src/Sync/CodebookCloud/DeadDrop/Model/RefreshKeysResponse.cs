/*
 * Read-only wrapper around a list of refresh result items; the list passed in is kept as is and
 * returned by Results.
 */
using System.Collections.Generic;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class RefreshKeysResponse
    {
        private readonly IList<RefreshKeysResponseItem> results;

        public RefreshKeysResponse(IList<RefreshKeysResponseItem> results)
        {
            this.results = results;
        }

        public IList<RefreshKeysResponseItem> Results
        {
            get { return results; }
        }
    }
}
