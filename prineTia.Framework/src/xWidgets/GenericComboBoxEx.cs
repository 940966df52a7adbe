/*
 * The project's multi-column combo box: bound to a table through DataSource and DisplayMember, its
 * list shows the columns named in DropDownColumns side by side, and SelectedRow is the chosen
 * table row. While the list is open, the box above it shows the column captions
 * (DropDownColumnsHeaders, one per line).
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevComponents.DotNetBar;

namespace xWidgets
{
    public class GenericComboBoxEx : ComboBox
    {
        private int[] m_widths = new int[0];

        public GenericComboBoxEx()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            DrawMode = DrawMode.OwnerDrawFixed;
        }

        /// <summary>
        /// Width of the first list column; 0 fits it to its texts.
        /// </summary>
        public int CodeWidth { get; set; }

        /// <summary>
        /// Width of the second list column; 0 fits it to its texts.
        /// </summary>
        public int NameWidth { get; set; }

        /// <summary>
        /// Look of the commercial combo box this widget was built on; kept, not drawn.
        /// </summary>
        public eDotNetBarStyle Style { get; set; }

        /// <summary>
        /// Comma-separated names of the table columns the list shows.
        /// </summary>
        public string DropDownColumns { get; set; } = string.Empty;

        /// <summary>
        /// Captions of those columns, one per line.
        /// </summary>
        public string DropDownColumnsHeaders { get; set; } = string.Empty;

        /// <summary>
        /// The table row of the selected item; null when nothing is selected.
        /// </summary>
        public DataRow SelectedRow
        {
            get { return (SelectedItem as DataRowView)?.Row; }
            set { SelectedIndex = value == null ? -1 : Items.Cast<object>().ToList().FindIndex(i => (i as DataRowView)?.Row == value); }
        }

        private string[] ColumnNames => DropDownColumns.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToArray();

        private string[] Headers => DropDownColumnsHeaders.Split('\n').Select(h => h.Trim('\r')).ToArray();

        private string Cell(object item_, string column_)
        {
            var row = item_ as DataRowView;
            return row == null ? GetItemText(item_) : Convert.ToString(row[column_]);
        }

        /// <summary>
        /// Sizes the list columns to their texts and captions (or to CodeWidth/NameWidth) before the
        /// list opens, and widens the list to hold them.
        /// </summary>
        protected override void OnDropDown(EventArgs e_)
        {
            string[] cols = ColumnNames;
            string[] heads = Headers;
            m_widths = new int[cols.Length];
            for (int i = 0; i < cols.Length; i++)
            {
                int width = i == 0 ? CodeWidth : i == 1 ? NameWidth : 0;
                if (width <= 0)
                {
                    width = TextRenderer.MeasureText(i < heads.Length ? heads[i] : string.Empty, Font).Width;
                    foreach (object item in Items)
                        width = Math.Max(width, TextRenderer.MeasureText(Cell(item, cols[i]), Font).Width);
                    width += 12;
                }
                m_widths[i] = width;
            }
            if (m_widths.Length > 0)
                DropDownWidth = Math.Max(Width, m_widths.Sum());
            base.OnDropDown(e_);
            Invalidate();
        }

        protected override void OnDropDownClosed(EventArgs e_)
        {
            base.OnDropDownClosed(e_);
            Invalidate();
        }

        protected override void OnDrawItem(DrawItemEventArgs e_)
        {
            e_.DrawBackground();
            bool edit = (e_.State & DrawItemState.ComboBoxEdit) != 0;
            if (edit && DroppedDown && m_widths.Length > 0)
            {
                DrawColumns(e_, Headers);
            }
            else if (e_.Index >= 0 && e_.Index < Items.Count)
            {
                object item = Items[e_.Index];
                if (edit || m_widths.Length == 0)
                    DrawColumns(e_, new[] { GetItemText(item) });
                else
                    DrawColumns(e_, ColumnNames.Select(c => Cell(item, c)).ToArray());
            }
            e_.DrawFocusRectangle();
            base.OnDrawItem(e_);
        }

        private void DrawColumns(DrawItemEventArgs e_, string[] texts_)
        {
            int x = e_.Bounds.X;
            for (int i = 0; i < texts_.Length; i++)
            {
                int width = texts_.Length == 1 ? e_.Bounds.Width : i < m_widths.Length ? m_widths[i] : 0;
                var cell = new Rectangle(x, e_.Bounds.Y, width, e_.Bounds.Height);
                TextRenderer.DrawText(e_.Graphics, texts_[i], e_.Font, cell, e_.ForeColor,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                x += width;
            }
        }
    }
}
