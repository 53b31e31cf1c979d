namespace Agilent.GartaLin.Connectivity
{
	using System.Windows.Forms;

	/// <summary>
	/// Interface of a dialog that shows the progress of an action.
	/// </summary>
	public interface IProgressDialog
	{
		/// <summary>
		/// THis is the event that the owner listens to to find out status
		/// </summary>
		event ProgressEventHandler SendProgressEvent;

		/// <summary>
		/// Status Handler
		/// </summary>
		/// <param name="sender">Owner object</param>
		/// <param name="e">Event Arg</param>
		/// <remarks>This is the method that will be called by the action progress sender to notify this dialog that there is a status update</remarks>
		void ReceiveProgressEvent(object sender, ProgressEventArgs e);

		/// <summary>
		/// This event is fired whenever the action progress has an event to notify listenters.
		/// </summary>
		/// <param name="e">Event argument.</param>
		void OnProgressEvent(ProgressEventArgs e);

		/// <summary>
		/// Shows the progress dialog
		/// </summary>
		void ShowProgress();
	}

}
