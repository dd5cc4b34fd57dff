/*
 * Start logs and prints a startup notice only when the MQTT:Enable setting converts to true, and
 * Stop logs a stop notice. Setting is read once from ApiConfig.Configuration when the class is
 * first used. Neither method opens a connection, and exceptions, including those from reading or
 * converting the setting, are logged at Fatal level instead of thrown.
 */
using Microsoft.Extensions.Configuration;
using Rhea.Common;
using Rhea.Common.Interface;
using System;

namespace Tiger.IBusiness.Utility
{
    public static class MQTTHelper
    {
        static IConfiguration Setting = ApiConfig.Configuration;

        public static void Start()
        {
            try
            {
                if (Setting["MQTT:Enable"].ToBoolean())
                {
                    ConsoleExt.WriteLine("Start MQTT Service..........", ConsoleColor.Yellow);
                    Logger.Default.Info("Start MQTT Service");
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Fatal(ex, "Start MQTT Service Exception");
            }
        }

        public static void Stop()
        {
            try
            {
                Logger.Console.Info("Stop MQTT Service");
            }
            catch (Exception ex)
            {
                Logger.Console.Fatal(ex, "Stop MQTT Service Exception");
            }
        }
    }
}
