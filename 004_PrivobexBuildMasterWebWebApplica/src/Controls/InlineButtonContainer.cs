using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    /// <summary>
    /// Buttons and links set side by side on one line, e.g. in a table cell; <see cref="Small"/> renders them
    /// compact.
    /// </summary>
    public sealed class InlineButtonContainer : Element
    {
        public InlineButtonContainer(params object[] content) : base("div", content) => this.Classes.Add("inline-button-container");

        public bool Small
        {
            get => this.Classes.Contains("small");
            set
            {
                this.Classes.Remove("small");
                if (value)
                    this.Classes.Add("small");
            }
        }
    }
}
