/*
 * A cache of defect groups and defects, indexed by defect code with an optional group code.
 */
using System.Collections.Generic;
using Tiger.Model;
using Rhea.Common;

namespace Tiger.IBusiness
{
    public interface IMesDefectCache : ITigerCache
    {
        List<BAS_DEFECT_GRP> Groups { get; set; }
        List<BAS_DEFECT> Defects { get; set; }
        BAS_DEFECT this[string code, string group = null] { get; }
    }
}
