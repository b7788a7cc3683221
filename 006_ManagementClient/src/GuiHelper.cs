using System;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using Dorvinor.vgoSSR.SSPRResources;

namespace ManagementClient
{
    /// <summary>
    /// Helpers shared by the admin pages: localized strings, messages, validation and the cells of
    /// the question table.
    /// </summary>
    public static class GuiHelper
    {
        /// <summary>
        /// Prefix of the IDs of the clickable column headers; the column number follows it.
        /// </summary>
        private const string HEADER_PREFIX = "header_";

        /// <summary>
        /// Returns the localized text stored under the "Page~Key" name.
        /// </summary>
        public static string GetString(string szKey)
        {
            return LocalizationManager.GetString(szKey);
        }

        /// <summary>
        /// Lets a button change its look while the mouse is over it (the button_hover style).
        /// </summary>
        public static void AnimateButton(IAttributeAccessor button)
        {
            button.SetAttribute("onmouseover", "this.className += ' button_hover'");
            button.SetAttribute("onmouseout", "this.className = this.className.replace(' button_hover', '')");
        }

        /// <summary>
        /// Shows an information message in the label.
        /// </summary>
        public static void ShowMessage(string szMessage, Label label)
        {
            label.ForeColor = Color.Black;
            label.Text = szMessage;
        }

        /// <summary>
        /// Shows an error message in the label, in red.
        /// </summary>
        public static void ShowErrorMessage(string szMessage, Label label)
        {
            label.ForeColor = Color.Red;
            label.Text = szMessage;
        }

        /// <summary>
        /// Runs the page's validators; the validators show nothing themselves, so the message of
        /// the first one that fails is shown in the label.
        /// </summary>
        public static bool ValidatePage(Page page, Label label)
        {
            page.Validate();
            if (page.IsValid)
                return true;

            foreach (IValidator validator in page.Validators)
            {
                if (!validator.IsValid)
                {
                    ShowErrorMessage(validator.ErrorMessage, label);
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a header cell of the given width and colour holding the control.
        /// </summary>
        public static void AddCellToRow(Control control, TableRow row, Color bgColor, int nWidth, bool bHeader)
        {
            TableCell cell = bHeader ? new TableHeaderCell() : new TableCell();
            cell.BackColor = bgColor;
            cell.Width = new Unit(nWidth, UnitType.Pixel);
            cell.Controls.Add(control);
            row.Cells.Add(cell);
        }

        /// <summary>
        /// Adds a cell holding the control; rows alternate their background.
        /// </summary>
        public static void AddCellToRow(Control control, TableRow row, bool bBgColor, Color foreColor)
        {
            TableCell cell = CreateCell(bBgColor, foreColor);
            cell.Controls.Add(control);
            row.Cells.Add(cell);
        }

        /// <summary>
        /// Adds a cell holding the text (HTML); rows alternate their background.
        /// </summary>
        public static void AddCellToRow(string szText, TableRow row, bool bBgColor, Color foreColor)
        {
            TableCell cell = CreateCell(bBgColor, foreColor);
            cell.Text = szText;
            row.Cells.Add(cell);
        }

        private static TableCell CreateCell(bool bBgColor, Color foreColor)
        {
            TableCell cell = new TableCell();
            cell.BackColor = bBgColor ? Color.White : Color.FromArgb(240, 240, 240);
            cell.ForeColor = foreColor;
            return cell;
        }

        /// <summary>
        /// Creates a column header that posts back; GetClickedColumn reads its column number back.
        /// </summary>
        public static Control CreateClickableHeader(string szText, int nColumn)
        {
            LinkButton link = new LinkButton();
            link.ID = HEADER_PREFIX + nColumn.ToString();
            link.Text = szText;
            link.CausesValidation = false;
            return link;
        }

        /// <summary>
        /// Returns the column number of the header that posted back, or -1 when the postback came
        /// from something else.
        /// </summary>
        public static int GetClickedColumn(string szEventTarget)
        {
            int nStart = szEventTarget.LastIndexOf(HEADER_PREFIX);
            int nColumn;
            if (nStart < 0 || !Int32.TryParse(szEventTarget.Substring(nStart + HEADER_PREFIX.Length), out nColumn))
                return -1;
            return nColumn;
        }

        public static string ConvertToYesNo(bool bValue)
        {
            return bValue ? "Yes" : "No";
        }
    }
}
