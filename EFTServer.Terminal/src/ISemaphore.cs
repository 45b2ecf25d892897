/*
 * A flag that can be created with a string value, tested, read and deleted.
 */
namespace EFTServer.Terminal
{
    public interface ISemaphore
    {
        void Create(string data);
        void Delete();
        bool IsSet();
        string GetValue();
    }
}
