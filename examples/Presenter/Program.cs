// Plays the presenter application's part: creates XSocketsServer on its UI thread, starts a
// presentation whose participants log in by name, and goes one step on at each Enter.
namespace Presenter
{
	using System;
	using System.Drawing;
	using System.Threading;
	using System.Windows.Forms;
	using System.Xml.Linq;
	using Lorvator.Collaboration;
	using Lorvator.Data;

	public static class Program
	{
		/// <summary>
		/// Windows Forms needs a single-threaded apartment on the thread that runs Application.Run
		/// and owns the control created below.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			// The port is the first argument; int.Parse throws on a non-number, and with no
			// argument 0 is passed.
			XSocketsServer server = new XSocketsServer(args.Length > 0 ? int.Parse(args[0]) : 0);
			// Captured by the handler below, so joins get RemoteIDs 1, 2, 3 and so on in the order
			// they arrive.
			short nextRemoteID = 1;

			server.ClientConnected += (sender, e) => Console.WriteLine("ClientConnected: " + e.Client.UniqueID);
			server.ClientDisconnected += (sender, e) => Console.WriteLine("ClientDisconnected: " + e.Client.UniqueID);
			server.ClientReconnected += (sender, e) => Console.WriteLine("ClientReconnected: " + e.Client.UniqueID + ", RemoteID " + e.RemoteID);
			// Payloads other than ClientJoin and ClientAnswer, such as null for ClientReady or a
			// NextClientMessage, match neither branch and are ignored.
			server.CollaborationEvent += (sender, e) => {
				ClientJoin join = e.Value as ClientJoin;
				ClientAnswer answer = e.Value as ClientAnswer;

				if (join != null) {
					Console.WriteLine("ClientJoin: " + join.Name);
					// Every join is accepted, with the participant's name as its ParticipantID.
					server.SendLoginResult(new ClientConnectedEventArgs(join.Client) { LoginResult = true, ParticipantID = join.Name, RemoteID = nextRemoteID++ });
				}
				else if (answer != null) {
					Console.WriteLine("ClientAnswer from " + answer.Client.Name + ": " + answer.Answer + ", ResponseTime " + answer.ResponseTime + " s");
					// Each answer gets the same reply and one point, whatever it says.
					server.SendAnswerResponse(new ClientAnswerResponse { Client = answer.Client, Feedback = "Thank you", AnswerStatus = "Received", Points = 1 });
				}
			};

			server.Start();
			Console.WriteLine("Participants connect to ws://127.0.0.1:" + server.Port + "/CollaborationController");

			PresentationSettings settings = new PresentationSettings();
			settings.SessionSettings.ParticipantListType = ParticipantListType.LoginList;
			server.StartPresentation(settings, new BasePresentation { ActivityName = "Example presentation" }, new XElement("Presentation", new XElement("Slide", "1")), "Example presenter", Guid.NewGuid());

			Bitmap screenshot = new Bitmap(320, 240);
			using (Graphics graphics = Graphics.FromImage(screenshot)) {
				graphics.Clear(Color.SteelBlue);
			}
			Question question = new Question { QuestionID = "q1", SlideNumber = 1, Type = QuestionType.MultipleChoice, Points = 1, Time = 30, HighQualityImage = screenshot };

			// One step for each Enter, in this order; the last stops the server and ends the
			// message loop, so Main returns.
			Action[] steps = {
				() => { server.SetQuestion(question); server.PoseQuestion(question); Console.WriteLine("SetQuestion and PoseQuestion sent"); },
				() => { server.PauseQuestion(); Console.WriteLine("PauseQuestion sent"); },
				() => { server.EndPresentation(); Console.WriteLine("EndPresentation sent; participants are closed in 2 s"); },
				() => { server.Stop(); Application.Exit(); },
			};

			// The steps run on the UI thread, as the presenter application calls the server from there
			Control ui = new Control();
			// Creating the handle here ties the control to this thread, so Invoke from the console
			// thread runs each step on it.
			ui.CreateControl();
			Thread console = new Thread(() => {
				foreach (Action step in steps) {
					Console.WriteLine("Press Enter to go on.");
					Console.ReadLine();
					// Invoke blocks until the step finishes, so its output comes before the next
					// prompt.
					ui.Invoke(step);
				}
			});
			// As a background thread it cannot keep the process alive while blocked in ReadLine.
			console.IsBackground = true;
			console.Start();

			Application.Run();
		}
	}
}
