/*
 * Disposable set that reports a count through GetCount.
 */
using PacketParser.Packets;
using System;
public interface CaptureSetBase : IDisposable
{
	int GetCount();
}
