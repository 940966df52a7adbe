/*
 * Text styles for log lines in a RichTextBox: Default is the box's own font and colour, Error the
 * same font in red. rtbAdd appends a line in a style.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ManagerTextStyle
{
    public class TextStyle
    {
        public Font Font { get; set; }
        public Color Color { get; set; }
    }

    public class TextStyleManager
    {
        public TextStyle Default { get; }
        public TextStyle Error { get; }

        public TextStyleManager(RichTextBox rtb_)
        {
            Default = new TextStyle { Font = rtb_.Font, Color = rtb_.ForeColor };
            Error = new TextStyle { Font = rtb_.Font, Color = Color.Red };
        }

        public void rtbAdd(RichTextBox rtb_, string text_, TextStyle style_, bool newLine_)
        {
            Append(rtb_, text_, style_, newLine_);
        }

        internal static void Append(RichTextBox rtb_, string text_, TextStyle style_, bool newLine_)
        {
            rtb_.Select(rtb_.TextLength, 0);
            rtb_.SelectionFont = style_.Font;
            rtb_.SelectionColor = style_.Color;
            rtb_.AppendText(newLine_ ? text_ + Environment.NewLine : text_);
            rtb_.ScrollToCaret();
            rtb_.Refresh();
        }
    }
}
