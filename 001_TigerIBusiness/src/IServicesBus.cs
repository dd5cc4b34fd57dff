/*
 * Starts services with a Sundial scheduler factory, and stops them again.
 */
using Sundial;

namespace Tiger.IBusiness
{
	public interface IServicesBus
    {
        void StartServices(ISchedulerFactory schedulerFactory);

        void StopServices();
    }
}
