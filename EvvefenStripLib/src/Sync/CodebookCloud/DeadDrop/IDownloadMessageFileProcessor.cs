/*
 * Processes downloaded message files for a user with the receiver's key pair; it takes the
 * download's Response rather than a bare list, plus a callback for shared entry details.
 */
using System;
using System.Collections.Generic;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

public interface IDownloadMessageFileProcessor
{
    Response<IList<long>> Process(User user, Response<List<DownloadMessageFile>> responseMessages, KeyPair receiver, SessionTrackingOptions options, Action<SharedEntryDetails> completionCallback);
}
