using System;
using System.Collections.Generic;

namespace Agilent.GartaLin.Connectivity
{
	using System;

	/// <summary>
	/// Undo stack events
	/// </summary>
	public enum UndoStackEventType : int
	{
		/// <summary>
		/// Unknown
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// Stack Empty
		/// </summary>
		StackEmpty = 1,
	}

	public delegate void UndoStackEventHandler(
		object sender,
		UndoStackEventArgs e);

	/// <summary>
	/// Undo stack event
	/// </summary>
	public class UndoStackEventArgs : EventArgs
	{
		/// <summary>
		/// The undo stack event type
		/// </summary>
		private UndoStackEventType m_eventType = UndoStackEventType.Unknown;

		/// <summary>
		/// The undo stack event payload
		/// </summary>
		private object m_eventPayload = null;

		/// <summary>
		/// Public contructor
		/// </summary>
		/// <param name="type">Event type</param>
		/// <param name="payload">Event payload</param>
		public UndoStackEventArgs(UndoStackEventType type, object payload)
		{
			m_eventType = type;
			m_eventPayload = payload;
		}

		/// <summary>
		/// Gets event type
		/// </summary>
		public UndoStackEventType EventType 
		{
			get
			{
				return m_eventType;
			}
		}

		/// <summary>
		/// Gets event payload.
		/// The contextual controller that is handling the event should
		/// upcast the event payload accordingly.
		/// </summary>
		public object EventPayload
		{
			get
			{
				return m_eventPayload;
			}
		}
	}

}
