/*
 * Renumbers changeset queue items in place so that a run of chunks keeps one Csn and a restart of
 * chunk numbering moves to the next Csn. It walks the list once, remembers the last accepted Csn
 * and ChunkIndex, and returns the same list it was given.
 */
using System.Collections.Generic;

namespace Evvefen.StripLib.Model
{
    public class ChangesetQueueItemSequencer
    {
        public IList<ChangesetQueueItem> Sequence(IList<ChangesetQueueItem> items)
        {
            var incomingCsn = -1;
            var incomingIndex = -1;
            foreach (var queueItem in items)
            {
                if (incomingCsn == -1)
                {
                    incomingCsn = queueItem.Csn;
                    incomingIndex = queueItem.ChunkIndex;
                }
                else if ((incomingCsn == queueItem.Csn && incomingIndex >= queueItem.ChunkIndex) || (queueItem.Csn < incomingCsn && queueItem.ChunkIndex < incomingIndex))
                {
                    var correctedCsn = incomingCsn + 1;
                    queueItem.Csn = correctedCsn;
                    incomingCsn = correctedCsn;
                    incomingIndex = queueItem.ChunkIndex;
                }
                else if (queueItem.Csn < incomingCsn && queueItem.ChunkIndex > incomingIndex)
                {
                    queueItem.Csn = incomingCsn;
                    incomingIndex = queueItem.ChunkIndex;
                }
                else if (queueItem.Csn == incomingCsn)
                {
                    incomingIndex = queueItem.ChunkIndex;
                }
            }

            return items;
        }
    }
}
