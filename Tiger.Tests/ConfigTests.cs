/*
 * Checks language texts and the static configuration holders against the shared host. It covers
 * the language service's dictionary and per-locale JSON, Biz.T and Biz.L lookups, and ApiConfig
 * and BizConfig after they are re-initialised from in-memory settings. Both config classes keep
 * static state that later tests read, so the last test puts back the host configuration in a
 * finally block.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Tiger.Business;
using Tiger.IBusiness;
using Xunit;

namespace Tiger.Tests;

[Collection("host")]
public class ConfigTests(HostFixture host) {
	[Fact]
	public void LanguageReadsLanguageDbAsDictionaryAndNestedJson() {
		var language = host.Resolve<ILanguage>();
		// Indexed first by the dotted text key, then by locale.
		var texts = language.GetDictionary()["BAS.CodeRule.VerifyException"];
		Assert.Equal("校验条码[{0}]异常", texts["zh-CN"]);
		Assert.Equal("Exception while verifying code [{0}]", texts["en-US"]);
		// The JSON nests one object per dot-separated segment of each key.
		var en = JObject.Parse(language.GetJson("en-US"));
		Assert.Equal("Wrong user name or password", (string)en["SYS"]["Login"]["errMsg401"]);
		Assert.Equal("Code rule [{0}] not found, arguments [{1}]", (string)en["BAS"]["CodeRule"]["GenerateFailed"]["NotFound"]);
		// A locale with no column falls back to the first language, zh-CN.
		Assert.Equal("用户名或密码错误", (string)JObject.Parse(language.GetJson("fr-FR"))["SYS"]["Login"]["errMsg401"]);
	}

	[Fact]
	public void TAndLGiveTextsOfTheDefaultOrGivenLanguage() {
		// Without a locale the default one is used; format arguments fill {0}; an empty locale
		// also falls back; an unknown key comes back unchanged.
		Assert.Equal("用户名或密码错误", Biz.T("SYS.Login.errMsg401"));
		Assert.Equal("校验条码[X1]异常", Biz.T("BAS.CodeRule.VerifyException", "X1"));
		Assert.Equal("Exception while verifying code [X1]", Biz.T(Biz.L("BAS.CodeRule.VerifyException", "X1"), "en-US"));
		Assert.Equal("用户名或密码错误", Biz.T(Biz.L("SYS.Login.errMsg401"), ""));
		Assert.Equal("SYS.Login.noSuchKey", Biz.T("SYS.Login.noSuchKey"));
	}

	[Fact]
	public void ApiConfigAndBizConfigReadTheConfiguration() {
		// Kept so every re-initialisation gets the same language dictionary.
		var dictionary = Rhea.Common.Language.Dictionary;
		try {
			Init(new() {
				["AllowUrl"] = "a,b,a, b", ["Upgrade:Path"] = "/up", ["Transaction:TimeoutHours"] = "3", ["Timeout:Client_Minutes"] = "90",
				["StartUpSetting:UseUrls:0"] = "http://*:9520", ["StartUpSetting:UseUrls:1"] = "http://*:9510",
				["RunInterface"] = "True", ["IsTestServer"] = "TRUE", ["DefaultLanguage"] = "en-US" });
			// Split on commas with duplicates dropped; entries are not trimmed, so " b" stays
			// separate from "b".
			Assert.Equal(["a", "b", " b"], ApiConfig.AllowUrl);
			Assert.Equal("/up" + Path.DirectorySeparatorChar, ApiConfig.UpgradePath);
			Assert.Equal(3, ApiConfig.Transaction_TimeoutHours);
			Assert.Equal(90, ApiConfig.Client_TimeoutMinutes);
			// Bool settings parse regardless of case, and the listed ports set both the test and
			// dev version flags.
			Assert.True(ApiConfig.IsTestVersion && ApiConfig.IsDevVersion && ApiConfig.RunInterface && ApiConfig.IsTestServer);
			Assert.False(ApiConfig.IsOldVersion);
			Assert.Equal("Wrong user name or password", Biz.T("SYS.Login.errMsg401"));

			// Missing keys fall back to defaults; "yes" is not read as true.
			Init(new() { ["StartUpSetting:UseUrls:0"] = "http://*:9527", ["RunInterface"] = "yes" });
			Assert.Equal(AppDomain.CurrentDomain.BaseDirectory + "Upgrade" + Path.DirectorySeparatorChar, ApiConfig.UpgradePath);
			Assert.Equal(12, ApiConfig.Transaction_TimeoutHours);
			Assert.Equal(60, ApiConfig.Client_TimeoutMinutes);
			Assert.True(ApiConfig.IsOldVersion);
			Assert.False(ApiConfig.IsTestVersion || ApiConfig.IsDevVersion || ApiConfig.RunInterface || ApiConfig.IsTestServer);
			Assert.Equal("zh-cn", BizConfig.DefaultLanguage);
		} finally {
			// Sets the private static _AllowUrl back to an empty string before re-initialising
			// from the host configuration.
			typeof(ApiConfig).GetField("_AllowUrl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, "");
			ApiConfig.InitConfig(host.Configuration);
			BizConfig.InitConfig(host.Configuration, dictionary);
		}

		// Keys use ':' for nesting and ":0", ":1" for array entries, as in the JSON file.
		void Init(Dictionary<string, string> settings) {
			var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
			ApiConfig.InitConfig(configuration);
			BizConfig.InitConfig(configuration, dictionary);
		}
	}
}
