/*
 * Returns log4net loggers after configuring log4net from log4net.config in the executable's
 * folder; every call reloads that file.
 */
using log4net;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace debuglog
{
    public static class LogPool
    {
        private const int callerFrameIndex = 1;

        /// <summary>
        /// 呼び出し元のクラス名でロガーを取得する
        /// </summary>
        public static ILog GetLogger()
        {
            // Frame 1 is the method that called this overload, so the logger is named after that
            // method's declaring type.
            return GetLogger(new StackFrame(callerFrameIndex).GetMethod().DeclaringType.ToString());
        }

        /// <summary>
        /// 実行ファイルと同じ場所のlog4net.configで設定してロガーを取得する
        /// </summary>
        public static ILog GetLogger(string instr_loggerName)
        {
            string directorypath = Assembly.GetExecutingAssembly().GetName().CodeBase;
            directorypath = directorypath.Remove(directorypath.LastIndexOf("/") + 1).Replace("file:///", "");
            FileInfo configfile = new FileInfo(directorypath + "log4net.config");
            log4net.Config.XmlConfigurator.Configure(configfile);
            return LogManager.GetLogger(instr_loggerName);
        }
    }
}
