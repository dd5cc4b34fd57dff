/*
 * Declares lookups that return ApiAction results; only GetBasWo is asynchronous and takes
 * GetWoInput instead of U9C_Base_Input.
 */
using System.Threading.Tasks;
using Rhea.Common;
using Tiger.Model;

namespace Tiger.IBusiness
{
    public interface IU9C_MES
    {
        ApiAction GetBasItem(U9C_Base_Input input);


        ApiAction GetCustomer(U9C_Base_Input input);

        ApiAction GetSupplier(U9C_Base_Input input);

        Task<ApiAction> GetBasWo(GetWoInput input);


        ApiAction GetCustBarCode(U9C_Base_Input input);

        ApiAction GetU9CBasWo(U9C_Base_Input input);
    }
}
