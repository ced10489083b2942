namespace SolbeVel.Map;

/// <summary>
/// A SplitContainer whose splitter distance and panel minimum sizes scale with the control when a
/// form scales it for its DPI (AutoScaleMode.Dpi, or a DPI change). The base class scales only its
/// bounds: the minimums stay, and the distance follows only through the panel ratio (not at all
/// with a fixed panel). Lengths along the split: the width for a vertical splitter, the height for
/// a horizontal one. Example: distance 245 and minimums 25 at 96 DPI become 490 and 50 at 192 DPI.
/// </summary>
internal sealed class DpiSplitContainer : SplitContainer
{
    protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
    {
        float f = Orientation == Orientation.Vertical ? factor.Width : factor.Height;
        // Read before the base scales the bounds, since a resize may already move the splitter.
        int d = SplitterDistance, m1 = Panel1MinSize, m2 = Panel2MinSize;
        base.ScaleControl(factor, specified);
        if (f <= 0 || f == 1) return;
        (d, m1, m2) = ((int)Math.Round(d * f), (int)Math.Round(m1 * f), (int)Math.Round(m2 * f));
        int dai = Orientation == Orientation.Vertical ? Width : Height;
        // Applied only when both panels can keep their minimum sizes.
        if (m1 + SplitterWidth + m2 > dai) return;
        // The minimums are lifted while the splitter moves, so no intermediate state is refused.
        Panel1MinSize = Panel2MinSize = 0;
        SplitterDistance = Math.Clamp(d, m1, dai - SplitterWidth - m2);
        (Panel1MinSize, Panel2MinSize) = (m1, m2);
    }
}
