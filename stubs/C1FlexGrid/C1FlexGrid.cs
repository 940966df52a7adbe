/*
 * Stand-in for the commercial ComponentOne grid C1.Win.C1FlexGrid.C1FlexGrid, on a Windows Forms
 * DataGridView, with only the members 085 ViewLogs and 069 xLate_ViewLog call. As in the real grid,
 * row 0 is the fixed header row (its cells are the column captions) and data rows count from 1;
 * a column is named through Cols[i].Name and a cell is then reached as Rows[i][name].
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace C1.Win.C1FlexGrid
{
    public class C1FlexGrid : DataGridView
    {
        private string m_columnInfo = string.Empty;
        private bool m_extendLastCol;

        public C1FlexGrid()
        {
            Rows = new RowCollection(this);
            Cols = new ColumnCollection(this);
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            ReadOnly = true;
            RowHeadersVisible = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        }

        public new RowCollection Rows { get; }
        public ColumnCollection Cols { get; }

        /// <summary>
        /// The designer's column layout "count,...,Columns:N{Visible:False;}...": sets the column
        /// count and hides the columns marked Visible:False.
        /// </summary>
        public string ColumnInfo
        {
            get { return m_columnInfo; }
            set
            {
                m_columnInfo = value;
                Cols.Count = int.Parse(value.Split(',')[0]);
                foreach (Match m in Regex.Matches(value, @"(\d+)\{[^}]*Visible:False"))
                    Cols[int.Parse(m.Groups[1].Value)].Visible = false;
            }
        }

        /// <summary>
        /// Row under the mouse: 0 on the header row, -1 off the rows.
        /// </summary>
        public int MouseRow
        {
            get
            {
                var pt = PointToClient(MousePosition);
                HitTestInfo hit = HitTest(pt.X, pt.Y);
                if (hit.Type == DataGridViewHitTestType.ColumnHeader)
                    return 0;
                if (hit.Type == DataGridViewHitTestType.Cell)
                    return hit.RowIndex + 1;
                return -1;
            }
        }

        /// <summary>
        /// The last column takes the width left over.
        /// </summary>
        public bool ExtendLastCol
        {
            get { return m_extendLastCol; }
            set
            {
                m_extendLastCol = value;
                if (Columns.Count > 0)
                    Columns[Columns.Count - 1].AutoSizeMode = value ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.NotSet;
            }
        }

        public void AutoSizeCols()
        {
            foreach (DataGridViewColumn col in Columns)
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.NotSet;
            AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
            ExtendLastCol = m_extendLastCol;
        }

        public void AutoSizeRows()
        {
            AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCells);
        }

        #region Rows and columns
        public class Row
        {
            private readonly C1FlexGrid m_grid;
            private readonly int m_index;

            internal Row(C1FlexGrid grid_, int index_)
            {
                m_grid = grid_;
                m_index = index_;
            }

            private DataGridViewRow GridRow => ((DataGridView)m_grid).Rows[m_index - 1];

            /// <summary>
            /// On row 0 the caption of the named column, else the cell's value.
            /// </summary>
            public object this[string colName_]
            {
                get { return m_index == 0 ? m_grid.Columns[colName_].HeaderText : GridRow.Cells[colName_].Value; }
                set
                {
                    if (m_index == 0)
                        m_grid.Columns[colName_].HeaderText = Convert.ToString(value);
                    else
                        GridRow.Cells[colName_].Value = value;
                }
            }

            public bool Visible
            {
                get { return m_index == 0 ? m_grid.ColumnHeadersVisible : GridRow.Visible; }
                set
                {
                    if (m_index == 0)
                        m_grid.ColumnHeadersVisible = value;
                    else
                        GridRow.Visible = value;
                }
            }
        }

        public class RowCollection
        {
            private readonly C1FlexGrid m_grid;

            internal RowCollection(C1FlexGrid grid_)
            {
                m_grid = grid_;
            }

            private DataGridViewRowCollection GridRows => ((DataGridView)m_grid).Rows;

            /// <summary>
            /// Header row included: 1 means no data rows.
            /// </summary>
            public int Count
            {
                get { return GridRows.Count + 1; }
                set
                {
                    int n = Math.Max(value - 1, 0);
                    while (GridRows.Count > n)
                        GridRows.RemoveAt(GridRows.Count - 1);
                    if (GridRows.Count < n)
                        GridRows.Add(n - GridRows.Count);
                }
            }

            /// <summary>
            /// Height of a row, in pixels.
            /// </summary>
            public int DefaultSize
            {
                get { return m_grid.RowTemplate.Height; }
                set { m_grid.RowTemplate.Height = value; }
            }

            public Row this[int index_] => new Row(m_grid, index_);

            public Row Add()
            {
                GridRows.Add();
                return this[Count - 1];
            }
        }

        public class ColumnCollection
        {
            private readonly C1FlexGrid m_grid;

            internal ColumnCollection(C1FlexGrid grid_)
            {
                m_grid = grid_;
            }

            public int Count
            {
                get { return m_grid.Columns.Count; }
                set
                {
                    while (m_grid.Columns.Count > value)
                        m_grid.Columns.RemoveAt(m_grid.Columns.Count - 1);
                    while (m_grid.Columns.Count < value)
                        m_grid.Columns.Add(new DataGridViewTextBoxColumn());
                }
            }

            public DataGridViewColumn this[int index_] => m_grid.Columns[index_];
        }
        #endregion
    }
}
