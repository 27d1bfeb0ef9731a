/*
 * The presenter's reply to one participant's answer: feedback text, status and points awarded.
 */
namespace Lorvator.Collaboration
{
	public class ClientAnswerResponse
	{
		public ICommunicationClient Client { get; set; }

		public string Feedback { get; set; }

		public string AnswerStatus { get; set; }

		public int Points { get; set; }
	}
}
