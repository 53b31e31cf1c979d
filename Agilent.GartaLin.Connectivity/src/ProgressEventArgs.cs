/*
 * Carries one progress or control event between a task and the dialog: its type, an optional
 * message, a progress value and a range.
 */
using System;

namespace Agilent.GartaLin.Connectivity
{
	// namespace-level declarations
	#region Public Data Structures

	// delegate type
	public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

	// EventArgs derived class
	public class ProgressEventArgs : EventArgs {
		// fields
		public ProgressEventType Type = ProgressEventType.Unknown;
		public string Message = string.Empty;
		/// <summary>
		/// The -1 defaults are always replaced by the constructor; the dialog treats a negative
		/// bound as no range given, and the cancel button passes 0 for all three.
		/// </summary>
		public int Progress = -1;
		public int Minimum = -1;
		public int Maximum = -1;

		// constructor
		public ProgressEventArgs(
			ProgressEventType type,
			string message,
			int progress,
			int minimum,
			int maximum
		) {
			// just save into the class fields for access by event subscribers
			this.Type = type;
			this.Message = message;
			this.Progress = progress;
			this.Minimum = minimum;
			this.Maximum = maximum;
		}
	}
	#endregion
}
