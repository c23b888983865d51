using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    /// <summary>
    /// Shorthand ways to append cells to a StyledTableRow; each call adds exactly one cell.
    /// </summary>
    public static class CExtensions
    {
        /// <summary>
        /// Adds an empty cell, for example to keep columns aligned.
        /// </summary>
        public static void AddCell(this StyledTableRow row)
        {
            row.Cells.Add(new StyledTableCell());
        }
        /// <summary>
        /// The given cell is added directly and not wrapped in a new one.
        /// </summary>
        public static void AddCell(this StyledTableRow row, StyledTableCell cell)
        {
            row.Cells.Add(cell);
        }
        public static void AddCell(this StyledTableRow row, object content)
        {
            row.Cells.Add(new StyledTableCell(content));
        }
        /// <summary>
        /// Every item in the array goes into a single cell, not one cell per item.
        /// </summary>
        public static void AddCell(this StyledTableRow row, params object[] content)
        {
            row.Cells.Add(new StyledTableCell(content));
        }
    }

}
namespace Privobex.Web.Controls
{
    /// <summary>
    /// Provides a border box.
    /// </summary>
    public class BorderBox : Div
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BorderBox" /> class.
        /// </summary>
        public BorderBox()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BorderBox" /> class.
        /// </summary>
        /// <param name="content">The widget to include.</param>
        public BorderBox(object content)
            : base(content)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BorderBox" /> class.
        /// </summary>
        /// <param name="content">The widgets to include.</param>
        public BorderBox(params object[] content)
            : base(content)
        {
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Added at render time, so a second render asks to add the class again; with no
            // repeated class written, the class set must drop duplicates.
            this.Classes.Add("border-box");
            base.WriteHtml(writer);
        }
    }
}
