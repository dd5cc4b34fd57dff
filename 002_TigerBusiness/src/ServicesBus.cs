/*
 * Starts background services when the host calls StartServices. The interface service is started
 * only if ApiConfig.RunInterface is set. StopServices does nothing.
 */
using System;
using Tiger.IBusiness;
using Sundial;
using Rhea.Common;

namespace Tiger.Business
{
    public class ServicesBus : IServicesBus
    {
        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="schedulerFactory"></param>
        public void StartServices(ISchedulerFactory schedulerFactory)
        {
            // When RunInterface is false, no service is resolved and BizContext.InterfaceService
            // is left unchanged.
            if (ApiConfig.RunInterface)
            {
                BizContext.InterfaceService = DI.Resolve<IInterfaceService>();
                // The scheduler factory is handed over before JobInitialize, so initialization
                // runs with it already set.
                BizContext.InterfaceService.SetSchedulerFactory(schedulerFactory);
                BizContext.InterfaceService.JobInitialize();
                ConsoleExt.WriteLine("Start Interface Service..........", ConsoleColor.Yellow);
            }
        }
        /// <summary>
        /// 停止服务
        /// </summary>
        public void StopServices()
        {
        }
    }
}
