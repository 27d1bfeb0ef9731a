namespace Lorvator.Collaboration
{
	using System.Collections;
	using System.Collections.Generic;

	/// <summary>
	/// Numbers start at 1 and only grow, so 0 means "no message"; Clear drops the messages but not
	/// the numbering. Safe to use from the socket threads and the UI thread at once.
	/// </summary>
	public class MessageQueue : IMessageQueue
	{
		private object thisLock = new object();

		// In the order they were added, so by number
		private List<Message> messages = new List<Message>();

		private int nextMessageNumber = 1;

		public int NextMessageNumber
		{
			get { lock (thisLock) { return nextMessageNumber; } }
		}

		public int Add(Message message)
		{
			lock (thisLock) {
				message.Number = nextMessageNumber++;
				messages.Add(message);
				return message.Number;
			}
		}

		public Message NextMessage(int prvMessageNumber)
		{
			lock (thisLock) {
				return messages.Find(m => m.Number > prvMessageNumber);
			}
		}

		public Message GetMessage(int messageNumber)
		{
			lock (thisLock) {
				return messages.Find(m => m.Number == messageNumber);
			}
		}

		public int GetLastMessageNumber()
		{
			lock (thisLock) {
				return (messages.Count > 0) ? messages[messages.Count - 1].Number : 0;
			}
		}

		public void RemoveMessage(int messageNumber)
		{
			lock (thisLock) {
				messages.RemoveAll(m => m.Number == messageNumber);
			}
		}

		public void Clear()
		{
			lock (thisLock) {
				messages.Clear();
			}
		}

		public IEnumerator<Message> GetEnumerator()
		{
			lock (thisLock) {
				return new List<Message>(messages).GetEnumerator();
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
