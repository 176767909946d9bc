/*
 * Fixed interface colors, parsed once from hex strings when the class is first used and shared as
 * read-only fields.
 */
using System.Drawing;

namespace NordeVan
{
    internal static class Palette
    {
        /// <summary>
        /// The dark shades rise in brightness from Bg through Raised and Panel to PanelHover.
        /// </summary>
        public static readonly Color Bg = ColorTranslator.FromHtml("#07090d");
        public static readonly Color Raised = ColorTranslator.FromHtml("#0d1118");
        public static readonly Color Panel = ColorTranslator.FromHtml("#111620");
        public static readonly Color PanelHover = ColorTranslator.FromHtml("#161c28");
        /// <summary>
        /// The gold accent has a normal, a brighter and a dimmer variant.
        /// </summary>
        public static readonly Color Gold = ColorTranslator.FromHtml("#cba85f");
        public static readonly Color GoldBright = ColorTranslator.FromHtml("#f0d48a");
        public static readonly Color GoldDim = ColorTranslator.FromHtml("#8a6d3b");
        public static readonly Color Mist = ColorTranslator.FromHtml("#9fc2d6");
        public static readonly Color Text = ColorTranslator.FromHtml("#ddd6c6");
        public static readonly Color TextBright = ColorTranslator.FromHtml("#f3eee2");
        public static readonly Color Muted = ColorTranslator.FromHtml("#8e897d");
        /// <summary>
        /// Green, red and amber stand apart from the dark and gold theme colors.
        /// </summary>
        public static readonly Color Green = ColorTranslator.FromHtml("#7cc480");
        public static readonly Color Red = ColorTranslator.FromHtml("#d0614f");
        public static readonly Color Amber = ColorTranslator.FromHtml("#e0a94e");
    }
}
