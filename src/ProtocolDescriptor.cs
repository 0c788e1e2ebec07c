using System;
using System.Collections.Generic;
using ProtocolIdentification;
using ProtocolIdentification.AttributeMeters;

/// <summary>
/// A flow's handler until its first packet with payload: it only holds the meters and models that
/// the ProtocolScorer swapped in by ConnectionFlow then scores with, and identifies nothing.
/// </summary>
internal sealed class ProtocolDescriptor : ProtocolBase
{
	private readonly ICollection<IAttributeMeter> meters;
	private readonly ICollection<ProtocolModel> models;

	public static ProtocolDescriptor GetInstance(ICollection<IAttributeMeter> meters, ICollection<ProtocolModel> models)
	{
		return new ProtocolDescriptor(meters, models);
	}

	public ProtocolDescriptor(ICollection<ProtocolModel> models) : this(null, models)
	{
	}

	private ProtocolDescriptor(ICollection<IAttributeMeter> meters, ICollection<ProtocolModel> models)
	{
		this.meters = meters;
		this.models = models;
	}

	public ICollection<IAttributeMeter> Meters
	{
		get { return meters; }
	}

	public ICollection<ProtocolModel> Models
	{
		get { return models; }
	}

	public void HandlePacket(CapturedPacket packet)
	{
	}

	public Tuple<string, double> ComputeBestMatch()
	{
		return null;
	}

	public void Finish()
	{
	}
}
