using PacketParser;
using PacketParser.Packets;
using System;
using System.Collections.Generic;
using ProtocolIdentification;
using ProtocolIdentification.AttributeMeters;

public partial interface ProtocolBase
{
	/// <summary>
	/// ConnectionFlow calls this last, after updating its own counters and state.
	/// </summary>
	void HandlePacket(CapturedPacket packet);

	ICollection<IAttributeMeter> Meters { get; }

	ICollection<ProtocolModel> Models { get; }

	/// <summary>
	/// The best matching protocol and its score, lower is better; null before any measurement.
	/// </summary>
	Tuple<string, double> ComputeBestMatch();

	void Finish();
}
