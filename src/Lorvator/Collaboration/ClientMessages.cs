namespace Lorvator.Collaboration
{
	/// <summary>
	/// A participant's payload; XSocketsServer fills in the participant that sent it.
	/// </summary>
	public interface ICommunicationClientMessage
	{
		ICommunicationClient Client { get; set; }
	}

	public class NextClientMessage : ICommunicationClientMessage
	{
		public ICommunicationClient Client { get; set; }

		// The number of the last queued message the participant has received, 0 for none
		public int PreviousMessageNumber { get; set; }
	}

	public class ClientJoin : ICommunicationClientMessage
	{
		public ICommunicationClient Client { get; set; }

		public string Name { get; set; }
	}

	public class ClientAnswer : ICommunicationClientMessage
	{
		public ICommunicationClient Client { get; set; }

		public string Answer { get; set; }

		// Seconds from PoseQuestion to the answer's arrival; 0 when no question was open
		public float ResponseTime { get; set; }
	}
}
