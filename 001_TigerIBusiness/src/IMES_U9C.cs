/*
 * Declares three async create operations: two return their own input type inside ApiAction, and
 * the one taking an assigned-quantity input returns a list of strings.
 */
using Rhea.Common;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Tiger.Model;
using Tiger.Model.Entitys.MES.U9C;

namespace Tiger.IBusiness
{
    public interface IMES_U9C
    {
        Task<ApiAction<RcvRptDocCreateInput>> RcvRptDocCreate(RcvRptDocCreateInput input);
        Task<ApiAction<BarcodeCreateInput>> U9CBarcodeCreate(BarcodeCreateInput input);
        Task<ApiAction<List<string>>> U9CCreateBarCodeByAssignQty(BarcodeCreateByAssignQtyInput input);
    }
}
