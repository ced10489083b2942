/*
 * Shows a dialog that reports this computer's licence state and lets the user sign in to an online
 * account, review its seats, activate or deactivate this computer, refresh the licence and open
 * the account page. The constructor builds the layout from local helper functions, wires the
 * events, then fills in saved credentials and the current status. Each online action follows one
 * pattern: disable inputs with BatNutOnline(false), open a fresh connection from _taoKetNoi, await
 * the GiayPhepMayNay call, marshal the result back through TrenGiaoDien, and re-enable with
 * BatNutOnline(true). Seats seen at sign-in are held in _gheVuaXem and gate activation until the
 * e-mail or password changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolbeVel;
using BeltaNix.Licence;

namespace BeltaNix.App;

/// <summary>This computer's licence status, plus (only when this build has a server attached) the account sign-in that activates it — through mirovia.com, where one account holds every computer.</summary>
internal sealed class HopGiayPhep : MiroviaForm
{
    /// <summary>
    /// Licence state for this computer; every online call goes through it, and HienTrangThai reads
    /// its KetQua.
    /// </summary>
    readonly GiayPhepMayNay _gp;
    /// <summary>
    /// App version sent with activation and refresh; blank input falls back to a fixed default in
    /// the constructor.
    /// </summary>
    readonly string _phienBan;
    internal readonly TextBox OTrangThai;
    /// <summary>
    /// Row holding the 2FA label and box; it stays hidden until the server answers with the code
    /// "can-2fa".
    /// </summary>
    internal readonly FlowLayoutPanel HangHaiLop;      // 2FA code
    readonly GroupBox _dangNhap;                       // "Sign in" panel
    readonly Label _taiKhoan;
    readonly Button _dangNhapLai;
    readonly NhoDangNhap? _nhoDangNhap;
    internal readonly CheckBox NhoMatKhau;
    internal readonly TextBox OTaiKhoan, OMatKhau, OMa2fa, OGhe, OKetQuaOnline;
    internal readonly Button NutXemGhe, NutDangKy, NutLamMoi, NutGoOnline, NutQuanLyMay;
    internal readonly Label NhanMayChu;
    /// <summary>
    /// Confirmation hooks, set by default to Yes/No message boxes; a null hook skips the question
    /// entirely, and a false result cancels the action before any network call.
    /// </summary>
    internal Func<string, bool>? XacNhanDangKy;
    internal Func<bool>? XacNhanGoOnline;
    /// <summary>
    /// When set, receives the account page URI instead of launching it through the shell.
    /// </summary>
    internal Action<Uri>? MoTrangTaiKhoanThay;
    /// <summary>
    /// Connection factory called once per operation; each connection is disposed right after its
    /// call, and a null result means the build has no server.
    /// </summary>
    readonly Func<DangKyTrucTuyen?> _taoKetNoi;
    readonly bool _coMayChu;
    GheTrucTuyen? _gheVuaXem;              // account's seats, seen since the sign-in
    Uri? _trangTaiKhoan;                   // "manage computers" page, always on one mirovia.com origin
    /// <summary>
    /// Account page accepted at construction; server-supplied pages must share its scheme, host and
    /// port before they replace _trangTaiKhoan.
    /// </summary>
    readonly Uri? _trangGoc;
    internal HopGiayPhep(GiayPhepMayNay gp, string phienBanApp, Func<DangKyTrucTuyen?>? taoKetNoi = null, Uri? trangTaiKhoan = null, NhoDangNhap? nhoDangNhap = null)
    {
        _gp = gp ?? throw new ArgumentNullException(nameof(gp));
        _phienBan = string.IsNullOrWhiteSpace(phienBanApp) ? "0.1.0" : phienBanApp;
        _taoKetNoi = taoKetNoi ?? GiayPhepApp.TaoKetNoi;
        // Opens and immediately disposes one connection only to learn whether a server exists; a
        // null connection is allowed by using.
        using (var mc = _taoKetNoi())
            _coMayChu = mc != null;
        _trangGoc = _trangTaiKhoan = TrangHopLe(trangTaiKhoan ?? GiayPhepApp.TrangQuanLyMay());
        // The password is remembered only with a server, a mirovia.com page, and the licence file
        // in the default folder; a caller-supplied store always wins.
        _nhoDangNhap = nhoDangNhap ?? (_coMayChu && _trangGoc != null
            && string.Equals(Path.GetDirectoryName(gp.FileKhoa), GiayPhepMayNay.ThuMucMacDinh, StringComparison.OrdinalIgnoreCase)
            ? new NhoDangNhap(_trangGoc) : null);
        // Both prompts default to the second button (No), so pressing Enter without reading does
        // not confirm.
        XacNhanDangKy = cau => MessageBox.Show(this, cau, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        XacNhanGoOnline = () => MessageBox.Show(this,
            Chu("Deactivate this computer? Its seat will be available for another computer.\r\n\r\nYou can return a seat early once every 91 days. Contact support for an urgent change.", "Ngừng kích hoạt máy này? Ghế sẽ được trả để dùng cho máy khác.\r\n\r\nMỗi máy được tự trả ghế một lần trong 91 ngày. Cần đổi khẩn cấp, hãy liên hệ hỗ trợ."),
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        // Captured by the local helpers below, so it must be assigned before OChu, HangNgang or
        // NhanGhiChu is first called.
        int rong;
        Label NhanO(string text) => new()
        {
            Text = text,
            Width = Ui.Dp(this, 95),
            Height = Font.Height + Ui.Dp(this, 12),
            TextAlign = ContentAlignment.MiddleLeft
        };
        static string Chu(string en, string vi) => UiLanguage.Vietnamese ? vi : en;
        // Read-only, borderless, scrollable text box tall enough for dong lines of text plus a
        // small margin.
        TextBox OChu(int dong)
        {
            var o = new TextBox { ReadOnly = true, Multiline = true, Width = rong, BorderStyle = BorderStyle.None, BackColor = Ui.Surface, TabStop = false };
            o.Height = Font.Height * dong + Ui.Dp(this, 8);
            o.ScrollBars = ScrollBars.Vertical;
            o.WordWrap = true;
            o.TabStop = false;
            return o;
        }
        Label NhanGhiChu(string text) => new()
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(rong, 0),
            Margin = new Padding(0, 4, 0, 4)
        };
        /// <summary>Khối dọc bao mọi panel.</summary>
        static FlowLayoutPanel CotDoc() => new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(8),
        };
        // Horizontal row that wraps when its controls exceed the shared width rong.
        FlowLayoutPanel HangNgang(Control[] controls)
        {
            var p = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                MaximumSize = new Size(rong, 0),
                Margin = new Padding(0)
            };
            p.Controls.AddRange(controls);
            return p;
        }
        // Wraps the controls in a padded vertical column inside a titled, auto-sized group box.
        static GroupBox KhungNhom(string title, params Control[] controls)
        {
            var ben = CotDoc();
            ben.Controls.AddRange(controls);
            var nhom = new GroupBox
            {
                Text = title,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 8),
                Padding = new Padding(8),
                Controls = { ben },
            };
            // The column is placed below the caption, not docked: Mono sizes an AutoSize GroupBox from its
            // children's bounds, so a Fill column kept it 200 px wide and grew it by a caption per layout.
            ben.Location = new Point(nhom.Padding.Left, Ui.Body.Height + nhom.Padding.Top);
            return nhom;
        }
        Text = Chu("Account & licence", "Tài khoản & giấy phép");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterParent;
        Font = Ui.Body;
        BackColor = Ui.Surface;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        rong = Ui.Dp(this, 520);     // một dải cho mọi khung
        OTrangThai = OChu(4);
        _taiKhoan = NhanGhiChu("");
        OTaiKhoan = new TextBox { Width = Ui.Dp(this, 330), MaxLength = 254 };
        OMatKhau = new TextBox { Width = Ui.Dp(this, 330), MaxLength = 128, UseSystemPasswordChar = true };
        OMa2fa = new TextBox { Width = Ui.Dp(this, 170), MaxLength = 16 };
        HangHaiLop = HangNgang(new Control[] { NhanO(Chu("2FA code:", "Mã 2FA:")), OMa2fa });
        // Hidden until a sign-in reports that a second factor is needed.
        HangHaiLop.Visible = false;

        NutXemGhe = Ui.Btn(Chu("Sign in", "Đăng nhập"), Ui.Look.Primary,
            async (_, _) => await XemGheAsync());
        NutDangKy = Ui.Btn(Chu("Activate this computer", "Kích hoạt máy này"), Ui.Look.Primary,
            async (_, _) => await DangKyAsync());
        NutLamMoi = Ui.Btn(Chu("Refresh licence", "Làm mới giấy phép"), Ui.Look.Normal,
            async (_, _) => await LamMoiAsync());
        NutGoOnline = Ui.Btn(Chu("Deactivate this computer…", "Ngừng kích hoạt máy này…"), Ui.Look.Normal,
            async (_, _) => await GoOnlineAsync());
        NutQuanLyMay = Ui.Btn(Chu("Manage account & computers", "Quản lý tài khoản & máy"), Ui.Look.Normal,
            (_, _) => QuanLyMay());
        // Refills any saved e-mail and password, swaps the compact button for the full sign-in
        // panel and resizes the form.
        _dangNhapLai = Ui.Btn(Chu("Sign in again", "Đăng nhập lại"), Ui.Look.Normal, (_, _) =>
        {
            NapDangNhapNho();
            _dangNhap.Visible = true; _dangNhapLai.Visible = false;
            OTaiKhoan.Focus(); VuaHop();
        });
        NhoMatKhau = new CheckBox
        {
            Text = Chu("Remember password on this computer", "Ghi nhớ mật khẩu trên máy này"),
            AutoSize = true,
            Checked = false,
            Enabled = _nhoDangNhap != null
        };
        // Unticking deletes the stored password; if deletion fails the box is ticked again (which
        // re-enters this handler but returns at once) and the failure is shown.
        NhoMatKhau.CheckedChanged += (_, _) =>
        {
            if (NhoMatKhau.Checked || _nhoDangNhap == null || _nhoDangNhap.Xoa()) return;
            NhoMatKhau.Checked = true;
            OKetQuaOnline.Text = Chu("The saved password could not be removed. Check Windows file permissions.", "Chưa xóa được mật khẩu đã nhớ. Hãy kiểm tra quyền ghi của Windows.");
            OKetQuaOnline.Visible = true;
        };

        OGhe = OChu(5);
        OKetQuaOnline = OChu(2);
        NhanMayChu = NhanGhiChu(_coMayChu
            ? Chu("Use your mirovia.com account. Remember passwords only on a trusted computer. 2FA is still required when enabled.",
                "Dùng tài khoản mirovia.com. Chỉ nhớ mật khẩu trên máy tin cậy. Tài khoản bật 2FA vẫn cần mã xác thực.")
            : Chu("This build has no licence server attached. Contact support.",
                "Bản này chưa kết nối máy chủ giấy phép. Hãy liên hệ hỗ trợ."));

        // Sign-in panel; HienTrangThai hides it and shows "Sign in again" once an online licence
        // is usable.
        _dangNhap = KhungNhom(Chu("Sign in", "Đăng nhập"),
            NhanMayChu,
            HangNgang(new Control[] { NhanO("Email:"), OTaiKhoan }),
            HangNgang(new Control[] { NhanO(Chu("Password:", "Mật khẩu:")), OMatKhau }),
            NhoMatKhau,
            HangHaiLop,
            NutXemGhe);

        var cot = CotDoc();
        cot.Padding = new Padding(16);
        cot.Controls.Add(KhungNhom(Chu("This computer", "Máy này"), _taiKhoan, OTrangThai));
        cot.Controls.Add(_dangNhap);
        cot.Controls.Add(OGhe);
        cot.Controls.Add(NutDangKy);
        cot.Controls.Add(OKetQuaOnline);
        cot.Controls.Add(HangNgang(new Control[] { NutLamMoi, _dangNhapLai }));
        cot.Controls.Add(NutQuanLyMay);
        cot.Controls.Add(NutGoOnline);
        cot.Controls.Add(NhanGhiChu(Chu("Internet is needed to activate. Once activated, temporary offline use is allowed until the server-issued verification deadline (up to 30 days).", "Cần Internet khi kích hoạt. Sau đó có thể dùng khi mất mạng tạm thời đến hạn xác thực do server cấp (tối đa 30 ngày).")));
        var dong = Ui.Btn(Chu("Close", "Đóng"), Ui.Look.Normal, null);
        dong.DialogResult = DialogResult.Cancel;
        cot.Controls.Add(dong);
        Controls.Add(cot);
        CancelButton = dong;

        // Đổi tài khoản hoặc mật khẩu thì bỏ các ghế vừa xem.
        OTaiKhoan.TextChanged += (_, _) => BoGheDaXem();
        // Any edit to the credentials discards the seats already shown, so activation cannot use a
        // pair that was not verified.
        OMatKhau.TextChanged += (_, _) => BoGheDaXem();

        // Enter: đã xem ghế thì kích hoạt máy này; chưa thì đăng nhập.
        OTaiKhoan.KeyDown += XuLyEnter;
        OMatKhau.KeyDown += XuLyEnter;
        // All three input boxes share one Enter handler, so Enter in any of them runs the next
        // step.
        OMa2fa.KeyDown += XuLyEnter;

        // Loading saved credentials changes the text boxes and so fires BoGheDaXem, which returns
        // early here because no seats have been seen yet.
        NapDangNhapNho();
        HienTrangThai();
        BatNutOnline(true);
        // Scaling is declared after all controls exist, using the current DPI as the design basis.
        AutoScaleDimensions = new SizeF(DeviceDpi, DeviceDpi);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    /// <summary>Điền tài khoản và mật khẩu đã nhớ trên máy này, nếu có.</summary>
    void NapDangNhapNho()
    {
        // Returns quietly when no store exists or nothing was saved; otherwise fills both boxes
        // and ticks the checkbox, leaving the stored copy in place.
        var nho = _nhoDangNhap?.Doc();
        if (nho == null) return;
        OTaiKhoan.Text = nho.Email;
        OMatKhau.Text = nho.MatKhau;
        NhoMatKhau.Checked = true;
    }

    /// <summary>E-mail hoặc mật khẩu đổi sau khi vừa xem ghế: bỏ các ghế đã xem
    /// và nhắc đăng nhập lại.</summary>
    void BoGheDaXem()
    {
        // Only acts when seats are held, so edits made before any sign-in leave the seat box
        // alone.
        if (_gheVuaXem is null) return;
        _gheVuaXem = null;
        OGhe.Text = "The e-mail or password changed — click \"Sign in\" again.";
        // Re-evaluates buttons so the Activate button disappears along with the discarded seats.
        BatNutOnline(true);
    }

    internal async void XuLyEnter(object sender, KeyEventArgs e)
    {
        // Only a bare Enter is handled; Shift+Enter or Ctrl+Enter pass through untouched.
        if (e.KeyCode != Keys.Enter || e.Modifiers != Keys.None) return;
        // Marks the key handled and suppressed so the single-line box does not beep.
        e.Handled = e.SuppressKeyPress = true;
        // With seats already shown Enter activates, otherwise it signs in; each path runs only if
        // its button is enabled, so Enter cannot bypass the disabled state during a call.
        if (_gheVuaXem is not null)
            { if (NutDangKy.Enabled) await DangKyAsync(); }
        else if (NutXemGhe.Enabled) await XemGheAsync();
    }

    /// <summary>Mã dự phòng — 10 chữ số, có thể có dấu cách hoặc dấu gạch ngăn cách.</summary>
    internal static bool LaMaDuPhong(string s)
    {
        // Null becomes empty; after trimming the first character must be a digit, then only
        // digits, spaces and hyphens may follow. "12345 67890" and "123-456-7890" count 10 digits
        // and pass; "123 456" has 6 and fails; "a123456789" fails at once.
        s = (s ?? "").Trim();
        if (s.Length == 0 || !char.IsAsciiDigit(s[0])) return false;
        int n = 0;
        foreach (var k in s)
        {
            if (char.IsAsciiDigit(k)) { n++; continue; }
            if (k == ' ' || k == '-') continue;
            return false;
        }
        return n == 10;
    }

    /// <summary>
    /// ranh is false while a call is running, which disables every online control; with no server
    /// they stay disabled regardless.
    /// </summary>
    void BatNutOnline(bool ranh)
    {
        bool coMay = _coMayChu && ranh;
        NutXemGhe.Enabled = OTaiKhoan.Enabled = OMatKhau.Enabled = OMa2fa.Enabled = coMay;
        NhoMatKhau.Enabled = coMay && _nhoDangNhap != null;
        // The Activate button is shown only while seats are held, and the seat box stays visible
        // whenever it holds a message.
        NutDangKy.Visible = _gheVuaXem is not null;
        OGhe.Visible = _gheVuaXem is not null || !string.IsNullOrEmpty(OGhe.Text);
        OKetQuaOnline.Visible = !string.IsNullOrEmpty(OKetQuaOnline.Text);
        NutLamMoi.Visible = NutGoOnline.Visible = _gp.CoDangKyOnline;
        // Activation needs at least one seat on the account and either a seat already held by this
        // computer or a free one. Example: Tong 3, ConTrong 0, MayNay null leaves it disabled;
        // Tong 3, ConTrong 0 with MayNay set enables it.
        NutDangKy.Enabled = coMay && _gheVuaXem is { Tong: > 0 } gv
            && (gv.MayNay != null || gv.ConTrong > 0);
        NutLamMoi.Enabled = NutGoOnline.Enabled = coMay && _gp.CoDangKyOnline;
        NutQuanLyMay.Enabled = coMay && _trangTaiKhoan != null;
        // Buttons appearing or vanishing change the auto-sized form, so it is re-laid out.
        VuaHop();
    }

    void VuaHop()
    {
        // Skipped before the form is shown, so calls made from the constructor do no layout work.
        if (!Visible || !IsHandleCreated) return;
        PerformLayout();
        // Re-lays out the form, then passes it and VuaManHinh.Vung(this) to VuaManHinh.VuaVung,
        // which adjusts it to that area.
        VuaManHinh.VuaVung(this, VuaManHinh.Vung(this), false);
    }

    // Chỉ trang dưới gốc mirovia.com mới được mở bằng đăng nhập đã lưu. Một
    // phản hồi server bị lỗi, bị đổi hay bị làm giả không được biến thành lời gọi trang tùy ý.
    static Uri? TrangHopLe(Uri? u) => GiayPhepApp.LaGocAnToan(u) ? u : null;

    void NhoTrangTaiKhoan(string? diaChi)
    {
        // Without a base page nothing from the server is kept, and a relative or malformed address
        // is ignored.
        if (_trangGoc == null || !Uri.TryCreate(diaChi, UriKind.Absolute, out var u)) return;
        u = TrangHopLe(u)!;
        // A page that fails the origin check becomes null and is dropped; one on another scheme,
        // host or port leaves the previous page in place.
        if (u is not null && Uri.Compare(u, _trangGoc, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
            _trangTaiKhoan = u;
    }

    internal void QuanLyMay()
    {
        // With no page, only a message is written; nothing is launched.
        if (_trangTaiKhoan == null)
        {
            OKetQuaOnline.Text = "This build has no licence management page attached.";
            return;
        }
        // Launch failures from either the hook or the shell are reported in the result box instead
        // of propagating from the click handler.
        try
        {
            if (MoTrangTaiKhoanThay != null)
                MoTrangTaiKhoanThay(_trangTaiKhoan);
            else
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_trangTaiKhoan.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            OKetQuaOnline.Text = "The computer management page could not be opened: " + ex.Message;
        }
    }

    /// <summary>
    /// The online calls resume with ConfigureAwait(false), so results may arrive off the UI thread;
    /// this runs the update directly when already on it or before a handle exists, otherwise
    /// through Invoke.
    /// </summary>
    void TrenGiaoDien(Action a)
    {
        if (IsDisposed) return;
        if (!IsHandleCreated || !InvokeRequired) { a(); return; }
        // If the dialog is closed while a call is in flight, the update is silently dropped
        // instead of throwing.
        try { Invoke(a); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) when (IsDisposed || !IsHandleCreated) { }
    }

    static string ThongTinQuyenDaMua(GheTrucTuyen g)
    {
        // Lists only plug-ins with a positive seat count, ordered by key, each as "name (key):
        // count"; a null map or no positive entries prints "none".
        var muc = g.Plugin?.Where(p => p.Value > 0).Select(p => p.Key).OrderBy(x => x, StringComparer.Ordinal)
            .Select(m => Plugin.Ten(m) + " (" + m + "): " + g.Plugin![m])
            .ToArray();
        // A trial date takes precedence over the purchased or not purchased wording.
        return "\r\nMIROVIA Tune: "
            + (!string.IsNullOrWhiteSpace(g.DungThuDen)
                ? "base editor trial through " + g.DungThuDen + " (no checksum plugins)"
                : (g.Tong > 0
                    ? "purchased"
                    : "not purchased"))
            + "\r\nUpdates / new features through: "
            + (string.IsNullOrWhiteSpace(g.TinhNangMoiDen) ? "not reported by server" : g.TinhNangMoiDen)
            + "\r\nPurchased plug-in seats: "
            + (muc == null || muc.Length == 0 ? "none" : string.Join("; ", muc));
    }

    /// <summary>Signs in to the mirovia.com account and shows the account's seats; only works when this build has a server
    /// attached.</summary>
    internal async Task XemGheAsync()
    {
        // The e-mail is trimmed but the password is used exactly as typed.
        string tk = OTaiKhoan.Text.Trim(), mk = OMatKhau.Text;
        if (tk.Length == 0 || mk.Length == 0)
        { OGhe.Text = "Enter the e-mail and password of your MIROVIA account."; return; }
        // Disabled before the await, so a second click or Enter cannot start a parallel sign-in.
        BatNutOnline(false);
        string ma2 = OMa2fa.Text.Trim();
        KetQuaTrucTuyen<GheTrucTuyen>? kq;
        using (var mc = _taoKetNoi())
            kq = mc is null ? null
                : await _gp.XemGheAsync(mc, tk, mk, ma2).ConfigureAwait(false);
        TrenGiaoDien(() =>
        {
            // Every server answer, success or not, may update the account page address.
            if (kq is not null) NhoTrangTaiKhoan(kq.TrangTaiKhoan);
            // Seats are kept only on success; a failed sign-in clears previously seen seats.
            _gheVuaXem = kq is { Duoc: true } ? kq.GiaTri : null;
            // Chỉ nhớ cặp mà server vừa chấp nhận.
            if (kq is { Duoc: true } && NhoMatKhau.Checked && _nhoDangNhap is not null
                && !_nhoDangNhap.Luu(tk, mk))
                OKetQuaOnline.Text = UiLanguage.Vietnamese ? "Đăng nhập thành công nhưng Windows chưa lưu được mật khẩu." : "Signed in, but Windows could not remember the password.";
            // Message order: no server, then the server's error, then the seat summary with one
            // extra line chosen in order — this computer holds a seat, nothing purchased, or no
            // free seat.
            OGhe.Text = kq is null ? "This build has no licence server attached."
                : !kq.Duoc ? kq.Loi
                : "Computer: " + Environment.MachineName + "   ·   account " + tk + "\r\n"
                  + "Total " + kq.GiaTri.Tong + " seats   ·   in use " + kq.GiaTri.DangDung + "   ·   free " + kq.GiaTri.ConTrong
                  + ThongTinQuyenDaMua(kq.GiaTri)
                  + (kq.GiaTri.MayNay != null
                        ? "\r\nThis computer holds seat " + kq.GiaTri.MayNay.Ghe + " until " + kq.GiaTri.MayNay.Het + " — registering again costs no seat."
                        : kq.GiaTri.Tong == 0
                        ? "\r\nThis account has not purchased MIROVIA Tune. Opening and viewing files remains available."
                        : kq.GiaTri.ConTrong == 0
                        ? "\r\nNo free seat — remove an old computer on the account page first." : "");
            // When the server issued a sign-in session, activation can use it instead of the
            // secrets, so the password and code are cleared.
            if (kq is { Duoc: true } && !string.IsNullOrEmpty(kq.GiaTri.PhienDangNhap))
            {
                // Clearing the password fires BoGheDaXem, which nulls the seats and overwrites the
                // seat text; saving and restoring them here, then rewriting the text, undoes that.
                var g = _gheVuaXem!;
                OMatKhau.Text = ""; OMa2fa.Text = "";
                _gheVuaXem = g;
                OGhe.Text = "Account verified. Confirm Activate this computer to activate this account's rights.\r\n"
                    + "Total " + g.Tong + " seats · free " + g.ConTrong + ThongTinQuyenDaMua(g);
            }
            else if (kq is { Duoc: true } && LaMaDuPhong(ma2))
            {
                OMa2fa.Text = "";               // vừa nhận thì mã đã tiêu — xóa để khỏi đăng ký mã hỏng
                OGhe.Text += "\r\nThat backup code is now used up — enter the current 6-digit code (or another backup code) before \"Register\".";
            }
            BatNutOnline(true);
            // A "can-2fa" answer reveals the code row and focuses it; a later success hides the
            // row again.
            if (kq is { Ma: "can-2fa" })
            { HangHaiLop.Visible = true; OMa2fa.Focus(); }
            else if (kq is { Duoc: true }) HangHaiLop.Visible = false;
            VuaHop();
        });
    }

    /// <summary>Registers this computer against the account after confirmation; it uses one seat
    /// unless this computer already holds one.</summary>
    internal async Task DangKyAsync()
    {
        // Takes the seats seen at sign-in; activation never starts without them.
        var a = _gheVuaXem;
        if (a is null) { OKetQuaOnline.Text = "Click \"Sign in\" first."; return; }
        // The question repeats the seat counts so the user sees whether a new seat will be
        // consumed.
        string cau = "Register computer " + Environment.MachineName + " to account " + OTaiKhoan.Text.Trim() + "?\r\n\r\n"
            + "The account has " + a.Tong + " seats, " + a.ConTrong + " free.\r\n"
            + (a.MayNay != null
                ? "This computer already holds seat " + a.MayNay.Ghe + " — no extra seat is used."
                : "This computer will use one seat.");
        if (XacNhanDangKy != null && !XacNhanDangKy(cau)) return;
        BatNutOnline(false);
        KetQuaOnline? kq;
        using (var mc = _taoKetNoi())
            kq = mc is null ? null
                : await _gp.DangKyOnlineAsync(mc, OTaiKhoan.Text.Trim(), OMatKhau.Text, _phienBan, OMa2fa.Text.Trim(), default, phienDangNhap: a.PhienDangNhap).ConfigureAwait(false);
        TrenGiaoDien(() =>
        {
            if (kq is not null) NhoTrangTaiKhoan(kq.TrangTaiKhoan);
            OKetQuaOnline.Text = kq is null ? "This build has no licence server attached."
                : kq.Cau + (kq.HetGhe && kq.TrangTaiKhoan != null ? "\r\nView and remove old computers at: " + kq.TrangTaiKhoan : "");
            if (kq is { Duoc: true })
            {
                // Success ends the sign-in state: seats, seat text, password and code are cleared,
                // which hides the Activate button.
                _gheVuaXem = null; OGhe.Clear(); OMatKhau.Text = ""; OMa2fa.Text = "";
            }
            bool can2fa = kq is { Ma: "can-2fa" };
            // An expired session invalidates the seats, so the user must sign in again before
            // activating.
            if (kq is { Ma: "phien-het-han" })
            {
                _gheVuaXem = null;
                OKetQuaOnline.Text += "\r\nSign in again to obtain a new activation session.";
            }
            if (can2fa)
            {
                // The rejected code is cleared because it cannot be reused.
                OMa2fa.Text = "";
                OKetQuaOnline.Text += "\r\nEnter a new code and click \"Activate\" again — authenticator codes change every 30 seconds and each backup code works only once.";
            }
            HienTrangThai();
            BatNutOnline(true);
            // The sign-in panel is forced visible here because HienTrangThai may have hidden it.
            if (can2fa) { HangHaiLop.Visible = true; _dangNhap.Visible = true; OMa2fa.Focus(); }
        });
    }

    // Làm mới giấy phép từ server.
    internal async Task LamMoiAsync()
    {
        // Refresh uses the same disable, call, report, re-enable cycle as the other actions.
        BatNutOnline(false);
        KetQuaOnline? kq;
        using (var mc = _taoKetNoi())
            kq = mc is null ? null
                : await _gp.LamMoiNeuCanAsync(mc, _phienBan, int.MaxValue).ConfigureAwait(false);
        TrenGiaoDien(() =>
        {
            OKetQuaOnline.Text = kq is null ? "This build has no licence server attached." : kq.Cau;
            HienTrangThai();
            BatNutOnline(true);
        });
    }

    /// <summary>Returns this computer early, freeing its seat for another computer of the account.</summary>
    internal async Task GoOnlineAsync()
    {
        // Declining the confirmation returns before anything is disabled or sent.
        if (XacNhanGoOnline is not null && !XacNhanGoOnline()) return;
        BatNutOnline(false);
        KetQuaOnline? kq;
        using (var mc = _taoKetNoi())
            kq = mc is null ? null
                : await _gp.GoOnlineAsync(mc).ConfigureAwait(false);
        TrenGiaoDien(() =>
        {
            OKetQuaOnline.Text = kq is null ? "This build has no licence server attached." : kq.Cau;
            HienTrangThai();
            BatNutOnline(true);
        });
    }

    /// <summary>Nội dung hộp Trạng thái: lý do trước, rồi các dòng thông tin thêm.</summary>
    internal static string ChuTrangThai(KetQuaGiayPhep kq)
    {
        // The reason comes first; countdown and plan lines are added only when non-empty.
        var dong = new List<string> { kq.LyDo };
        if (kq.DongDemNguoc.Length > 0) dong.Add(kq.DongDemNguoc);
        if (kq.DongGoiNam.Length > 0) dong.Add(kq.DongGoiNam);
        // The plug-in line appears only for this computer's own key, naming each plug-in or
        // stating none was purchased.
        if (kq.LaKhoaThatCuaMayNay)
            dong.Add("Plugin: " + (kq.CacPlugin.Count == 0 ? "no plugin purchased" : string.Join(", ", kq.CacPlugin.Select(Plugin.Ten))));
        // The next-step hint is shown only when the licence is not usable. Example: unusable with
        // a next step and no countdown gives two lines, reason then next step.
        if (!kq.DungDuoc && kq.BuocTiep.Length > 0) dong.Add(kq.BuocTiep);
        return string.Join("\r\n", dong);
    }

    /// <summary>Re-reads and shows this computer's licence state in the dialog.</summary>
    void HienTrangThai()
    {
        // Reads the current result, so it reflects any change made by the preceding online call.
        var kq = _gp.KetQua;
        OTrangThai.Text = kq.TrangThai == TrangThaiGiayPhep.ChuaKichHoat
            ? (UiLanguage.Vietnamese ? "Máy này chưa kích hoạt. Đăng nhập để xem gói và kích hoạt. Mở và xem file vẫn dùng bình thường."
                : "This computer is not activated. Sign in to view your plan and activate. Opening and viewing files remains available.")
            : ChuTrangThai(kq);
        // The status box is four lines tall when the licence is usable and two otherwise.
        OTrangThai.Height = Font.Height * (kq.DungDuoc ? 4 : 2) + Ui.Dp(this, 8);
        _taiKhoan.Text = (UiLanguage.Vietnamese ? "Tài khoản: " : "Account: ") + (string.IsNullOrEmpty(kq.TaiKhoan) ? "—" : kq.TaiKhoan) + "  ·  " + Environment.MachineName;
        // Only an online-registered, usable licence swaps the sign-in panel for the "Sign in
        // again" button.
        bool dnOk = _gp.CoDangKyOnline && kq.DungDuoc;
        _dangNhap.Visible = !dnOk;
        _dangNhapLai.Visible = dnOk;
    }
}
