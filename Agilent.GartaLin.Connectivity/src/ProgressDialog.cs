/*
 * Shows a modal window that mirrors a background task's progress. Events arriving on any thread
 * through ReceiveProgressEvent are marshalled to the UI thread with BeginInvoke and routed to the
 * phase, progress, terminating or terminated handlers. User actions travel the other way as
 * CancelRequested and, after the cancel timeout, AbortRequested through SendProgressEvent. Three
 * timers share the form's flags: the display timer keeps the window open for the minimum time, the
 * cancel timer turns a cancel into an abort, and the refractory timer holds back redraws once the
 * bar reaches its maximum. The window closes only after a terminated event has arrived, Load has
 * run and the minimum display time has passed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Agilent.GartaLin.Connectivity
{
	public class ProgressDialog : System.Windows.Forms.Form, IProgressDialog
	{
		// component-implementation details
		private System.Windows.Forms.Button m_cancelButton;
		private System.Windows.Forms.ProgressBar m_progressBar;
		private System.Windows.Forms.Label m_progressLabel;
		private System.Windows.Forms.Timer m_cancelTimer;
		private System.Windows.Forms.Label m_phaseLabel;
		private System.Windows.Forms.Timer m_displayTimer;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.Timer m_refractoryTimer;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		// operation details
		private bool m_formLoadOccurred = false;
		/// <summary>
		/// Set once a Completed, Cancelled or Aborted event arrives; the Load handler and the
		/// display timer check it so that a task which ends early still closes the window as soon
		/// as it may close.
		/// </summary>
		private bool m_progressTerminated = false;
		/// <summary>
		/// True between a terminating or terminated event and the next phase event; while it is
		/// set, progress updates are dropped rather than stored.
		/// </summary>
		private bool m_disableProgressUpdates = false;
		/// <summary>
		/// Copied into the cancel timer's interval on each cancel click, so the designer's 10000 is
		/// always overwritten before that timer runs.
		/// </summary>
		private int m_cancelTimeoutInMs = 10000;
		/// <summary>
		/// Milliseconds the window must stay open after Load, used as the display timer's interval.
		/// </summary>
		private int m_minimumDisplayTimeInMs = 500;
		/// <summary>
		/// Latest progress values received, kept so the refractory timer can draw the newest ones
		/// when it ends; updates arriving during that period overwrite each other here.
		/// </summary>
		private string m_newMessage = null;
		private int m_newProgress = 0;
		private int m_newMin = 0;
		private int m_newMax = 0;

		// default constructor needed for Visual Studio designer
		public ProgressDialog()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		// constructor providing control over initialization
		public ProgressDialog(
			string title,
			string description,
			int minimumDisplayTime,
			int cancelTimeout
		) {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// initialize the dialog contents
			this.Text =					 (title != null)? title: string.Empty;
			// Labels start with the given description or empty so that no resource text shows
			// before the first phase or progress event.
			m_phaseLabel.Text = (description != null)? description: string.Empty;
			m_progressLabel.Text = string.Empty;

			// initialize the progress bar
			m_progressBar.Minimum = 0;
			// Default 0..100 range, replaced by the first progress update that carries a valid
			// minimum and maximum.
			m_progressBar.Maximum = 100;
			m_progressBar.Value = 0;

			// limit the minimum display time as appropriate
			if (minimumDisplayTime < 1) {
				// Times below one are raised to one, the smallest interval a timer accepts.
				minimumDisplayTime = 1;
			}
			if (cancelTimeout < 1) {
				cancelTimeout = 1;
			}

			// save operation details
			m_minimumDisplayTimeInMs = minimumDisplayTime;
			m_cancelTimeoutInMs = cancelTimeout;
		}

		#region Form-Specific Code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ProgressDialog));
			this.m_cancelButton = new System.Windows.Forms.Button();
			this.m_progressBar = new System.Windows.Forms.ProgressBar();
			this.m_progressLabel = new System.Windows.Forms.Label();
			this.m_phaseLabel = new System.Windows.Forms.Label();
			this.m_cancelTimer = new System.Windows.Forms.Timer(this.components);
			this.m_displayTimer = new System.Windows.Forms.Timer(this.components);
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.m_refractoryTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// m_cancelButton
			// 
			this.m_cancelButton.AccessibleDescription = resources.GetString("m_cancelButton.AccessibleDescription");
			this.m_cancelButton.AccessibleName = resources.GetString("m_cancelButton.AccessibleName");
			this.m_cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("m_cancelButton.Anchor")));
			this.m_cancelButton.BackColor = System.Drawing.SystemColors.Control;
			this.m_cancelButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("m_cancelButton.BackgroundImage")));
			this.m_cancelButton.Cursor = System.Windows.Forms.Cursors.Default;
			this.m_cancelButton.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("m_cancelButton.Dock")));
			this.m_cancelButton.Enabled = ((bool)(resources.GetObject("m_cancelButton.Enabled")));
			this.m_cancelButton.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("m_cancelButton.FlatStyle")));
			this.m_cancelButton.Font = ((System.Drawing.Font)(resources.GetObject("m_cancelButton.Font")));
			this.m_cancelButton.Image = ((System.Drawing.Image)(resources.GetObject("m_cancelButton.Image")));
			this.m_cancelButton.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("m_cancelButton.ImageAlign")));
			this.m_cancelButton.ImageIndex = ((int)(resources.GetObject("m_cancelButton.ImageIndex")));
			this.m_cancelButton.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("m_cancelButton.ImeMode")));
			this.m_cancelButton.Location = ((System.Drawing.Point)(resources.GetObject("m_cancelButton.Location")));
			this.m_cancelButton.Name = "m_cancelButton";
			this.m_cancelButton.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("m_cancelButton.RightToLeft")));
			this.m_cancelButton.Size = ((System.Drawing.Size)(resources.GetObject("m_cancelButton.Size")));
			this.m_cancelButton.TabIndex = ((int)(resources.GetObject("m_cancelButton.TabIndex")));
			this.m_cancelButton.Text = resources.GetString("m_cancelButton.Text");
			this.m_cancelButton.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("m_cancelButton.TextAlign")));
			this.m_cancelButton.Visible = ((bool)(resources.GetObject("m_cancelButton.Visible")));
			this.m_cancelButton.Click += new System.EventHandler(this.m_cancelButton_Click);
			// 
			// m_progressBar
			// 
			this.m_progressBar.AccessibleDescription = resources.GetString("m_progressBar.AccessibleDescription");
			this.m_progressBar.AccessibleName = resources.GetString("m_progressBar.AccessibleName");
			this.m_progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("m_progressBar.Anchor")));
			this.m_progressBar.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("m_progressBar.BackgroundImage")));
			this.m_progressBar.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("m_progressBar.Dock")));
			this.m_progressBar.Enabled = ((bool)(resources.GetObject("m_progressBar.Enabled")));
			this.m_progressBar.Font = ((System.Drawing.Font)(resources.GetObject("m_progressBar.Font")));
			this.m_progressBar.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("m_progressBar.ImeMode")));
			this.m_progressBar.Location = ((System.Drawing.Point)(resources.GetObject("m_progressBar.Location")));
			this.m_progressBar.Name = "m_progressBar";
			this.m_progressBar.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("m_progressBar.RightToLeft")));
			this.m_progressBar.Size = ((System.Drawing.Size)(resources.GetObject("m_progressBar.Size")));
			this.m_progressBar.TabIndex = ((int)(resources.GetObject("m_progressBar.TabIndex")));
			this.m_progressBar.Text = resources.GetString("m_progressBar.Text");
			this.m_progressBar.Visible = ((bool)(resources.GetObject("m_progressBar.Visible")));
			// 
			// m_progressLabel
			// 
			this.m_progressLabel.AccessibleDescription = resources.GetString("m_progressLabel.AccessibleDescription");
			this.m_progressLabel.AccessibleName = resources.GetString("m_progressLabel.AccessibleName");
			this.m_progressLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("m_progressLabel.Anchor")));
			this.m_progressLabel.AutoSize = ((bool)(resources.GetObject("m_progressLabel.AutoSize")));
			this.m_progressLabel.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("m_progressLabel.Dock")));
			this.m_progressLabel.Enabled = ((bool)(resources.GetObject("m_progressLabel.Enabled")));
			this.m_progressLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_progressLabel.Font = ((System.Drawing.Font)(resources.GetObject("m_progressLabel.Font")));
			this.m_progressLabel.Image = ((System.Drawing.Image)(resources.GetObject("m_progressLabel.Image")));
			this.m_progressLabel.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("m_progressLabel.ImageAlign")));
			this.m_progressLabel.ImageIndex = ((int)(resources.GetObject("m_progressLabel.ImageIndex")));
			this.m_progressLabel.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("m_progressLabel.ImeMode")));
			this.m_progressLabel.Location = ((System.Drawing.Point)(resources.GetObject("m_progressLabel.Location")));
			this.m_progressLabel.Name = "m_progressLabel";
			this.m_progressLabel.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("m_progressLabel.RightToLeft")));
			this.m_progressLabel.Size = ((System.Drawing.Size)(resources.GetObject("m_progressLabel.Size")));
			this.m_progressLabel.TabIndex = ((int)(resources.GetObject("m_progressLabel.TabIndex")));
			this.m_progressLabel.Text = resources.GetString("m_progressLabel.Text");
			this.m_progressLabel.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("m_progressLabel.TextAlign")));
			this.m_progressLabel.Visible = ((bool)(resources.GetObject("m_progressLabel.Visible")));
			// 
			// m_phaseLabel
			// 
			this.m_phaseLabel.AccessibleDescription = resources.GetString("m_phaseLabel.AccessibleDescription");
			this.m_phaseLabel.AccessibleName = resources.GetString("m_phaseLabel.AccessibleName");
			this.m_phaseLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("m_phaseLabel.Anchor")));
			this.m_phaseLabel.AutoSize = ((bool)(resources.GetObject("m_phaseLabel.AutoSize")));
			this.m_phaseLabel.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("m_phaseLabel.Dock")));
			this.m_phaseLabel.Enabled = ((bool)(resources.GetObject("m_phaseLabel.Enabled")));
			this.m_phaseLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.m_phaseLabel.Font = ((System.Drawing.Font)(resources.GetObject("m_phaseLabel.Font")));
			this.m_phaseLabel.Image = ((System.Drawing.Image)(resources.GetObject("m_phaseLabel.Image")));
			this.m_phaseLabel.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("m_phaseLabel.ImageAlign")));
			this.m_phaseLabel.ImageIndex = ((int)(resources.GetObject("m_phaseLabel.ImageIndex")));
			this.m_phaseLabel.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("m_phaseLabel.ImeMode")));
			this.m_phaseLabel.Location = ((System.Drawing.Point)(resources.GetObject("m_phaseLabel.Location")));
			this.m_phaseLabel.Name = "m_phaseLabel";
			this.m_phaseLabel.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("m_phaseLabel.RightToLeft")));
			this.m_phaseLabel.Size = ((System.Drawing.Size)(resources.GetObject("m_phaseLabel.Size")));
			this.m_phaseLabel.TabIndex = ((int)(resources.GetObject("m_phaseLabel.TabIndex")));
			this.m_phaseLabel.Text = resources.GetString("m_phaseLabel.Text");
			this.m_phaseLabel.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("m_phaseLabel.TextAlign")));
			this.m_phaseLabel.Visible = ((bool)(resources.GetObject("m_phaseLabel.Visible")));
			// 
			// m_cancelTimer
			// 
			this.m_cancelTimer.Interval = 10000;
			this.m_cancelTimer.Tick += new System.EventHandler(this.m_cancelTimer_Tick);
			// 
			// m_displayTimer
			// 
			this.m_displayTimer.Tick += new System.EventHandler(this.m_displayTimer_Tick);
			// 
			// pictureBox2
			// 
			this.pictureBox2.AccessibleDescription = resources.GetString("pictureBox2.AccessibleDescription");
			this.pictureBox2.AccessibleName = resources.GetString("pictureBox2.AccessibleName");
			this.pictureBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("pictureBox2.Anchor")));
			this.pictureBox2.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pictureBox2.BackgroundImage")));
			this.pictureBox2.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("pictureBox2.Dock")));
			this.pictureBox2.Enabled = ((bool)(resources.GetObject("pictureBox2.Enabled")));
			this.pictureBox2.Font = ((System.Drawing.Font)(resources.GetObject("pictureBox2.Font")));
			this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
			this.pictureBox2.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("pictureBox2.ImeMode")));
			this.pictureBox2.Location = ((System.Drawing.Point)(resources.GetObject("pictureBox2.Location")));
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("pictureBox2.RightToLeft")));
			this.pictureBox2.Size = ((System.Drawing.Size)(resources.GetObject("pictureBox2.Size")));
			this.pictureBox2.SizeMode = ((System.Windows.Forms.PictureBoxSizeMode)(resources.GetObject("pictureBox2.SizeMode")));
			this.pictureBox2.TabIndex = ((int)(resources.GetObject("pictureBox2.TabIndex")));
			this.pictureBox2.TabStop = false;
			this.pictureBox2.Text = resources.GetString("pictureBox2.Text");
			this.pictureBox2.Visible = ((bool)(resources.GetObject("pictureBox2.Visible")));
			// 
			// m_refractoryTimer
			// 
			this.m_refractoryTimer.Interval = 200;
			this.m_refractoryTimer.Tick += new System.EventHandler(this.m_refractoryTimer_Tick);
			// 
			// ProgressDialog
			// 
			this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
			this.AccessibleName = resources.GetString("$this.AccessibleName");
			this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackColor = System.Drawing.Color.WhiteSmoke;
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
			this.ControlBox = false;
			this.Controls.Add(this.pictureBox2);
			this.Controls.Add(this.m_phaseLabel);
			this.Controls.Add(this.m_progressLabel);
			this.Controls.Add(this.m_progressBar);
			this.Controls.Add(this.m_cancelButton);
			this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.MaximizeBox = false;
			this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
			this.MinimizeBox = false;
			this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
			this.Name = "ProgressDialog";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.ShowInTaskbar = false;
			this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
			this.Text = resources.GetString("$this.Text");
			this.Load += new System.EventHandler(this.ProgressDialog_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Runs while ShowDialog opens the window; m_formLoadOccurred is set last, telling
		/// ProgressTerminated that from now on it may close the form itself.
		/// </summary>
		private void ProgressDialog_Load(object sender, System.EventArgs e)
		{
			// terminate the process immediately if the underlying processing terminated prior to load
			if (m_progressTerminated) {
				// A terminated event that came before Load could not close the window, so it is
				// closed here instead.
				Close();
			}

			// ensure that the dialog displays for the minimum amount of time
			m_displayTimer.Interval = m_minimumDisplayTimeInMs;
			// Until this timer ticks, ProgressTerminated leaves the window open; the tick closes
			// it if termination has already come.
			m_displayTimer.Enabled = true;

			// note that we've finished all of the initial loading
			m_formLoadOccurred = true;
		}

		/// <summary>
		/// The cancel request reaches subscribers synchronously on the UI thread; the timer then
		/// starts, and if nothing disables it, it sends an abort request.
		/// </summary>
		private void m_cancelButton_Click(object sender, System.EventArgs e)
		{
			// initiate the cancel, then set a timeout for forcing the abort if it takes too long
			this.OnProgressEvent(new ProgressEventArgs(ProgressEventType.CancelRequested, null, 0, 0, 0));
			// Setting Interval on every click restarts the countdown, e.g. 10000 ms from the
			// latest click.
			m_cancelTimer.Interval = m_cancelTimeoutInMs;
			m_cancelTimer.Enabled = true;
		}

		private void m_cancelTimer_Tick(object sender, System.EventArgs e)
		{
			// stop this timer, and then initiate the forced abort
			m_cancelTimer.Enabled = false;
			// The timer is disabled first so each cancel click produces at most one abort request
			// rather than one per interval.
			this.OnProgressEvent(new ProgressEventArgs(ProgressEventType.AbortRequested, null, 0, 0, 0));
		}

		private void m_displayTimer_Tick(object sender, System.EventArgs e)
		{
			// stop this timer -- close if the progress dialog already terminated
			m_displayTimer.Enabled = false;
			// If termination has not come yet, ProgressTerminated will later find this timer
			// disabled and close the window itself.
			if (m_progressTerminated) {
				Close();
			}
		}

		private void m_refractoryTimer_Tick(object sender, System.EventArgs e)
		{
			// stop this timer -- update to the latest progress received
			m_refractoryTimer.Enabled = false;
			// Draws the last values stored during the refractory period; updates received
			// meanwhile are never shown on their own.
			UpdateProgressNow(m_newMessage, m_newProgress, m_newMin, m_newMax);
		}
		#endregion

		#region IProgressDialog Members

		#region Protected Methods

		// these delegates allow for cross-thread calls to the UI
		private delegate void DelegateForPhaseDescription(string description);
		private delegate void DelegateForProgressTerminated(string message);
		private delegate void DelegateForProgressTerminating(string message);
		private delegate void DelegateForProgressUpdate(string message, int progress, int min, int max);
		private delegate void DelegateForReceiveProgressEvent(object sender, ProgressEventArgs e);

		#endregion

		#region Subscriptions

		// delegate receiving events
		public void ReceiveProgressEvent(object sender, ProgressEventArgs e) {
			// check for the need to invoke the desired operation on another thread
			if (this.InvokeRequired){
				// create the delegate and invoke it
				DelegateForReceiveProgressEvent method = new DelegateForReceiveProgressEvent(ReceiveProgressEvent);
				// BeginInvoke queues the same call on the UI thread and returns at once, so the
				// worker never waits for the UI; the queued call then takes the routing branch
				// below.
				this.BeginInvoke(method, new object[] {sender, e});
				return;
			}

			// route the event to the appropriate method
			switch (e.Type) {
				case ProgressEventType.Phase:
					PhaseDescription(e.Message);
					break;
				case ProgressEventType.Progress:
					ProgressUpdate(e.Message, e.Progress, e.Minimum, e.Maximum);
					break;
				// Cancelling and Aborting only freeze the display; Completed, Cancelled and
				// Aborted also end the dialog.
				case ProgressEventType.Cancelling:
				case ProgressEventType.Aborting:
					ProgressTerminating(e.Message);
					break;
				case ProgressEventType.Completed:
				case ProgressEventType.Cancelled:
				case ProgressEventType.Aborted:
					ProgressTerminated(e.Message);
					break;
				default:					// will not occur
					break;
			}
		}

		// event declaration
		public event ProgressEventHandler SendProgressEvent;

		// method to publish the associated event
		public void OnProgressEvent(ProgressEventArgs e) {
			// let every subscriber know about the event
			if (SendProgressEvent != null) {
				// Subscribers run synchronously on the caller's thread, which for the cancel
				// button and the cancel timer is the UI thread.
				SendProgressEvent(this, e);
			}
		}

		#endregion

		#region State Transitions

		// show the progress bar
		public void ShowProgress() {
			// force the dialog to appear in the center of its parent
			this.StartPosition = FormStartPosition.CenterParent;

			// use an hourglass for the cursor when loading the dialog
			Cursor oldCursor = System.Windows.Forms.Cursor.Current;
			// ShowDialog blocks until Close is called, so the cursor captured here is restored
			// only after the window has closed.
			this.Cursor = Cursors.WaitCursor;

			// now show the dialog
			ShowDialog();

			// restore the original cursor
			this.Cursor = oldCursor;
		}

		#endregion

		#region Event Handlers

		// describe the current processing phase
		private void PhaseDescription(string description) {
			// check for the need to invoke the desired operation on another thread
			if (this.InvokeRequired) {
				// create the delegate and invoke it
				DelegateForPhaseDescription method = new DelegateForPhaseDescription(PhaseDescription);
				this.BeginInvoke(method, new object[] {description});
				return;
			}

			// update the name of the phase if a new one was provided
			if (description != null && description != string.Empty) {
				// A null or empty description keeps the previous phase text.
				m_phaseLabel.Text = description;
			}

			// enable progress updates when this occurs, in case they were disabled
			m_disableProgressUpdates = false;

			// update the display if the form has already been rendered
			if (this.Visible) {
				// A new phase re-enables updates frozen by a terminating event; Refresh repaints
				// at once but only after the window is shown.
				Refresh();
			}
		}

		// process a progress update
		private void ProgressUpdate(string message, int progress, int min, int max) {
			// check for the need to invoke the desired operation on another thread
			if (this.InvokeRequired) {
				// create the delegate and invoke it
				DelegateForProgressUpdate method = new DelegateForProgressUpdate(ProgressUpdate);
				this.BeginInvoke(method, new object[] {message, progress, min, max});
				return;
			}

			// update the UI only if the progress display is enabled (not guaranteed on UI thread)
			if (!m_disableProgressUpdates) {
				// save the desired display values for processing later
				m_newMessage = message;
				// Values are stored even while the refractory timer runs, so its tick can apply
				// the newest ones.
				m_newProgress = progress;
				m_newMin = min;
				m_newMax = max;

				// update now if there is no refractory period in effect
				if (!m_refractoryTimer.Enabled) {
					// update the UI
					UpdateProgressNow(message, progress, min, max);
				}
			}

			// update the display if the form has been rendered
			if (this.Visible) {
				Refresh();
			}
		}

		// handle the notification that progress is being terminated to return control
		private void ProgressTerminating(string message) {
			// check for the need to invoke the desired operation on another thread
			if (this.InvokeRequired) {
				// create the delegate and invoke it
				DelegateForProgressTerminating method = new DelegateForProgressTerminating(ProgressTerminating);
				this.BeginInvoke(method, new object[] {message});
				return;
			}

			// update the progress label to indicate that the refresh will be terminating prematurely
			if (message != null && message != string.Empty) {
				// Disabling updates and the cancel button freezes the display on this message; a
				// cancel timer already running is not stopped here and can still send an abort.
				m_progressLabel.Text = message;
			}

			// disable progress updates to avoid annoying any waiting process
			m_disableProgressUpdates = true;

			// stop recognizing requests to cancel
			m_cancelButton.Enabled = false;

			// update the display if the form has been rendered
			if (this.Visible) {
				Refresh();
			}
		}

		// handle the notification that progress has terminated to return control
		private void ProgressTerminated(string message) {
			// check for the need to invoke the desired operation on another thread
			if (this.InvokeRequired) {
				// create the delegate and invoke it
				DelegateForProgressTerminated method = new DelegateForProgressTerminated(ProgressTerminated);
				this.BeginInvoke(method, new object[] {message});
				return;
			}

			// update the progress label to indicate why the refresh was terminated
			if (message != null && message != string.Empty) {
				m_progressLabel.Text = message;
			}

			// disable progress updates to avoid annoying any waiting process
			m_disableProgressUpdates = true;

			// note that progress has been terminated
			m_progressTerminated = true;
			m_cancelTimer.Enabled = false;

			// update the display if the form has been rendered
			if (this.Visible) {
				Refresh();
			}

			// exit the process immediately if the dialog load has occurred and the display timer hasn't engaged
			if (m_formLoadOccurred && !m_displayTimer.Enabled) {
				// Closes only when Load has run and the display timer has already ticked;
				// otherwise Load or the display timer's tick closes the window, so it always stays
				// open at least the minimum display time.
				Close();
			}
		}

		// update progress UI
		private void UpdateProgressNow(string message, int progress, int min, int max) {
			// update the progress label to the new value if one was provided
			if (message != null && message != string.Empty) {
				m_progressLabel.Text = message;
			}

			// update the progress minimum and maximum if both were provided and are valid
			if (min > -1 && max > -1 && max > min) {
				// Runs only when min is at least 0 and max is above it, so the -1 defaults or
				// equal bounds leave the range alone. A new range resets the bar about a tenth of
				// the way in: for 0..200 the value becomes 0 + (int)(0.1 * 200) + 1 = 21, even if
				// it was further along before.
				m_progressBar.Minimum = min;
				m_progressBar.Maximum = max;

				// force progress value to exceed the minimum slightly if it needs to
				double interval = (m_progressBar.Maximum - m_progressBar.Minimum);
				m_progressBar.Value = m_progressBar.Minimum + (int)(0.1 * interval) + 1;
			}

			// update the progress bar if the information is valid
			if (progress > m_progressBar.Minimum && progress <= m_progressBar.Maximum) {
				// update the progress value in the control
				if (!m_progressBar.Visible) {
					// Only progress strictly above the minimum and no higher than the maximum
					// reaches here; a progress equal to the minimum is ignored.
					m_progressBar.Visible = true;
				}
				// The bar only moves forward: a progress of 10 on a 0..200 bar already at 21
				// leaves it at 21.
				if (m_progressBar.Value < progress) {
					m_progressBar.Value = progress;
				}

				// engage a refractory period if processing has concluded
				if (m_progressBar.Value == m_progressBar.Maximum) {
					// Reaching the maximum starts a 200 ms pause during which ProgressUpdate only
					// stores values; the tick then applies the latest ones and starts another
					// pause if they are at the maximum too.
					m_refractoryTimer.Enabled = true;
				}
			}
		}

		#endregion

		#endregion
	}
}
