/*
 * Persists message logs through the shared repository contract and adds MarkAsSeen, which runs
 * inside the caller's transaction.
 */
using System.Collections.Generic;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Data;

public interface IMessageLogRepository : IPersistantDataRepository<MessageLog>
{
    int MarkAsSeen(ISQLiteTransaction transaction, IList<MessageLog> messageLogs);
}
