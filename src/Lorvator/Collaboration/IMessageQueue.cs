/*
 * Declares a numbered message queue that can be enumerated, read onward from a previous number,
 * and pruned.
 */
using System.Collections.Generic;

namespace Lorvator.Collaboration
{
    public interface IMessageQueue : IEnumerable<Message>
    {
        int Add(Message message);

        Message NextMessage(int prvMessageNumber);

        void Clear();

        int NextMessageNumber { get; }

        void RemoveMessage(int messageNumber);
    }
}
