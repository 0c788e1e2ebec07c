using System;

/// <summary>
/// A corrupt record, with the file offset where it starts.
/// </summary>
public sealed class ErrorCodeException : Exception
{
	private readonly long offset;

	public ErrorCodeException(long offset, string message) : base(message)
	{
		this.offset = offset;
	}

	public long GetOffset()
	{
		return offset;
	}
}
