namespace SolbeVel.Map;

/// <summary>Checksum của ảnh đang mở: kết quả nhớ tạm, chip trạng thái và cổng ghi.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>The last check, valid for the image array <see cref="_csFor"/>, the undo count
    /// <see cref="_csUndo"/> and the original key <see cref="_csGoc"/>.</summary>
    private Cs.Router.ImgCs? _cs;
    private byte[]? _csFor;
    private object? _csGoc;
    private ToolStripStatusLabel? _stCs;

    /// <summary>Test hooks: answer the checksum message boxes / the checksum search dialog.</summary>
    internal Func<string, MessageBoxButtons, DialogResult>? HopChecksumThay;
    internal Func<HopTimChecksum, DialogResult>? HopTimChecksumThay;

    private const string CAU_NGUON_CHECKSUM_DOI = "Checksums: the open image, project or version changed meanwhile — nothing was corrected. Run Checksums again.";

    /// <summary>The two gates of a write command: the write lock of this file kind for
    /// <paramref name="viec"/>, then the licence for the command (and its plug-in). Says why when
    /// one of them refuses.</summary>
    internal bool HaiCongGhi(string lenh, string? plugin, BeltaNix.App.ViecGhi viec)
    {
        string? khoa = LyDoGhi(viec);
        if (khoa != null) { _wb.Log(lenh + ": " + khoa); Bao(lenh + " — " + khoa); return false; }
        var q = BeltaNix.App.GiayPhepApp.Hoi(lenh, plugin);
        if (q.Mo) return true;
        _wb.Log(lenh + ": " + q.Cau);
        Bao(lenh + " — " + q.Cau);
        return false;
    }
}
