/*
 * Resolves services from the Autofac container in BizContext.Container, either by generic type or
 * by a type name string.
 */
using Autofac;
using System;

namespace Tiger.Business
{
    /// <summary>
    /// dependency injection
    /// </summary>
    public static class DI
    {
        /// <summary>
        /// 实例化泛型类型
        /// </summary>
        public static T Resolve<T>()
        {
            return BizContext.Container.Resolve<T>();
        }
        /// <summary>
        /// 实例化字符串类型
        /// </summary>
        public static object Resolve(string typeFullName)
        {
            // With throwOnError set to true, Type.GetType throws if the name can't be found.
            return BizContext.Container.Resolve(Type.GetType(typeFullName, true));
        }
    }
}
