using System.Threading.Tasks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Opens its href in a modal, appending the values currently selected in ValuesTable as a query
    /// parameter.
    /// </summary>
    public class BulkEditButtonLink : ButtonLink
    {
        public string ValuesPropertyName { get; set; } = "Values";

        public BulkEditButtonLink()
        {
        }
        public BulkEditButtonLink(string href, string text, AhTable valuesTable) : base(href, text)
        {
            this.ValuesTable = valuesTable;
        }

        #region Modal options

        /// <summary>
        /// Gets or sets a value indicating the width of the modal that will be rendered div if this link is set to render this link's href in a modal instead
        /// of navigating directly to it.
        /// </summary>
        public int? ModalWidth { get; set; }
        /// <summary>
        /// Gets or sets a value indicating the height of the modal that will be rendered if this link is set to render this link's href in a modal instead
        /// of navigating directly to it.
        /// </summary>
        public int? ModalHeight { get; set; }
        /// <summary>
        /// Gets or sets a value indicating if the document will automatically be refreshed after the modal is closed.
        /// </summary>
        public bool? RefreshOnClose { get; set; }
        /// <summary>
        /// Gets or sets a value indicating what page the document will navigate to after the modal is closed.
        /// </summary>
        public string RedirectToOnClose { get; set; }
        /// <summary>
        /// Gets or sets a value indicating what page regions will be updated after the modal is closed.
        /// </summary>
        public PartialRenderDirective UpdateOnClose { get; set; }
        public AhTable ValuesTable { get; set; }

        #endregion

        protected override Task BeforeWriteHtmlAsync()
        {
            // This runs on every call, so rendering twice appends the parameter twice. The value
            // itself is added client side at click time.
            this.Href = this.Href + (this.Href.Contains("?") ? "&" : "?") + this.ValuesPropertyName + "=";

            // manually build Modal.Create call
            string id = "this.href + AhTable.GetValues('", self = id + ValuesTable?.ID + "')";

            var modalOptions = new JObject();
            // Only one close action is sent, in the priority order refresh, then redirect, then
            // update. If none of them is set, no close action is sent.
            if (this.RefreshOnClose == true)
                modalOptions.Add("refreshOnClose", this.RefreshOnClose);
            else if (!string.IsNullOrEmpty(this.RedirectToOnClose))
                modalOptions.Add("redirectToOnClose", this.RedirectToOnClose);
            else if (this.UpdateOnClose?.HasTargets == true)
                modalOptions.Add("updateOnClose", new JArray(this.UpdateOnClose.GetTargetIds()));

            var dialogOptions = new JObject();
            if (this.ModalHeight != null)
                dialogOptions.Add("height", this.ModalHeight);

            if (this.ModalWidth != null)
                dialogOptions.Add("width", this.ModalWidth);

            // Appended with += so any existing onclick handler runs first. The returned value
            // decides whether the link navigates.
            this.Attributes["onclick"] += $@"return AhModal.Create({self}, {modalOptions.ToString(Formatting.None)}, {dialogOptions.ToString(Formatting.None)});";

            return base.BeforeWriteHtmlAsync();
        }
    }
}
