/*
 * Declares an internal contract for a broadcaster that is started and stopped.
 */
namespace Lorvator.Collaboration
{
    internal interface ICollabServiceBroadcaster
    {
        void Start();
        void Stop();
    }
}
