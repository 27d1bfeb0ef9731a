/*
 * Runs a WebSocket server for a live presentation: it registers each connecting collaboration
 * controller, answers its ClientReady handshake, and then sends it presentation, question and
 * screenshot messages. Presenter-side calls add numbered messages to a shared queue and push each
 * one at once to every client that has already caught up. Other clients pull the rest one at a
 * time with NextClientMessage requests. The client list, the queue, the session ID and the current
 * question are shared by all these paths, and many sends are posted to the thread that built the
 * server. The expected order is construct, Start, StartPresentation, then the question calls, and
 * finally EndPresentation, which closes all clients after a short delay.
 */
namespace Lorvator.Collaboration
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing.Imaging;
	using System.Threading;
	using System.Windows.Forms;
	using System.Xml.Linq;
	using XSockets.Core.Common.Configuration;
	using XSockets.Core.Common.Globals;
	using XSockets.Core.Common.Socket.Event.Arguments;
	using XSockets.Core.Common.Socket.Event.Interface;
	using XSockets.Core.Configuration;
	using XSockets.Core.XSocket.Helpers;
	using XSockets.Plugin.Framework;
    using XSockets.Plugin.Framework.Exceptions;
	using Lorvator.Data;
	using Lorvator.Data.Answers;
	using Lorvator.Languages;
	using Lorvator.Logging;
	using Lorvator.Shared;
	
	/// <summary>
	/// Registered clients are always XSocketsClient instances, and the loops below cast every list
	/// entry to that type.
	/// </summary>
	public class XSocketsServer : ICommunicationServer
	{
		#region Private Fields

		/// <summary>
		/// Server container obtained from the plugin framework in the constructor. Start, Stop and
		/// RestartServer start and stop its listeners.
		/// </summary>
		private XSockets.Core.Common.Socket.IXSocketServerContainer xsocket;
		
		/// <summary>
		/// Guards Add and Remove on clients. Lookups and broadcasts work on copies of the list
		/// instead of taking this lock.
		/// </summary>
		private object thisLock = new object();

		// For safety, pull the graphics of the host process to this thread
		private Control invoker = new Control();

		/// <summary>
		/// One entry per controller that passed the ClientReady checks. Entries are removed on
		/// close and cleared when the end-presentation timer fires.
		/// </summary>
		private List<ICommunicationClient> clients;
		
		// Message management
		private MessageQueue messageQueue = new MessageQueue();
		
		/// <summary>
		/// Queue numbers of the latest tracked messages of each kind, with 0 meaning none is
		/// tracked. They let each new message of a kind replace or locate the previous one.
		/// </summary>
		private int poseQuestionMessageNumber;
		private int pauseQuestionMessageNumber;
		private int setQuestionMessageNumber;
		private int updateScreenShotMessageNumber;

		// Presentation and question data related to ther server
		private string lastScreenShotBase64Image = string.Empty;
		/// <summary>
		/// Null while no presentation runs, which makes IsCollaborationPresentation false and sends
		/// new clients a NoPresentation reply.
		/// </summary>
		private PresentationSettings presentationSettings;
		private BasePresentation presentation;
		private XElement presentationXML;
		/// <summary>
		/// Independent copy of the latest question, made by UpdateCurrentQuestioAndScreenshot.
		/// Screenshot updates refresh its HighQualityImage.
		/// </summary>
		private Question currentQuestion;

		// Data that identifies uniquely a session and participants
		private string presenterAppName = string.Empty;
		private Guid presenterAppID = Guid.Empty;
		/// <summary>
		/// Regenerated by each broadcast StartPresentation. A ClientReady that carries a different
		/// non-empty ID is refused as belonging to an ended session.
		/// </summary>
		private Guid sessionID = Guid.Empty;

		#region Computing response times

		/// <summary>
		/// MinValue means no question is live, either never posed or paused. In that state queued
		/// PoseQuestion messages are skipped and answers get no ResponseTime.
		/// </summary>
		private DateTime poseTime = DateTime.MinValue;
		/// <summary>
		/// Time of the last broadcast. SetQuestion compares against it to decide whether to send at
		/// once or through the staggered path.
		/// </summary>
		private DateTime lastMessageTime = DateTime.MinValue;

		#endregion Computing response times

		#region Events

		/// <summary>
		/// Receives every client command other than ClientReady and NextClientMessage, which this
		/// class handles itself.
		/// </summary>
		public event CollaborationEventHandler CollaborationEvent;
		public event ClientConnectedHandler ClientConnected;
		public event ClientConnectedHandler ClientDisconnected;
		public event ClientConnectedHandler ClientReconnected;

		#endregion Events

		#region End Presentation Timer management

		/// <summary>
		/// One-shot timer created by EndPresentation. Its callback closes all clients and then
		/// signals endPresentationARE.
		/// </summary>
		private System.Threading.Timer endPresentationTimer;
		/// <summary>
		/// Lets the finalizer wait until the end-presentation timer callback has finished.
		/// </summary>
		private AutoResetEvent endPresentationARE;

		#endregion End Presentation Timer management

		// true when clients are not allowed to log in
		private bool clientLoginsDisabled = false;

		// maximum number of client
		private int clientLimit = 0;

		#endregion Private fields

		#region Constructors

		/// <summary>
		/// Port 8081 is also used when the other constructor receives 0.
		/// </summary>
		public XSocketsServer() : this(8081)
		{
		}

		/// <summary>
		/// Creating the control here binds every later invoker.BeginInvoke to this constructing
		/// thread, so that thread must keep processing messages for the posted sends to run.
		/// </summary>
		public XSocketsServer(int communicationsPort)
		{
			// Get the graphics context of the entire process
			invoker.CreateControl();

			this.clients = new List<ICommunicationClient>();

			if (communicationsPort == 0) {
				communicationsPort = 8081;
			}
			
			Port = communicationsPort;

			// Export failures are written to the trace and rethrown, so no server object exists
			// without a container.
			try {
				xsocket = Composable.GetExport<XSockets.Core.Common.Socket.IXSocketServerContainer>();
			}
			catch (CompositionException ce)
			{	
				Trace.WriteLine(ce.CustomMessage);
				Trace.WriteLine(ce.StackTrace);
				throw;
			}
			catch (System.Exception excp)
			{
				Trace.WriteLine(excp.ToString());
				throw;
			}

			xsocket.OnError += new EventHandler<OnErrorArgs>(xsocket_OnError);
		}

		private void xsocket_OnError(object sender, OnErrorArgs e)
		{
			Trace.WriteLine("xsocket_OnError: " + e.Exception.ToString() + "; message: " + e.Message);
		}

		/// <summary>
		/// Waits at most 5000 ms for a pending end-presentation callback to signal before disposing
		/// the event.
		/// </summary>
		~XSocketsServer()
		{
			if (endPresentationARE != null) {
				endPresentationARE.WaitOne(5000);
				endPresentationARE.Dispose();
			}
		}

		protected virtual void OnCollaborationEvent(CollaborationEventArgs e)
		{
			if (CollaborationEvent != null)
				CollaborationEvent(this, e);
		}
		#endregion Constructors

		#region Property

		public int Port { get; set; }
		
		public List<ICommunicationClient> Clients { get { return clients; } }

		#endregion Property

		#region Utility

		/// <summary>
		/// Listeners are started before the connection handler is attached, so a controller that
		/// connects in between is not hooked.
		/// </summary>
		public void Start()
		{
			StartXSocketServer();

			xsocket.OnServerClientConnection += new System.EventHandler<XSockets.Core.Common.Socket.Event.Arguments.OnClientConnectArgs>(xsocket_OnServerClientConnection);

			Trace.WriteLine("xsockets running on: " + Port);
		}

		private System.Collections.Generic.List<XSockets.Core.Common.Configuration.IConfigurationSetting> StartXSocketServer()
		{
			var xsettings = new System.Collections.Generic.List<XSockets.Core.Common.Configuration.IConfigurationSetting>();

			List<IPAddressInfo> ipAddressInfos = CollaborationServer.GetLocalIPAddressInfos();

			foreach (IPAddressInfo ipAddressInfo in ipAddressInfos)
			{
				string ipAddress = ipAddressInfo.Address;

				System.Uri serverURI = this.GetUri("ws://" + ipAddress + ":" + Port);

				xsettings.Add(new XSockets.Core.Configuration.ConfigurationSetting(serverURI.ToString()));
			}
			try
			{
                xsocket.StartServers(true, false, xsettings);
			}
			catch (System.Net.Sockets.SocketException se)
			{
				System.Diagnostics.Trace.WriteLine("System.Net.Sockets.SocketException Error Code: " + se.ErrorCode.ToString());
				System.Diagnostics.Trace.WriteLine(se);
				throw;
			}

			return xsettings;
		}

		public void Stop()
		{
			if (xsocket != null)
			{
				// A new delegate built from the same target and method is enough to remove the
				// handler that Start added.
				xsocket.OnServerClientConnection -= new EventHandler<OnClientConnectArgs>(xsocket_OnServerClientConnection);
				xsocket.StopServers();
			}
		}

		/// <summary>
		/// Used by the broadcast StartPresentation. The connection handler attached in Start stays
		/// subscribed, because only Stop removes it.
		/// </summary>
		private void RestartServer()
		{
			xsocket.StopServers();
			
			StartXSocketServer();
		}

		public System.Uri GetUri(string location)
		{
			try
			{
				return new Uri(location);
			}
			catch (System.Exception)
			{
				return new Uri(string.Format("ws://{0}", location));
			}
		}

		private void colllaborationSocket_AnnotationReceived(ITextArgs obj)
		{
			string annotationData = obj.data;
		}
		
		/// <summary>
		/// Only CollaborationController instances get error, close and command handlers. Other
		/// controller types are traced and then ignored.
		/// </summary>
		private void xsocket_OnServerClientConnection(object sender, OnClientConnectArgs e)
		{
			Trace.WriteLine ("client connected: " + e.Controller.ClientGuid.ToString ());

			if (e.Controller is CollaborationController) 
			{
				CollaborationController collaborationController = e.Controller as CollaborationController;

			    collaborationController.OnError += collaborationController_OnError;
				collaborationController.OnClose += collaborationController_OnClose;
				collaborationController.CollaborationEvent += collaborationController_CollaborationEvent;
			}
		}

		private static void collaborationController_OnError(object sender, OnErrorArgs e)
		{
			Trace.WriteLine("XSocketsServerError: " + e.Message + " - error: " + e.Exception.ToString());
		}

		#endregion Utility

		#region Presentation Management

		public bool ClientLoginsDisabled
		{
			get
			{
				return clientLoginsDisabled;
			}
			set
			{
				clientLoginsDisabled = value;
			}
		}

		public int ClientLimit
		{
			get
			{
				return clientLimit;
			}
			set
			{
				clientLimit = value;
			}
		}

		/// <summary>
		/// A presentation counts as collaborative when settings exist and its type is neither of
		/// the two excluded viewer types.
		/// </summary>
		private bool IsCollaborationPresentation()
		{
			return (presentationSettings != null) && 
				(presentationSettings.SessionSettings.PresentationType != PresentationType.PPTViewer) &&
				(presentationSettings.SessionSettings.PresentationType != PresentationType.Keynote);
		}
		#endregion Presentation Management
		
		#region CollaborationController message handling from CollaborationClient

		/// <summary>
		/// Arrival time is taken first, so the measured response time does not include the handling
		/// done below.
		/// </summary>
		private void collaborationController_CollaborationEvent(object sender, CollaborationEventArgs e)
		{
			DateTime finishReceiveDate = DateTime.Now;
			
			if (e.Value is ICommunicationClientMessage)
			{
				ICommunicationClientMessage message = e.Value as ICommunicationClientMessage;
				// The sender is matched to a registered client by reference. Before a client
				// finishes ClientReady, no entry exists, and Client is left null.
				message.Client = GetCommunicationClient(sender as IXSocketController);
			}
		
			if (e.Value is ClientAnswer) 
			{
				ClientAnswer answer = e.Value as ClientAnswer;
				
				// Example: a question posed at 10:00:00 and answered at 10:00:07.5 gives a
				// ResponseTime of 7.5 seconds. While paused, poseTime is MinValue and the time is
				// left unset.
				if (poseTime != DateTime.MinValue)
				{
					answer.ResponseTime = (float)((finishReceiveDate - poseTime).TotalSeconds);
				}
			}

			if (e.Value is ClientJoin)
			{
				ClientJoin clientJoinMessage = e.Value as ClientJoin;
				clientJoinMessage.Client.Name = clientJoinMessage.Name;
			}

			switch (e.Command) 
			{
			case CollaborationCommand.ClientReady:
				handleClientReady(sender as CollaborationController);
				break;

			case CollaborationCommand.NextClientMessage:
				SendNextQueuedMessageToClient(e);
				break;
			
			default:
				OnCollaborationEvent(e);
				break;
			}
		}

		/// <summary>
		/// Handshake for a new or returning connection. Each reply is posted to the invoker thread,
		/// and fallback clients get a pause before each send.
		/// </summary>
		private void handleClientReady(CollaborationController collaborationController)
		{
			bool isFallback = false;
			Guid incomingSessionID = Guid.Empty;
			short clientRemoteID = 0;
			
			// A missing or unparsable parameter leaves its default: false, Guid.Empty or 0.
			if (XSocketHelper.HasParameterKey(collaborationController, "isFallback"))
			{
				Boolean.TryParse(XSocketHelper.GetParameter(collaborationController, "isFallback"), out isFallback);
			}

			if (XSocketHelper.HasParameterKey(collaborationController, "SessionID"))
			{
				Guid.TryParse(XSocketHelper.GetParameter(collaborationController, "SessionID"), out incomingSessionID);
			}

            if (XSocketHelper.HasParameterKey(collaborationController, "RemoteID"))
			{
				Int16.TryParse(XSocketHelper.GetParameter(collaborationController, "RemoteID"), out clientRemoteID);
			}
			
            // A reconnect needs a non-empty session ID equal to the running session, plus a
            // nonzero remote ID. Example: matching ID with RemoteID 0 is treated as a new login.
            bool isReconnect = (incomingSessionID != Guid.Empty) && (incomingSessionID == this.sessionID) && (clientRemoteID != 0);

			invoker.BeginInvoke((Action)
			(
				delegate()
				{
					Trace.WriteLine("Sending setLanguage");
					// Allow the client HTML on WP to display properly
					if (isFallback) {
						Thread.Sleep(2000);
					}

					// SetLanguage is posted before any other reply, so it reaches the client first
					// on every path below.
					XSocketHelper.Send(collaborationController, new {language = ReadCsv.CultureName}, "SetLanguage");
				}
			));
			
			if (!IsCollaborationPresentation()) {
				invoker.BeginInvoke((Action)
				(
					delegate()
					{
						// Allow the client HTML on WP to display properly
						if (isFallback) {
							Thread.Sleep(2000);
						}

						XSocketHelper.Send(collaborationController, null, "NoPresentation");
					}
				));
				return;
			}
			else if ((incomingSessionID != Guid.Empty) && (incomingSessionID != this.sessionID))
			{
				invoker.BeginInvoke((Action)
				(
					delegate()
					{
						// Allow the client HTML on WP to display properly
						if (isFallback) {
							Thread.Sleep(2000);
						}

						XSocketHelper.Send(collaborationController, new {error = "SessionHasEnded", clientLimit = this.clientLimit}, "ConnectionRefused");	
					}
				));
				return;
			}
			else if (!clientLoginsDisabled || isReconnect)
			{
				// Create the client management for this client
				collaborationController.Server = this;
				// Registered before any StartPresentation is sent, so this client's later
				// NextClientMessage and other commands can be matched to it.
				XSocketsClient client = new XSocketsClient(collaborationController);

				// Add the client to the collection of clients 
	            lock (thisLock) {
					clients.Add(client);
				}
				
				client.IsFallback = isFallback;

				if (presentationSettings != null)
	            {
					invoker.BeginInvoke((Action)
					(
						delegate()
						{
							Trace.WriteLine("Sending StartPresentation");
							// Allow the client HTML on WP to display properly
							if (client.IsFallback) {
								Thread.Sleep(2400);
							}

							// Sends the start message directly without a queue number, so a new
							// client's LastSentMessageNumber starts from whatever the controller
							// holds.
							StartPresentation(client, presentationSettings, presentation, presentationXML, presenterAppName, presenterAppID);

							if (!isReconnect)
							{
								// For a fresh login, ClientConnected is raised here only for
								// automatic anonymous participant lists. A reconnect always raises
								// ClientReconnected with the client's previous remote ID.
								if (presentationSettings.SessionSettings.ParticipantListType == ParticipantListType.AutomaticAnonymous)
								{
					                ClientConnectedEventArgs clientConnectedEvent = new ClientConnectedEventArgs(client);
									OnClientConnected(clientConnectedEvent);
								}
							}
							else
							{
								ClientConnectedEventArgs clientConnectedEvent = new ClientConnectedEventArgs(client);
								clientConnectedEvent.RemoteID = clientRemoteID;
								OnClientReconnected(clientConnectedEvent);
							}
						}
					));
				}
			}
			else
			{
				invoker.BeginInvoke((Action)
				(
					delegate()
					{
						// Allow the client HTML on WP to display properly
						if (isFallback) {
							Thread.Sleep(2000);
						}

						XSocketHelper.Send(collaborationController, new {error = "ClientLimit", clientLimit = this.clientLimit}, "ConnectionRefused");
					}
				));
			}
		}

		/// <summary>
		/// Pull path of the queue protocol: the client reports the last number it received, and the
		/// server sends the next valid message after it, or noMoreMessages.
		/// </summary>
		private void SendNextQueuedMessageToClient(CollaborationEventArgs e)
		{
			NextClientMessage nextClientMessageMessage = e.Value as NextClientMessage;
			
			Message message = GetNextValidMessageInQueue(nextClientMessageMessage.PreviousMessageNumber);
			
			XSocketsClient client = nextClientMessageMessage.Client as XSocketsClient;
			
			if (client != null)
			{
				CollaborationController collaborationController = client.Client as CollaborationController;
				
				// Recording the reported number is what lets the broadcast methods decide later
				// whether this client has caught up.
				collaborationController.LastSentMessageNumber = nextClientMessageMessage.PreviousMessageNumber;

				Trace.WriteLine("Client #" + collaborationController.RemoteID + " " + client.UniqueID + " requested next message after message number: " + nextClientMessageMessage.PreviousMessageNumber);

				if (message != null)
				{
					// Busy is set while a queued message is in flight and cleared only after
					// noMoreMessages is sent. The broadcast StartPresentation skips busy clients.
					collaborationController.Busy = true;
					Trace.WriteLine("Client #" + collaborationController.RemoteID + " " + client.UniqueID + ": message name = " + message.Name + "; number = " + message.Number);
					invoker.BeginInvoke((Action)
					(
						delegate() {
							// Allow the client HTML on WP to display properly
							if (client.IsFallback) {
								Thread.Sleep(500);
							}

							XSocketHelper.Send(collaborationController, XSocketHelper.ToTextArgs(collaborationController, message.Data, message.Name));
						}
					));
				}
				else
				{
					Trace.WriteLine("Client #" + collaborationController.RemoteID + " " + client.UniqueID + ": no messages remaining");
					invoker.BeginInvoke((Action)
					(
						delegate() {
							// Allow the client HTML on WP to display properly
							if (client.IsFallback) {
								Thread.Sleep(500);
							}

							XSocketHelper.Send(collaborationController, XSocketHelper.ToTextArgs(collaborationController, null, "noMoreMessages"));		
							collaborationController.Busy = false;
						}
					));
				}
			}
		}
		
		/// <summary>
		/// Walks forward from startMessageNumber and skips PoseQuestion messages while no question
		/// is live. Example: with 5 PoseQuestion and 6 PauseQuestion queued after a pause, a start
		/// of 4 returns message 6. The loop ends at the first valid message or at null.
		/// </summary>
		private Message GetNextValidMessageInQueue(int startMessageNumber)
		{
			Message message = null;
			int lastMessageNumber = startMessageNumber;
			
			do {
				message = messageQueue.NextMessage(lastMessageNumber);
				
				if (message != null) {
					lastMessageNumber = message.Number;
				}
				
			} while (IsInvalidPoseMessage(message));
			
			return message;
		}
		
		private bool IsInvalidPoseMessage(Message m)
		{
			return (m != null) && (m.Name == "PoseQuestion") && (poseTime == DateTime.MinValue);
		}

		private void collaborationController_OnClose(object sender, OnClientDisconnectArgs e)
		{
			DisconnectClient(e.Controller);
		}

		/// <summary>
		/// Removal and the ClientDisconnected event both happen inside the lock, so handlers run
		/// while thisLock is held.
		/// </summary>
		private void DisconnectClient(IXSocketController xSocketController)
		{
			if (xSocketController is CollaborationController)
			{
				// Unhook from client events
				(xSocketController as CollaborationController).OnError -= collaborationController_OnError;
				(xSocketController as CollaborationController).OnClose -= collaborationController_OnClose;
				(xSocketController as CollaborationController).CollaborationEvent -= collaborationController_CollaborationEvent;
			
				XSocketsClient xSocketsClient = null;
				
				lock (thisLock) {
					xSocketsClient = GetCommunicationClient(xSocketController) as XSocketsClient;
					
					if (xSocketsClient != null)
					{
						clients.Remove(xSocketsClient);
						ClientConnectedEventArgs clientConnectedEvent = new ClientConnectedEventArgs(xSocketsClient);
						OnClientDisconnected(clientConnectedEvent);
					}
				}
			}
		}
		
		/// <summary>
		/// Iterates a snapshot of the list and matches by reference. Returns null when the
		/// controller was never registered.
		/// </summary>
		private ICommunicationClient GetCommunicationClient(IXSocketController xSocketController)
		{
			ICommunicationClient client = null;
			
			foreach (XSocketsClient c in new List<ICommunicationClient>(Clients))
			{
				if (object.ReferenceEquals(c.Client, xSocketController))
				{
					client = c;
					break;
				}
			}

			return client;
		}

		private ICommunicationClient GetCommunicationClientWithID(string clientUniqueID)
		{
			ICommunicationClient client = null;
			
			foreach (ICommunicationClient c in new List<ICommunicationClient>(Clients))
			{
				if (c.UniqueID == clientUniqueID)
				{
					client = c;
					break;
				}
			}

			return client;
		}

		public void OnClientConnected(ClientConnectedEventArgs e)
		{
			if (ClientConnected != null) 
			{
				ClientConnected(this, e);
			}
		}
		
		public void OnClientDisconnected(ClientConnectedEventArgs e)
		{
			if (ClientDisconnected != null) 
			{
				ClientDisconnected(this, e);
			}
		}

		public void OnClientReconnected(ClientConnectedEventArgs e)
		{
			if (ClientReconnected != null) 
			{
				ClientReconnected(this, e);
			}
		}
		
		#endregion CollaborationController message handling from CollaborationClient

		#region Server methods used from PresentationForm

		#region Screenshot Messages
		
		public void UpdateScreenshot(System.Drawing.Image image)
		{
			Trace.WriteLine("Calling XSocketsServer: UpdateScreenshot");

			string base64Image = Data.ConvertImageToBase64String(image, ImageFormat.Jpeg);

			UpdateScreenshot(base64Image);
		}

		/// <summary>
		/// The first client's controller serves both as a "has clients" test and as the handle for
		/// the library's SendTo and SendToAll calls.
		/// </summary>
		private CollaborationController GetCollaborationController()
		{
			CollaborationController collaborationController = null;

			if (clients.Count > 0)
			{
				XSocketsClient client = clients[0] as XSocketsClient;
				collaborationController = client.Client as CollaborationController;
			}

			return collaborationController;
		}

		#region Broadcasting messages

		/// <summary>
		/// Broadcast screenshot. It is queued for later pulls and pushed at once only to clients
		/// that have received everything queued before it.
		/// </summary>
		public void UpdateScreenshot(string base64Image)
		{
			lastScreenShotBase64Image = base64Image;

			if (currentQuestion != null) {
				currentQuestion.HighQualityImage = Data.ConvertBase64ToImage(base64Image);
			}

			// The number is read before the message is added and is embedded in the payload.
			int messageNumber = messageQueue.NextMessageNumber;
			var message = new { message = base64Image, messageNumber = messageNumber};

			// Captured before the old screenshot is removed and the new one is added. A client
			// whose LastSentMessageNumber equals it is fully caught up.
			int lastMessageNumber = messageQueue.GetLastMessageNumber();

			// Remove the last screenshot message since they can be large
			messageQueue.RemoveMessage(updateScreenShotMessageNumber);
			updateScreenShotMessageNumber = messageQueue.Add(new Message {Name = "UpdateScreenShot", Data = message});

			CollaborationController collaborationController = GetCollaborationController();

			// With no clients the screenshot stays queued, so clients that join later can still
			// pull it.
			if (collaborationController == null)
			{
				return;
			}
			
			Trace.WriteLine("XSocketsServer.UpdateScreenshot: Sent UpdateScreenShot, messageNumber = " + messageNumber);

			foreach (ICommunicationClient c in new List<ICommunicationClient>(Clients))
			{
				CollaborationController client = ((c as XSocketsClient).Client as CollaborationController);	
				
				if (lastMessageNumber == client.LastSentMessageNumber)
				{
					// That means the client isn't ready to receive, and will send a NextClientMessage			
					Message nextMessage = GetNextValidMessageInQueue(client.LastSentMessageNumber);
					// Sent only when the client's next valid message is this screenshot. Example:
					// if a live PoseQuestion sits between, the client must pull that first.
					if (nextMessage != null && nextMessage.Number == updateScreenShotMessageNumber)
					{
						XSocketHelper.Send(client, XSocketHelper.ToTextArgs(client, message, "UpdateScreenShot"));
					}
				}
			}
		}

		#endregion

		#region Unicast messages

		public void UpdateScreenshot(ICommunicationClient client, System.Drawing.Image image)
		{
			string base64Image = Data.ConvertImageToBase64String(image, ImageFormat.Jpeg);

			UpdateScreenshot(client, base64Image);
		}

		/// <summary>
		/// Unicast screenshot. It is sent directly without being queued and marks the controller
		/// busy.
		/// </summary>
		public void UpdateScreenshot(ICommunicationClient client, string base64Image)
		{
			lastScreenShotBase64Image = base64Image;

			if (currentQuestion != null) {
				currentQuestion.HighQualityImage = Data.ConvertBase64ToImage(base64Image);
			}
			
			XSocketsClient xSocketsClient = client as XSocketsClient;
			
			if (xSocketsClient == null)
			{
				return;
			}

			CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;
			
			var message = new { message = base64Image };

			XSocketHelper.Send(collaborationController, message, "UpdateScreenShot");
			collaborationController.Busy = true;
		}
		#endregion Unicast messages

		#endregion Screenshot Messages
		
		#region Question Control Messages

		#region Pose Question

		/// <summary>
		/// Broadcast pose. The previous pose and pause messages are removed, so at most one of each
		/// stays queued.
		/// </summary>
		public void PoseQuestion(Question q)
		{
			// Save the whole Question for use with participant's answer response
			UpdateCurrentQuestioAndScreenshot(q);

			// A NoQuestion still updates the current question and image but queues nothing and
			// leaves poseTime unchanged.
			if (q.Type == QuestionType.NoQuestion) {
				return;
			}
			
			// Setting poseTime makes the new PoseQuestion valid for GetNextValidMessageInQueue and
			// starts the response timer.
			poseTime = System.DateTime.Now;
			lastMessageTime = poseTime;

			messageQueue.RemoveMessage(poseQuestionMessageNumber);
			messageQueue.RemoveMessage(pauseQuestionMessageNumber);

			pauseQuestionMessageNumber = 0;

			object message = CreateCollaborationPoseQuestionOjbect(q);

			poseQuestionMessageNumber = messageQueue.Add(new Message {Name = "PoseQuestion", Data = message});

			CollaborationController collaborationController = GetCollaborationController();

			if (collaborationController == null)
			{
				return;
			}

			// Now send to clients that are ready right this minute
			foreach (ICommunicationClient c in new List<ICommunicationClient>(Clients))
			{
				CollaborationController client = ((c as XSocketsClient).Client as CollaborationController);	
			
				Message nextMessage = GetNextValidMessageInQueue(client.LastSentMessageNumber);

				if (nextMessage != null && nextMessage.Number == poseQuestionMessageNumber)
				{
					XSocketHelper.Send(client, XSocketHelper.ToTextArgs(client, message, "PoseQuestion"));
				}
			}
		}

		/// <summary>
		/// Unicast pose. It is not queued and does not change poseTime, Busy or lastMessageTime.
		/// </summary>
		public void PoseQuestion(ICommunicationClient client, Question q)
		{
			UpdateCurrentQuestioAndScreenshot(q);

			XSocketsClient xSocketsClient = client as XSocketsClient;
			
			if (xSocketsClient == null)
			{
				return;
			}

			CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;
			
			object message = CreateCollaborationPoseQuestionOjbect(q);

			XSocketHelper.Send(collaborationController, XSocketHelper.ToTextArgs(collaborationController, message, "PoseQuestion"));		
		}
		
		#endregion Pose Question

		#region Set Question

		/// <summary>
		/// Broadcast set-question. Before it replaces the tracked screenshot, the screenshot's
		/// image is copied into the previous SetQuestion payload.
		/// </summary>
		public void SetQuestion(Question q)
		{
			if (setQuestionMessageNumber != 0 && updateScreenShotMessageNumber != 0)
			{
				Message updateScreenShotMessage = messageQueue.GetMessage(updateScreenShotMessageNumber);
				Message setQuestionMesage = messageQueue.GetMessage(setQuestionMessageNumber);

				if (updateScreenShotMessage != null && setQuestionMesage != null)
				{
					// Copy image data in case client doesn't receive updateScreenshot
					string imageData = (string)updateScreenShotMessage.Data.GetType().GetProperty("message").GetValue(updateScreenShotMessage.Data, null);
					global::CollaborationServer.CommunicationsServer.XSockets.SetQuestionMessage m = setQuestionMesage.Data as global::CollaborationServer.CommunicationsServer.XSockets.SetQuestionMessage;
					m.image = imageData;
				}
			}

			// Remove the last updateScreenshot message
			messageQueue.RemoveMessage(updateScreenShotMessageNumber);
			// After this only the SetQuestion payload carries the image, through
			// lastScreenShotBase64Image.
			updateScreenShotMessageNumber = 0;
			
			// Save the whole Queston for use with participant's answer response
			UpdateCurrentQuestioAndScreenshot (q);
			
			var message = CreateCollaborationSetQuestionOjbect(q);

			setQuestionMessageNumber = messageQueue.Add(
				new Message
				{	
					Name = "SetQuestion",
					Data = message,
				}
			);

			CollaborationController collaborationController = GetCollaborationController();

			if (collaborationController == null)
			{
				return;
			}
			
			// Don't wait -- try to send it
			TimeSpan difference = System.DateTime.Now - lastMessageTime;

			// If more than 300 ms have passed since the last broadcast, caught-up clients get the
			// message at once on the calling thread. Example: 250 ms after a PoseQuestion, the
			// staggered path below is used instead.
			if (difference.TotalMilliseconds > 300)
			{
				foreach (ICommunicationClient c in new List<ICommunicationClient>(Clients))
				{
					CollaborationController client = ((c as XSocketsClient).Client as CollaborationController);	
					
					Message nextMessage = GetNextValidMessageInQueue(client.LastSentMessageNumber);
					
					if (nextMessage != null && nextMessage.Number == setQuestionMessageNumber)
					{
						XSocketHelper.Send(client, XSocketHelper.ToTextArgs(client, message, "SetQuestion"));
					}
				}
			}
			else
			{
				// Give the client WP fallback some time to respond (100 ms, e.g.)
				invoker.BeginInvoke((Action)
					(
						delegate()
						{
							// Non-fallback clients are served first. Fallback clients are served
							// after a 100 ms pause, all on the invoker thread.
							bool aFallBackClientWasFound = false;

							foreach (XSocketsClient c in new List<ICommunicationClient>(Clients))
							{
								if (c.IsFallback)
								{
									aFallBackClientWasFound = true;
									continue;
								}

								collaborationController = c.Client as CollaborationController;	
								
								Message nextMessage = GetNextValidMessageInQueue(collaborationController.LastSentMessageNumber);
								
								if (nextMessage != null && nextMessage.Number == setQuestionMessageNumber)
								{
									XSocketHelper.Send(collaborationController, XSocketHelper.ToTextArgs(collaborationController, message, "SetQuestion"));
								}
							}

							if (aFallBackClientWasFound)
							{
								Thread.Sleep(100);

								foreach (XSocketsClient c in new List<ICommunicationClient>(Clients))
								{
									if (c.IsFallback)
									{
										collaborationController = c.Client as CollaborationController;	
										
										Message nextMessage = GetNextValidMessageInQueue(collaborationController.LastSentMessageNumber);
										
										if (nextMessage != null && nextMessage.Number == setQuestionMessageNumber)
										{
											XSocketHelper.Send(collaborationController, XSocketHelper.ToTextArgs(collaborationController, message, "SetQuestion"));
										}
									}
								}
							}
						}
					));
			}
		}

		/// <summary>
		/// Unicast set-question. It is sent directly, is not queued, and marks the controller busy.
		/// </summary>
		public void SetQuestion(ICommunicationClient client, Question q)
		{
			// Save the whole Question for use with participant's answer response
			UpdateCurrentQuestioAndScreenshot (q);
			
			XSocketsClient xSocketsClient = client as XSocketsClient;
			
			if (xSocketsClient == null)
			{
				return;
			}

			CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;
			
			var message = CreateCollaborationSetQuestionOjbect(q);

			XSocketHelper.Send(collaborationController, XSocketHelper.ToTextArgs(collaborationController, message, "SetQuestion"));
			collaborationController.Busy = true;
		}
		#endregion Set Question

		/// <summary>
		/// Shared by the pose and set paths. The result also decides which image the next
		/// SetQuestion payload carries.
		/// </summary>
		private void UpdateCurrentQuestioAndScreenshot(Question q)
		{
			// Save the whole question for use with participant's answer response
			currentQuestion = Question.FromXElement(q.ToXElement());

			// Important!!!
			// 'Question.FromXElement' strips transitory data like High (Q and A) images, c++ classes such as standards and 'advanced' answers
			// So copy transitory data from 'q' to currentQuestion
			currentQuestion.CopyTransitoryState(q);
			
			// If we can, updated the question with the best HQ image
			if (q.HighQualityImage != null) {
				// A high-quality image, when present, is re-encoded as JPEG base64 and takes
				// precedence over the question's stored base64 string.
				lastScreenShotBase64Image = Data.ConvertImageToBase64String(q.HighQualityImage, ImageFormat.Jpeg);
			}
			else {
				lastScreenShotBase64Image = q.Base64ImageString;
			}
		}
		
		private object CreateCollaborationSetQuestionOjbect(Question q)
		{
			// The payload carries the number the queue will assign next, plus the latest
			// screenshot as of this call.
			return new global::CollaborationServer.CommunicationsServer.XSockets.SetQuestionMessage(messageQueue.NextMessageNumber, q.QuestionID, q.SlideNumber, lastScreenShotBase64Image);
		}

		private object CreateCollaborationPoseQuestionOjbect(Question q)
		{
		    string standards = string.Empty;
			
			// Standards are serialized only when at least one exists. Otherwise an empty string is
			// sent.
			if (q.Standards.Standards.Count > 0)
			{
				standards = q.Standards.ToXDocument().ToString();
			}
			
			AdvancedAnswer advancedAnswer = q.AdvancedAnswer as AdvancedAnswer;

			string alternateText = string.Empty;

			// Only the first alternate text is sent, and only for KeyCloze text. Other types send
			// an empty string.
			if (q.AlternateTextType == TextType.KeyCloze && q.AlternateText.Count > 0)
			{
				alternateText = q.AlternateText[0];
			}
			
			var message = new {	messageNumber = messageQueue.NextMessageNumber,
								id = q.QuestionID,
								slideNumber = q.SlideNumber,
								inputNumber = q.InputNumber,
								type = q.Type.ToString(),
								advancedAnswerType = advancedAnswer != null ? advancedAnswer.AnswerType.ToString() : "None",
								points = q.Points,
								time = q.Time,
								alternateText = alternateText,
								demographicGroup = q.DemographicGroup,
								isSpontaneous = q.IsSpontaneousQuestion,
								spontaneousNumber = q.SpontaneousQuestionNumber,
								category = q.Category,
								standards = standards
								};

			return message;
		}
		#endregion Question Control Messages

		#region Session Control Messages

		#region Start Presentation

		/// <summary>
		/// Broadcast start. It restarts the listeners, stores the presentation state for later
		/// handshakes, and begins a new session with an empty queue.
		/// </summary>
		public void StartPresentation(PresentationSettings presentationSettings, BasePresentation presentation, XElement presentationXML, string presenterApplicationName, Guid presenterApplicationID)
		{
			RestartServer();

			this.presentationSettings = presentationSettings;
			this.presentationXML = presentationXML;		// needed to create the 'startpresentation' message
			this.presenterAppName = presenterApplicationName;
			this.presenterAppID = presenterApplicationID;
			this.presentation = presentation;

			// The messages queue only manages presentation-specific messages (pose, start, set)
			sessionID = Guid.NewGuid();
			messageQueue.Clear();

			CollaborationController collaborationController = GetCollaborationController();

			// With no clients, nothing is queued. Clients that connect later get the start message
			// directly from handleClientReady.
			if (collaborationController == null)
			{
				return;
			}
			
			// Converted to a JObject so that the messageNumber field can be added after
			// construction.
			var message = Newtonsoft.Json.Linq.JObject.FromObject(CreateStartPresentationObject (presentationSettings, presentation, presentationXML, presenterAppName, presenterAppID, sessionID));

			// Queued with its number like the other queued messages, so a client can ask past it
			message["messageNumber"] = messageQueue.NextMessageNumber;
			messageQueue.Add(new Message {Name = "StartPresentation", Data = message});

			lastMessageTime = System.DateTime.Now;
			// Only clients not marked Busy get the start message now. The others can reach it by
			// pulling from the queue.
			XSocketHelper.SendTo(collaborationController,
				                 (CollaborationController c) =>
			                     {
									 return !c.Busy;
			                     },
				                 XSocketHelper.ToTextArgs(collaborationController, message, "StartPresentation"));

			// For automatic anonymous lists, every already-connected client is reported as
			// connected, because these clients log in without a separate step.
			if (presentationSettings.SessionSettings.ParticipantListType == ParticipantListType.AutomaticAnonymous)
			{
				foreach (var client in Clients)
				{
					var clientConnectedEvent = new ClientConnectedEventArgs(client);
					OnClientConnected(clientConnectedEvent);
				}
			}
		}

		/// <summary>
		/// Unicast start. It overwrites the shared presentation fields but keeps the current
		/// sessionID and queue, and it sends no message number.
		/// </summary>
		public void StartPresentation(ICommunicationClient client, PresentationSettings presentationSettings, BasePresentation presentation, XElement presentationXML, string presenterApplicationName, Guid presenterApplicationID)
		{
			this.presentationSettings = presentationSettings;
			this.presentationXML = presentationXML;		// needed to create the 'startpresentation' message
			this.presenterAppName = presenterApplicationName;
			this.presenterAppID = presenterApplicationID;
			this.presentation = presentation;

			XSocketsClient xSocketsClient = client as XSocketsClient;
			if (xSocketsClient == null)
			{
				return;
			}

			CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;

			object message = CreateStartPresentationObject (presentationSettings, presentation, presentationXML, presenterAppName, presenterAppID, sessionID);

			XSocketHelper.Send(collaborationController, message, "StartPresentation");
		}
		

		private object CreateStartPresentationObject(PresentationSettings presentationSettings, BasePresentation presentation, XElement presentationXML, string presenterAppName, Guid presenterAppID, Guid sessionID)
		{
			// If either canvas dimension is 0, both are replaced with the primary screen size.
			// This change is written back into the settings object passed in.
			if ((presentationSettings.HardwareSettings.CollaborationCanvasWidth == 0) || (presentationSettings.HardwareSettings.CollaborationCanvasHeight == 0))
			{
				// Frame size query silently fails OOP -- need to get these in the presentation assembly
				System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.PrimaryScreen;

				presentationSettings.HardwareSettings.CollaborationCanvasWidth = screen.Bounds.Width;
				presentationSettings.HardwareSettings.CollaborationCanvasHeight = screen.Bounds.Height;
			}
			
			var presentationSettingsJSON = new
			{
				presentationName = (presentation != null) ? presentation.ActivityName : string.Empty,
				allowChangedAnswers = presentationSettings.SessionSettings.AllowChangedAnswers,
				useFeedback = presentationSettings.SessionSettings.UseFeedback,
				isAIP = !(presentationSettings.SessionSettings.ParticipantListType == ParticipantListType.AutomaticAnonymous),
				canvasWidth = presentationSettings.HardwareSettings.CollaborationCanvasWidth,
				canvasHeight = presentationSettings.HardwareSettings.CollaborationCanvasHeight,
				collaborationObjectFormat = presentationSettings.HardwareSettings.CollaborationObjectDataFormat,
				presenterAppName, presenterAppID = presenterAppID.ToString(), sessionID
			};
			
			return new
			{	presentationSettings = presentationSettingsJSON,
				presentationXML = presentationXML.ToString(SaveOptions.DisableFormatting)
			};
		}
		
		#endregion Start Presentation

		#region End Presentation

		/// <summary>
		/// Clearing the settings makes later ClientReady calls answer NoPresentation. Logins are
		/// re-enabled for the next presentation.
		/// </summary>
		public void EndPresentation()
		{
			lastScreenShotBase64Image = string.Empty;
			presentationSettings = null;
			presentationXML = null;
			currentQuestion = null;
			presenterAppName = string.Empty;
			presenterAppID = Guid.Empty;
			sessionID = Guid.Empty;

		    // Resetting to 0 means the next pose, pause, set or screenshot call removes nothing
		    // older.
		    poseQuestionMessageNumber = 0;
		    pauseQuestionMessageNumber = 0;
		    updateScreenShotMessageNumber = 0;
		    setQuestionMessageNumber = 0;

			ClientLoginsDisabled = false;

			// End it
			var message = new {messageNumber = messageQueue.NextMessageNumber};

			// The queue is not cleared, so clients still pulling walk through any remaining
			// messages before reaching EndPresentation.
			messageQueue.Add(new Message {Name = "EndPresentation", Data = message});

			CollaborationController collaborationController = GetCollaborationController();

			if (collaborationController != null)
			{
				lastMessageTime = System.DateTime.Now;
				XSocketHelper.SendToAll(collaborationController, message, "EndPresentation");
			}

			// Create a timer during which time clients can request their final 'nextClientMessages'
			endPresentationARE = new System.Threading.AutoResetEvent(false);
			// A one-shot timer: after 2000 ms every client is closed.
			endPresentationTimer = new System.Threading.Timer(new System.Threading.TimerCallback(endPresentationTimer_tick), this, 2000, Timeout.Infinite);
		}

		private void endPresentationTimer_tick(object state)
		{
			EndPresentationTimerFired();
		}
		/// <summary>
		/// Runs on a thread-pool thread. The timer is disposed first so the callback cannot fire
		/// again.
		/// </summary>
		public void EndPresentationTimerFired()
		{
			endPresentationTimer.Dispose();
			endPresentationTimer = null;

			List<ICommunicationClient> clientsCopy = new List<ICommunicationClient>(Clients);

			// Iterating a copy keeps the loop independent of any changes made to clients while
			// connections close.
			foreach (XSocketsClient client in clientsCopy)
			{
				client.Client.Close();
			}

			clients.Clear();
			
			// Releases the finalizer's wait on this event.
			endPresentationARE.Set();
		}
		
		#endregion End Presentation

		#region Pause Question
		/// <summary>
		/// Setting poseTime to MinValue hides the queued PoseQuestion from clients that have not
		/// pulled it yet, and stops response timing.
		/// </summary>
		public void PauseQuestion()
		{
			poseTime = System.DateTime.MinValue;
			lastMessageTime = System.DateTime.Now;

			var message = new {messageNumber = messageQueue.NextMessageNumber};

			pauseQuestionMessageNumber = messageQueue.Add(
				new Message
				{	
					Name = "PauseQuestion",
					Data = message,
				}
			);

			// Try to send it to anyone ready right this second
			CollaborationController collaborationController = GetCollaborationController();

			if (collaborationController == null)
			{
				return;
			}
			
			foreach (ICommunicationClient c in new List<ICommunicationClient>(Clients))
			{
				CollaborationController client = ((c as XSocketsClient).Client as CollaborationController);	
				
				Message nextMessage = GetNextValidMessageInQueue(client.LastSentMessageNumber);
				
				// Pushed only to clients whose next valid message is this pause. Clients still
				// behind reach it by pulling.
				if (nextMessage != null && nextMessage.Number == pauseQuestionMessageNumber)
				{
					XSocketHelper.Send(client, XSocketHelper.ToTextArgs(client, message, "PauseQuestion"));
				}
			}
		}

		#endregion Pause Question
		
		#endregion Session Control messages

		#region Misc reply Messages

		public void SendLoginResult(ClientConnectedEventArgs e)
		{
			XSocketsClient xSocketsClient = e.Client as XSocketsClient;
			
			if (xSocketsClient == null)
			{
				return;
			}

			CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;
			
			var message = new { loginResult = e.LoginResult, participantID = e.ParticipantID, remoteID = e.RemoteID, testNumber = e.TestNumber };
			
			// The remote ID is stored before the send. The pull path's trace lines identify the
			// client by it.
			collaborationController.RemoteID = e.RemoteID;

			invoker.BeginInvoke((Action)
				(
					delegate()
					{
						// Allow the client HTML on WP to display properly
						if (xSocketsClient.IsFallback) {
							Thread.Sleep(500);
						}


						XSocketHelper.Send(collaborationController, message, "LoginResult");
					}
				));
		}
		
		public void SendConnectionRefusedMessage(ClientConnectedEventArgs e)
		{
			XSocketsClient xSocketsClient = e.Client as XSocketsClient;
			if (xSocketsClient == null)
			{
				return;
			}

			CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;			

			// Allow the client HTML on WP to display properly
			invoker.BeginInvoke((Action)
				(
					delegate()
					{
						if (xSocketsClient.IsFallback) {
							Thread.Sleep(2000);
						}

						XSocketHelper.Send(collaborationController, new {error = "ClientLimit", clientLimit = this.clientLimit}, "ConnectionRefused");
					}
				));
		}

		/// <summary>
		/// The answer response goes straight to the answering client and is not queued.
		/// </summary>
		public void SendAnswerResponse(ClientAnswerResponse clientAnswerResponse)
		{
			XSocketsClient xSocketsClient = clientAnswerResponse.Client as XSocketsClient;
			
			if (xSocketsClient == null)
			{
				return;
			}

			CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;
			object message =  new { feedback = clientAnswerResponse.Feedback, answerStatus = clientAnswerResponse.AnswerStatus, points = clientAnswerResponse.Points };
			
			// Send the answer response to the client
			XSocketHelper.Send(collaborationController, message, "AnswerResponse");
		}

		public void ClearHelpRequest(List<ICommunicationClient> clientsToClear)
		{
			foreach (ICommunicationClient c in clientsToClear)
			{
				XSocketsClient xSocketsClient = c as XSocketsClient;
				if (xSocketsClient == null)
				{
					return;
				}

				CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;
				 
				XSocketHelper.Send(collaborationController, null, "ClearHelp");
			}
		}
		
		public void UpdateParticipantCollaborationStatus(string communicationClientID, bool isCollaborating)
		{
			// An ID with no registered client is ignored.
			ICommunicationClient c = GetCommunicationClientWithID(communicationClientID);
				
			// So that current Pictionary (e.g., old collaboration) client participants don't crash
			if (c == null) 
			{
				return;
			}

			XSocketsClient xSocketsClient = c as XSocketsClient;
			
			if (xSocketsClient == null)
			{
				return;
			}

			CollaborationController collaborationController = xSocketsClient.Client as CollaborationController;			
			
			// Sent directly to that one client, outside the message queue.
			XSocketHelper.Send(collaborationController, new {isCollaborating = isCollaborating}, "UpdateCollaborationStatus");		
		}
		#endregion Misc Reply Messages

		#endregion Server methods used from PresentationForm
	}
}
