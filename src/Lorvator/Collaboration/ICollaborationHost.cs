/*
 * Declares a contract for joining a collaboration host, with Connect reporting success as a bool.
 */
namespace Lorvator.Collaboration
{
    public interface ICollaborationHost
    {
        bool Connect();
        void Disconnect();
    }
}
