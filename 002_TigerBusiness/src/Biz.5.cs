using Rhea.Common;
using NLog;
using Tiger.IBusiness;

namespace Tiger.Business
{
    public partial class Biz : IBiz, ILogin, ISystem
    {
    }
}
