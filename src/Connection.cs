/*
 * Connection is a direction-free key for a conversation between two endpoints. The constructor
 * puts the byte-wise smaller endpoint first, so A to B and B to A produce the same key. Equality
 * follows CompareTo, which orders by lower address text, upper address text, lower port, upper
 * port, then protocol. The hash is a checksum over both endpoints' address and port bytes plus the
 * protocol byte. The same class also serves as a comparer for IPEndPoint and IPAddress values.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;


	public sealed class Connection : IComparable<Connection>, IEqualityComparer<Connection>, IEquatable<Connection>, IComparer<IPEndPoint>, IEqualityComparer<IPEndPoint>, IEqualityComparer<IPAddress>
	{
		private IPEndPoint lowerEndpoint;
		private IPEndPoint upperEndpoint;
		private TransportProtocol protocol;
		public Connection(IPEndPoint localEP, IPEndPoint remoteEP, TransportProtocol protocol)
		{
			this.protocol = protocol;
			if (this.Compare(localEP, remoteEP) < 0)
			{
				this.lowerEndpoint = localEP;
				this.upperEndpoint = remoteEP;
			}
			else
			{
				this.lowerEndpoint = remoteEP;
				this.upperEndpoint = localEP;
			}
		}
		public TransportProtocol GetProtocol()
		{
			return this.protocol;
		}
		public IPEndPoint GetLowerEndpoint()
		{
			return this.lowerEndpoint;
		}
		public IPEndPoint GetUpperEndpoint()
		{
			return this.upperEndpoint;
		}
		public int CompareTo(Connection otherFlowKey)
		{
			string address = this.lowerEndpoint.Address.ToString();
			string otherAddress = otherFlowKey.lowerEndpoint.Address.ToString();
			int comparison = address.CompareTo(otherAddress);
			int result;
			if (comparison != 0)
			{
				result = comparison;
			}
			else
			{
				address = this.upperEndpoint.Address.ToString();
				otherAddress = otherFlowKey.upperEndpoint.Address.ToString();
				comparison = address.CompareTo(otherAddress);
				if (comparison != 0)
				{
					result = comparison;
				}
				else
				{
					comparison = this.lowerEndpoint.Port.CompareTo(otherFlowKey.lowerEndpoint.Port);
					if (comparison != 0)
					{
						result = comparison;
					}
					else
					{
						comparison = this.upperEndpoint.Port.CompareTo(otherFlowKey.upperEndpoint.Port);
						result = ((comparison != 0) ? comparison : this.protocol.CompareTo(otherFlowKey.protocol));
					}
				}
			}
			return result;
		}
		public override int GetHashCode()
		{
			// Equal keys hash alike, because equal address text implies equal address bytes.
			List<byte> list = Connection.ToBytes(this.lowerEndpoint);
			Connection.AppendBytes(list, this.upperEndpoint);
			list.Add((byte)this.protocol);
			return BinaryHelpers.ComputeChecksum(list);
		}
		public bool Equals(Connection otherFlowKey)
		{
			return this.CompareTo(otherFlowKey) == 0;
		}
		public bool Equals(Connection flowKey, Connection otherFlowKey)
		{
			return flowKey.Equals(otherFlowKey);
		}
		public int GetHashCode(Connection flowKey)
		{
			return flowKey.GetHashCode();
		}
		private static List<byte> ToBytes(IPEndPoint endpoint)
		{
			List<byte> list = new List<byte>();
			Connection.AppendBytes(list, endpoint);
			return list;
		}
		/// <summary>
		/// Returns the number of bytes appended: 8 for IPv4 (4 address bytes plus a 4-byte int
		/// port) and 20 for IPv6.
		/// </summary>
		private static int AppendBytes(List<byte> bytes, IPEndPoint endpoint)
		{
			int count = bytes.Count;
			bytes.AddRange(endpoint.Address.GetAddressBytes());
			// BitConverter follows machine byte order. On a little-endian host, port 256 gives 00
			// 01 00 00 and port 1 gives 01 00 00 00, so with equal addresses 256 compares lower.
			bytes.AddRange(BitConverter.GetBytes(endpoint.Port));
			return bytes.Count - count;
		}
		public int Compare(IPEndPoint x, IPEndPoint y)
		{
			List<byte> xBytes = Connection.ToBytes(x);
			List<byte> yBytes = Connection.ToBytes(y);
			int xByte;
			int result;
			// A shorter byte form sorts first, so any IPv4 endpoint (8 bytes) comes before any
			// IPv6 endpoint (20 bytes).
			if (xBytes.Count != yBytes.Count)
			{
				result = xBytes.Count - yBytes.Count;
			}
			else
			{
				for (int i = 0; i < xBytes.Count; i++)
				{
					xByte = xBytes[i];
					if (xByte != yBytes[i])
					{
						result = xByte - yBytes[i];
						return result;
					}
				}
				result = 0;
			}
			return result;
		}
		/// <summary>
		/// The protocol can be set only while it is None, and then only once. Because protocol
		/// feeds CompareTo and GetHashCode, setting it changes this key's equality and hash.
		/// </summary>
		internal bool TrySetProtocol(TransportProtocol newProtocol)
		{
			bool result;
			if (this.protocol != TransportProtocol.None)
			{
				result = false;
			}
			else
			{
				this.protocol = newProtocol;
				result = true;
			}
			return result;
		}
		public override string ToString()
		{
			return string.Concat(new object[]
			{
				this.lowerEndpoint.ToString(),
				" - ",
				this.upperEndpoint.ToString(),
				" - ",
				this.protocol
			});
		}
		/// <summary>
		/// Two addresses count as equal when their text forms match.
		/// </summary>
		public bool Equals(IPAddress x, IPAddress y)
		{
			return x.ToString().Equals(y.ToString());
		}
		public int GetHashCode(IPAddress obj)
		{
			return obj.GetHashCode();
		}
		public bool Equals(IPEndPoint x, IPEndPoint y)
		{
			return this.Compare(x, y) == 0;
		}
		public int GetHashCode(IPEndPoint obj)
		{
			return BinaryHelpers.ComputeChecksum(Connection.ToBytes(obj));
		}

		/// <summary>
		/// Values are TCP=0, UDP=1, None=2; these byte values go into the hash and set the protocol
		/// order in CompareTo.
		/// </summary>
		public enum TransportProtocol : byte
		{
			TCP,
			UDP,
			None
		}
	}
