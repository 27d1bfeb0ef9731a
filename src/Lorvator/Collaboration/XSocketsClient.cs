namespace Lorvator.Collaboration
{
	using XSockets.Core.Common.Globals;

	/// <summary>
	/// A participant known to XSocketsServer, through the controller of its connection.
	/// </summary>
	public class XSocketsClient : ICommunicationClient
	{
		public XSocketsClient(CollaborationController client)
		{
			Client = client;
		}

		public IXSocketController Client { get; private set; }

		// Set for clients (Windows Phone) that need their replies slowed down
		public bool IsFallback { get; set; }

		public string UniqueID { get { return Client.ClientGuid.ToString(); } }

		public string Name { get; set; }
	}
}
