/*
 * Process-wide helpers: the log file, running commands in cmd.exe, service queries and downloads.
 */
using ImageCloudService;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;

namespace Common
{
    public class PublicClass
    {
        /// <summary>
        /// Serializes log writes so that lines from concurrent threads don't collide on the same
        /// day file.
        /// </summary>
        private static object logLock = new object();

        /// <summary>
        /// Appends a timestamped line to the day's file under Default.LOGPATH.
        /// </summary>
        public static void log(string msg)
        {
            lock (logLock)
            {
                Directory.CreateDirectory(Default.LOGPATH);
                // Each local calendar day gets its own file, named yyyyMMdd.log.
                File.AppendAllText(Path.Combine(Default.LOGPATH, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + Environment.NewLine);
            }
        }

        /// <summary>
        /// Runs the commands in order in one cmd.exe and returns its output. A failure to start it is
        /// logged and returned.
        /// </summary>
        public static string Cmd(string[] cmds)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("cmd.exe");
                // Shell execution must be off for the standard streams to be redirected; the
                // commands are then typed into stdin one by one.
                info.UseShellExecute = false;
                info.RedirectStandardInput = true;
                info.RedirectStandardOutput = true;
                info.CreateNoWindow = true;
                using (Process p = Process.Start(info))
                {
                    foreach (string cmd in cmds)
                    {
                        p.StandardInput.WriteLine(cmd);
                    }
                    // Without this exit, cmd.exe keeps waiting for input and ReadToEnd never
                    // returns.
                    p.StandardInput.WriteLine("exit");
                    // Output is read to its end before WaitForExit, so a full output pipe can't
                    // block both processes.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output;
                }
            }
            catch (Exception ex)
            {
                log("执行命令失败：" + ex.Message);
                // The error message comes back in place of output, so a caller sees it as if it
                // were command text.
                return ex.Message;
            }
        }

        public static bool ServiceIsExisted(string serviceName)
        {
            // Compares the short service name exactly and case-sensitively.
            return ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
        }

        public static bool IsServiceStart(string serviceName)
        {
            using (ServiceController control = new ServiceController(serviceName))
            {
                // Status throws InvalidOperationException when no service has this name, so a
                // missing service throws here rather than giving false.
                return control.Status == ServiceControllerStatus.Running;
            }
        }

        public static bool NetDownloadFile(string url, string path)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, path);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged with the URL and swallowed; the caller sees only false.
                log("下载失败：" + url + "," + ex.Message);
                return false;
            }
        }

        public static void DownloadFile(string url, string path)
        {
            // Drops the result, so a failed download shows only in the log.
            NetDownloadFile(url, path);
        }
    }
}
