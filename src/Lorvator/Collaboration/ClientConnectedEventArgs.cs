/*
 * Carries a participant's connection and its login outcome; Program builds one from a ClientJoin
 * and hands it to SendLoginResult with the result, participant ID and RemoteID filled in.
 */
namespace Lorvator.Collaboration
{
	using System;

	public class ClientConnectedEventArgs : EventArgs
	{
		public ClientConnectedEventArgs(ICommunicationClient client)
		{
			Client = client;
		}

		public ICommunicationClient Client { get; private set; }

		public short RemoteID { get; set; }

		public bool LoginResult { get; set; }

		public string ParticipantID { get; set; }

		public int TestNumber { get; set; }
	}

	public delegate void ClientConnectedHandler(object sender, ClientConnectedEventArgs e);
}
