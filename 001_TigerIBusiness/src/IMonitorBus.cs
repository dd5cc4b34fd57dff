/*
 * Starts and stops monitors as a group and exposes the client monitor.
 */
namespace Tiger.IBusiness
{
    public interface IMonitorBus
    {
        void StartMonitors();

        void StopMonitors();

        IClientMonitor GetClientMonitor();
    }
}
