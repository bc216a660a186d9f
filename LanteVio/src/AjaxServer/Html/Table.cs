/*
 * An HTML table built row by row from elements. Each AddRow or AddSpanRow call appends a tr named
 * row0, row1 and so on. Inside each row, every cell is a td named col0, col1 and so on, wrapping
 * the given element. Border, cell spacing and cell padding are set as attributes of the table.
 */
namespace LanteVio.AjaxServer.Html
{
    public class Table : StyleElement
    {
        #region TableRow

        private class TableRow : Element
        {
            /// <summary>
            /// Kept per row, so column names restart at col0 in each new row.
            /// </summary>
            private int _ColumnCount = 0; // for assigning name

            public TableRow()
            {
            }

            public override string GetElementName()
            {
                return "tr";
            }

            public void AddColumnItems(params Element[] elements)
            {
                foreach (Element element in elements)
                {
                    // For example, AddColumnItems(a, b) on a fresh row adds cell col0 holding a
                    // and cell col1 holding b.
                    AddElement(new TableCol(element) { Name = "col" + _ColumnCount++ });
                }
            }

            public void AddColumnSpanItem(Element element, int colSpan)
            {
                AddElement(new TableCol(element, colSpan) { Name = "col" + _ColumnCount++ });
            }
        }

        #endregion

        #region TableCol

        private class TableCol : Element
        {
            /// <summary>
            /// This params constructor puts all of the given elements into a single cell.
            /// </summary>
            public TableCol(params Element[] elements)
            {
                foreach (Element element in elements)
                    AddElement(element);
            }

            public TableCol(Element element, int colSpan)
            {
                AddElement(element);
                // colspan lets one cell cover several columns; 2, for instance, stretches it
                // across a two-cell row below.
                SetAttribute("colspan", colSpan);
            }

            public override string GetElementName()
            {
                return "td";
            }
        }

        #endregion

        private int _Border;
        public int Border
        {
            get { return _Border; }
            set { _Border = value; SetDomAttribute("border", _Border); }
        }

        private int _Cellspaceing;
        public int Cellspaceing
        {
            get { return _Cellspaceing; }
            set { _Cellspaceing = value; SetAttribute("cellspacing", _Cellspaceing); }
        }

        private int _Cellpadding;
        public int Cellpadding
        {
            get { return _Cellpadding; }
            set { _Cellpadding = value; SetAttribute("cellpadding", _Cellpadding); }
        }

        public Table()
        {
        }

        public override string GetElementName()
        {
            return "table";
        }

        /// <summary>
        /// Shared by both row-adding methods, so row names stay unique within one table.
        /// </summary>
        private int _RowCount = 0;

        public void AddSpanRow(Element element, int colSpan)
        {
            TableRow row = new TableRow() { Name = "row" + _RowCount++ };
            row.AddColumnSpanItem(element, colSpan);
            AddElement(row);
        }

        public void AddRow(params Element[] elements)
        {
            TableRow row = new TableRow() { Name = "row" + _RowCount++ };
            row.AddColumnItems(elements);
            AddElement(row);
        }
    }
}
