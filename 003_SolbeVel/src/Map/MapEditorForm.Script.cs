using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    /// <summary>Bỏ các map của script trùng với map đã có hoặc đã nhận trước đó trong lượt này: cùng khoá, cùng thư mục
    /// và giống kích thước. Mọi map khác giữ nguyên.</summary>
    private List<ScriptMap> LocMapScriptTrung(IReadOnlyList<ScriptMap> maps)
    {
        ILookup<(uint Addr, string Ten, string ThuMuc), OlsMap> giu =
            _pr.Maps.ToLookup(MapScriptCohort.KhoaMap);
        Dictionary<(uint Addr, string Ten, string ThuMuc), List<(OlsMap Map, string ThuMuc)>> goc = new();
        List<ScriptMap> ketQua = new();
        foreach (ScriptMap entry in maps)
        {
            (uint Addr, string Ten, string ThuMuc) khoa = MapScriptCohort.KhoaMap(entry.Map);
            if (!goc.TryGetValue(khoa, out List<(OlsMap Map, string ThuMuc)>? cuTrung))
            {
                // The first time a key is seen, the group is seeded with project maps under that
                // key and their folder paths. Accepted script maps are appended to it, so
                // duplicates inside the same script are dropped as well.
                cuTrung = giu[khoa].Select(m => (m, DuongDanThuMuc(m))).ToList();
                goc.Add(khoa, cuTrung);
            }
            // A map counts as a duplicate only when the folder also matches. The same map in
            // another folder is kept.
            bool trung = cuTrung.Any(x => x.ThuMuc == entry.Folder
                && MapScriptGiong(x.Map, entry.Map));
            if (trung)
                continue;

            cuTrung.Add((entry.Map, entry.Folder));
            ketQua.Add(entry);
        }

        return ketQua;
    }

    /// <summary>Lập kế hoạch chạy script trên ảnh và danh sách map hiện tại. <paramref name="cheDoThay"/> (nếu cho)
    /// chọn chế độ replace cần chạy.</summary>
    private ScriptPlan ChuanBiScript(string text, string? cheDoThay = null, CancellationToken huy = default) =>
        WorkScript.Prepare(text, _pr.Image, _pr.Maps, _pr.ThuocTinh,
            key => GiuChoIn.LayGiaTri(key, NguCanhIn()), cheDoThay, huy);

    /// <summary>Lời nhắn vì sao không chạy được script vào <b>cửa sổ đang xem</b>, hoặc <c>null</c> nếu chạy được: script
    /// nói rõ nó cần Map, Hexdump, hoặc một cỡ map cụ thể thì phải đang xem đúng vậy.</summary>
    private string? LyDoCuaSoScript(ScriptPlan plan)
    {
        // With no active split frame, page 0 counts as the hex view.
        bool hexMoThe = KhungDoiDangLam?.LaHex ?? _page == 0;
        if (plan.RequiresHexdump && !hexMoThe)
            return "This script requires the Hexdump window. Select Hexdump and run it again.";
        if (plan.RequiresMap)
        {
            if (hexMoThe || _cur is null)
                return "This script requires an active map window.";
            // A required size must match the active map exactly, as columns and rows.
            if (plan.RequiredMapSize is (int cols, int rows) && (_cur.Cols != cols || _cur.Rows != rows))
                return $"This script requires an active {cols} × {rows} map.";
        }
        return null;
    }

    /// <summary>Chặn script khi cửa sổ đang xem không hợp với nó, báo lý do lên thanh trạng thái.</summary>
    private bool KiemCuaSoScript(ScriptPlan plan)
    {
        string? loi = LyDoCuaSoScript(plan);
        if (loi is not null)
            Bao(loi);
        return loi is null;
    }

    /// <summary>Hiện thông báo của script, mỗi lần một lời nhắn; quá <see cref="DEM_TAT_GIAY"/> lời nhắn thì lời nhắn
    /// cuối gộp hết phần còn lại.</summary>
    private void HienLoiNhanScript(IReadOnlyList<string> loiNhan)
    {
        for (int i = 0; i < loiNhan.Count; i++)
        {
            // When there are more than DEM_TAT_GIAY messages, the last dialog shown carries every
            // remaining message joined by newlines, and the loop ends there. This caps the number
            // of dialogs.
            bool rut = loiNhan.Count > DEM_TAT_GIAY && i == DEM_TAT_GIAY - 1;
            string loi = rut
                ? string.Join("\n", loiNhan.Skip(i))
                : loiNhan[i];
            if (LoiNhanScriptThay is not null)
                LoiNhanScriptThay(loi);
            else
                MessageBox.Show(this, loi, "MIROVIA Tune", MessageBoxButtons.OK, MessageBoxIcon.None);

            if (rut)
                break;

        }
    }

    /// <summary>Nạp script: phần <b>Replace/Search</b> ghi đè tại chỗ (đi <see cref="GhiTho"/>), rồi thêm định nghĩa map
    /// mới vào dự án.</summary>
    /// <param name="cheDoChon">Chỉ định thẳng chế độ <b>Replace</b> cần chạy thay cho chế độ đầu tiên.</param>
    internal bool NhapScriptTu(string path, string? cheDoChon = null)
    {
        if (_pr is null || _pr.Image.Length == 0)
        {
            Bao("Scripts — open a project first.");
            return false;
        }
        // The project and the source latch are captured before any dialog, so a project switch
        // during preview can be detected later by KiemNguonSua.
        DuAnMo duAnLucDau = _duAn;
        Func<bool> chot = ChotMapNguon();
        try
        {
            string text = WorkScript.ReadText(path);

            var unsupported = WorkScript.UnsupportedWithReplace(text);
            if (unsupported.Count > 0)
            {
                Bao($"Scripts — not supported yet: {unsupported[0]}"
                    + (unsupported.Count > 1 ? $" (+{unsupported.Count - 1} more)" : "")
                    + ". No changes applied.");
                string chiTiet = WorkScript.DescribeUnsupported(unsupported);
                if (BaoScriptThay is not null)
                    BaoScriptThay(chiTiet);
                else
                    MessageBox.Show(this, chiTiet,
                        "Scripts", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            bool ghiTho = WorkScript.HasReplace(text);
            IReadOnlyList<string> cacCheDo = ghiTho ? WorkScript.ReplaceModes(text) : Array.Empty<string>();
            // A script with replace commands but no selectable mode cannot run at all.
            if (ghiTho && cacCheDo.Count == 0)
            {
                Bao("Scripts — the script offers no replace mode.");
                return false;
            }
            if (ghiTho && LyDoGhi(BeltaNix.App.ViecGhi.SuaTho) is { } lyGhiTho)
            {
                Bao("Scripts — " + lyGhiTho);
                return false;
            }
            // A requested mode is used only if the script offers it. Otherwise the first mode is
            // used.
            string? cheDo = !ghiTho ? null
                : cheDoChon is not null && cacCheDo.Contains(cheDoChon) ? cheDoChon : cacCheDo[0];

            ScriptPlan plan = ChuanBiScript(text, cheDo);
            if (!KiemCuaSoScript(plan)) return false;

            HienLoiNhanScript(plan.Messages);
            using var hop = ghiTho
                ? new HopScript(path, plan, cacCheDo, m => ChuanBiScript(text, m), cheDo)
                : new HopScript(path, plan);
            if ((HopScriptThay is not null ? HopScriptThay(hop) : hop.ShowDialog(this)) != DialogResult.OK)
                return false;
            if (!KiemNguonSua(duAnLucDau, chot, "Scripts"))
                return false;
            if (ghiTho)
            {
                // The dialog may have switched the mode. Its own plan for that mode replaces the
                // first one before the recheck.
                cheDo = hop.CheDoChon!;
                if (cheDo is null || hop.KeHoach is null)
                {
                    Bao("Scripts — choose a replace mode that can run.");
                    return false;
                }
                plan = hop.KeHoach!;
            }
            // Lúc bấm Chạy: lập lại kế hoạch và so với cái đã xem trước.
            ScriptPlan moi = ChuanBiScript(text, cheDo);
            // The plan is rebuilt at the moment Run is pressed and compared with the one the user
            // previewed. Skipped search groups, the patched bytes and the map list (folder and
            // shape, in order) must all match. If the image or maps changed while the dialog was
            // open, the import stops instead of applying results nobody reviewed.
            if (plan.SkippedSearchGroups != moi.SkippedSearchGroups
                || (plan.Result is null) != (moi.Result is null)
                || plan.Result is not null && !plan.Result.AsSpan().SequenceEqual(moi.Result)
                || plan.Maps.Count != moi.Maps.Count
                || !plan.Maps.Zip(moi.Maps, (a, b) => (ThuMuc: a.Folder, Map: a.Map, B: b))
                    .All(x => x.ThuMuc == x.B.Folder && MapScriptGiong(x.Map, x.B.Map)))
            {
                Bao("Scripts — the import results changed. Run the script again to review the new results.");
                return false;
            }
            // From here on the fresh plan is used, and the window requirement is checked against
            // it again.
            plan = moi;
            if (!KiemCuaSoScript(plan)) return false;

            // The duplicate filter runs on the fresh plan's maps, after the recheck.
            var hienTai = hop.TranhTrung.Checked ? LocMapScriptTrung(plan.Maps) : plan.Maps.ToList();

            var buoc = new BuocDinhNghia();
            int chot2 = 0;
            if (plan.Result is not null)
            {
                int lo = -1, hi = -1;
                // The image is scanned once to find the first and last differing byte and to count
                // the changed bytes. For example, changes at 0x10 and 0x13 give lo=0x10, hi=0x13
                // and chot2=2, while the written span is 4 bytes. Only that span is snapshotted
                // and written, so undo covers exactly it. This loop assumes plan.Result is no
                // longer than the image.
                for (int i = 0; i < plan.Result.Length; i++)
                    if (plan.Result[i] != _pr.Image[i])
                    {
                        if (lo < 0) lo = i;
                        hi = i;
                        chot2++;
                    }
                if (lo >= 0)
                {
                    if (LyDoGhi(BeltaNix.App.ViecGhi.SuaTho) is { } lyGhi)
                    {
                        Bao("Scripts — " + lyGhi);
                        return false;
                    }
                    BeltaNix.App.QuyenLenh cp = BeltaNix.App.GiayPhepApp.Hoi("Scripts");
                    if (!cp.Mo)
                    {
                        Bao(cp.Cau);
                        return false;
                    }
                    // The permission prompt can take time, so the source and the active window are
                    // checked again right before the bytes are written.
                    if (!KiemNguonSua(duAnLucDau, chot, "Scripts") || !KiemCuaSoScript(plan))
                        return false;
                    int chot3 = hi - lo + 1;
                    // The snapshot must come before GhiTho so that Ctrl+Z can restore the bytes as
                    // they were before the script.
                    SnapshotRaw((uint)lo, chot3);
                    byte[] doan = new byte[chot3];
                    System.Buffer.BlockCopy(plan.Result, lo, doan, 0, chot3);
                    if (!GhiTho(lo, doan))
                    {
                        Bao("Scripts — nothing written.");
                        return false;
                    }
                    if (_cur is not null)
                    {
                        // The open map is reread from the patched image so its cells show the new
                        // bytes.
                        UseVals(_cur.Read(_pr.Image));
                        if (!_stale2d) RefreshCells();
                    }
                    AfterImageEdit((uint)lo, chot3);
                    _wb.Log($"── Script {Path.GetFileName(path)} ({cheDo}): {plan.ReplaceCommands} replace command(s), "
                        + $"{chot2} byte(s) of the image changed (Ctrl+Z undoes them).");
                }
            }
            string gioQua = plan.Stopped is null ? ""
                : " " + HopScript.ChuDung(plan.Stopped);
            if (plan.Stopped is not null)
                _wb.Log($"⚠ Script {Path.GetFileName(path)} stopped early: {plan.Stopped.Replace('\n', ' ')}");

            // With no maps to add, the method still returns true, because byte changes or an empty
            // result are a finished run.
            if (hienTai.Count == 0)
            {
                Bao((chot2 > 0
                    ? $"Script applied ({cheDo}): {chot2} byte(s) changed. Ctrl+Z undoes it."
                    : ghiTho
                        ? "Scripts — the script changed no byte and added no definition."
                        : "Scripts — no new definitions.") + gioQua);
                return true;
            }
            buoc.Nhan = $"{hienTai.Count} map(s) created by script";
            foreach (var entry in hienTai)
            {
                OlsMap map = entry.Map;
                // Maps aimed at "My maps" go to the project folder with IdDungSan 9000, or to -1
                // when there is none. Every other folder is resolved by path.
                map.ThuMuc = entry.Folder == "My maps"
                    ? (_pr.ThuMuc.FirstOrDefault(t => t.IdDungSan == 9000)?.ChiSo ?? -1)
                    : ThuMucTheoDuong(entry.Folder);
                // Each added map records its index in the list so the definition step can be
                // undone in place.
                buoc.ThemVaoDanhSach.Add((map, _pr.Maps.Count));
                _pr.Maps.Add(map);
                _mapTaoTrongPhien.Add(map);
                if (_img?.DuAnRieng is { } rieng) rieng.MapTuChon.Add(map);
            }
            DayBuocDinhNghia(buoc, true);
            _filter.Text = "";
            FillTree();
            CapNhatKhoaGhi();
            CapNhatTieuDe();
            UpdateStatus();
            Bao((chot2 > 0
                ? $"Script applied ({cheDo}): {chot2} byte(s) changed, "
                : "Script applied: ")
                + $"{hienTai.Count} map definition(s). Save as a MIROVIA project to keep the changes." + gioQua);
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Bao("Scripts — " + ex.Message);
            return false;
        }
    }

    /// <summary>Khung tạo vùng chọn hiện giờ, nếu đã dựng. Xem <see cref="KhungTaoVungChon"/>.</summary>
    internal KhungTaoVungChon? KhungTaoVung => _khungTaoVung;

    /// <summary>Bấm có Ctrl: tạo ngay từ các giá trị đã nhớ; bấm thường: mở menu để người dùng tự điền/chọn.</summary>
    private void DoCreateSelection()
    {
        if ((ModifierKeys & Keys.Control) != 0)
            Bao(TaoVungChonNgay());
        else
            MoKhungTaoVung();
    }

    /// <summary>Mở menu tạo vùng chọn, neo phía trên dải đáy (mặc định) và gợi ý từ con trỏ hiện giờ.</summary>
    internal void MoKhungTaoVung()
    {
        if (_pr is null || _hex is null || _pr.Image.Length == 0)
        {
            Bao("Create selection — open a project first.");
            return;
        }
        KhungTaoVungChon khung = KhungTaoVungDaDung();
        // Fields are reloaded from history only when the panel is not already among the open
        // tools, so text the user is typing survives a reopen.
        if (!_congCu.Any(c => ReferenceEquals(c.F, khung)))
        {
            var cauHinh = BeltaNix.App.CauHinh.HienTai;
            khung.NapLai(
                cauHinh.TaoVungTuLichSu,
                cauHinh.TaoVungDenLichSu,
                _taoVungKieu,
                cauHinh.TaoVungCongConTro);
        }
        HienCongCu(khung, "Create selection", giuLai: true);
        khung.Tu.Focus();
    }

    /// <summary>Tạo vùng chọn ngay, dùng các giá trị đã nhớ trong cấu hình.</summary>
    internal string TaoVungChonNgay()
    {
        if (_pr is null || _hex is null || _pr.Image.Length == 0)
            return "Create selection — open a project first.";
        BeltaNix.App.CauHinh cauHinh = BeltaNix.App.CauHinh.HienTai;
        return ApDungTaoVung(
            cauHinh.TaoVungTuLichSu?.FirstOrDefault() ?? "",
            cauHinh.TaoVungDenLichSu?.FirstOrDefault() ?? "",
            _taoVungKieu,
            cauHinh.TaoVungCongConTro);
    }

    /// <summary>Khung tái sử dụng, gắn nối vào trạng thái hiện tại — không dựng khung mới mỗi lần.</summary>
    private KhungTaoVungChon KhungTaoVungDaDung()
    {
        if (_khungTaoVung is not null && !_khungTaoVung.IsDisposed)
            return _khungTaoVung;
        KhungTaoVungChon khung = new();
        // The cursor is read when the button is pressed, not when the panel is built.
        khung.LayConTro = () => _hex is null ? "" : DiaChiDiToi(_hex.CursorOffset);
        khung.BamApDung = () => Bao(ApDungTaoVung(khung));
        khung.BamDong = () =>
        {
            if (ReferenceEquals(_ccDangHien?.F, khung))
                DongCongCuDangHien();
        };
        _khungTaoVung = khung;
        return khung;
    }

    internal string ApDungTaoVung(KhungTaoVungChon khung) =>
        ApDungTaoVung(khung.Tu.Text, khung.Den.Text, khung.KieuChon, khung.CongConTro.Checked);

    internal string ApDungTaoVung(string tuChu, string denChu, KieuChon kieu, bool congConTro)
    {
        if (_pr is null || _hex is null || _pr.Image.Length == 0)
            return "Create selection — open a project first.";

        BeltaNix.App.CauHinh cauHinh = BeltaNix.App.CauHinh.HienTai;
        // History is saved before parsing, so even input that fails is remembered.
        cauHinh.ThemTaoVung(tuChu, denChu, congConTro);
        BeltaNix.App.CauHinh.Luu(cauHinh);
        _taoVungKieu = kieu;

        long RONG = _pr.Image.Length;
        long con_tro = _hex.CursorOffset;
        uint nen = _img?.BaseAddr ?? 0;
        bool duoiGoc = false;
        long Doc(string chu)
        {
            var (giaTri, am) = DocHexDauChu(chu);
            // Relative to the cursor, a minus offset larger than the cursor gives -1, which is
            // reported as before the start of the file. A plus offset reaching past the end gives
            // the image length, which is clamped later. For example, cursor 0x100 and "-10" give
            // 0xF0.
            if (congConTro)
                return am
                    ? (giaTri <= (ulong)con_tro ? con_tro - (long)giaTri : -1)
                    : (giaTri < (ulong)(RONG - con_tro) ? con_tro + (long)giaTri : RONG);
            // An absolute address with a minus sign is never valid and is sent to the end. "-0"
            // still counts as address 0.
            if (am && giaTri != 0)
                return RONG;
            if (TryAddrToOffset(giaTri, false, out long viTri, out _))
                return viTri;
            // An address below the base address sets a flag instead of being clamped. That error
            // is reported ahead of the generic before-start message.
            if (giaTri < nen)
            {
                duoiGoc = true;
                return -1;
            }
            return RONG; // ngoài ảnh nạp: kẹp về cuối ảnh.
        }
        // Offsets are clamped into 0..length-1, so a value of RONG for past the end selects the
        // last byte.
        long Kep(long o) => Math.Max(0, Math.Min(RONG - 1, o));
        long a = Doc(tuChu), b = Doc(denChu);
        string ten = KhungTaoVungChon.TEN_KIEU[(int)kieu];
        if (duoiGoc)
            return $"Create selection: an address is below the start address 0x{nen:X} of this project — nothing selected.";
        if (a < 0 || b < 0)
            return "Create selection: the offset puts the " + (a < 0 ? "start" : "end") + " before the start of the file — nothing selected.";
        // On a map page, the same offsets select table cells instead of hex bytes.
        if (_page != 0 && _table is not null && _cur is not null)
            return $"Create selection: {ChonBangTheoKieu(a, b, kieu)} cells of the map ({ten}).";
        _hex.ChonTheoKieu(Kep(a), Kep(b), kieu);
        return "Create selection: " + DiaChiDiToi(Kep(a)) + " – " + DiaChiDiToi(Kep(b)) + ", " + ten + " (" + _hex.CacOChon().Count() + " cells).";
    }

    /// <summary>Đọc số hệ 16 ở đầu chuỗi, dừng ở ký tự đầu tiên không phải chữ số hex. Bỏ khoảng trắng đầu chuỗi,
    /// nhận dấu <c>+</c>/<c>-</c>/<c>−</c> và tiền tố <c>0x</c> không phân biệt hoa/thường, phần sau lờ đi.
    /// Tràn thì trả <see cref="ulong.MaxValue"/>.</summary>
    internal static (ulong Gia, bool Am) DocHexDauChu(string chu)
    {
        string s = (chu ?? "").TrimStart();
        int i = 0;
        bool am = false;
        if (i < s.Length && (s[i] == '+' || s[i] == '-' || s[i] == '−'))
        {
            am = s[i] != '+';
            i++;
        }
        // The 0x prefix is skipped only when both characters are present. A lone "0" is read as
        // the digit zero.
        if (i + 1 < s.Length && s[i] == '0' && (s[i + 1] == 'x' || s[i + 1] == 'X'))
            i += 2;
        ulong giaTri = 0;
        for (; i < s.Length && Uri.IsHexDigit(s[i]); i++)
        {
            ulong nen = (ulong)Uri.FromHex(s[i]);
            // This guard keeps giaTri*16+digit within ulong. Any longer input saturates to
            // MaxValue rather than wrapping.
            if (giaTri > (ulong.MaxValue - nen) / 16)
                return (ulong.MaxValue, am);
            giaTri = giaTri * 16 + nen;
        }
        return (giaTri, am);
    }

    private int ChonBangTheoKieu(long tu, long den, KieuChon kieu)
    {
        OlsMap m = _cur!;
        long tongSo = (long)m.Rows * m.Cols;
        // Offsets here are cell indices clamped to the map's cell count, not image offsets.
        long O(long o) => Math.Max(0, Math.Min(tongSo - 1, o));
        long ua = O(tu), ub = O(den);
        (long hang, long cot) Cho(long o)
        {
            // In a transposed layout, consecutive cells run down a column. For example, with 4
            // rows, 3 cols and o=5: transposed gives row 1, col 1, and normal gives row 1, col 2.
            int h = m.ColumnDir ? (int)(o % m.Rows) : (int)(o / m.Cols);
            int c = m.ColumnDir ? (int)(o / m.Rows) : (int)(o % m.Cols);
            return (h, c);
        }
        (long hang, long cot) ca = Cho(ua), cb = Cho(ub);
        _table.ClearSelection();
        int so = 0;
        void Them(long h, long c)
        {
            if (!IndexInRange(h, m.Rows) || !IndexInRange(c, m.Cols)) return;
            // Data cells start at grid column index 2. The bounds check above keeps clamped or
            // derived indices inside the map.
            _table.Rows[(int)h].Cells[(int)c + 2].Selected = true;
            so++;
        }
        long l = Math.Min(ca.hang, cb.hang), r = Math.Max(ca.hang, cb.hang);
        long d = Math.Min(ca.cot, cb.cot), u = Math.Max(ca.cot, cb.cot);
        switch (kieu)
        {
            case KieuChon.ChuNhat:
                for (long h = l; h <= r; h++)
                    for (long c = d; c <= u; c++) Them(h, c);
                break;
            case KieuChon.Cot: // cột trái → cột phải, cả chiều cao
                for (long h = 0; h < m.Rows; h++) for (long c = d; c <= u; c++) Them(h, c);
                break;
            case KieuChon.Hang:
                for (long h = l; h <= r; h++) for (long c = 0; c < m.Cols; c++) Them(h, c);
                break;
            // The default reading-order walk follows the layout, so in a transposed map it fills
            // down columns.
            default: // theo thứ tự đọc, từ ô đầu đến ô cuối
                for (long o = Math.Min(ua, ub); o <= Math.Max(ua, ub) && o < tongSo; o++)
                {
                    var (h, c) = Cho(o);
                    Them(h, c);
                }
                break;
        }
        // The only-selected toggle follows whether anything ended up selected.
        _onlySel.Checked = _table.SelectedCells.Count > 0;
        _table.Invalidate();
        return so;
    }

    /// <summary>Xem và áp một bản đề xuất do AI gửi bằng MCP. <b>Không bao giờ ghi tự động</b>: luôn mở hộp xác nhận
    /// từ dữ liệu đã kiểm tra, ghi qua đúng một lối ghi có nhật ký và hoàn tác một bước. Dữ liệu hỏng thì dừng trước khi mở hộp
    /// (xem <see cref="ThaoTacTroLy.Lap"/>).</summary>
    internal string XemVaApDeXuat(string json)
    {
        NguCanhTroLy? ctx = NguCanhTroLyHienTai();
        if (ctx is null) return KetQuaAp("not_applied", "No project is open.", 0);
        DuAnMo duAnLucDau = MapCuaLuot().DuAn;
        var keHoach = ThaoTacTroLy.Lap(json, ctx);
        if (!keHoach.Duoc) return ThaoTacTroLy.KetQuaChoMoHinh(keHoach);

        using HopThaoTacTroLy hop = new(keHoach,
            tangAm => ThaoTacTroLy.Lap(json, ctx, tangAm));
        DialogResult ket = HopThaoTacTroLy.Thay is { } thay ? thay(hop) : hop.ShowDialog(this);
        var keHoachPreview = hop.KeHoach;
        if (ket != DialogResult.OK)
        {
            Bao("AI assistant: proposal cancelled — nothing written.");
            return KetQuaAp("cancelled_by_user", "The user cancelled. Nothing was written.", 0);
        }
        // The plan applied is the one last shown in the dialog, which may have been rebuilt with a
        // different option. A failed rebuild returns its own result.
        if (keHoachPreview is null || !keHoachPreview.Duoc)
            return ThaoTacTroLy.KetQuaChoMoHinh(keHoachPreview ?? keHoach);

        // The apply runs inside the project captured before the dialog. A project switch while the
        // user was confirming does not redirect the write.
        var (ok, cau) = this.TrongDuAnCua(duAnLucDau, () => (ApKeHoachTroLy(keHoachPreview, out var b), b));
        Bao("AI assistant: " + cau);
        return KetQuaAp(
            ok ? "applied" : "not_applied",
            cau,
            ok ? keHoachPreview.SoODoi : 0);
    }

    /// <summary>Áp đúng kế hoạch vừa bày ra trên hộp xác nhận, toàn bộ ghi một lần để hoàn tác một bước.</summary>
    private bool ApKeHoachTroLy(KeHoachThaoTacTroLy keHoach, out string cau)
    {
        OlsMap map = keHoach.Map;
        if (_pr?.Image is null)
        {
            cau = "This project has no data — nothing written.";
            return false;
        }
        // Đúng object map được chọn, chứ không phải map trùng tên.
        var danhSach = DanhSachMap;
        // The check is for the same object reference, so a map that was removed and re-added under
        // the same name is refused.
        if (danhSach is null || !danhSach.Contains(map))
        {
            cau = "The map is no longer in the project — nothing written.";
            return false;
        }
        // The fingerprint taken when the proposal was built must still match the image. Otherwise
        // the proposal was computed from stale cells.
        if (ThaoTacTroLy.DauVet(map, _pr.Image) != keHoach.DauVet)
        {
            cau = "The map changed since the proposal was made — nothing written. Ask the assistant again.";
            return false;
        }
        string? soSinh = KiemLaiSuaMap(map);
        if (soSinh is not null)
        {
            cau = "READ-ONLY — " + soSinh;
            return false;
        }
        if (keHoach.SoODoi == 0)
        {
            cau = "The proposal changes no cell — nothing written.";
            return false;
        }

        // The change is written into a copy first, so an exception from Write leaves the project
        // image untouched.
        byte[] moi = (byte[])_pr.Image.Clone();
        try
        {
            map.Write(moi, keHoach.Sau);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InvalidDataException)
        {
            cau = "Could not prepare the change: " + ex.Message + " Nothing written.";
            return false;
        }

        string? ket = null, lyDo = null;
        // Copying back goes through the logged, single-step write path, covering only the map's
        // byte range.
        if (!BeltaNix.App.GiayPhepApp.ChayLenh("AI assistant: apply proposal",
            () => ket = ChepTuAnh(moi, "AI assistant", map.Addr, map.ByteLen, delta: 0,
                what: $"assistant proposal for \"{map.Name}\""),
            s => lyDo = s) || ket is null)
        {
            cau = "Not applied — " + (lyDo ?? "see the status bar.");
            return false;
        }

        // A fingerprint that differs after the copy confirms that cells really changed. If it is
        // unchanged, the message returned by the write path is reported and the result is false.
        bool conThuoc = ThaoTacTroLy.DauVet(map, _pr.Image) != keHoach.DauVet;
        cau = conThuoc
            ? $"{keHoach.SoODoi} cell(s) of \"{map.Name}\" changed. Ctrl+Z undoes it as one step."
            : ket!;
        if (conThuoc)
            _wb.Log($"{map.Name}: AI assistant proposal applied — {string.Join("; ", keHoach.MoTa)} · {keHoach.SoODoi} cell(s).");
        return conThuoc;
    }

    /// <summary>Kết quả JSON trả cho AI assistant: <c>status</c>, <c>message</c>, và <c>changed_cells</c> khi có ô đổi.</summary>
    private static string KetQuaAp(string trangThai, string cau, int soO)
    {
        using var buf = new System.IO.MemoryStream();
        using (var w = new System.Text.Json.Utf8JsonWriter(buf,
            new System.Text.Json.JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            w.WriteString("status", trangThai);
            w.WriteString("message", cau ?? "");
            // changed_cells is left out when zero, which covers every not-applied and cancelled
            // reply.
            if (soO > 0) w.WriteNumber("changed_cells", soO);
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(buf.ToArray());
    }

    /// <summary>Hộp tìm dùng chung, dựng lại khi chưa có hoặc đã huỷ; đóng hộp chỉ ẩn nó đi.</summary>
    private MapSearchForm HopTim()
    {
        if (_search is null || _search.IsDisposed)
        {
            _search = new MapSearchForm(this);
            _search.KetQuaDoi += DongBoNutDieuHuong;
            // Closing only hides the form, so search state persists. The form is disposed together
            // with this editor.
            _search.DongHop = () => _search.Hide();
            Disposed += (_, _) => _search?.Dispose();
        }
        return _search;
    }

    internal long SearchConTro => _hex?.CursorOffset ?? 0;
    internal string SearchDiaChi(long off) => DiaChiDiToi(off);
    /// <summary>Địa chỉ đầy đủ (nền + vị trí) dạng hex, không tiền tố.</summary>
    internal string SearchDiaChiDai(long off) =>
        ((_img?.BaseAddr ?? 0) + off).ToString("X", CultureInfo.InvariantCulture);
    /// <summary>Đổi địa chỉ hex (có thể có tiền tố <c>0x</c>) ra vị trí trong ảnh; chữ không hợp lệ trả <c>null</c>.</summary>
    internal long? SearchOffsetCuaDiaChi(string chu)
    {
        string s = (chu ?? "").Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            s = s[2..];
        if (s.Length == 0 || !s.All(Uri.IsHexDigit)
            || !ulong.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong dc))
            return null;
        // An address outside the mapped ranges falls back to base-relative arithmetic. Below the
        // base it gives 0, and the result is capped so the long cast stays positive.
        return TryAddrToOffset(dc, true, out long off, out _)
            ? off
            : (long)(dc >= (_img?.BaseAddr ?? 0) ? Math.Min(dc - (_img?.BaseAddr ?? 0), 0x1FFFFFFFFFFFFFFFUL) : 0);
    }
    internal string? SearchGiaTriVungChon()
    {
        if (_page != 0 || _hex is null || _pr?.Image is null) return null;
        var chon = _hex.CacOChon().ToList();
        if (chon.Count == 0) return null;

        byte[] anh = _pr.Image;
        int sz = _hex.Elem;
        // Elements that would run past the image end are skipped rather than read partially.
        return string.Join(" ", chon.Where(x => x >= 0 && x + sz <= anh.Length)
            .Select(x => CuPhapTim.DocO(anh, x, sz, _hex.Be, _hex.Signed).ToString(CultureInfo.InvariantCulture)));
    }
    internal (long Dau, long Cuoi)? SearchDaiVungChon()
    {
        var chon = _hex?.CacOChon().ToList();
        return chon is null || chon.Count == 0
            ? null
            : (chon.Min(), chon.Max() + _hex!.Elem - 1);
    }
    internal (long Dau, long Cuoi) SearchDaiDangThay() => _hex?.DaiDangThay() ?? (0, 0);
    internal int SearchCotCuaO(long off) => _hex?.CotCuaByte(off) ?? 0;
}
