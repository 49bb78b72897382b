// Stand-in for the XPTable grid control (not served by any package registry): only the types and
// members that the K-runner client calls, built on the Windows Forms ListView in details view, so
// that rows show, sort by a column, draw a progress cell and edit a text cell in place.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace XPTable.Models
{
    using XPTable.Editors;
    using XPTable.Events;
    using XPTable.Renderers;
    using XPTable.Sorting;

    public class Cell
    {
        string text_;
        internal ListViewItem.ListViewSubItem sub_;

        public Cell(string text, object data) { text_ = text; Data = data; }

        public object Data { get; set; }

        public string Text
        {
            get { return text_; }
            set { text_ = value; if (sub_ != null) sub_.Text = value; }
        }
    }

    public class Row
    {
        internal readonly ListViewItem item_ = new ListViewItem();

        public Row() { item_.Tag = this; Cells = new CellCollection(this); }

        public CellCollection Cells { get; private set; }

        public object Tag { get; set; }
    }

    public class CellCollection : Collection<Cell>
    {
        readonly Row row_;

        internal CellCollection(Row row) { row_ = row; }

        protected override void InsertItem(int index, Cell cell)
        {
            base.InsertItem(index, cell);
            if (Count == 1)
                row_.item_.Text = cell.Text;
            else
                row_.item_.SubItems.Add(cell.Text);
            for (int i = 0; i < Count; i++)
                this[i].sub_ = row_.item_.SubItems[i];
        }
    }

    public class RowCollection : Collection<Row>
    {
        internal Table table_;

        protected override void InsertItem(int index, Row row)
        {
            base.InsertItem(index, row);
            if (table_ != null)
                table_.Items.Insert(index, row.item_);
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            if (table_ != null)
                table_.Items.RemoveAt(index);
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            if (table_ != null)
                table_.Items.Clear();
        }
    }

    public class TableModel
    {
        public TableModel() { Rows = new RowCollection(); }

        public RowCollection Rows { get; private set; }
    }

    public class Column
    {
        public Column(string text, int width) { Text = text; Width = width; Comparer = typeof(TextComparer); }

        public string Text { get; set; }

        public int Width { get; set; }

        /// <summary>A ComparerBase type made with (TableModel, column, SortOrder) to sort by this column.</summary>
        public Type Comparer { get; set; }

        public ICellEditor Editor { get; set; }

        public ICellRenderer Renderer { get; set; }
    }

    public class TextColumn : Column
    {
        public TextColumn(string text, int width) : base(text, width) { }
    }

    public class ColumnModel
    {
        public ColumnModel(Column[] columns) { Columns = new Collection<Column>(columns); }

        public Collection<Column> Columns { get; private set; }
    }

    /// <summary>The grid: one ListView row per Row, one column per Column.</summary>
    public class Table : ListView
    {
        ColumnModel columns_;
        TableModel model_;

        public event HeaderMouseEventHandler HeaderClick;

        public event CellEditEventHandler CellEdited;

        public Table()
        {
            View = View.Details;
            FullRowSelect = true;
            HideSelection = false;
            OwnerDraw = true;
            DrawColumnHeader += (s, e) => e.DrawDefault = true;
            DrawItem += (s, e) => e.DrawDefault = false;
            DrawSubItem += draw_Cell;
            ColumnClick += (s, e) => {
                if (HeaderClick != null)
                    HeaderClick(this, new HeaderMouseEventArgs(e.Column));
            };
            MouseDoubleClick += edit_Cell;
        }

        public ColumnModel ColumnModel
        {
            get { return columns_; }
            set {
                columns_ = value;
                Columns.Clear();
                foreach (Column c in value.Columns)
                    Columns.Add(c.Text, c.Width);
            }
        }

        public TableModel TableModel
        {
            get { return model_; }
            set {
                model_ = value;
                model_.Rows.table_ = this;
                Items.Clear();
                foreach (Row r in model_.Rows)
                    Items.Add(r.item_);
            }
        }

        public Row[] SelectedRows
        {
            get {
                Row[] rows = new Row[SelectedItems.Count];
                for (int i = 0; i < rows.Length; i++)
                    rows[i] = (Row)SelectedItems[i].Tag;
                return rows;
            }
        }

        /// <summary>Orders the rows by the column's comparer; the selection stays.</summary>
        public void Sort(int column, SortOrder order)
        {
            IComparer comparer = (IComparer)Activator.CreateInstance(columns_.Columns[column].Comparer, model_, column, order);
            Row[] selected = SelectedRows;
            Row[] rows = new Row[model_.Rows.Count];
            model_.Rows.CopyTo(rows, 0);
            Array.Sort(rows, comparer);
            BeginUpdate();
            model_.Rows.Clear();
            foreach (Row r in rows)
                model_.Rows.Add(r);
            foreach (Row r in selected)
                r.item_.Selected = true;
            EndUpdate();
        }

        void draw_Cell(object sender, DrawListViewSubItemEventArgs e)
        {
            ICellRenderer renderer = columns_.Columns[e.ColumnIndex].Renderer;
            Row row = (Row)e.Item.Tag;
            if (renderer == null || e.ColumnIndex >= row.Cells.Count)
                e.DrawDefault = true;
            else
                renderer.Paint(e.Graphics, e.Bounds, row.Cells[e.ColumnIndex]);
        }

        void edit_Cell(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo hit = HitTest(e.Location);
            if (hit.Item == null || hit.SubItem == null)
                return;
            int column = hit.Item.SubItems.IndexOf(hit.SubItem);
            Row row = (Row)hit.Item.Tag;
            ICellEditor editor = columns_.Columns[column].Editor;
            if (editor == null || column >= row.Cells.Count)
                return;
            editor.Edit(this, hit.SubItem.Bounds, row.Cells[column], () => {
                if (CellEdited != null)
                    CellEdited(this, new CellEditEventArgs(row.Cells[column], row));
            });
        }
    }
}

