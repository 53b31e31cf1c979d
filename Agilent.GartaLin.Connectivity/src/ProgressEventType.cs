using System;

namespace Agilent.GartaLin.Connectivity
{
	using System;

	/// <summary>
	/// Progress status
	/// </summary>
	public enum ProgressEventType : int
	{
		/// <summary>
		/// Unknown
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// Phase update
		/// </summary>
		Phase,
		/// <summary>
		/// Progress update
		/// </summary>
		Progress,
		/// <summary>
		/// Completed
		/// </summary>
		Completed,
		/// <summary>
		/// Cancelling
		/// </summary>
		Cancelling, 
		/// <summary>
		/// Cancelled
		/// </summary>
		Cancelled, 
		/// <summary>
		/// Aborting
		/// </summary>
		Aborting, 
		/// <summary>
		/// Aborted
		/// </summary>
		Aborted,
		/// <summary>
		/// Cancel Requested
		/// </summary>
		CancelRequested, 
		/// <summary>
		/// AbortRequested
		/// </summary>
		AbortRequested
	}
}
