/*
 * Static holder that exposes application settings from an IConfiguration and the current
 * HttpContext from an IServiceProvider. Both static fields must be assigned before use: InitConfig
 * sets Configuration, and the caller assigns ServiceProvider directly. AllowUrl, FilePath,
 * IsOpenCache and RedisConnectionString keep the raw string in a private static field once a
 * non-empty value is read, so later configuration changes are not seen. The other properties read
 * Configuration on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Tiger.IBusiness
{
	public class ApiConfig
	{
		public static IServiceProvider ServiceProvider = null;
		public static IConfiguration Configuration = null;

		public static void InitConfig(IConfiguration _configuration)
		{
			Configuration = _configuration;
		}

		/// <summary>
		/// Splits the cached value on commas and drops exact duplicates, keeping first-seen order.
		/// Items are not trimmed, so "a,b,a" gives [a, b] and "a, b" keeps " b".
		/// </summary>
		public static List<string> AllowUrl
		{
			get
			{
				if (string.IsNullOrEmpty(_AllowUrl))
				{
					_AllowUrl = Configuration["AllowUrl"];
				}
				List<string> list = new List<string>();
				if (!string.IsNullOrEmpty(_AllowUrl))
				{
					string[] array = Regex.Split(_AllowUrl, ",");
					if (array.Length != 0)
					{
						string[] array2 = array;
						foreach (string item in array2)
						{
							if (!list.Contains(item))
							{
								list.Add(item);
							}
						}
					}
				}
				return list;
			}
		}

		public static string FilePath
		{
			get
			{
				if (string.IsNullOrEmpty(_FilePath))
				{
					_FilePath = Configuration["CommonSettings:FilePath"];
				}
				return _FilePath;
			}
		}

		/// <summary>
		/// Falls back to the Upgrade folder under the base directory and always appends the
		/// directory separator, e.g. "D:\app\Upgrade\".
		/// </summary>
		public static string UpgradePath => ((string.IsNullOrEmpty(Configuration["Upgrade:Path"]) ? (AppDomain.CurrentDomain.BaseDirectory + "Upgrade") : Configuration["Upgrade:Path"]) ?? "") + System.IO.Path.DirectorySeparatorChar;
		/// <summary>
		/// Only the text "true", in any letter case, turns caching on; a missing key or any other
		/// value gives false.
		/// </summary>
		public static bool IsOpenCache
		{
			get
			{
				if (string.IsNullOrEmpty(_IsOpenCache))
				{
					_IsOpenCache = Configuration["Redis:IsOpenRedis"];
				}
				if ((_IsOpenCache ?? "").ToLower() == "true")
				{
					return true;
				}
				return false;
			}
		}
		public static string RedisConnectionString
		{
			get
			{
				if (string.IsNullOrEmpty(_RedisConnectionString))
				{
					_RedisConnectionString = Configuration["Redis:ConnectionString"];
				}
				return _RedisConnectionString;
			}
		}

		/// <summary>
		/// Resolves IHttpContextAccessor on every call, so ServiceProvider must be set first, and
		/// the result is null outside a request.
		/// </summary>
		public static HttpContext? HttpCurrent
		{
			get
			{
				object? service = ServiceProvider.GetService(typeof(IHttpContextAccessor));
				var contextAccessor = (IHttpContextAccessor)service!;
				var context = contextAccessor!.HttpContext;
				return context;
			}
		}

		/// <summary>
		/// A missing key defaults to 12; a value that is not a whole number makes Convert.ToInt32
		/// throw.
		/// </summary>
		public static int Transaction_TimeoutHours => Convert.ToInt32(Configuration["Transaction:TimeoutHours"] ?? "12");

		/// <summary>
		/// websocket超时时间，单位分钟，默认值60
		/// </summary>
		public static double Client_TimeoutMinutes => Convert.ToDouble(Configuration["Timeout:Client_Minutes"] ?? "60");

		// 都是根据配置中端口号来判断使用哪个配置
		public static bool IsTestVersion => Configuration.AsEnumerable().Where(q => q.Key.StartsWith("StartUpSetting:UseUrls") && q.Value == "http://*:9520").Any();
		/// <summary>
		/// Matches any flattened key under StartUpSetting:UseUrls, such as array entries, and
		/// compares the value exactly, so a different host or a trailing slash does not match.
		/// </summary>
		public static bool IsOldVersion => Configuration.AsEnumerable().Where(q => q.Key.StartsWith("StartUpSetting:UseUrls") && q.Value == "http://*:9527").Any();
		public static bool IsDevVersion => Configuration.AsEnumerable().Where(q => q.Key.StartsWith("StartUpSetting:UseUrls") && q.Value == "http://*:9510").Any();

		public static bool RunInterface => (Configuration["RunInterface"]??"").ToLower() == "true";
		/// <summary>
		/// Reads through BizConfig.Configuration, so it depends on BizConfig.InitConfig rather than
		/// on InitConfig here.
		/// </summary>
		public static bool IsTestServer => (BizConfig.Configuration["IsTestServer"] ?? "").ToLower() == "true";
		private static string _AllowUrl = string.Empty;
		private static string _FilePath = string.Empty;
		private static string _IsOpenCache = string.Empty;
		private static string _RedisConnectionString = string.Empty;
	}
}