namespace XPTable.Sorting
{
    using XPTable.Models;

    /// <summary>Compares two rows by the cells of one column, reversed for a descending order.</summary>
    public abstract class ComparerBase : IComparer
    {
        readonly int column_;
        readonly SortOrder order_;

        protected ComparerBase(TableModel tableModel, int column, SortOrder sortOrder)
        {
            column_ = column;
            order_ = sortOrder;
        }

        public int Compare(object a, object b)
        {
            Row r1 = (Row)a, r2 = (Row)b;
            int c = CompareCells(column_ < r1.Cells.Count ? r1.Cells[column_] : null,
                column_ < r2.Cells.Count ? r2.Cells[column_] : null);
            return order_ == SortOrder.Descending ? -c : c;
        }

        protected abstract int CompareCells(Cell cell1, Cell cell2);
    }

    public class TextComparer : ComparerBase
    {
        public TextComparer(TableModel tableModel, int column, SortOrder sortOrder)
            : base(tableModel, column, sortOrder)
        {
        }

        protected override int CompareCells(Cell cell1, Cell cell2)
        {
            return string.Compare(cell1 == null ? null : cell1.Text, cell2 == null ? null : cell2.Text, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}

namespace XPTable.Events
{
    using XPTable.Models;

    public class HeaderMouseEventArgs : EventArgs
    {
        public HeaderMouseEventArgs(int index) { Index = index; }

        public int Index { get; private set; }
    }

    public delegate void HeaderMouseEventHandler(object sender, HeaderMouseEventArgs e);

    public class CellEditEventArgs : EventArgs
    {
        public CellEditEventArgs(Cell cell, Row row) { Cell = cell; Row = row; }

        public Cell Cell { get; private set; }

        public Row Row { get; private set; }
    }

    public delegate void CellEditEventHandler(object sender, CellEditEventArgs e);
}

namespace XPTable.Renderers
{
    using XPTable.Models;

    public interface ICellRenderer
    {
        void Paint(Graphics g, Rectangle bounds, Cell cell);
    }

    /// <summary>Draws the cell's Data (an int from 0 to 100) as a bar; no bar when it is below 0.</summary>
    public class ProgressBarCellRenderer : ICellRenderer
    {
        public void Paint(Graphics g, Rectangle bounds, Cell cell)
        {
            int percent = cell.Data is int ? (int)cell.Data : -1;
            g.FillRectangle(SystemBrushes.Window, bounds);
            if (percent < 0)
                return;
            Rectangle bar = Rectangle.Inflate(bounds, -2, -2);
            g.DrawRectangle(SystemPens.ControlDark, bar);
            g.FillRectangle(SystemBrushes.Highlight, bar.X + 1, bar.Y + 1, (bar.Width - 1) * Math.Min(percent, 100) / 100, bar.Height - 1);
            TextRenderer.DrawText(g, percent + "%", SystemFonts.DefaultFont, bounds, SystemColors.ControlText);
        }
    }
}

namespace XPTable.Editors
{
    using XPTable.Models;

    public interface ICellEditor
    {
        void Edit(Table table, Rectangle bounds, Cell cell, Action edited);
    }

    /// <summary>A text box over the cell: Enter keeps the text, Escape or leaving drops it.</summary>
    public class TextCellEditor : ICellEditor
    {
        public void Edit(Table table, Rectangle bounds, Cell cell, Action edited)
        {
            TextBox box = new TextBox();
            box.Text = cell.Text;
            box.Bounds = bounds;
            box.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Enter) {
                    cell.Text = box.Text;
                    table.Controls.Remove(box);
                    edited();
                }
                else if (e.KeyCode == Keys.Escape)
                    table.Controls.Remove(box);
            };
            box.LostFocus += (s, e) => table.Controls.Remove(box);
            table.Controls.Add(box);
            box.Focus();
        }
    }
}
