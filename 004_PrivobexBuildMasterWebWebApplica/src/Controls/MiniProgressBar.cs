/*
 * Draws a compact bar made of a text label above a row of coloured bands. InitializeAsync builds
 * these child divs from Content and from the MiniProgressBarBand entries in Bands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class MiniProgressBar : Div
    {
        public MiniProgressBar(params object[] content)
        {
            this.Class = "mini-progress-bar-container";
            this.Bands = new List<MiniProgressBarBand>(16);
            this.Content = content;
        }
        public IList<MiniProgressBarBand> Bands { get; }
        public object Content { get; set; }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            // Each band's width is its Percentage, so bands of 30 and 50 fill 80% of the bar. The
            // colour gets a '#' prefix because each band stores its colour without one. A null
            // Content gives an empty label.
            AhControls.Add(
                this.Controls,
                new Div(this.Content ?? "") { Class = "text" },
                new Div(
                    from b in this.Bands
                    select new Div(Environment.NewLine) { Class = "band", Style = $"background-color: #{b.Color}; width: {b.Percentage}%;" }
                ) { Class = "mini-progress-bar" }
            );
        }
    }
}
