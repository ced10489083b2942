using BeltaNix.App;
using SolbeVel.Cs;

namespace SolbeVel.Map;

/// <summary>
/// Edit ▸ Search checksum online, and the import wizard's checksum step: which of the checksum
/// plug-ins built into MIROVIA Tune recognises the data, whether its correction module is
/// registered here, and (only on request) whether mirovia.com offers it. The search runs on this
/// computer; the availability check asks mirovia.com for its plug-in list and sends no ECU data.
/// </summary>
internal sealed class HopTimChecksum : MiroviaForm
{
    internal readonly ListView Bang;
    internal readonly Label KetQua, Mua;
    internal readonly Button KiemMua, Dong;
    internal readonly CheckBox HienKhiNhap;
    /// <summary>The family that recognised the data (Cat for a Caterpillar flash file).</summary>
    internal Family Ho { get; }
    /// <summary>The offer for the family's module; null when the check itself failed.</summary>
    internal ChecksumOffer? Offer { get; }
    private readonly CancellationTokenSource _huy = new();

    /// <summary>
    /// Searches <paramref name="duLieu"/> (the original data, or the image when there is none)
    /// and shows the result. <paramref name="anhDangMo"/> is the edited image the offer is checked
    /// against (the file's own image when null); <paramref name="hoiMua"/> starts the
    /// availability check at once, as the wizard's "Buy…" button asks.
    /// </summary>
    internal static void Hien(IWin32Window? chu, byte[]? duLieu, Func<HopTimChecksum, DialogResult>? thay, Action<string>? log,
        LoadedImage? anh, bool hoiMua, byte[]? anhDangMo = null)
    {
        if (duLieu is not { Length: > 0 }) { log?.Invoke("Search checksum: no data to search."); return; }
        using var hop = new HopTimChecksum(duLieu, anh, anhDangMo ?? anh?.Image ?? duLieu, hoiMua);
        log?.Invoke("Search checksum: " + hop.KetQua.Text.Replace("\r\n", " "));
        if (thay != null) thay(hop); else hop.ShowDialog(chu);
    }

    private HopTimChecksum(byte[] goc, LoadedImage? anh, byte[] anhSua, bool hoiMua)
    {
        Text = "Search checksum"; Font = Ui.Body; BackColor = Ui.Surface;
        FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false; HelpButton = true;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Ui.Dp(this, 560), Ui.Dp(this, 360));

        Router.ImgCs? bao = null;
        string? loi = null;
        try
        {
            Ho = anh?.Cat != null ? Family.Cat : Router.NhanDien(goc, true);
            bao = Ho == Family.Cat && anh?.Cat != null
                ? Router.CheckCat(anh.Cat.Lines)
                : Router.CheckImage(anhSua, anh?.Kind ?? "bin", anh?.Xcal?.Buf, anh?.Path, goc, anh);
            Offer = ChecksumPluginOffer.For(bao, anhSua, goc, anh);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IndexOutOfRangeException or NotSupportedException or InvalidDataException)
        {
            loi = e.Message;
        }

        Bang = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false };
        Bang.Columns.Add("Plug-in", 80); Bang.Columns.Add("ECU family", 180); Bang.Columns.Add("Result", 270);
        foreach (Family ho in Router.CaiSan)
        {
            string? tat = Router.LyDoTat(ho);
            var dong = new ListViewItem([GiayPhepApp.PluginChecksum(ho) ?? "", Router.Label(ho) ?? ho.ToString(),
                ho == Ho ? "Recognises this data" : tat != null ? "Disabled: " + tat : "No match"]);
            if (ho == Ho) { dong.Font = new Font(Ui.Body, FontStyle.Bold); dong.Selected = true; }
            Bang.Items.Add(dong);
        }

        string ketQua = loi != null ? "The checksum search failed: " + loi
            : Ho is Family.None or Family.Unknown ? "No built-in checksum plug-in recognises this data."
            : Router.Label(Ho) + (bao?.Info is { Length: > 0 } info ? "\r\n" + info : "");
        if (Offer != null && Ho is not (Family.None or Family.Unknown)) ketQua += "\r\n" + Offer.Detail;
        KetQua = Ui.Text(ketQua);
        KetQua.MaximumSize = new Size(Ui.Dp(this, 530), 0);
        Mua = Ui.Text("The search ran on this computer; nothing was sent.", Ui.Muted);
        Mua.MaximumSize = KetQua.MaximumSize;
        KiemMua = Ui.Btn("Check availability on mirovia.com", click: async (_, _) => await KiemTrenWeb());
        // Only a matched module that is not bought yet can be offered.
        KiemMua.Visible = Offer is { Matched: true, Registered: false, ChuaMua: true };
        HienKhiNhap = Ui.Check("Search automatically on import when no checksum plug-in recognises the file", CauHinh.HienTai.HienTimChecksum);
        Dong = Ui.Btn("Close", Ui.Look.Primary); Dong.DialogResult = DialogResult.OK;

        var bangNgoai = Ui.Stack(true); bangNgoai.Padding = new Padding(Ui.Dp(this, 10));
        Ui.Row(bangNgoai, KetQua, false);
        Ui.Row(bangNgoai, Bang, true);
        Ui.Row(bangNgoai, Mua, false);
        Ui.Row(bangNgoai, KiemMua, false);
        Ui.Row(bangNgoai, HienKhiNhap, false);
        Ui.Row(bangNgoai, Ui.Buttons(Dong), false);
        Controls.Add(bangNgoai);
        AcceptButton = CancelButton = Dong;
        if (hoiMua && KiemMua.Visible) Shown += async (_, _) => await KiemTrenWeb();
        FormClosed += (_, _) =>
        {
            _huy.Cancel();
            if (HienKhiNhap.Checked == CauHinh.HienTai.HienTimChecksum) return;
            var cfg = CauHinh.HienTai.BanSao();
            cfg.HienTimChecksum = HienKhiNhap.Checked;
            CauHinh.Luu(cfg);
        };
        Disposed += (_, _) => _huy.Dispose();
        UiLanguage.ApplyDialog(this);
    }

    /// <summary>Asks mirovia.com whether the matched module is offered; the answer replaces the note.</summary>
    private async Task KiemTrenWeb()
    {
        string ma = Offer?.Code ?? "";
        KiemMua.Enabled = false;
        Mua.Text = "Asking mirovia.com for its plug-in list (no ECU data is sent)…";
        string cau;
        try
        {
            var dm = await ChecksumPluginOffer.GetCatalog(_huy.Token);
            cau = !dm.Available.Contains(ma) ? ma + " is not offered on mirovia.com at the moment."
                : dm.CheckoutReady ? ma + " can be bought on mirovia.com (" + GiayPhepApp.GocTaiKhoan + "). After buying, refresh the licence under Miscellaneous ▸ Account & licence."
                : ma + " is listed on mirovia.com, but buying is not open at the moment.";
        }
        catch (OperationCanceledException) when (_huy.IsCancellationRequested) { return; }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or InvalidOperationException or KeyNotFoundException or FormatException or System.Text.Json.JsonException)
        {
            cau = "mirovia.com could not be asked: " + e.Message;
        }
        if (IsDisposed) return;
        Mua.Text = cau;
        KiemMua.Enabled = true;
    }
}
