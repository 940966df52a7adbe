/*
 * Adds logging helpers to RichTextBox. RtbAdd can append the line to a file, then adds it to the
 * box in red or in a given font, scrolls to it and repaints. The shorter overloads write no file
 * and keep the current font.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace prineTia.Framework
{
    public static class RichTextBoxExtensions
    {
        static string m_LogFile = string.Empty;

        public static void Clear(this RichTextBox rtb_)
        {
            // Instance methods take precedence over extension methods, so this calls the control's
            // own Clear rather than itself.
            rtb_.Clear();
        }

        public static void RtbAdd(this RichTextBox rtb_, string text_, string logFile_ = "", bool error_ = false, bool fNewLine = true, System.Drawing.Font font = null)
        {
            if (!string.IsNullOrEmpty(logFile_))
                File.AppendAllText(logFile_, text_ + Environment.NewLine);

            Color oldColor = rtb_.SelectionColor;
            Font oldFont = rtb_.SelectionFont;
            if (error_)
            {
                // The colour and font are set before the text is appended, so the new text uses
                // them.
                rtb_.SelectionColor = Color.Red;
            }

            if (font != null)
            {
                rtb_.SelectionFont = font;
            }
            rtb_.AppendText(text_);
            if (fNewLine)
                rtb_.AppendText(Environment.NewLine);
            if (error_)
                rtb_.SelectionColor = oldColor;
            if (font != null && oldFont != null)
                rtb_.SelectionFont = oldFont;
            // ScrollToCaret brings the new text into view, and Refresh repaints at once instead of
            // waiting for the next paint message.
            rtb_.ScrollToCaret();
            rtb_.Refresh();
        }

        public static void RtbAdd(this RichTextBox rtb_, string text_)
        {
            // Passing a null log file counts as empty, so no file is written.
            rtb_.RtbAdd(text_, null, false, true, null);
        }

        public static void RtbAdd(this RichTextBox rtb_, string text_, bool error_)
        {
            rtb_.RtbAdd(text_, null, error_, true, null);
        }
    }
}
