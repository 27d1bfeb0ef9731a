/*
 * Drives a running XSocketsServer end to end. Each test starts a server, presents, joins
 * participants through the Participant helper, sends client commands and waits for the named
 * replies. Server calls such as SetQuestion run through Participant.OnUi. Events the server raises
 * are gathered into blocking collections, so a test can wait for each one with a five second
 * limit. The tests cover the ClientReady handshake, refusals, reconnection by session ID, the
 * queue replayed by NextClientMessage, question and screenshot pushes, replies to a single
 * participant and ending the session.
 */
namespace Lorvator.Collaboration.Tests
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Threading;
	using System.Windows.Forms;
	using Newtonsoft.Json.Linq;
	using Lorvator.Data;
	using Lorvator.Shared;
	using Xunit;

	/// <summary>
	/// The server's tasks, each as the presenter application and real participants use it.
	/// </summary>
	public class XSocketsServerTests
	{
		/// <summary>
		/// Builds a question on slide 2 whose Base64ImageString is "slide", the value
		/// SetQuestionIsSentWithTheScreenshot later expects in the pushed image field.
		/// </summary>
		private static Question NewQuestion(string id, QuestionType type = QuestionType.MultipleChoice)
		{
			return new Question { QuestionID = id, SlideNumber = 2, Type = type, Base64ImageString = "slide" };
		}

		/// <summary>
		/// The subscribe action receives raised.Add, so each event argument the handler passes is
		/// queued; callers subscribe before the step that raises the event so none is missed.
		/// </summary>
		private static BlockingCollection<T> Collect<T>(Action<Action<T>> subscribe)
		{
			BlockingCollection<T> raised = new BlockingCollection<T>();
			subscribe(raised.Add);
			return raised;
		}

		private static T Next<T>(BlockingCollection<T> raised)
		{
			T e;
			// Waits up to 5000 ms for one queued item and fails with "not raised" otherwise; each
			// call takes exactly one item, so two events need two calls.
			Assert.True(raised.TryTake(out e, 5000), "not raised");
			return e;
		}

		[Fact]
		public void StartListensOn127001AndStopEndsIt()
		{
			XSocketsServer server = Participant.StartServer();
			using (Participant participant = new Participant(server)) {
				// ClientReady with no data opens the handshake, and SetLanguage is the first
				// reply, which proves the server answers.
				participant.Send("ClientReady", null);
				participant.Expect("SetLanguage");
			}

			Participant.OnUi(server.Stop);

			// Once Stop has run on the UI thread, opening a new connection is expected to throw,
			// though any exception type passes.
			Assert.ThrowsAny<Exception>(() => new Participant(server));
		}

		[Fact]
		public void ClientReadyGetsNoPresentationThenThePresentation()
		{
			XSocketsServer server = Participant.StartServer();
			using (Participant early = new Participant(server)) {
				early.Send("ClientReady", null);
				early.Expect("SetLanguage");
				// Before any Present, the handshake ends with NoPresentation instead of the
				// presentation.
				early.Expect("NoPresentation");
			}
			// Subscribed before Present and Join so the ClientConnected raised by the join is
			// caught.
			var connected = Collect<ClientConnectedEventArgs>(add => server.ClientConnected += (sender, e) => add(e));
			Participant.Present(server);

			ICommunicationClient client;
			using (Participant.Join(server, out client)) {
				// The event carries the very ICommunicationClient object that Join hands back.
				Assert.Same(client, Next(connected).Client);
			}
		}

		[Fact]
		public void ClientReadyRefusesViewerPresentationsStaleSessionsAndDisabledLogins()
		{
			XSocketsServer server = Participant.StartServer();
			// A PPTViewer presentation is treated like no presentation at all.
			Participant.Present(server, presentationType: PresentationType.PPTViewer);
			using (Participant viewer = new Participant(server)) {
				viewer.Send("ClientReady", null);
				viewer.Expect("SetLanguage");
				viewer.Expect("NoPresentation");
			}

			Participant.Present(server);
			// A fresh random session ID cannot match the current session, so even with a RemoteID
			// the participant is refused with SessionHasEnded.
			using (Participant stale = new Participant(server, "?SessionID=" + Guid.NewGuid() + "&RemoteID=3")) {
				stale.Send("ClientReady", null);
				stale.Expect("SetLanguage");
				Assert.Equal("SessionHasEnded", (string)stale.Expect("ConnectionRefused")["error"]);
			}

			// With logins disabled the refusal still reads ClientLimit and carries the limit set
			// here, 30.
			Participant.OnUi(() => {
				server.ClientLimit = 30;
				server.ClientLoginsDisabled = true;
			});
			using (Participant refused = new Participant(server)) {
				refused.Send("ClientReady", null);
				refused.Expect("SetLanguage");
				JToken refusal = refused.Expect("ConnectionRefused");
				Assert.Equal("ClientLimit", (string)refusal["error"]);
				Assert.Equal(30, (int)refusal["clientLimit"]);
			}
			// Refused connections are not kept in Clients.
			Assert.Empty(server.Clients);
		}

		[Fact]
		public void ClientReadyWithTheSessionIDReconnectsOnlyWithARemoteID()
		{
			XSocketsServer server = Participant.StartServer();
			Participant.Present(server, ParticipantListType.LoginList);
			ICommunicationClient client;
			string sessionID;
			using (Participant first = Participant.Join(server, out client)) {
				// The session ID comes from the presentation settings the participant received
				// when it joined.
				sessionID = (string)first.Started["presentationSettings"]["sessionID"];
			}
			var reconnected = Collect<ClientConnectedEventArgs>(add => server.ClientReconnected += (sender, e) => add(e));
			// Logins are disabled after the first join, yet a matching session ID with RemoteID 12
			// is still let back in and gets StartPresentation; ClientReconnected then reports
			// RemoteID 12.
			Participant.OnUi(() => server.ClientLoginsDisabled = true);

			using (Participant back = new Participant(server, "?SessionID=" + sessionID + "&RemoteID=12")) {
				back.Send("ClientReady", null);
				back.Expect("SetLanguage");
				back.Expect("StartPresentation");
				Assert.Equal(12, Next(reconnected).RemoteID);
			}

			// Without a RemoteID it is a new participant, which the disabled logins refuse
			using (Participant again = new Participant(server, "?SessionID=" + sessionID)) {
				again.Send("ClientReady", null);
				again.Expect("SetLanguage");
				Assert.Equal("ClientLimit", (string)again.Expect("ConnectionRefused")["error"]);
			}
		}

		[Fact]
		public void StartPresentationStartsANewSessionForClientsThatAreNotBusy()
		{
			XSocketsServer server = Participant.StartServer();
			Participant.Present(server);
			ICommunicationClient client;
			using (Participant idle = Participant.Join(server, out client))
			using (Participant busy = Participant.Join(server, out client)) {
				Participant.OnUi(() => server.SetQuestion(NewQuestion("q1")));
				idle.Expect("SetQuestion");
				busy.Expect("SetQuestion");
				// Only this participant also fetches the queued SetQuestion. After the next
				// Present, idle is pushed StartPresentation, while busy must ask the queue for it.
				busy.Send("NextClientMessage", new { PreviousMessageNumber = 0 });
				busy.Expect("SetQuestion");

				Participant.Present(server);

				JToken started = idle.Expect("StartPresentation");
				JToken settings = started["presentationSettings"];
				// The new presentation starts a new session, so its ID differs from the one sent
				// at join.
				Assert.NotEqual((string)idle.Started["presentationSettings"]["sessionID"], (string)settings["sessionID"]);
				// canvasWidth is expected to equal the primary screen's width.
				Assert.Equal(Screen.PrimaryScreen.Bounds.Width, (int)settings["canvasWidth"]);
				// The busy one gets it from the queue, which holds nothing older
				busy.Send("NextClientMessage", new { PreviousMessageNumber = 0 });
				Assert.Equal((string)settings["sessionID"], (string)busy.Expect("StartPresentation")["presentationSettings"]["sessionID"]);
				// Asking past StartPresentation's own number yields noMoreMessages, the reply when
				// nothing newer is queued.
				busy.Send("NextClientMessage", new { PreviousMessageNumber = (int)started["messageNumber"] });
				busy.Expect("noMoreMessages");
			}
		}

		[Fact]
		public void NextClientMessageGivesTheNextValidMessage()
		{
			XSocketsServer server = Participant.StartServer();
			Participant.Present(server);
			// These three calls are expected to be queued as messages 1, 2 and 3 in this order.
			Participant.OnUi(() => {
				server.SetQuestion(NewQuestion("q1"));
				server.PoseQuestion(NewQuestion("q1"));
				server.PauseQuestion();
			});

			ICommunicationClient client;
			using (Participant participant = Participant.Join(server, out client)) {
				participant.Send("NextClientMessage", new { PreviousMessageNumber = 0 });
				Assert.Equal(1, (int)participant.Expect("SetQuestion")["messageNumber"]);
				// The PoseQuestion left after PauseQuestion is skipped
				participant.Send("NextClientMessage", new { PreviousMessageNumber = 1 });
				Assert.Equal(3, (int)participant.Expect("PauseQuestion")["messageNumber"]);
				// After the last number, the queue has nothing newer.
				participant.Send("NextClientMessage", new { PreviousMessageNumber = 3 });
				participant.Expect("noMoreMessages");
			}
		}

		[Fact]
		public void SetQuestionIsSentWithTheScreenshot()
		{
			XSocketsServer server = Participant.StartServer();
			Participant.Present(server);
			ICommunicationClient client;
			using (Participant participant = Participant.Join(server, out client)) {
				Participant.OnUi(() => server.SetQuestion(NewQuestion("q1")));
				JToken pushed = participant.Expect("SetQuestion");
				// The push carries the question ID and the question's Base64ImageString as its
				// image.
				Assert.Equal("q1", (string)pushed["id"]);
				Assert.Equal("slide", (string)pushed["image"]);

				// The overload with a client sends to that participant alone.
				Participant.OnUi(() => server.SetQuestion(client, NewQuestion("q2")));
				Assert.Equal("q2", (string)participant.Expect("SetQuestion")["id"]);
			}
		}

		[Fact]
		public void SetQuestionCopiesTheQueuedScreenshotIntoTheEarlierSetQuestion()
		{
			XSocketsServer server = Participant.StartServer();
			Participant.Present(server);
			string screenshot;
			using (Bitmap image = new Bitmap(4, 4)) {
				// A PNG of a 4×4 bitmap, so its text is not the question's own "slide" image.
				screenshot = Data.ConvertImageToBase64String(image, ImageFormat.Png);
			}
			// The screenshot comes between the two SetQuestion calls, and the first SetQuestion
			// fetched from 0 is expected to carry it instead of "slide".
			Participant.OnUi(() => {
				server.SetQuestion(NewQuestion("q1"));
				server.UpdateScreenshot(screenshot);
				server.SetQuestion(NewQuestion("q2"));
			});

			ICommunicationClient client;
			using (Participant participant = Participant.Join(server, out client)) {
				participant.Send("NextClientMessage", new { PreviousMessageNumber = 0 });
				Assert.Equal(screenshot, (string)participant.Expect("SetQuestion")["image"]);
			}
		}

		[Fact]
		public void UpdateScreenshotReplacesTheQueuedScreenshot()
		{
			XSocketsServer server = Participant.StartServer();
			Participant.Present(server);
			ICommunicationClient client;
			using (Participant participant = Participant.Join(server, out client))
			using (Bitmap image = new Bitmap(4, 4)) {
				// The Bitmap overload pushes UpdateScreenShot, with a capital S, and its message
				// decodes back to a 4-pixel-wide image.
				Participant.OnUi(() => server.UpdateScreenshot(image));
				Assert.Equal(4, Data.ConvertBase64ToImage((string)participant.Expect("UpdateScreenShot")["message"]).Width);

				// A later string screenshot replaces the queued one, so fetching from 0 returns
				// "second".
				Participant.OnUi(() => server.UpdateScreenshot("second"));
				participant.Send("NextClientMessage", new { PreviousMessageNumber = 0 });
				Assert.Equal("second", (string)participant.Expect("UpdateScreenShot")["message"]);

				// With a client, the screenshot goes only to that participant.
				Participant.OnUi(() => server.UpdateScreenshot(client, "third"));
				Assert.Equal("third", (string)participant.Expect("UpdateScreenShot")["message"]);
			}
		}

		[Fact]
		public void PoseQuestionIsQueuedAndSentButNoQuestionIsNot()
		{
			XSocketsServer server = Participant.StartServer();
			Participant.Present(server);
			ICommunicationClient client;
			using (Participant participant = Participant.Join(server, out client)) {
				Participant.OnUi(() => {
					server.PoseQuestion(NewQuestion("q1"));
					// A NoQuestion pose is neither pushed nor queued, so after q1's message 1
					// nothing else is waiting.
					server.PoseQuestion(NewQuestion("none", QuestionType.NoQuestion));
				});
				JToken pushed = participant.Expect("PoseQuestion");
				Assert.Equal("q1", (string)pushed["id"]);
				// The type travels as the enum member's name.
				Assert.Equal("MultipleChoice", (string)pushed["type"]);
				participant.Send("NextClientMessage", new { PreviousMessageNumber = 1 });
				participant.Expect("noMoreMessages");

				Participant.OnUi(() => server.PoseQuestion(client, NewQuestion("q2")));
				Assert.Equal("q2", (string)participant.Expect("PoseQuestion")["id"]);
			}
		}

		[Fact]
		public void PauseQuestionIsSentToClientsThatHaveThePose()
		{
			XSocketsServer server = Participant.StartServer();
			Participant.Present(server);
			ICommunicationClient client;
			using (Participant participant = Participant.Join(server, out client)) {
				Participant.OnUi(() => server.PoseQuestion(NewQuestion("q1")));
				participant.Expect("PoseQuestion");
				participant.Send("NextClientMessage", new { PreviousMessageNumber = 1 });
				participant.Expect("noMoreMessages");

				// The pause is queued after the pose as message 2 and pushed to the participant
				// that already has the pose.
				Participant.OnUi(server.PauseQuestion);

				Assert.Equal(2, (int)participant.Expect("PauseQuestion")["messageNumber"]);
			}
		}

		[Fact]
		public void ClientJoinAndClientAnswerReachTheCaller()
		{
			XSocketsServer server = Participant.StartServer();
			Participant.Present(server, ParticipantListType.LoginList);
			var events = Collect<CollaborationEventArgs>(add => server.CollaborationEvent += (sender, e) => add(e));
			ICommunicationClient client;
			using (Participant participant = Participant.Join(server, out client)) {
				// ClientJoin raises CollaborationEvent with the ClientJoin command, hands over the
				// same client and sets its Name.
				participant.Send("ClientJoin", new { Name = "Ada" });
				CollaborationEventArgs join = Next(events);
				Assert.Equal(CollaborationCommand.ClientJoin, join.Command);
				Assert.Same(client, ((ClientJoin)join.Value).Client);
				Assert.Equal("Ada", client.Name);

				Participant.OnUi(() => server.PoseQuestion(NewQuestion("q1")));
				// The pause before answering lets the answer's response time come out above zero.
				Thread.Sleep(100);
				participant.Send("ClientAnswer", new { Answer = "B" });
				ClientAnswer answer = (ClientAnswer)Next(events).Value;
				Assert.Equal("B", answer.Answer);
				Assert.True(answer.ResponseTime > 0);

				// Once the question is paused, answers get no response time
				Participant.OnUi(server.PauseQuestion);
				participant.Send("ClientAnswer", new { Answer = "C" });
				Assert.Equal(0, ((ClientAnswer)Next(events).Value).ResponseTime);
			}
		}

		[Fact]
		public void RepliesReachTheParticipant()
		{
			XSocketsServer server = Participant.StartServer();
			Participant.Present(server, ParticipantListType.LoginList);
			ICommunicationClient client;
			using (Participant participant = Participant.Join(server, out client)) {
				// The login result reaches the client named in the arguments, with loginResult and
				// remoteID in its payload.
				Participant.OnUi(() => server.SendLoginResult(new ClientConnectedEventArgs(client) { LoginResult = true, ParticipantID = "p7", RemoteID = 7 }));
				JToken login = participant.Expect("LoginResult");
				Assert.True((bool)login["loginResult"]);
				Assert.Equal(7, (int)login["remoteID"]);

				// A refusal built from bare arguments reports ClientLimit.
				Participant.OnUi(() => server.SendConnectionRefusedMessage(new ClientConnectedEventArgs(client)));
				Assert.Equal("ClientLimit", (string)participant.Expect("ConnectionRefused")["error"]);

				Participant.OnUi(() => server.SendAnswerResponse(new ClientAnswerResponse { Client = client, Feedback = "Right", AnswerStatus = "Correct", Points = 5 }));
				Assert.Equal(5, (int)participant.Expect("AnswerResponse")["points"]);

				Participant.OnUi(() => server.ClearHelpRequest(new List<ICommunicationClient> { client }));
				participant.Expect("ClearHelp");

				// The collaboration status is addressed by the client's UniqueID.
				Participant.OnUi(() => server.UpdateParticipantCollaborationStatus(client.UniqueID, true));
				Assert.True((bool)participant.Expect("UpdateCollaborationStatus")["isCollaborating"]);
			}
		}

		[Fact]
		public void EndPresentationEndsTheSessionAndClosesClients()
		{
			XSocketsServer server = Participant.StartServer();
			Participant.Present(server);
			var disconnected = Collect<ClientConnectedEventArgs>(add => server.ClientDisconnected += (sender, e) => add(e));
			ICommunicationClient client;
			using (Participant participant = Participant.Join(server, out client)) {
				// Disabling logins first shows that EndPresentation is expected to turn them back
				// on.
				Participant.OnUi(() => {
					server.ClientLoginsDisabled = true;
					server.EndPresentation();
				});
				participant.Expect("EndPresentation");
				Assert.False(server.ClientLoginsDisabled);
				// EndPresentation is also queued, so asking from 0 gets it again.
				participant.Send("NextClientMessage", new { PreviousMessageNumber = 0 });
				participant.Expect("EndPresentation");

				// The server then closes the connection, raises ClientDisconnected with the same
				// client and drops it from Clients.
				participant.Expect("closed");
				Assert.Same(client, Next(disconnected).Client);
				Assert.Empty(server.Clients);
			}
		}

		[Fact]
		public void ClosedParticipantIsRemoved()
		{
			XSocketsServer server = Participant.StartServer();
			Participant.Present(server);
			var disconnected = Collect<ClientConnectedEventArgs>(add => server.ClientDisconnected += (sender, e) => add(e));
			ICommunicationClient client;

			// Disposing the participant closes its connection, and the server is expected to
			// report the close and remove the client.
			Participant.Join(server, out client).Dispose();

			Assert.Same(client, Next(disconnected).Client);
			Assert.Empty(server.Clients);
		}
	}
}
