/*
 * Exposes the code-rule and system-parameter caches as static properties, each resolving its
 * registered service from DI on every access.
 */
using Autofac;
using Tiger.IBusiness;

namespace Tiger.Business
{
    public class Cache
    {
        /// <summary>
        /// 编码规则缓存对象
        /// </summary>
        public static ICodeRuleCache CodeRule => DI.Resolve<ICodeRuleCache>();
        /// <summary>
        /// 参数缓存对象
        /// </summary>
        public static ISysParamCache SysParam => DI.Resolve<ISysParamCache>();
    }
}
