/*
 * Defines a blue colour scheme for tool strips, menus and status strips, together with a renderer
 * that uses it. ThemeColors overrides ProfessionalColorTable properties so that they return a few
 * shared static colours. ThemeRenderer passes an instance of it to its base class, which reads
 * those properties while drawing. The renderer itself changes only the colour of disabled text and
 * the hover background of plain buttons. Every other state falls through to the base drawing with
 * the table's colours.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Pelralin.App
{
    /// <summary>
    /// Light blue palette: a near-white ribbon, a pale blue status strip, a blue accent
    /// for hover, pressed and checked states, and soft blue-grey hairlines.
    /// </summary>
    public sealed class ThemeColors : ProfessionalColorTable
    {
        /// <summary>
        /// Several overrides return each of these colours, so changing one field recolours every
        /// state that uses it. Hover, for example, fills hovered buttons, check backgrounds and
        /// selected menu items.
        /// </summary>
        private static readonly Color Hover = Color.FromArgb(0xD6, 0xE8, 0xFA);        // pale blue hover
        private static readonly Color HoverBorder = Color.FromArgb(0x78, 0xAA, 0xDC);
        private static readonly Color Pressed = Color.FromArgb(0xB2, 0xD2, 0xF2);
        private static readonly Color Checked = Color.White;                          // the open tab stays white
        private static readonly Color CheckedBorder = Color.FromArgb(0x1F, 0x6F, 0xB2);
        private static readonly Color BandTop = Color.FromArgb(0xFA, 0xFB, 0xFD);     // ribbon, near white
        private static readonly Color BandBottom = Color.FromArgb(0xEA, 0xEF, 0xF6);  // status-strip stop
        private static readonly Color Line = Color.FromArgb(0xC8, 0xD2, 0xDE);        // hairlines
        private static readonly Color Margin = Color.FromArgb(0xF0, 0xF4, 0xF9);      // icon margins

        /// <summary>
        /// Begin, middle and end all return Hover, so the base renderer's gradient comes out as a
        /// flat fill.
        /// </summary>
        public override Color ButtonSelectedHighlight { get { return Hover; } }
        public override Color ButtonSelectedHighlightBorder { get { return HoverBorder; } }
        public override Color ButtonSelectedGradientBegin { get { return Hover; } }
        public override Color ButtonSelectedGradientMiddle { get { return Hover; } }
        public override Color ButtonSelectedGradientEnd { get { return Hover; } }
        public override Color ButtonSelectedBorder { get { return HoverBorder; } }

        public override Color ButtonPressedHighlight { get { return Pressed; } }
        /// <summary>
        /// Pressed buttons use the checked border, so pressed and checked buttons get the same
        /// darker frame.
        /// </summary>
        public override Color ButtonPressedHighlightBorder { get { return CheckedBorder; } }
        public override Color ButtonPressedGradientBegin { get { return Pressed; } }
        public override Color ButtonPressedGradientMiddle { get { return Pressed; } }
        public override Color ButtonPressedGradientEnd { get { return Pressed; } }
        public override Color ButtonPressedBorder { get { return CheckedBorder; } }

        /// <summary>
        /// Checked buttons fill with the same white as ToolStripDropDownBackground.
        /// </summary>
        public override Color ButtonCheckedHighlight { get { return Checked; } }
        public override Color ButtonCheckedHighlightBorder { get { return CheckedBorder; } }
        public override Color ButtonCheckedGradientBegin { get { return Checked; } }
        public override Color ButtonCheckedGradientMiddle { get { return Checked; } }
        public override Color ButtonCheckedGradientEnd { get { return Checked; } }

        public override Color CheckBackground { get { return Hover; } }
        public override Color CheckSelectedBackground { get { return Pressed; } }
        public override Color CheckPressedBackground { get { return Pressed; } }

        public override Color MenuItemSelected { get { return Hover; } }
        public override Color MenuItemSelectedGradientBegin { get { return Hover; } }
        public override Color MenuItemSelectedGradientEnd { get { return Hover; } }
        /// <summary>
        /// A pressed menu item is painted white like the dropdown background, so the open item and
        /// its list share one colour.
        /// </summary>
        public override Color MenuItemPressedGradientBegin { get { return Color.White; } }
        public override Color MenuItemPressedGradientMiddle { get { return Color.White; } }
        public override Color MenuItemPressedGradientEnd { get { return Color.White; } }
        public override Color MenuItemBorder { get { return HoverBorder; } }
        public override Color MenuBorder { get { return Line; } }

        /// <summary>
        /// Begin and end are equal, so the menu strip is a flat BandTop.
        /// </summary>
        public override Color MenuStripGradientBegin { get { return BandTop; } }
        public override Color MenuStripGradientEnd { get { return BandTop; } }

        public override Color ToolStripGradientBegin { get { return BandTop; } }
        public override Color ToolStripGradientMiddle { get { return BandTop; } }
        /// <summary>
        /// Tool strips blend from BandTop down to BandBottom, the colour the status strip uses
        /// flat.
        /// </summary>
        public override Color ToolStripGradientEnd { get { return BandBottom; } }
        public override Color ToolStripBorder { get { return Line; } }
        public override Color ToolStripDropDownBackground { get { return Color.White; } }

        public override Color ImageMarginGradientBegin { get { return Margin; } }
        public override Color ImageMarginGradientMiddle { get { return Margin; } }
        public override Color ImageMarginGradientEnd { get { return Margin; } }

        /// <summary>
        /// Separators and grips pair a Line stroke with a white highlight.
        /// </summary>
        public override Color SeparatorDark { get { return Line; } }
        public override Color SeparatorLight { get { return Color.White; } }

        public override Color StatusStripGradientBegin { get { return BandBottom; } }
        public override Color StatusStripGradientEnd { get { return BandBottom; } }

        public override Color GripDark { get { return Line; } }
        public override Color GripLight { get { return Color.White; } }
    }

    /// <summary>
    /// A soft renderer for the ribbon & menus on top of the blue palette: disabled text
    /// gets a readable grey and hovered buttons get a flat fill with a thin frame.
    /// </summary>
    public sealed class ThemeRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Setting RoundedEdges to false replaces the base renderer's rounded tool strip corners
        /// with square ones.
        /// </summary>
        public ThemeRenderer() : base(new ThemeColors()) { RoundedEdges = false; }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The colour is set before the base call because the base draws with e.TextColor.
            // Enabled items keep their own colour.
            if (!e.Item.Enabled) e.TextColor = Color.FromArgb(0x96, 0x9E, 0xA8); // readable on ribbon & menus
            base.OnRenderItemText(e);
        }

        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            var btn = e.Item as ToolStripButton;
            // Only a hovered ToolStripButton that is neither pressed nor checked is drawn here.
            // Other items and states go to the base renderer with the table colours.
            if (btn != null && btn.Selected && !btn.Pressed && !btn.Checked)
            {
                // Hover: a light fill + clean 1px frame, no gradient.
                var r = new Rectangle(Point.Empty, e.Item.Size);
                // With a 1px pen, DrawRectangle covers width+1 by height+1 pixels, so shrinking by
                // one keeps the frame inside the item. A 24x22 item gives a 23x21 rectangle whose
                // right edge lands on x=23, the last pixel column.
                r.Width -= 1; r.Height -= 1;
                // ColorTable is the ThemeColors instance passed to the base, so this fill is Hover
                // and the frame is HoverBorder. The brush and pen are disposed right after
                // drawing.
                using (var b = new SolidBrush(ColorTable.ButtonSelectedHighlight)) e.Graphics.FillRectangle(b, r);
                using (var p = new Pen(ColorTable.ButtonSelectedBorder)) e.Graphics.DrawRectangle(p, r);
                // Returning here skips the base gradient for the hover state.
                return;
            }
            base.OnRenderButtonBackground(e);
        }
    }
}
