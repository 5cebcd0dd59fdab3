/*
 * A flags enum, so Local | Remote equals 3; zero names no member.
 */
using System;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

[Flags]
public enum PublicKeySource
{
    Local = 1,
    Remote = 2
}
