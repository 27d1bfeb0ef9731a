[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvator.Collaboration.Tests
{
	using System;
	using System.Collections.Concurrent;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Net.WebSockets;
	using System.Text;
	using System.Threading;
	using System.Windows.Forms;
	using System.Xml.Linq;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using Lorvator.Data;
	using Xunit;

	/// <summary>
	/// A participant's WebSocket on 127.0.0.1, and the presenter's UI thread that the tests share.
	/// </summary>
	public sealed class Participant : IDisposable
	{
		private static readonly Lazy<Control> ui = new Lazy<Control>(() => {
			Control control = null;
			ManualResetEvent created = new ManualResetEvent(false);
			Thread thread = new Thread(() => {
				control = new Control();
				control.CreateControl();
				created.Set();
				Application.Run();
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			Assert.True(created.WaitOne(10000), "the UI thread did not start");
			return control;
		});

		private readonly ClientWebSocket socket = new ClientWebSocket();
		private readonly BlockingCollection<Tuple<string, JToken>> frames = new BlockingCollection<Tuple<string, JToken>>();

		// The StartPresentation payload that Join got
		public JToken Started;

		public Participant(XSocketsServer server, string query = "")
		{
			socket.ConnectAsync(new Uri("ws://127.0.0.1:" + server.Port + "/CollaborationController" + query), CancellationToken.None).Wait();
			new Thread(ReceiveFrames) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Runs on the UI thread, where the presenter application creates and calls XSocketsServer.
		/// </summary>
		public static void OnUi(Action action)
		{
			ui.Value.Invoke(action);
		}

		public static XSocketsServer StartServer()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();

			XSocketsServer server = null;
			OnUi(() => {
				server = new XSocketsServer(port);
				server.Start();
			});
			return server;
		}

		public static PresentationSettings Present(XSocketsServer server, ParticipantListType participantListType = ParticipantListType.AutomaticAnonymous, PresentationType presentationType = PresentationType.PowerPoint)
		{
			PresentationSettings settings = new PresentationSettings();
			settings.SessionSettings.ParticipantListType = participantListType;
			settings.SessionSettings.PresentationType = presentationType;
			OnUi(() => server.StartPresentation(settings, new BasePresentation { ActivityName = "Lesson" }, new XElement("Presentation"), "Tests", Guid.NewGuid()));
			return settings;
		}

		/// <summary>
		/// A participant that has sent ClientReady and got the presentation, and its client on the server.
		/// </summary>
		public static Participant Join(XSocketsServer server, out ICommunicationClient client)
		{
			Participant participant = new Participant(server);
			participant.Send("ClientReady", null);
			participant.Expect("SetLanguage");
			participant.Started = participant.Expect("StartPresentation");
			client = server.Clients.Last();
			return participant;
		}

		public void Send(string eventName, object data)
		{
			string frame = JsonConvert.SerializeObject(new { @event = eventName, data = JsonConvert.SerializeObject(data) });
			socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
		}

		/// <summary>
		/// Takes the next frame, which must be the named event, and gives its payload; the event
		/// "closed" stands for the server closing the connection.
		/// </summary>
		public JToken Expect(string eventName)
		{
			Tuple<string, JToken> frame;
			Assert.True(frames.TryTake(out frame, 5000), "no " + eventName + " frame");
			Assert.Equal(eventName, frame.Item1);
			return frame.Item2;
		}

		private void ReceiveFrames()
		{
			byte[] buffer = new byte[1 << 20];
			try {
				while (true) {
					int length = 0;
					WebSocketReceiveResult result;
					do {
						result = socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), CancellationToken.None).Result;
						length += result.Count;
					} while (!result.EndOfMessage);

					if (result.MessageType == WebSocketMessageType.Close) {
						frames.Add(Tuple.Create("closed", (JToken)null));
						socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait();
						return;
					}
					JObject frame = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, length));
					frames.Add(Tuple.Create((string)frame["event"], JToken.Parse((string)frame["data"])));
				}
			}
			catch (Exception) {
				// The test closed the socket
			}
		}

		public void Dispose()
		{
			// The receiving thread takes the server's answer
			if (socket.State == WebSocketState.Open)
				socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait();
		}
	}
}
