/*
 * Renders a reference to a plan, given as a name or as already loaded item results, inside a page.
 * It produces one of several outputs. A name starting with "$" gets a success info block, since
 * that name is resolved at runtime. A name that cannot be parsed, or an item that does not exist,
 * gets an error info block. Otherwise it renders a popup link to the script editor, paired with a
 * hidden plain-text span, and the Enabled property swaps which of the two is visible.
 */
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class PlanHyperlink : SimplePageControl
    {
        private readonly Element planLink;
        private readonly Element planName;

        /// <summary>
        /// When loadResults is supplied, its item id and application take precedence and planName
        /// is not parsed; otherwise planName is parsed as an OtterScript item in the resolved
        /// application.
        /// </summary>
        private PlanHyperlink(RaftItemLoadResults? loadResults, string planName, ApplicationId? appContext)
        {

            // Reads the item through a RaftItemSource constructed with false and disposes the
            // source right after the single lookup.
            static RaftItemLoadResults getItemNoFetch(RaftItemId raftItemId)
            {
                using (var raftReader = new RaftItemSource(false))
                    return raftReader.GetItem(raftItemId);
            }

            // A null planName does not enter this branch, because the null-conditional call yields
            // null rather than true.
            if (planName?.StartsWith("$") == true)
            {
                var runtimeBlock = new InfoBlock(planName) { BlockType = InfoBlockType.Success };
                runtimeBlock.Attributes.Add("title", "name will be resolved at runtime");
                this.Controls.Add(runtimeBlock);

                return;
            }

            // Application precedence: the explicit context, then the loaded item's application,
            // then Global.
            var id = appContext ?? loadResults?.ApplicationId ?? ApplicationId.Global;
            var raftItemId = loadResults?.RaftItemId ?? RaftItemId.TryParse(RaftItemType.OtterScript, id, planName);
            // The displayed name is made relative to the resolved application, falling back to the
            // raw name when no id exists.
            var name = raftItemId?.ToAppRelativeId(id) ?? planName;

            if (raftItemId == null)
            {
                var invalidBlock = new InfoBlock(name ?? "UNKNOWN") { BlockType = InfoBlockType.Error };
                invalidBlock.Attributes.Add("title", "invalid name");
                this.Controls.Add(invalidBlock);

                return;
            }

            // The item is fetched only when the caller did not pass load results.
            loadResults ??= getItemNoFetch(raftItemId);
            if (loadResults?.Exists != true)
            {
                var missingBlock = new InfoBlock(loadResults?.Name ?? "UNKNOWN") { BlockType = InfoBlockType.Error };
                missingBlock.Attributes.Add("title", loadResults?.Error ?? "not found");
                this.Controls.Add(missingBlock);

                return;
            }

            // The link and the hidden span carry the same name, so Enabled can show plain text in
            // place of the link.
            this.planLink = new PopupHyperlink
            {
                Href = EditScriptPage2.BuildUrl(raftItemId),
                InnerText = name,
                Visible = true
            };
            this.planName = new Span(name) { Visible = false };

            this.Controls.Add(this.planLink, this.planName);
        }

        public PlanHyperlink(string planName, ApplicationId? applicationContext) : this(null, planName, applicationContext)
        {
        }
        public PlanHyperlink(RaftItemLoadResults item, ApplicationId? applicationContext = null) : this(item, null, null)
        {
        }

        /// <summary>
        /// After any early return planLink is null, so the getter reports true and the setter does
        /// nothing.
        /// </summary>
        public bool Enabled
        {
            get => this.planLink?.Visible ?? true;
            set
            {
                if (this.planLink == null)
                    return;

                this.planLink.Visible = value;
                this.planName.Visible = !value;
            }
        }
    }
}
