/// <summary>
/// Where frames come from: a pcap file, or an interface of a pcapng file.
/// </summary>
public interface IFrameSource
{
	PcapFileHandler.PcapFrame.DataLinkTypeEnum DataLinkType { get; }

	bool UsesNanoseconds { get; }

	CaptureFile2 GetCaptureFile();
}
