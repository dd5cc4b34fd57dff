/*
 * Extends the common monitor with an async heartbeat that takes a client and its IP address.
 */
using IMonitor = Rhea.Common.Interface.ITigerMonitor;
using Tiger.Model;
using System.Threading.Tasks;
using Rhea.Common;

namespace Tiger.IBusiness
{
    public interface IClientMonitor:IMonitor
    {

        Task<ApiAction> Heartbeat(Client client, string clientIP);
    }
}
