/*
 * Facade over RheaConfig that also sets up Language. InitConfig must call RheaConfig.InitConfig
 * first, because DefaultLanguage reads Configuration through RheaConfig and falls back to "zh-cn"
 * when that configuration or its key is missing.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Rhea.Common;

namespace Tiger.IBusiness
{
    public class BizConfig
    {
        public static IConfiguration Configuration => RheaConfig.Configuration;
        public static string DB_ModelAssembly => RheaConfig.DB_ModelAssembly;
        /// <summary>
        /// 系统配置的默认语言
        /// </summary>
        public static string DefaultLanguage => Configuration?["DefaultLanguage"] ?? "zh-cn";
        public static void InitConfig(IConfiguration _configuration, Dictionary<string, Dictionary<string, string>> language)
        {
            RheaConfig.InitConfig(_configuration);
            Language.Default = DefaultLanguage;
            Language.Dictionary = language;
        }
    }
}
