using System;
using System.Diagnostics;
using System.IO;

namespace EldaTia
{
    /// <summary>
    /// Starts and stops the hardware logger of the installation (HWLogger.exe beside the program).
    /// While it runs it writes CPU.csv, VGA.csv, EC.csv, FPS.csv, NETWORK.csv and SysEvent.txt into
    /// the program folder, which TestDataProcessor reads.
    /// </summary>
    public class LogTool
    {
        private static LogTool instance;
        private Process logger;

        public static LogTool Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LogTool();
                }
                return instance;
            }
        }

        public void startAnalysis()
        {
            stopAnalysis();
            try
            {
                logger = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HWLogger.exe"))
                {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
            catch { }
        }

        /// <summary>Stops the logger if it runs; a second call does nothing.</summary>
        public void stopAnalysis()
        {
            try
            {
                if (logger != null && !logger.HasExited)
                {
                    logger.Kill();
                    logger.WaitForExit();
                }
            }
            catch { }
            logger = null;
        }
    }
}
