namespace Lorvator.Collaboration
{
	/// <summary>
	/// A queued message: its number in the queue, its event name and its payload.
	/// </summary>
	public class Message
	{
		public int Number { get; set; }

		public string Name { get; set; }

		public object Data { get; set; }
	}
}
