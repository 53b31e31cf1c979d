using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.GartaLin.Connectivity
{
	using System;
	using System.Collections;

	public class UndoStack
	{
		/// <summary>
		/// The undo stack
		/// </summary>
		private Stack m_stack = null;

		/// <summary>
		/// Flag to disable stack
		/// </summary>
		private bool m_disableStack = false;

		/// <summary>
		/// Public constructor
		/// </summary>
		public UndoStack()
		{
			m_stack = new Stack();
		}

		/// <summary>
		/// Gets the number of undo actions currently in the stack
		/// </summary>
		public int Count
		{
			get
			{
				return m_stack.Count;
			}
		}

		/// <summary>
		/// Event to handle undo stack events
		/// </summary>
		public event UndoStackEventHandler SendUndoStackEvent;

		/// <summary>
		/// Pushes an undo action onto the stack
		/// </summary>
		public void Push(UndoAction undoAction)
		{
			// Validate the undo action
			if(undoAction == null)
			{
				return;
			}
			// Ignore no info undo actions
			if(undoAction.Action == UndoActionType.Unknown)
			{
				return;
			}
			// Add undo action to the stack
			m_stack.Push(undoAction);
		}

		/// <summary>
		/// Pops an undo action off the stack
		/// </summary>
		/// <returns>The top undo action</returns>
		public UndoAction Pop()
		{
			UndoAction undoAction = null;
			if(m_stack.Count > 0)
			{
				undoAction = (UndoAction)m_stack.Pop();
			}
			return undoAction;
		}

		/// <summary>
		/// Peeks the top undo action
		/// </summary>
		/// <returns>The top undo action</returns>
		public UndoAction Peek()
		{
			UndoAction undoAction = null;
			if(m_stack.Count > 0)
			{
				undoAction = (UndoAction)m_stack.Peek();
			}
			return undoAction;
		}

		/// <summary>
		/// Records the begin marker in the undo stack.
		/// </summary>
		public void RecordUndoBegin()
		{
			Push(new UndoAction(UndoActionType.BeginMarker, null, null));
		}

		/// <summary>
		/// Records the end merker in the undo stack
		/// </summary>
		public void RecordUndoEnd()
		{
			UndoAction top = Peek();
			if(top != null && top.Action == UndoActionType.BeginMarker)
			{
				Pop();
				return;
			}
			Push(new UndoAction(UndoActionType.EndMarker, null, null));
		}

		/// <summary>
		/// Records the undo action in the undo stack
		/// </summary>
		/// <param name="undoAction">The undo action</param>
		public void RecordUndoAction(UndoAction undoAction)
		{
			if(m_disableStack)
			{
				return;
			}
			Push(undoAction);
		}

		/// <summary>
		/// Pops the last record from the stack and undoes it.  Executes the undo
		/// until it gets to either the begin marker or end marker.
		/// </summary>
		public void Undo()
		{
			UndoAction undoAction;
			// Disable the undo stack
			m_disableStack = true;
			// Pop the top undo action
			undoAction = Pop();
			if(undoAction == null)
			{
				OnUndoStackEvent(new UndoStackEventArgs(UndoStackEventType.StackEmpty, null));
				m_disableStack = false;
				return;
			}
			// if undo, then undo the single recorded action
			if(undoAction.Action == UndoActionType.Undo)
			{
				PerformUndoAction(undoAction);
				// Check to see if stack is at the bottom
				if(Peek() == null)
				{
					OnUndoStackEvent(new UndoStackEventArgs(UndoStackEventType.StackEmpty, null));
				}
				m_disableStack = false;
				return;
			}
			// if end then, loop until we reach begin (or end)
			if(undoAction.Action == UndoActionType.EndMarker)
			{
				bool reachedEnd = false;
				while(reachedEnd == false)
				{
					undoAction = Pop();
					if(undoAction == null)
					{
						reachedEnd = true;
					}
					else if(undoAction.Action == UndoActionType.Undo) 
					{
						PerformUndoAction(undoAction);
					}
					else if(undoAction.Action == UndoActionType.BeginMarker) 
					{
						reachedEnd = true;
					}
					else if(undoAction.Action == UndoActionType.EndMarker)
					{
						Push(undoAction);
						reachedEnd = true;
					}
				}
				// Check to see if stack is at the bottom
				if(Peek() == null)
				{
					OnUndoStackEvent(new UndoStackEventArgs(UndoStackEventType.StackEmpty, null));
				}
				m_disableStack = false;
			}
			m_disableStack = false;
		}

		/// <summary>
		/// Clears the stack
		/// </summary>
		public void Clear()
		{
			m_stack.Clear();
			OnUndoStackEvent(new UndoStackEventArgs(UndoStackEventType.StackEmpty, null));
		}

		/// <summary>
		/// Fires an undo stack event
		/// </summary>
		/// <param name="e">The undo stack event</param>
		private void OnUndoStackEvent(UndoStackEventArgs e)
		{
			if(SendUndoStackEvent != null) 
			{
				// Notify all listeners
				SendUndoStackEvent(this, e);
			}
		}

		/// <summary>
		/// This method performs an undo action using the Handler.Invoke routine
		/// </summary>
		/// <param name="undoAction">The Undo action</param>
		private void PerformUndoAction(UndoAction undoAction)
		{
			// Validate the undo action
			if(undoAction == null)
			{
				return;
			}
			// Ignore non undo actions
			if(undoAction.Action != UndoActionType.Undo)
			{
				return;
			}
			// Ignore if no handler
			if(undoAction.Handler == null)
			{
				return;
			}
			// Send the request to the owner for undo
			undoAction.Handler.Invoke(undoAction.Payload);
		}
	}
}
