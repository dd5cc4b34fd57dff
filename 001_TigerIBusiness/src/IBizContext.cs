/*
 * Exposes the current project, machine code, an ITigerActive and the interface service.
 */
namespace Tiger.IBusiness
{
    public interface IBizContext
    {
        string GetCurrentProject();

        string GetMachineCode();
        ITigerActive GetTigerActive();
        IInterfaceService GetInterfaceService();
    }
}
