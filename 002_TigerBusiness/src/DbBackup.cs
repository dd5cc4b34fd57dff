/*
 * Runs a backup batch script as a hidden child process and returns its standard output as the
 * ApiAction message, also logging it. A missing file yields null instead of an ApiAction. Failures
 * while starting or reading are recorded in the action through CatchExceptionWithLog.
 */
using Rhea.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Tiger.IBusiness;

namespace Tiger.Business
{
    /// <summary>
    /// 服务
    /// 数据库备份服务
    /// </summary>
    public class DbBackup : IDbBackup
    {
        /// <summary>
        /// 备份批处理
        /// </summary>
        public async Task<ApiAction> ExcuteBackupBat(string path)
        {
            var action = new ApiAction();
            if (!File.Exists(path)) { return null; }
            var builder = new StringBuilder();
            try
            {
                var process = new Process();
                var fileInfo = new FileInfo(path);
                // The script runs from its own folder, so relative paths inside it resolve there.
                process.StartInfo.WorkingDirectory = fileInfo.Directory.FullName;
                process.StartInfo.FileName = path;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                process.BeginErrorReadLine();//错误输出在后台读掉，管道写满时脚本不会阻塞

                var reader = process.StandardOutput;//截取返回数据
                var line = "";
                // ReadLine returns null only when the script closes stdout, so this loop blocks
                // until the script finishes writing.
                while ((line = reader.ReadLine()) != null)
                {
                    builder.AppendLine(line);
                }//输出

                process.WaitForExit();
                process.Close();
                reader.Close();
                // Only stdout lines are collected; stderr is drained without being kept.
                action.Message =  builder.ToString();
                Logger.Interface.Info($"执行备份数据库批处理脚本信息: {builder}");
            }
            catch (Exception ex)
            {
                action.CatchExceptionWithLog(ex, "执行备份数据库批处理脚本出错");
            }
            return action;
        }
    }
}
