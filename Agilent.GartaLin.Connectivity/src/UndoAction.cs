using System;

namespace Agilent.GartaLin.Connectivity
{
	using System;

	/// <summary>
	/// An undo action object
	/// </summary>
	public class UndoAction
	{
		/// <summary>
		/// The undo action type
		/// </summary>
		private UndoActionType m_action = UndoActionType.Unknown;

		/// <summary>
		/// The undo action handler delegate
		/// </summary>
		private UndoActionHandler m_handler = null;

		/// <summary>
		/// The undo action payload
		/// </summary>
		private object m_payload = null;

		/// <summary>
		/// Public constructor
		/// </summary>
		/// <param name="action">Action type</param>
		/// <param name="payload">Undo action payload</param>
		/// <param name="handler">Undo action handler</param>
		public UndoAction(UndoActionType action, object payload, UndoActionHandler handler)
		{
			m_action = action;
			m_handler = handler;
			m_payload = payload;
		}

		/// <summary>
		/// Gets the undo action type
		/// </summary>
		public UndoActionType Action
		{
			get
			{
				return m_action;
			}
		}

		/// <summary>
		/// Gets the undo action handler
		/// </summary>
		public UndoActionHandler Handler
		{
			get
			{
				return m_handler;
			}
		}


		/// <summary>
		/// Gets the undo action payload
		/// </summary>
		public object Payload
		{
			get
			{
				return m_payload;
			}
		}

	}

	/// <summary>
	/// Undo action types
	/// </summary>
	public enum UndoActionType : int
	{
		/// <summary>
		/// Unknown
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// Undo action request
		/// </summary>
		Undo = 1,
		/// <summary>
		/// Undo action begin group marker
		/// </summary>
		BeginMarker = 2,
		/// <summary>
		/// Undo action end group marker
		/// </summary>
		EndMarker,
	}

	public delegate void UndoActionHandler(
		object PayLoad);

}
