/*
 * Log and progress of a tool's window: each line goes to the log file that createLogFile starts in
 * m_LogFilePath and to the progress box rtb_Progress (when one is set); ResetProgress and
 * IncProgress drive the progress bar Pb.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Extensions;
using ManagerTextStyle;

namespace LoggingAndProgress
{
    public class LogProg
    {
        public RichTextBox rtb_Progress;
        public ProgressBar Pb;
        /// <summary>
        /// Folder of the log file; createLogFile makes it when it is missing.
        /// </summary>
        public string m_LogFilePath = string.Empty;
        string m_LogFile;

        /// <summary>
        /// Starts the log file prefix_-yyyyMMddHHmmss.txt in m_LogFilePath.
        /// </summary>
        public void createLogFile(string prefix_)
        {
            if (!Directory.Exists(m_LogFilePath))
            {
                Directory.CreateDirectory(m_LogFilePath);
            }
            m_LogFile = Path.Combine(m_LogFilePath, prefix_ + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");
            rtbAdd("Log File Created at: " + m_LogFile, false);
        }

        /// <summary>
        /// Logs a line, shown in red when error_.
        /// </summary>
        public void rtbAdd(string text_, bool error_)
        {
            File.AppendAllText(m_LogFile, text_ + Environment.NewLine);
            rtb_Progress.InvokeIfRequired(rtb => TextStyleManager.Append(rtb, text_, new TextStyle { Font = rtb.Font, Color = error_ ? Color.Red : rtb.ForeColor }, true));
        }

        public void rtbAdd(string text_, TextStyle style_)
        {
            File.AppendAllText(m_LogFile, text_ + Environment.NewLine);
            rtb_Progress.InvokeIfRequired(rtb => TextStyleManager.Append(rtb, text_, style_, true));
        }

        public void ResetProgress(int max_)
        {
            Pb.InvokeIfRequired(pb => pb.Reset(max_));
        }

        public void IncProgress()
        {
            Pb.InvokeIfRequired(pb =>
            {
                if (pb.Value < pb.Maximum)
                {
                    pb.Value++;
                    pb.Refresh();
                }
            });
        }
    }
}
