/*
 * Names the steps of a network sync session. Variable-length items come as a size state followed
 * by a data state, such as ReadMobileDeviceNameSize then ReadMobileDeviceName, and End is declared
 * last.
 */
namespace Evvefen.StripLib.Sync.Network;

public enum NetworkSessionSyncState
{
    ReadProtocol,
    ReadSyncOperation,
    ReadConflictAuthority,
    ReadMobileDeviceNameSize,
    ReadMobileDeviceName,
    SendMacMessage,
    ReadMacMessage,
    SendMac,
    ReadMac,
    FirstServerSync,
    SendMetaFileSize,
    SendMetaFileData,
    ReadFileDownloadListSize,
    ReadFileDownloadList,
    SendChangesetFileSizes,
    SendChangesetFiles,
    ReadClientSyncStatus,
    ReceiveMetaFileSize,
    ReceiveMetaFileData,
    ReadChangesetFileNameSize,
    ReadChangesetFileName,
    ReceiveChangesetFileSize,
    ReceiveChangesetFileData,
    SecondServerSync,
    SendStatus,
    ReadStatus,
    End
}
