namespace SolbeVel.Map;

/// <summary>The number table of a map window: a grid whose one-key commands and mouse wheel go to
/// the editor first, and which knows the width of its characters for the fixed-width cells.</summary>
internal sealed class BangSoMap : DataGridView
{
    private Font? _fontDo;
    private int _rongKyTu;

    /// <summary>A typed character outside the cell editor; true = taken as a command.</summary>
    internal Func<char, bool>? PhimLenh { get; set; }

    /// <summary>A wheel turn with the keys held; true = handled, the grid does not scroll.</summary>
    internal Func<int, Keys, bool>? LanChuotThay { get; set; }

    /// <summary>Characters per cell when the map has a fixed width (0 = free width).</summary>
    internal int SoKyTuO { get; set; }

    /// <summary>Text longer than <see cref="SoKyTuO"/> runs on to the right instead of being cut.</summary>
    internal bool TranPhai { get; set; }

    /// <summary>Width of one digit in the cell font, measured again when the font changes.</summary>
    internal int RongKyTu
    {
        get
        {
            var f = DefaultCellStyle.Font ?? Font;
            if (!ReferenceEquals(f, _fontDo))
            {
                _rongKyTu = Math.Max(1, TextRenderer.MeasureText("0", f, Size.Empty, TextFormatFlags.NoPadding).Width);
                _fontDo = f;
            }
            return _rongKyTu;
        }
    }

    protected override bool ProcessKeyEventArgs(ref Message m)
    {
        const int WM_CHAR = 0x0102;
        // Only outside the cell editor: there every character belongs to the text.
        if (m.Msg == WM_CHAR && !IsCurrentCellInEditMode && PhimLenh != null)
        {
            char k = (char)(long)m.WParam;
            if (!char.IsControl(k) && PhimLenh(k)) return true;
        }
        return base.ProcessKeyEventArgs(ref m);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (LanChuotThay?.Invoke(e.Delta, ModifierKeys) == true)
        {
            if (e is HandledMouseEventArgs h) h.Handled = true;
            return;
        }
        base.OnMouseWheel(e);
    }
}
