/*
 * A cache of system parameter groups and parameters, indexed by parameter code with an optional
 * group.
 */
using System.Collections.Generic;
using Tiger.Model;
using Rhea.Common;

namespace Tiger.IBusiness
{
    public interface ISysParamCache : ITigerCache
    {
        List<SYS_PARAMGROUP> Groups { get; set; }
        List<SYS_PARAM> Params { get; set; }
        SYS_PARAM this[string code, string group = null] { get; }
    }
}
