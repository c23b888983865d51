/*
 * Builds HTML tables from elements: cells, rows, a table with ordering, paging, selection and
 * late-loaded rows (AhTable), and a plain styled table. A row turns any content that is not
 * already one of its cells into a cell through Wrap, keeps its cells in a typed list, and adds
 * them to Controls before base initialization, but writes them from that list. AhTable reads
 * orderBy, desc, skip and take from the request query, asks GetRowsAsync for more rows just before
 * writing, and then writes thead, tbody and an optional empty-row message. Its checkbox column is
 * inserted into each row only while that row is written and removed afterwards. StyledTable picks
 * out its header rows by type and writes them into thead ahead of the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    /// <summary>A table cell; <see cref="HeaderCell"/> makes it a th.</summary>
    public abstract class TableCellBase : Element
    {
        protected TableCellBase(string tag, object[] content) : base(tag, content) { }

        public int? ColumnSpan { get; set; }
        public CssUnit Width { get; set; }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // This runs on every write, so a changed ColumnSpan replaces what an earlier write
            // set, and a null span assigns null to colspan.
            this.Attributes["colspan"] = this.ColumnSpan?.ToString(CultureInfo.InvariantCulture);
            // An empty Width sets nothing, so any width attribute already present is left as it
            // is.
            if (!this.Width.IsEmpty)
                this.Attributes["width"] = this.Width.ToString();
            base.WriteHtml(writer);
        }

        /// <summary>
        /// Items that already are TCell are kept as they are, and everything else, null items
        /// included, goes to create; null content gives no cells. For example, Wrap(["a", cell],
        /// create) yields create("a") and then cell.
        /// </summary>
        internal static IEnumerable<TCell> Wrap<TCell>(IEnumerable<object> content, Func<object, TCell> create) where TCell : TableCellBase
            => (content ?? []).Select(c => c as TCell ?? create(c));
    }

    /// <summary>A table row of cells; content that isn't a cell is put in one.</summary>
    public abstract class TableRowBase<TCell> : Element where TCell : TableCellBase
    {
        /// <summary>
        /// Kept so that Add wraps content the same way the constructor does.
        /// </summary>
        private readonly Func<object, TCell> create;

        protected TableRowBase(IEnumerable<object> cells, Func<object, TCell> create) : base("tr")
        {
            this.create = create;
            this.Cells.AddRange(TableCellBase.Wrap(cells, create));
        }

        public List<TCell> Cells { get; } = [];

        /// <summary>Adds cells (content that isn't a cell is put in one).</summary>
        public new void Add(params object[] cells) => this.Cells.AddRange(TableCellBase.Wrap(cells, this.create));

        /// <summary>
        /// Cells go into Controls once, because the Contains check stops a repeated call from
        /// adding them twice. ToArray finishes the filtering before Controls is changed.
        /// </summary>
        protected internal override Task InitializeAsync()
        {
            foreach (var c in this.Cells.Where(c => !this.Controls.Contains(c)).ToArray())
                this.Controls.Add(c);
            return base.InitializeAsync();
        }

        /// <summary>
        /// Cells are written from the list in order, and then any controls that are not TCell. This
        /// keeps the cells, which also sit in Controls, from being written twice.
        /// </summary>
        protected internal override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            foreach (ISimpleControl c in this.Cells)
                c.WriteHtml(writer);
            foreach (var c in this.Controls.Where(c => c is not TCell))
                c.WriteHtml(writer);
        }
    }

    public class AhTableCell : TableCellBase
    {
        public AhTableCell(params object[] content) : base("td", content) { }
    }

    public class AhTableHeaderCell : TableCellBase
    {
        public AhTableHeaderCell(params object[] content) : base("th", content) { }
        /// <summary>The key that ordering by this column sends (as <see cref="AhTableFilter.OrderBy"/>).</summary>
        public string OrderByKey { get; set; }
    }

    public class AhTableRow : TableRowBase<AhTableCell>
    {
        /// <summary>
        /// Content that is not an AhTableCell becomes one.
        /// </summary>
        public AhTableRow(params object[] cells) : base(cells, c => new AhTableCell(c)) { }

        /// <summary>
        /// Stored as the data-id attribute; AhTable uses it as the value of the row's selection
        /// checkbox.
        /// </summary>
        public string DataId
        {
            get => this.Attributes["data-id"];
            set => this.Attributes["data-id"] = value;
        }
    }

    /// <summary>
    /// Unlike TableRowBase, this row never adds its cells to Controls, and it writes only what is
    /// in Cells.
    /// </summary>
    public class AhTableHeaderRow : Element
    {
        public AhTableHeaderRow(params object[] cells) : base("tr") => this.Cells.AddRange(TableCellBase.Wrap(cells, c => new AhTableHeaderCell(c)));

        public List<AhTableHeaderCell> Cells { get; } = [];

        public new void Add(params object[] cells) => this.Cells.AddRange(TableCellBase.Wrap(cells, c => new AhTableHeaderCell(c)));

        protected internal override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            foreach (ISimpleControl c in this.Cells)
                c.WriteHtml(writer);
        }
    }

    /// <summary>
    /// Holds the body rows and the attributes that AhTable writes on the tbody start tag.
    /// </summary>
    public sealed class AhTableBody
    {
        public List<AhTableRow> Rows { get; } = [];
        /// <summary>The attributes of the table's tbody element.</summary>
        public AttributeCollection Attributes { get; } = new();
    }

    /// <summary>The ordering and page asked for in the query string (<c>orderBy</c>, <c>desc</c>, <c>skip</c>, <c>take</c>).</summary>
    public sealed class AhTableFilter
    {
        public string OrderBy { get; set; }
        public bool Descending { get; set; }
        /// <summary>
        /// Null when the query has no skip or its value is not an integer.
        /// </summary>
        public int? Skip { get; set; }
        public int? Take { get; set; }
    }

    /// <summary>
    /// A table with a header row and body rows; rows may also come from <see cref="GetRowsAsync"/> as it renders.
    /// Selectable rows get a checkbox with their <see cref="AhTableRow.DataId"/>.
    /// </summary>
    public class AhTable : Element
    {
        public AhTable() : base("table") => this.Classes.Add("ah-table");
        /// <summary>
        /// A null array gives an empty body.
        /// </summary>
        public AhTable(params AhTableRow[] rows) : this() => this.Body.Rows.AddRange(rows ?? []);
        /// <summary>
        /// A null sequence passes a null array on, which the constructor above treats as no rows.
        /// </summary>
        public AhTable(IEnumerable<AhTableRow> rows) : this(rows?.ToArray()) { }
        /// <summary>A table with a header row and the rows given, singly or as sequences.</summary>
        public AhTable(AhTableHeaderRow headerRow, params object[] rows) : this()
        {
            this.Header = headerRow;
            this.Body.Rows.AddRange(Flatten(rows));
        }

        /// <summary>
        /// A row yields itself, any other IEnumerable is flattened recursively, and anything else,
        /// null included, is dropped. So (row1, [row2, row3], "x") gives row1, row2, row3, because
        /// the string's characters are dropped.
        /// </summary>
        private static IEnumerable<AhTableRow> Flatten(object rows) => rows switch
        {
            AhTableRow r => [r],
            System.Collections.IEnumerable e => e.Cast<object>().SelectMany(Flatten),
            _ => []
        };

        public AhTableHeaderRow Header { get; set; }
        public AhTableBody Body { get; } = new();
        public bool AllowOrdering { get; set; }
        public bool AllowPaging { get; set; }
        public bool AllowSelecting { get; set; }
        public string EmptyRowMessage { get; set; }
        public Func<AhTableFilter, CancellationToken, IAsyncEnumerable<AhTableRow>> GetRowsAsync { get; set; }

        public void AddHeaderRow(AhTableHeaderRow header) => this.Header = header;
        public AhTableRow AddRow(params object[] cells)
        {
            // A single AhTableRow argument is added as it is instead of becoming a cell's content:
            // AddRow(row) adds row, while AddRow("a", "b") adds a new two-cell row.
            var row = cells?.Length == 1 && cells[0] is AhTableRow r ? r : new AhTableRow(cells);
            this.Body.Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Only rows already in Body at this point join Controls. Rows from GetRowsAsync come later
        /// and get their Page in BeforeWriteHtmlAsync instead.
        /// </summary>
        protected internal override async Task InitializeAsync()
        {
            foreach (var row in this.Body.Rows.Where(r => !this.Controls.Contains(r)).ToArray())
                this.Controls.Add(row);
            await base.InitializeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Rows from GetRowsAsync are appended after any rows already in Body.
        /// </summary>
        protected internal override async Task BeforeWriteHtmlAsync()
        {
            if (this.GetRowsAsync != null)
            {
                var query = this.Page?.Context?.Request.QueryString;
                // Descending is true only for the exact text "true". For ?orderBy=name&skip=abc
                // the filter is OrderBy "name", Descending false, Skip null and Take null.
                var filter = new AhTableFilter
                {
                    OrderBy = query?["orderBy"],
                    Descending = query?["desc"] == "true",
                    Skip = int.TryParse(query?["skip"], out var skip) ? skip : null,
                    Take = int.TryParse(query?["take"], out var take) ? take : null
                };
                // Without a page or context the enumeration runs with CancellationToken.None.
                var token = this.Page?.Context?.CancellationToken ?? CancellationToken.None;
                await foreach (var row in this.GetRowsAsync(filter, token).ConfigureAwait(false))
                    this.Body.Rows.Add(row);
            }
            // ??= keeps a Page that a row already has.
            foreach (var row in this.Body.Rows)
                row.Page ??= this.Page;
            await base.BeforeWriteHtmlAsync().ConfigureAwait(false);
        }

        protected internal override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            if (this.Header != null)
            {
                writer.Write("<thead>");
                if (this.AllowOrdering)
                {
                    var query = this.Page?.Context?.Request.QueryString;
                    foreach (var cell in this.Header.Cells.Where(c => c.OrderByKey != null))
                    {
                        // Only the column currently ordered ascending links to descending; every
                        // other column, and the one already descending, links to ascending. With
                        // ?orderBy=name, the name cell gets ?orderBy=name&desc=true.
                        bool desc = query?["orderBy"] == cell.OrderByKey && query?["desc"] != "true";
                        cell.Attributes["data-ah-order"] = "?orderBy=" + HttpUtility.UrlEncode(cell.OrderByKey) + (desc ? "&desc=true" : string.Empty);
                        // Setting location.search replaces the whole query, so skip and take are
                        // left out of the new URL.
                        cell.Attributes["onclick"] = "window.location.search = this.getAttribute('data-ah-order');";
                    }
                }
                // The blank header cell stands above the checkbox column. It is removed right
                // after the write, so Header.Cells is the same after rendering as before.
                if (this.AllowSelecting)
                    this.Header.Cells.Insert(0, new AhTableHeaderCell());
                ((ISimpleControl)this.Header).WriteHtml(writer);
                if (this.AllowSelecting)
                    this.Header.Cells.RemoveAt(0);
                writer.Write("</thead>");
            }
            writer.WriteStartTag("tbody");
            writer.WriteAttributes(this.Body.Attributes);
            foreach (var row in this.Body.Rows)
            {
                // Each row's DataId, attribute-encoded, becomes its checkbox value. The cell is
                // removed again after the row is written.
                if (this.AllowSelecting)
                    row.Cells.Insert(0, new AhTableCell(new LiteralHtml($"<input type=\"checkbox\" class=\"ah-row-select\" value=\"{HttpUtility.HtmlAttributeEncode(row.DataId)}\" />")));
                ((ISimpleControl)row).WriteHtml(writer);
                if (this.AllowSelecting)
                    row.Cells.RemoveAt(0);
            }
            // The message appears only when there are no rows. Its colspan is the header cell
            // count with a minimum of 1: no header gives 1, and a header with no cells gives
            // Max(1, 0) = 1.
            if (this.Body.Rows.Count == 0 && this.EmptyRowMessage != null)
            {
                writer.Write($"<tr><td colspan=\"{Math.Max(1, this.Header?.Cells.Count ?? 1)}\">");
                // The message is written as encoded text, not HTML.
                writer.WriteEncodedText(this.EmptyRowMessage);
                writer.Write("</td></tr>");
            }
            writer.WriteEndTag();
        }
    }

    public class StyledTableCell : TableCellBase
    {
        public StyledTableCell(params object[] content) : base("td", content) { }
        /// <summary>
        /// Lets a subclass choose the tag, as StyledTableHeaderCell does with th.
        /// </summary>
        protected StyledTableCell(string tag, object[] content) : base(tag, content) { }
    }

    public class StyledTableHeaderCell : StyledTableCell
    {
        public StyledTableHeaderCell(params object[] content) : base("th", content) { }
    }

    public class StyledTableRow : TableRowBase<StyledTableCell>
    {
        public StyledTableRow(params object[] cells) : base(cells, c => new StyledTableCell(c)) { }
        /// <summary>
        /// Lets StyledTableHeaderRow make header cells for its content.
        /// </summary>
        protected StyledTableRow(object[] cells, Func<object, StyledTableCell> create) : base(cells, create) { }
    }

    /// <summary>
    /// Being a StyledTableRow, a header row can sit in Rows, and StyledTable tells it apart by its
    /// type.
    /// </summary>
    public class StyledTableHeaderRow : StyledTableRow
    {
        public StyledTableHeaderRow(params object[] cells) : base(cells, c => new StyledTableHeaderCell(c)) { }
    }

    /// <summary>A plain styled table of rows (a header row among them is written first).</summary>
    public class StyledTable : Element
    {
        /// <summary>
        /// A null array gives an empty table.
        /// </summary>
        public StyledTable(params StyledTableRow[] rows) : base("table")
        {
            this.Classes.Add("styled");
            this.Rows.AddRange(rows ?? []);
        }
        /// <summary>A table of the rows given, singly or as sequences.</summary>
        public StyledTable(params object[] rows) : this(Flatten(rows).ToArray())
        {
        }

        /// <summary>
        /// Works like AhTable's Flatten: rows are kept, sequences are flattened, and anything else
        /// is dropped.
        /// </summary>
        private static IEnumerable<StyledTableRow> Flatten(object rows) => rows switch
        {
            StyledTableRow r => [r],
            System.Collections.IEnumerable e => e.Cast<object>().SelectMany(Flatten),
            _ => []
        };
        public StyledTable(IEnumerable<StyledTableRow> rows) : this(rows?.ToArray()) { }
        /// <summary>A header row, the rows, and rows after them (e.g. one shown when there are none).</summary>
        public StyledTable(StyledTableRow header, IEnumerable<StyledTableRow> rows, params StyledTableRow[] after) : this([header, .. rows ?? [], .. after ?? []]) { }

        public List<StyledTableRow> Rows { get; } = [];

        protected internal override Task InitializeAsync()
        {
            foreach (var row in this.Rows.Where(r => !this.Controls.Contains(r)).ToArray())
                this.Controls.Add(row);
            return base.InitializeAsync();
        }

        /// <summary>
        /// Header rows are written into thead first, wherever they sit in Rows, and all other rows
        /// go into tbody in their order. thead is left out when there are no header rows, but tbody
        /// is always written.
        /// </summary>
        protected internal override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            var header = this.Rows.OfType<StyledTableHeaderRow>().ToList();
            if (header.Count > 0)
            {
                writer.Write("<thead>");
                foreach (ISimpleControl r in header)
                    r.WriteHtml(writer);
                writer.Write("</thead>");
            }
            writer.Write("<tbody>");
            foreach (ISimpleControl r in this.Rows.Where(r => r is not StyledTableHeaderRow))
                r.WriteHtml(writer);
            writer.Write("</tbody>");
        }
    }
}
