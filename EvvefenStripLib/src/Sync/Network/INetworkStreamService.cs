/*
 * Reads and writes ints, longs and byte ranges on a network stream for sync.
 */
namespace Evvefen.StripLib.Sync.Network;

public interface INetworkStreamService
{
    int ReadInt32();
    long ReadLong();
    byte[] Read(int offset, int count);
    void WriteInt32(int value);
    void WriteLong(long value);
    void Write(byte[] data, int offset, int count);
}
