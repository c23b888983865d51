/*
 * Holds one band's width as a whole percentage from 0 to 100 and its colour without a leading '#';
 * both are checked on construction.
 */
using System;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class MiniProgressBarBand
    {
        /// <summary>
        /// Uses integer division, so 1 of 3 gives 33. A total of 0 gives 0 instead of dividing by
        /// zero.
        /// </summary>
        public MiniProgressBarBand(int amount, int total, string color) : this(total == 0 ? 0 : (amount * 100 / total), color) { }
        /// <summary>
        /// Takes a fraction, so 0.25 becomes 25; the cast truncates any remainder.
        /// </summary>
        public MiniProgressBarBand(double percentage, string color) : this((int)(percentage * 100), color) { }
        public MiniProgressBarBand(int percentage, string color)
        {
            if (percentage < 0 || percentage > 100)
                throw new ArgumentOutOfRangeException(nameof(percentage));
            if (string.IsNullOrWhiteSpace(color))
                throw new ArgumentNullException(nameof(color));

            this.Percentage = percentage;
            this.Color = color.TrimStart('#');
        }

        public int Percentage { get; }
        public string Color { get; }
    }
}
