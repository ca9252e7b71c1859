/*
 * Exception for a failed pipe operation, carrying an Unreachable flag that is fixed at
 * construction.
 */
namespace DeskInfo.Contracts.Ipc;

/// <summary>Why a pipe operation failed.</summary>
public sealed class PipeException : Exception
{
	public PipeException(string message, bool unreachable, Exception? inner = null)
		: base(message, inner) => Unreachable = unreachable;

	public bool Unreachable { get; }
}
