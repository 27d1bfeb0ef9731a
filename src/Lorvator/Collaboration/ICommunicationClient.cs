/*
 * A participant as the server sees it: a read-only unique ID and a settable name.
 */
namespace Lorvator.Collaboration
{
    public interface ICommunicationClient
    {
        string UniqueID { get; }
        string Name { get; set; }
    }
}
