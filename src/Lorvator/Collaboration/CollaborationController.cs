namespace Lorvator.Collaboration
{
	using System;
	using Newtonsoft.Json;
	using XSockets.Core.Common.Socket.Event.Interface;
	using XSockets.Core.XSocket;

	/// <summary>
	/// One participant's connection to ws://HOST:PORT/CollaborationController. Its frames ClientReady,
	/// NextClientMessage, ClientJoin and ClientAnswer are raised as CollaborationEvent.
	/// </summary>
	public class CollaborationController : XSocketController
	{
		public event CollaborationEventHandler CollaborationEvent;

		public ICommunicationServer Server { get; set; }

		// True from a queued message sent on request until the participant is told noMoreMessages
		public bool Busy { get; set; }

		public int LastSentMessageNumber { get; set; }

		public short RemoteID { get; set; }

		public override void OnMessage(ITextArgs textArgs)
		{
			object value;

			switch (textArgs.@event)
			{
			case "ClientReady":
				value = null;
				break;
			case "NextClientMessage":
				value = JsonConvert.DeserializeObject<NextClientMessage>(textArgs.data);
				break;
			case "ClientJoin":
				value = JsonConvert.DeserializeObject<ClientJoin>(textArgs.data);
				break;
			case "ClientAnswer":
				value = JsonConvert.DeserializeObject<ClientAnswer>(textArgs.data);
				break;
			default:
				return;
			}

			CollaborationCommand command = (CollaborationCommand)Enum.Parse(typeof(CollaborationCommand), textArgs.@event);

			if (CollaborationEvent != null)
				CollaborationEvent(this, new CollaborationEventArgs(command, value));
		}
	}
}
