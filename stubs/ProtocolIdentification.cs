// Replacement for the statistical protocol identification library: protocol models read from a
// plain models file, attribute fingerprints that score measurements against them, and two meters
// that measure a packet's payload bytes. Results come from the bytes measured only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtocolIdentification.AttributeMeters;

namespace ProtocolIdentification
{
	public class ProtocolModel
	{
		public ProtocolModel(string protocolName)
		{
			ProtocolName = protocolName;
			AttributeFingerprintHandlers = new Dictionary<string, AttributeFingerprintHandler>();
		}

		public string ProtocolName { get; private set; }

		/// <summary>
		/// The model's fingerprints, keyed by the name of the meter that each one scores.
		/// </summary>
		public IDictionary<string, AttributeFingerprintHandler> AttributeFingerprintHandlers { get; private set; }

		/// <summary>
		/// Reads a models file: lines of "protocol meter value:count value:count ...", where '#' starts
		/// a comment line.
		/// </summary>
		public static ICollection<ProtocolModel> LoadModels(string path)
		{
			var models = new Dictionary<string, ProtocolModel>();
			foreach (string line in File.ReadAllLines(path))
			{
				string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length < 2 || parts[0].StartsWith("#"))
				{
					continue;
				}
				ProtocolModel model;
				if (!models.TryGetValue(parts[0], out model))
				{
					model = new ProtocolModel(parts[0]);
					models.Add(parts[0], model);
				}
				var counts = new Dictionary<int, long>();
				foreach (string pair in parts.Skip(2))
				{
					string[] valueAndCount = pair.Split(':');
					counts[int.Parse(valueAndCount[0])] = long.Parse(valueAndCount[1]);
				}
				model.AttributeFingerprintHandlers[parts[1]] = new AttributeFingerprintHandler(parts[1], counts);
			}
			return models.Values;
		}
	}

	/// <summary>
	/// How often one meter measured each value in a protocol's training flows.
	/// </summary>
	public class AttributeFingerprintHandler
	{
		public enum PacketDirection
		{
			Unknown,
			ClientToServer,
			ServerToClient
		}

		private readonly Dictionary<int, long> counts;
		private readonly long total;

		public AttributeFingerprintHandler(string attributeMeterName, Dictionary<int, long> counts)
		{
			AttributeMeterName = attributeMeterName;
			this.counts = counts;
			total = counts.Values.Sum();
		}

		public string AttributeMeterName { get; private set; }

		/// <summary>
		/// Sum of -log2 of each measurement's probability in this fingerprint. Probabilities are
		/// add-one smoothed, with one extra slot shared by all values never seen, so an unseen value
		/// costs log2(total + distinct values + 1) bits.
		/// </summary>
		public double GetTotalEntropyForMeasurements(int[] measurements)
		{
			double bits = 0.0;
			foreach (int measurement in measurements)
			{
				long count;
				counts.TryGetValue(measurement, out count);
				bits -= Math.Log((count + 1.0) / (total + counts.Count + 1.0), 2.0);
			}
			return bits;
		}
	}
}

namespace ProtocolIdentification.AttributeMeters
{
	public interface IAttributeMeter
	{
		string AttributeName { get; }

		IEnumerable<int> GetMeasurements(byte[] data, int payloadOffset, int payloadLength, DateTime timestamp, AttributeFingerprintHandler.PacketDirection direction, int packetIndex);
	}

	/// <summary>
	/// Each of the first eight payload bytes with its position: position * 256 + byte.
	/// </summary>
	public class FirstBytePositionMeter : IAttributeMeter
	{
		public string AttributeName
		{
			get { return "FirstBytePositions"; }
		}

		public IEnumerable<int> GetMeasurements(byte[] data, int payloadOffset, int payloadLength, DateTime timestamp, AttributeFingerprintHandler.PacketDirection direction, int packetIndex)
		{
			for (int i = 0; i < Math.Min(8, payloadLength); i++)
			{
				yield return i * 256 + data[payloadOffset + i];
			}
		}
	}

	/// <summary>
	/// The first payload byte with the packet's direction: direction * 256 + byte.
	/// </summary>
	public class FirstByteDirectionMeter : IAttributeMeter
	{
		public string AttributeName
		{
			get { return "FirstByteDirection"; }
		}

		public IEnumerable<int> GetMeasurements(byte[] data, int payloadOffset, int payloadLength, DateTime timestamp, AttributeFingerprintHandler.PacketDirection direction, int packetIndex)
		{
			if (payloadLength > 0)
			{
				yield return (int)direction * 256 + data[payloadOffset];
			}
		}
	}

	public static class MeterSet
	{
		/// <summary>
		/// The meters that the shipped models file was made with.
		/// </summary>
		public static List<IAttributeMeter> Create()
		{
			return new List<IAttributeMeter> { new FirstBytePositionMeter(), new FirstByteDirectionMeter() };
		}
	}
}
