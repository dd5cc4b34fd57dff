/*
 * A cache holding positions as a list, with lookup by code.
 */
using System.Collections.Generic;
using Tiger.Model;
using Rhea.Common;

namespace Tiger.IBusiness
{
    public interface IMesPositionCache : ITigerCache
    {
        List<MES_POSITION> Positions { get; set; }
        MES_POSITION this[string code] { get; }
    }
}
