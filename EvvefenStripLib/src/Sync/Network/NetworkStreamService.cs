/*
 * Wraps a stream to exchange big-endian 32- and 64-bit integers and raw byte blocks. All reads go
 * through ReadOrThrow, which keeps reading until the requested count arrives and turns a zero-byte
 * read into an IOException. Writes pass straight to the stream.
 */
using System;
using System.IO;
using System.Net;

namespace Evvefen.StripLib.Sync.Network
{
	public class NetworkStreamService : INetworkStreamService
	{
		private readonly Stream stream;

		public NetworkStreamService(Stream stream)
		{
			this.stream = stream;
		}

		public int ReadInt32()
		{
			var bytes = new byte[4];
			ReadOrThrow(bytes, 0, 4);		
			// Example: wire bytes 00 00 01 00 yield 256 on any host, because NetworkToHostOrder
			// swaps only on little-endian machines.
			return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 0));
		}

		public long ReadLong()
		{
			var bytes = new byte[8];
			ReadOrThrow(bytes, 0, 8);
			return IPAddress.NetworkToHostOrder(BitConverter.ToInt64(bytes, 0));
		}

		public byte[] Read(int offset, int count)
		{
			var buffer = new byte[count];
			ReadOrThrow(buffer, offset, count);
			return buffer;
		}

		public void WriteInt32(int value)
		{
			// Swapping before GetBytes makes the emitted bytes big-endian, matching ReadInt32.
			var bytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
			this.stream.Write(bytes, 0, bytes.Length);
		}

		public void WriteLong(long value)
		{
			var bytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
			this.stream.Write(bytes, 0, bytes.Length);
		}

		public void Write(byte[] data, int offset, int count)
		{
			this.stream.Write(data, offset, count);
		}

		/// <summary>
		/// Throws an IOException on client disconnect (Read starts returning 0)
		/// </summary>
		private int ReadOrThrow(byte[] buffer, int offset, int count)
		{
			var read = this.stream.Read(buffer, offset, count);
			if (read == 0)
			{
				throw new IOException("client disconnect");
			}

			// if not all bytes were read, read remaining bytes
			// this happens on a TCP connection that doesn't have enough data in the buffer
			if (read < count)
			{
				// Each chunk lands at offset + read so earlier bytes are kept; if CanRead turns
				// false, fewer than count bytes may be returned.
				while (read < count && this.stream.CanRead)
				{
					var chunk = this.stream.Read(buffer, offset + read, count - read);
					if (chunk == 0)
					{
						throw new IOException("client disconnect");
					}

					read += chunk;
				}
			}
			
			return read;
		}
	}
}
