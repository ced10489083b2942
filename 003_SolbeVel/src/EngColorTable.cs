/*
 * Supplies the colour table that DaiTabRenderer and FlatToolStripRenderer hand to
 * ToolStripProfessionalRenderer, and that ThanhColorTable subclasses to swap in its menu tokens.
 * Each override is an expression-bodied getter, so Ui is read again every time the renderer asks
 * for a colour, not once at construction. The begin, middle and end stops of every gradient return
 * the same token, so the professional renderer's gradients paint as flat fills.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel;

// EngColorTable — opaque rendering. UseSystemColors false cuts the system colour
// path; every MenuItem/Chrome colour then returns the Ui.Chrome* role tokens.
internal class EngColorTable : ProfessionalColorTable
{
    /// <summary>
    /// Setting it in the constructor means every instance, ThanhColorTable ones included, starts
    /// with system colours off.
    /// </summary>
    public EngColorTable() => UseSystemColors = false;
    public override Color ToolStripGradientBegin => Ui.ChromeBg;
    public override Color ToolStripGradientMiddle => Ui.ChromeBg;
    public override Color ToolStripGradientEnd => Ui.ChromeBg;
    public override Color ToolStripContentPanelGradientBegin => Ui.ChromeBg;
    public override Color ToolStripContentPanelGradientEnd => Ui.ChromeBg;
    public override Color ToolStripPanelGradientBegin => Ui.ChromeBg;
    public override Color ToolStripPanelGradientEnd => Ui.ChromeBg;
    public override Color MenuStripGradientBegin => Ui.ChromeBg;
    public override Color MenuStripGradientEnd => Ui.ChromeBg;
    /// <summary>
    /// The toolbar border, menu border, separators and dark grip all use ChromeEdge, so every edge
    /// line has one colour.
    /// </summary>
    public override Color ToolStripBorder => Ui.ChromeEdge;
    public override Color ImageMarginGradientBegin => Ui.ChromeBg;
    public override Color ImageMarginGradientMiddle => Ui.ChromeBg;
    public override Color ImageMarginGradientEnd => Ui.ChromeBg;
    /// <summary>
    /// Hovered buttons fill with ChromeHover and pressed ones with ChromePressed, and both are
    /// outlined in AccentSteel.
    /// </summary>
    public override Color ButtonSelectedGradientBegin => Ui.ChromeHover;
    public override Color ButtonSelectedGradientMiddle => Ui.ChromeHover;
    public override Color ButtonSelectedGradientEnd => Ui.ChromeHover;
    public override Color ButtonSelectedBorder => Ui.AccentSteel;
    public override Color ButtonPressedGradientBegin => Ui.ChromePressed;
    public override Color ButtonPressedGradientMiddle => Ui.ChromePressed;
    public override Color ButtonPressedGradientEnd => Ui.ChromePressed;
    public override Color ButtonPressedBorder => Ui.AccentSteel;
    /// <summary>
    /// Checked buttons and check backgrounds share AccentSteelSoft; only a pressed check falls back
    /// to ChromePressed.
    /// </summary>
    public override Color ButtonCheckedGradientBegin => Ui.AccentSteelSoft;
    public override Color ButtonCheckedGradientMiddle => Ui.AccentSteelSoft;
    public override Color ButtonCheckedGradientEnd => Ui.AccentSteelSoft;
    public override Color ButtonCheckedHighlight => Ui.AccentSteelSoft;
    public override Color CheckBackground => Ui.AccentSteelSoft;
    public override Color CheckSelectedBackground => Ui.AccentSteelSoft;
    public override Color CheckPressedBackground => Ui.ChromePressed;
    public override Color MenuItemSelected => Ui.ChromeHover;
    public override Color MenuItemSelectedGradientBegin => Ui.ChromeHover;
    public override Color MenuItemSelectedGradientEnd => Ui.ChromeHover;
    /// <summary>
    /// A pressed menu item fills with ChromeBg, the strip's own colour, so it shows no separate
    /// face.
    /// </summary>
    public override Color MenuItemPressedGradientBegin => Ui.ChromeBg;
    public override Color MenuItemPressedGradientMiddle => Ui.ChromeBg;
    public override Color MenuItemPressedGradientEnd => Ui.ChromeBg;
    public override Color MenuItemBorder => Ui.AccentSteel;
    public override Color MenuBorder => Ui.ChromeEdge;
    public override Color SeparatorDark => Ui.ChromeEdge;
    /// <summary>
    /// Both separator halves use one colour, so a separator reads as a single-tone line.
    /// </summary>
    public override Color SeparatorLight => Ui.ChromeEdge;
    public override Color GripDark => Ui.ChromeEdge;
    public override Color GripLight => Ui.ChromeBg;
    public override Color RaftingContainerGradientBegin => Ui.ChromeBg;
    public override Color RaftingContainerGradientEnd => Ui.ChromeBg;
}
