namespace Lorvator.Collaboration
{
	using System;

	/// <summary>
	/// The participant frames that CollaborationController passes on, by their event names.
	/// </summary>
	public enum CollaborationCommand
	{
		ClientReady,
		NextClientMessage,
		ClientJoin,
		ClientAnswer,
	}

	public class CollaborationEventArgs : EventArgs
	{
		public CollaborationEventArgs(CollaborationCommand command, object value)
		{
			Command = command;
			Value = value;
		}

		public CollaborationCommand Command { get; private set; }

		// The frame's payload: a NextClientMessage, ClientJoin or ClientAnswer; null for ClientReady
		public object Value { get; private set; }
	}

	public delegate void CollaborationEventHandler(object sender, CollaborationEventArgs e);
}
