namespace CollaborationServer.CommunicationsServer.XSockets
{
	/// <summary>
	/// The SetQuestion payload; its image is replaced when a later screenshot is dropped from the queue.
	/// </summary>
	public class SetQuestionMessage
	{
		public SetQuestionMessage(int messageNumber, string id, int slideNumber, string image)
		{
			this.messageNumber = messageNumber;
			this.id = id;
			this.slideNumber = slideNumber;
			this.image = image;
		}

		public int messageNumber { get; private set; }

		public string id { get; private set; }

		public int slideNumber { get; private set; }

		public string image { get; set; }
	}
}
