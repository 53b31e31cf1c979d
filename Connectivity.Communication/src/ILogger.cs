/*
 * Contract for a named logger that can be switched on or off.
 */
namespace Connectivity.Communication
{
    public interface ILogger
    {
        bool Enabled { get; set; }

        string Name { get; set; }

        void Log(string message);
    }
}
