/*
 * Base of the module editor's smaller parameter panels (the device-type and connector widgets):
 * a bold heading, then the fields in two columns, each a caption and an editor whose Tag is the
 * parameter name; xParamItems copies the parameters in and out by those Tags.
 */
using System.Drawing;
using System.Windows.Forms;

namespace prineTia.Framework
{
    public class xParamsPanel : UserControl
    {
        protected xParamItems xparma = new xParamItems();
        private int m_fields;

        protected xParamsPanel(string heading_)
        {
            var heading = new Label { AutoSize = true, Location = new Point(3, 0), Font = new Font("Verdana", 9F, FontStyle.Bold), Text = heading_ };
            this.Controls.Add(heading);
            this.Size = new Size(604, 20);
        }

        public void setParams(xParamDictionary param_)
        {
            xparma.setParams(param_, this);
        }

        public xParamDictionary getParams()
        {
            return xparma.getParams(this);
        }

        protected TextBox AddText(string caption_, string tag_, string text_ = "")
        {
            return Add(caption_, new TextBox { Tag = tag_, Text = text_ });
        }

        /// <summary>
        /// A fixed list; the first item is the default.
        /// </summary>
        protected ComboBox AddChoice(string caption_, string tag_, params string[] items_)
        {
            var cb = Add(caption_, new ComboBox { Tag = tag_, DropDownStyle = ComboBoxStyle.DropDownList });
            cb.Items.AddRange(items_);
            cb.SelectedIndex = 0;
            return cb;
        }

        protected CheckBox AddCheck(string caption_, string tag_, bool checked_)
        {
            return Add(caption_, new CheckBox { Tag = tag_, Checked = checked_ });
        }

        protected ComboBox AddLogLevel()
        {
            var cb = Add("Log Level", new ComboBox { Tag = "log_level", DropDownStyle = ComboBoxStyle.DropDownList });
            cb.DataSource = xparma.xParamLogLevel;
            return cb;
        }

        private T Add<T>(string caption_, T editor_) where T : Control
        {
            int x = 10 + (m_fields % 2) * 300;
            int y = 20 + (m_fields / 2) * 25;
            m_fields++;
            this.Controls.Add(new Label { AutoSize = true, Location = new Point(x, y + 3), Text = caption_ });
            editor_.Location = new Point(x + 115, y);
            editor_.Size = new Size(160, 20);
            this.Controls.Add(editor_);
            this.Size = new Size(604, y + 30);
            return editor_;
        }
    }
}
