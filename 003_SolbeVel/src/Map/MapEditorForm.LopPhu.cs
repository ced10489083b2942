/*
 * Holds the map editor's small nested helpers: a few form-level methods that build menu items and
 * pick or refresh toolbar and status icons, plus the plain data holders that the editor's copy,
 * link and find code fill and read. It also defines an owner-drawn drop-down list whose
 * highlighted row is driven either by the mouse or by a ToolStripDropDown wrapper that handles the
 * arrow and Enter keys, and a ToolStripRenderer that paints buttons, greyed images and text for
 * the filter strip. Two IWorkbench implementations run long work either inline with console
 * logging or on the thread pool with completion posted back to a host form. A snapshot type copies
 * a HexView's display settings so they can be written back later.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using BeltaNix.Licence;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    /// <summary>
    /// Hands construction to Xam, which takes the shortcut text before the reason (the reverse of
    /// this method's parameter order), then applies the initial check state.
    /// </summary>
    internal static ToolStripMenuItem asr(string ten, string lyDo, bool dauKiem = false, string? phim = null)
    {
        ToolStripMenuItem muc = Xam(ten, phim, lyDo);
        muc.Checked = dauKiem;
        return muc;
    }

    /// <summary>The right-side (Bar) switch glyph for the hex split.</summary>
    private Luoi avs()
    {
        // In workspace mode the active pane decides: Bar when its CotBar flag is set, otherwise
        // Khong. Outside that mode the hex view's own RightSide is used, falling back to Bar when
        // no hex view exists.
        BenPhai glyph = BangMapLamViec ? (_active.CotBar ? BenPhai.Bar : BenPhai.Khong)
                                       : (_hex?.RightSide ?? BenPhai.Bar);
        return MapIcons.BenPhaiHinh(glyph);
    }

    /// <summary>
    /// Returns the width capped at tran, or 0 when it is below the minimum. For example, with a.min
    /// 50: rong 40 gives 0; rong 120 with tran 100 gives 100. The struct is passed by ref but never
    /// written.
    /// </summary>
    private static int awj(int rong, int tran, ref ms a)
    { if (rong >= a.min) return Math.Min(rong, tran); return 0; }

    private void axi()
    {
        Image? cu = _stCs.Image;
        // The icon height is the larger of 16 DPI-scaled pixels and the label font's height, so
        // large fonts do not end up with a smaller icon.
        _stCs.Image = MapIcons.RasterNgang(MapIcons.BaTrangThaiCs(), Math.Max(Ui.Dp(_status, 16), _stCs.Font.Height));
        // The old image is disposed only after the label holds the new one, so the label never
        // points at a disposed image.
        cu?.Dispose();
    }

    private readonly record struct KhoaMapNhom(int BanGhi, OlsMap Phien);

    private sealed class MapCuaSoNguon
    {
        internal DuAnMo CuaSo; internal HoSoOls HoSo; internal OlsProject Project;
        internal List<OlsMap> Maps;
        internal HashSet<OlsMap> Tao, Xoa, An;
        /// <summary>
        /// Maps that HoSo reports as stored in the file are keyed by their RecordAt position with a
        /// null session, so two map objects for the same record share one key. Any other map is
        /// keyed by the map object itself with record 0.
        /// </summary>
        internal KhoaMapNhom Id(OlsMap m) => HoSo.LaMapTrongFile(m)
            ? new(m.RecordAt, null) : new(0, m);
        internal Dictionary<KhoaMapNhom, OlsMap> TheoId = new();
    }

    private sealed class MapCuaSoRieng
    {
        internal List<OlsMap> Maps = new(), TuFile = new(), TuChon = new();
        internal Dictionary<OlsMap, OlsMap> LienKet = new();
        internal Dictionary<OlsMap, bool> Nguon = new();
    }

    /// <summary>Kế hoạch copy: map theo từng cửa sổ đích, kèm các thư mục.</summary>
    private sealed class KeHoachMapNhom
    {
        /// <summary>
        /// Keyed by destination window, so each target project gets its own lists and link tables.
        /// </summary>
        internal Dictionary<DuAnMo, MapCuaSoRieng> CuaSo = new();
        internal List<OlsThuMuc> ThuMuc = new();
    }


    internal sealed class DuAnTrongHop(DuAnMo d, string chu)
    {
        internal readonly DuAnMo DuAn = d;
        /// <summary>
        /// List controls display items through ToString, so the caption supplied at construction is
        /// what the user sees, while DuAn carries the project.
        /// </summary>
        public override string ToString() => chu;
    }


    internal sealed class DanhSachThaTim : Control
    {
        /// <summary>
        /// Double-buffered user painting avoids flicker while hover changes the highlight. The
        /// control is made non-selectable and is not a tab stop, so keyboard focus stays with its
        /// owner.
        /// </summary>
        internal DanhSachThaTim() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true); SetStyle(ControlStyles.Selectable, false); TabStop = false; }

        internal static readonly System.Drawing.Color Vien = System.Drawing.Color.FromArgb(213, 213, 213), Nen = System.Drawing.Color.FromArgb(253, 253, 253),
            NenChon = System.Drawing.Color.FromArgb(197, 197, 197);
        internal List<string> Dong = new();
        /// <summary>
        /// -1 means no row is highlighted. Mouse movement over a border or past the last row also
        /// sets it back to -1.
        /// </summary>
        internal int DongChon = -1;
        internal event Action<int>? ChonDong;

        /// <summary>
        /// 17 pixels at 96 DPI, scaled. For example, at 144 DPI 17 × 1.5 = 25.5, which rounds to
        /// 26.
        /// </summary>
        internal int CaoDong => (int)Math.Round(17 * DeviceDpi / 96d);
        /// <summary>Chiều cao hợp lệ cho đúng n dòng (cộng viền hai đầu).</summary>
        internal int CaoCanCo(int soDong) => Math.Max(1, soDong) * CaoDong + 2;
        /// <summary>Dòng tại toạ độ y, hoặc -1 nếu nằm ngoài (viền trên/dưới hay hụt cuối cùng).</summary>
        internal int DongTai(int y)
        { int i = (y - 1) / Math.Max(1, CaoDong); return (y < 1 || i < 0 || i >= Dong.Count) ? -1 : i; }
        /// <summary>
        /// Only raises the event; the highlighted row is not changed here.
        /// </summary>
        internal void Chon(int i) => ChonDong?.Invoke(i);

        protected override void OnPaint(PaintEventArgs e)
        {
            var gr = e.Graphics;
            using (var brush = new SolidBrush(Nen)) gr.FillRectangle(brush, ClientRectangle);
            // lc is a 2-pixel text inset, scaled by DPI.
            int cao = CaoDong, lc = (int)Math.Round(2 * DeviceDpi / 96d);
            for (int i = 0; i < Dong.Count; i++)
            {
                var rect = new Rectangle(1, 1 + i * cao, Width - 2, cao);
                // Rows that start below the visible area are not drawn.
                if (rect.Top >= Height) break;
                if (i == DongChon) using (var brush = new SolidBrush(NenChon)) gr.FillRectangle(brush, rect);
                // NoPrefix shows '&' literally, and EndEllipsis trims text that is wider than the
                // row.
                TextRenderer.DrawText(gr, Dong[i], Font, new Rectangle(rect.X + lc, rect.Y, rect.Width - lc, rect.Height), Color.Black, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
            // The border is drawn last so the row fills cannot cover it.
            using var pen = new Pen(Vien);
            gr.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
        /// <summary>
        /// Repaints only when the row under the pointer changes.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); int i = DongTai(e.Y); if (i != DongChon) { DongChon = i; Invalidate(); } }
        /// <summary>
        /// Only a left-button release over a real row selects it; a release on a border or empty
        /// space is ignored.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (e.Button != MouseButtons.Left) return; int i = DongTai(e.Y); if (i >= 0) Chon(i); }
    }

    /// <summary>Danh sách thả tìm: mũi tên lên/xuống đổi dòng chọn, Enter chọn dòng.</summary>
    private sealed class PhimThaTim : ToolStripDropDown
    {
        private readonly DanhSachThaTim _ds;
        internal PhimThaTim(DanhSachThaTim ds) => _ds = ds;
        /// <summary>
        /// Up from no highlight (-1) goes to row 0, and Down stops at the last row. Enter selects
        /// only when a row is highlighted. Returning true consumes the key so the drop-down does
        /// not handle it further.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Up: _ds.DongChon = Math.Max(0, _ds.DongChon - 1); _ds.Invalidate(); return true;
                case Keys.Down: _ds.DongChon = Math.Min(_ds.Dong.Count - 1, _ds.DongChon + 1); _ds.Invalidate(); return true;
                case Keys.Enter: if (_ds.DongChon >= 0) _ds.Chon(_ds.DongChon); return true;
            }
            return base.ProcessDialogKey(keyData);
        }
    }

    internal sealed class VeHangLoc : ToolStripRenderer
    {
        /// <summary>
        /// An item whose Tag equals this string gets a drawn triangle on top of its button
        /// background.
        /// </summary>
        internal const string TAM_GIAC = "tam-giac";
        internal static Color ChuNut => MiroviaTheme.Enabled ? MiroviaTheme.Ink : Color.FromArgb(70, 70, 70);
        /// <summary>
        /// A disabled button uses the normal face colour; when enabled, pressed takes precedence
        /// over hover.
        /// </summary>
        internal static Color MauNenNut(bool sang, bool nhan, bool re) => !sang ? HangNutMapSel.NenNut : nhan ? Ui.WoNutBatRe : re ? HangNutMapSel.NenRe : HangNutMapSel.NenNut;

        /// <summary>
        /// Greyed bitmaps are cached per item and stay alive only as long as that item does. Once
        /// built, an item's shadow is reused, so a later change of its glyph is not reflected.
        /// </summary>
        private readonly ConditionalWeakTable<ToolStripItem, Bitmap> _bong = new();

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var brush = new SolidBrush(e.ToolStrip.BackColor);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }
        /// <summary>
        /// Left empty so the strip is drawn without a border.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }

        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            var it = e.Item; var g = e.Graphics;
            var rect = new Rectangle(Point.Empty, it.Size);
            if (!MiroviaTheme.Enabled)
                SolbeVel.ClassicButtonFace.Draw(g, rect, e.ToolStrip.DeviceDpi, it.Pressed, it.Selected, it.Enabled);
            else
            {
                using (var brush = new SolidBrush(MauNenNut(it.Enabled, it.Pressed, it.Selected))) g.FillRectangle(brush, rect);
                using var pen = new Pen(HangNutMapSel.VienNut);
                g.DrawRectangle(pen, 0, 0, rect.Width - 1, rect.Height - 1);
            }
            if (!Equals(it.Tag, TAM_GIAC)) return;
            // One scaled pixel, never less than 1.
            int ps = Math.Max(1, Ui.Dp(e.ToolStrip, 1));
            int x = (rect.Width - 11 * ps) / 2, y = (rect.Height - 6 * ps) / 2;
            using var mui = new SolidBrush(it.Enabled ? HangNutMapSel.MuiTen : HangNutMapSel.BongXam);
            // Six stacked bars with widths of 11, 9, 7, 5, 3 and 1 units, each shifted right by
            // one unit, form a downward triangle centred in an 11 × 6 box.
            for (int i = 0; i < 6; i++) g.FillRectangle(mui, x + i * ps, y + i * ps, (11 - 2 * i) * ps, ps);
        }

        protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
        {
            ToolStripItem? tai = e.Item;
            if (tai.Image == null) return;
            Image anh = tai.Image;
            // In the framed theme, a disabled item uses MapIcons' greyed copy when one exists and
            // the normal image otherwise. In both branches the image is drawn at a scaled offset
            // of (4, 2).
            if (MiroviaTheme.Khung) { if (!tai.Enabled) anh = MapIcons.AnhXamCua(tai) ?? anh; e.Graphics.DrawImage(anh, Ui.Dp(e.ToolStrip, 4), Ui.Dp(e.ToolStrip, 2), anh.Width, anh.Height); }
            else
            {
                // Otherwise, a disabled item whose Tag supplies a glyph factory gets a flat grey
                // shadow rendered at the current image width. Items without such a Tag keep their
                // normal image.
                if (!tai.Enabled && tai.Tag is Func<Luoi> hinh)
                    anh = _bong.GetValue(tai, (ToolStripItem x) => MapIcons.BongPhang(hinh(), anh.Width, HangNutMapSel.BongXam));
                e.Graphics.DrawImage(anh, Ui.Dp(e.ToolStrip, 4), Ui.Dp(e.ToolStrip, 2), anh.Width, anh.Height);
            }
        }
        /// <summary>
        /// Text is centred over the whole item and turns grey when the item is disabled.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) =>
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, new Rectangle(Point.Empty, e.Item.Size),
                e.Item.Enabled ? ChuNut : HangNutMapSel.BongXam,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
              | TextFormatFlags.NoPrefix);
    }

    private sealed class ViecTim
    {
        internal bool SangPhai; internal string LyDo;
        /// <summary>
        /// Defaults to true; a new instance needs no explicit set.
        /// </summary>
        internal bool DungVersion = true;
        internal MapCompare.FindHits KetQuaSan;
        internal byte[] Nguon, Dich, NguonGoc, DichGoc;
        internal long S;
        internal int N, Elem;
        internal bool Be, Dau;
        internal List<OlsMap> MapDich;
    }

    /// <summary>Bench không cửa sổ: chạy việc ngay tại chỗ, log ra console.</summary>
    private sealed class ShotBench : IWorkbench
    {
        /// <summary>
        /// Returns null to any caller that asks for an owner window.
        /// </summary>
        public System.Windows.Forms.IWin32Window Window => null!;
        public string[] TuneFiles() => Array.Empty<string>(); public string[] AllFiles() => Array.Empty<string>(); public string[] SelectedPaths() => Array.Empty<string>();
        public void Log(string s) => Console.WriteLine("   log: " + s);
        public void SetChecksum(string path, string val) { }
        public void AddFiles(IEnumerable<string> paths) { } public void RefreshFileRows() { }
        /// <summary>
        /// Runs inline on the calling thread. If work throws, done is skipped and the exception
        /// propagates to the caller.
        /// </summary>
        public void RunLong(string title, Action work, Action? done = null) { work(); done?.Invoke(); }
        public void Progress(string text) { }
        public bool Cancelled => false; public bool Busy => false;
    }

    /// <summary>Bench for docked find: work runs off UI, done is posted back through captured window.</summary>
    private sealed class LiveBench : IWorkbench
    {
        public Form? Host;
        public System.Windows.Forms.IWin32Window Window => Host!;
        public string[] TuneFiles() => Array.Empty<string>();
        public string[] AllFiles() => Array.Empty<string>();
        public string[] SelectedPaths() => Array.Empty<string>();
        /// <summary>
        /// Console failures are swallowed so logging can never break a background job.
        /// </summary>
        public void Log(string s) { try { Console.WriteLine(s); } catch { } }
        public void SetChecksum(string path, string val) { }
        public void AddFiles(IEnumerable<string> paths) { }
        public void RefreshFileRows() { }
        public void Progress(string text) { }
        public bool Cancelled => false;
        public bool Busy => false;
        public void RunLong(string title, Action work, Action? done = null)
        {
            // The work runs on the thread pool. Its exception is logged, and done still runs
            // afterwards.
            Task.Run(() =>
            {
                try { work(); }
                catch (Exception ex) { Log("!! " + ex.Message); }
                // Host is read once, so the checks and the BeginInvoke call all use the same form.
                var f = Host;
                try
                {
                    // With a live handle, done is marshalled to the UI thread. Without a host or
                    // handle, it runs on the pool thread instead. Errors from posting, such as the
                    // handle being destroyed after the check, are swallowed.
                    if (f != null && f.IsHandleCreated && !f.IsDisposed)
                        f.BeginInvoke((Action)(() => { try { done?.Invoke(); } catch (Exception ex) { Log("!! " + ex.Message); } }));
                    else done?.Invoke();
                }
                catch { }
            });
        }
    }

    internal sealed class MapPane : TableLayoutPanel
    {
        internal OlsMap Map; internal double[,] Vals;
        internal System.Windows.Forms.DataGridView Grid;
        internal System.Windows.Forms.Label Title;
        internal System.Windows.Forms.Button Fold, Max, Shut;
        internal bool CotBar; internal System.Windows.Forms.TableLayoutPanel Bar;
        internal bool Collapsed, Filled, Dirty;
        internal long Serial; internal double Lo, Hi;
        internal SolbeVel.SoSanh.KieuHienO Kieu;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        internal CheDoXem Them; internal string Cut = "";
    }

    private sealed record MocSong(DuAnMo Nguon, OlsProject DuAn, int Version);

    private sealed class KetNoiDuAn
    {
        internal DuAnMo A, B;
        internal bool ThuCong;
        internal HexView HexA, HexB;
        internal CuaSoCon CuaSoA, CuaSoB;
        internal HexView Hex2CuaA;
        internal CachXemHex CachXemB;
        internal Action CuonB;
        internal bool TamDung;
        internal ToolStripButton NutMapTrai, NutMapPhai;
        internal Action ConTroDoi;
        internal Action KeoChonA, KeoChonB;
        internal HexDo2d Hai2dA, Hai2dB;
        internal HexDo3d Ba3dA, Ba3dB;
        internal Action Cuon3dA, Cuon3dB;
        internal Action Cuon2dA, Cuon2dB;
    }

    /// <summary>Bản chụp cách hiển thị của một HexView, để trả lại sau.</summary>
    private sealed class CachXemHex
    {
        internal int Elem, PerRow;
        internal bool Be, HexBase, Binary, Signed;
        internal double Factor, Dim;
        internal BenPhai RightSide;
        internal float FontPt;
        internal long RowBias, MinRows;

        /// <summary>
        /// Copies all twelve display settings. Any new field must be added here and in TraLai to
        /// survive a snapshot round trip.
        /// </summary>
        internal static CachXemHex Chup(HexView h) => new()
        {
            Elem = h.Elem, PerRow = h.PerRow, Be = h.Be, HexBase = h.HexBase, Binary = h.Binary, Signed = h.Signed,
            Factor = h.Factor, RightSide = h.RightSide, FontPt = h.FontPt, RowBias = h.RowBias, MinRows = h.MinRows, Dim = h.Dim
        };

        /// <summary>
        /// Writes back every value captured by Chup onto the given view, which may differ from the
        /// one snapshotted.
        /// </summary>
        internal void TraLai(HexView h)
        {
            h.Elem = Elem;
            h.Be = Be;
            h.HexBase = HexBase;
            h.Binary = Binary;
            h.PerRow = PerRow;
            h.Signed = Signed;
            h.Factor = Factor;
            h.RightSide = RightSide;
            h.FontPt = FontPt;
            h.RowBias = RowBias;
            h.MinRows = MinRows;
            h.Dim = Dim;
        }
    }

    /// <summary>
    /// Record equality compares the byte array by reference, not by content.
    /// </summary>
    private sealed record MocKetNoi(byte[] Anh, (long, long) Mien);

    private sealed class CongCu
    {
        internal Form F;
        internal string Ten;
        internal bool GiuLai;
        internal Button Nut;
    }
}
