using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BeltaNix.App;

namespace SolbeVel.Map
{
    internal sealed partial class MapEditorForm : Form
    {
        /// <summary>
        /// Ghi giá trị mới cho các offset <paramref name="o"/> đã chọn trong hexdump: giá trị cũ đọc từ
        /// <paramref name="nguon"/> (nếu có) hoặc từ ảnh, đi qua <paramref name="moi"/>, được kẹp theo bề
        /// rộng ô rồi ghi cả dải thành một lần Undo. Nếu dải chạm bảng map đang mở thì đọc lại và vẽ lưới.
        /// <para/>
        /// <paramref name="dauCachXem"/>: dùng dấu của hexdump khi đọc lẫn ghi; mặc định (false) dùng dấu
        /// của map tại từng ô.
        /// </summary>
        private void GhiVungHex(IReadOnlyList<long> o, byte[] nguon, Func<long, long, long> moi, bool dauCachXem = false)
        {
            if (o == null || o.Count == 0)
                return;
            int elem = _hex.Elem;
            bool be = _hex.Be;
            // The end is clipped to the image length, so a selection whose last cell runs past the
            // image makes a shorter block and the loop below skips that cell. Example: offsets
            // 0x10 and 0x20 with elem 2 give s = 0x10, e = 0x22, len = 0x12.
            long s = o.Min(), e = Math.Min(_pr.Image.LongLength, o.Max() + elem), len = e - s;
            // The block is copied with int offsets, so an empty range or one longer than
            // int.MaxValue writes nothing and takes no Undo snapshot.
            if (s < 0 || len <= 0 || len > int.MaxValue)
                return;
            // The snapshot is taken before any byte changes so that a single Undo restores the
            // whole range, including gaps between selected cells that are written back unchanged.
            SnapshotRaw((uint)s, (int)len);                  // một bản Undo cho cả dải
            var bloc = new byte[(int)len];
            Buffer.BlockCopy(_pr.Image, (int)s, bloc, 0, bloc.Length);
            // Bảng dấu theo map (null khi dauCachXem), lấy trước khi ghi.
            var signedAt = dauCachXem ? null : BangDauTheoMap(s, e);
            foreach (long i in o)
                if (i >= s && i + elem <= e)
                {
                    bool signed = dauCachXem ? _hex.Signed : signedAt(i);
                    // With a source buffer the old value is read at the absolute offset i, so the
                    // buffer must cover the image offsets. Without one it is read from the working
                    // block at i - s.
                    long v = Raw.Get(nguon ?? bloc, (int)(nguon == null ? i - s : i), elem, be, signed);
                    // The new value is clamped to the cell width and sign, so an overflowing
                    // result saturates instead of wrapping into neighbouring bytes.
                    Raw.Set(bloc, (int)(i - s), elem, be, Raw.Clamp(moi(i, v), elem, signed));
                }
            // If the raw write is refused, the open map, grid and follow-up edit steps are
            // skipped.
            if (!GhiTho(s, bloc))
                return;
            // This is a half-open overlap test between [s, s+len) and [Addr, Addr+ByteLen). A
            // range that only touches the map's end does not count as overlapping.
            if (_cur != null && s < (long)_cur.Addr + _cur.ByteLen && s + len > (long)_cur.Addr)
            {
                UseVals(_cur.Read(_pr.Image));           // chạm bảng map đang mở → cập nhật + tính lại lưới
                // The grid cells are redrawn only when the 2D view is not marked stale. A stale
                // view is rebuilt elsewhere.
                if (!_stale2d)
                    RefreshCells();
            }
            AfterImageEdit((uint)s, (int)len);
        }

        /// <summary>
        /// Kiểm mọi ô float 32-bit đã sửa trong bảng đang mở: giá trị thô không hữu hạn hoặc vượt
        /// ±float.MaxValue thì ném <see cref="ArgumentException"/>, không ghi gì.
        /// </summary>
        private void KiemMienSoThuc()
        {
            // The check applies only to an open 4-byte float map with loaded values. Any other map
            // passes without a check.
            if (_cur == null || !_cur.Float || _cur.Elem != 4 || _vals == null)
                return;
            var dang = _cur.Read(_pr.Image);             // chưa ghi gì — vẫn là giá trị cũ trên ảnh
            for (int r = 0; r < _cur.Rows; r++)
            {
                for (int c = 0; c < _cur.Cols; c++)
                {
                    double v = _vals[r, c];
                    // Exact equality with the value on the image means the cell was left
                    // untouched. Only changed cells are converted and checked.
                    if (v.Equals(dang[r, c]))
                        continue;                        // ô không chỉnh
                    // The check runs on the raw value after conversion, because the display
                    // scaling can push a value that looks in range past the float32 limit.
                    double wire = _cur.ThoTuGiaTri(v);
                    if (!double.IsFinite(wire) || Math.Abs(wire) > float.MaxValue)
                        throw new ArgumentException($"{v.ToString("G6", CultureInfo.InvariantCulture)} is outside the range of a 32-bit float cell (±3.4E+38) — it would be written as infinity. Nothing changed.");
                }
            }
        }

        /// <summary>
        /// Ghi giá trị float32 cho từng offset đã chọn trong hexdump. Mọi offset được tính trước; nếu
        /// một giá trị ra ngoài miền float32 thì báo và không ghi gì (không tạo Undo rỗng). Sau đó ghi cả
        /// dải thành một lần Undo và làm mới lưới nếu dải chạm bảng map đang mở.
        /// </summary>
        private void GhiVungHexSoThuc(IReadOnlyList<long> o, Func<double, double> moi, byte[] nguon = null)
        {
            if (o == null || o.Count == 0)
                return;
            bool be = _hex.Be;
            // The cell width is fixed at 4 bytes here, whatever the hexdump cell width is.
            long s = o.Min(), e = Math.Min(_pr.Image.LongLength, o.Max() + 4), len = e - s;
            if (s < 0 || len <= 0 || len > int.MaxValue)
                return;
            // Every new value is computed and checked before the snapshot. One out-of-range value
            // therefore aborts the whole edit without leaving an empty Undo entry.
            List<(long Off, double Val)> da = new();
            foreach (long i in o)
                if (i >= s && i + 4 <= e)
                {
                    // If the source buffer is too short for this offset, the current image is read
                    // instead, so a replay still works when the image has grown.
                    double d0 = nguon != null && i + 4 <= nguon.Length
                        ? Raw.Num(nguon, (int)i, 4, be, false, true)
                        : Raw.Num(_pr.Image, (int)i, 4, be, false, true);
                    // Cells that currently hold NaN or infinity are skipped and keep their bytes.
                    // A relative change of them has no meaning.
                    if (!double.IsFinite(d0))
                        continue;
                    double hopLe = moi(d0);
                    if (!double.IsFinite(hopLe) || Math.Abs(hopLe) > float.MaxValue)
                    {
                        Bao(CAU_NGOAI_MIEN_SO_THUC.Replace("{0}", hopLe.ToString("G6", CultureInfo.InvariantCulture)));
                        return;
                    }
                    da.Add((i, hopLe));
                }
            SnapshotRaw((uint)s, (int)len);                  // một bản Undo cho cả dải
            var bloc = new byte[(int)len];
            Buffer.BlockCopy(_pr.Image, (int)s, bloc, 0, bloc.Length);
            foreach ((long Off, double Val) p in da)
            {
                long i = p.Off;
                double hopLe = p.Val;
                Raw.SetFloat(bloc, (int)(i - s), 4, be, hopLe);
            }
            if (!GhiTho(s, bloc))
                return;
            if (_cur != null && s < (long)_cur.Addr + _cur.ByteLen && s + len > (long)_cur.Addr)
            {
                UseVals(_cur.Read(_pr.Image));
                if (!_stale2d)
                    RefreshCells();
            }
            AfterImageEdit((uint)s, (int)len);
        }

        /// <summary>
        /// Cách đổi số cho một ô nguyên của hexdump tại <paramref name="s"/>: hàm làm tròn và kẹp về
        /// miền của ô, hàm hiển thị (thập phân hoặc hex), hàm đọc chữ nhập vào và giá trị hiện tại.
        /// </summary>
        private (Func<double, long?> TheT, Func<double, string> HienT, Func<string, double?> DocT, long HienTai)
            CachSoHex(long s)
        {
            int elem = _hex.Elem;
            bool be = _hex.Be;
            bool coDau = MapAt(s)?.Signed ?? false;
            bool hex = _hex.HexBase;
            int bit = elem * 8;                                // 8/16/32/64-bit (elem 1/2/4/8)
            // This is the range of the cell. Example: a signed 16-bit cell gives -32768..32767 and
            // an unsigned 8-bit cell gives 0..255.
            double lo = coDau ? -Math.Pow(2, bit - 1) : 0, hi = coDau ? Math.Pow(2, bit - 1) - 1 : Math.Pow(2, bit) - 1;
            Func<double, long?> thanhSo = v =>
            {
                if (double.IsNaN(v) || double.IsInfinity(v))
                    return null;
                // Values are rounded half away from zero and then clamped. For a signed 8-bit
                // cell, 127.5 rounds to 128 and is clamped to 127. NaN and infinity give null,
                // which callers treat as invalid input.
                return (long)Math.Max(lo, Math.Min(hi, Math.Round(v, MidpointRounding.AwayFromZero)));
            };
            Func<double, string> hien = v => {
                long n = (long)v;
                if (!hex)
                    return n.ToString("D", CultureInfo.InvariantCulture);
                // ô 64-bit giữ nguyên cả 64 bit, không che bằng mặt nạ
                ulong raw = (ulong)(bit >= 64 ? n : n & ((1L << bit) - 1));
                return raw.ToString("X" + (elem * 2).ToString(), CultureInfo.InvariantCulture);
            };
            Func<string, double?> doc = chu =>
            {
                if (!hex)
                    return HopDoiTuyetDoi.DocSo(chu, out double d) ? d : (double?)null;
                string t = (chu ?? "").Trim();                 // hex: chỉ chữ số hex, bù 2 theo bề rộng ô
                if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    t = t.Substring(2);
                // Input with more hex digits than the cell holds is rejected rather than
                // truncated. A 16-bit cell accepts at most 4 digits.
                if (t.Length == 0 || t.Length > elem * 2 || !ulong.TryParse(t, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong v))
                    return null;
                long n = (long)v;
                // When the top bit of the cell is set in a signed cell, the digits are read as a
                // negative value. Example: 16-bit FFFE gives 65534 - 65536 = -2.
                if (coDau && bit < 64 && (n & (1L << (bit - 1))) != 0)
                    n -= 1L << bit;                            // chữ hex → số có dấu theo bề rộng
                return (double)n;
            };
            return (thanhSo, hien, doc, Raw.Get(_pr.Image, (int)s, elem, be, coDau));
        }

        /// <summary>
        /// <b>Change absolute</b> trên vùng đang chọn của hexdump (ô nguyên): hỏi một giá trị, ghi nó vào
        /// mọi ô đã chọn và nhớ nó vào lịch sử. Ô float32 đi qua <see cref="DoiTuyetDoiHexSoThuc"/>.
        /// </summary>
        private void DoiTuyetDoiHex()
        {
            if (_hex.SoThuc)
            {
                DoiTuyetDoiHexSoThuc();
                return;
            }
            if (!SanSangSuaHex("Change absolute…", out var o, false, true))
                return;
            long s = o[0];
            int elem = _hex.Elem;
            bool coDau = MapAt(s)?.Signed ?? false;
            var (theT, hienT, docT, giaTri0) = CachSoHex(s);
            var duAn = _duAn;
            // The edit source is pinned before the dialog opens, so the write can be refused if
            // the project or source changes while the dialog is up.
            var chot = ChotNguonSua();
            using var dlg = new HopDoiTuyetDoi(giaTri0, theT, v => v, hienT, elem, coDau, _lichSuTuyetDoi, docT, null, null);
            if ((HopDoiTuyetDoiThay is { } hHex ? hHex(dlg) : dlg.ShowDialog(this)) != DialogResult.OK || double.IsNaN(dlg.GiaTri))
                return;
            if (!KiemNguonSua(duAn, chot, dlg.Text))
                return;
            // A value that cannot be converted falls back to 0. The dialog is expected to accept
            // only values the converter takes.
            long gt = theT(dlg.GiaTri) ?? 0;
            _lichSuTuyetDoi.Remove(gt);
            // The history keeps the 10 most recent values. A repeated value moves to the front
            // instead of being added again.
            _lichSuTuyetDoi.Insert(0, gt);                 // nhớ lần nhập kế (tối đa 10, trùng thì kéo lên đầu)
            if (_lichSuTuyetDoi.Count > 10)
                _lichSuTuyetDoi.RemoveAt(10);
            if (NguonSuaHexTheoCheDo("Change absolute", o, out var nguon))
            {
                // The first write reads from the image. The replay stored below reads from the
                // source the mode chose, so Again reproduces the same edit.
                GhiVungHex(o, null, (i, _) => gt);
                _lanCuoi = () => GhiVungHex(o, nguon, (i, _) => gt);
                _tenLanCuoi = "Change absolute = " + hienT(gt);
                _wb.Log($"Hexdump {Disp(s)}: {_tenLanCuoi} · {o.Count} element(s).");
            }
        }

        internal TextBox OSuaTaiChoHex { get; private set; }

        /// <summary>
        /// <b>Inplace Edit</b> — mở một ô nhập đè lên ô hex đang trỏ; Enter ghi, Esc hoặc mất focus thì bỏ.
        /// </summary>
        internal void MoSuaTaiChoHex()
        {
            if (_hex == null)
                return;
            if (_hex.SoThuc)
            {
                Bao("Inplace Edit — editing floating point cells in the hexdump is not available yet. Nothing written.");
                return;
            }
            if (!SanSangSuaHex("Inplace Edit", out var o, false, false))
                return;
            DongSuaTaiChoHex(false);
            long b = _hex.CursorOffset;
            var (theT, _, docT, giaTri0) = CachSoHex(b);
            int bit = _hex.Elem * 8;
            // The hex text is masked to the cell width with no zero padding. A 64-bit cell keeps
            // all 64 bits.
            string hienThi = _hex.HexBase
                ? ((ulong)(giaTri0 & (bit >= 64 ? -1L : (1L << bit) - 1))).ToString("X", CultureInfo.InvariantCulture)
                : giaTri0.ToString("D", CultureInfo.InvariantCulture);
            var hinh = _hex.HinhChuO(b);
            // An empty rectangle means the cell is scrolled out of view. The view is scrolled to
            // it and the position is read again before the edit box is placed.
            if (hinh.IsEmpty)
            {
                _hex.GotoOffset(b, 0);                       // cuộn về, rồi đọc lại vị trí hình chữ nhật
                hinh = _hex.HinhChuO(b);
            }
            // The box is at least half the width of 12 zeros so that long values remain editable
            // in narrow cells, and it is 4 pixels taller to fit the border.
            var o0 = new TextBox { Text = hienThi, Font = _hex.Font, BorderStyle = BorderStyle.FixedSingle, Bounds = new Rectangle(hinh.X, hinh.Y, Math.Max(hinh.Width, TextRenderer.MeasureText(new string('0', 12), _hex.Font).Width / 2), hinh.Height + 4) };
            o0.KeyDown += (_, e2) =>
            {
                if (e2.KeyCode == Keys.Enter)
                {
                    e2.Handled = e2.SuppressKeyPress = true;
                    DongSuaTaiChoHex(true);
                    return;
                }
                if (e2.KeyCode == Keys.Escape)
                {
                    e2.Handled = e2.SuppressKeyPress = true;
                    DongSuaTaiChoHex(false);
                }
            };
            // Losing focus cancels the edit. The Enter and Escape handlers close the box first,
            // and since OSuaTaiChoHex is already null by then, the later LostFocus returns early.
            o0.LostFocus += (_, _) => DongSuaTaiChoHex(false);
            OSuaTaiChoHex = o0;
            _oSuaTaiCho = o;
            _thanhThoSuaTaiCho = theT;
            _docSuaTaiCho = docT;
            _hex.Controls.Add(o0);
            o0.SelectAll();
            o0.Focus();
        }

        internal void DongSuaTaiChoHex(bool ghi)
        {
            var ts = OSuaTaiChoHex;
            if (ts == null)
                return;
            // The property is cleared first, so closing again from the resulting focus change does
            // nothing.
            OSuaTaiChoHex = null;
            string chu = ts.Text;
            ts.Visible = false;
            _hex.Controls.Remove(ts);
            // Có thể đang ở trong sự kiện của chính ô nhập — hoãn Dispose tới vòng lặp thông điệp
            if (_hex.IsHandleCreated)
                _hex.BeginInvoke(new Action(ts.Dispose));
            _hex.Focus();
            if (!ghi)
                return;
            double? so = _docSuaTaiCho(chu);
            long? gt = so.HasValue ? _thanhThoSuaTaiCho(so.Value) : null;
            if (gt == null)
            {
                Bao($"Inplace Edit — '{chu}' is not a valid value for this cell. Nothing written.");
                return;
            }
            // Dùng chung lịch sử của Change absolute
            _lichSuTuyetDoi.Remove(gt.Value);
            _lichSuTuyetDoi.Insert(0, gt.Value);
            if (_lichSuTuyetDoi.Count > 10)
                _lichSuTuyetDoi.RemoveAt(10);
            var o = _oSuaTaiCho;
            GhiVungHex(o, null, (_, _) => gt.Value);
            // Again uses the current hexdump selection, not the offsets captured here.
            _lanCuoi = () => {
                if (SanSangSuaHex("Again", out var o2, false, false))
                    GhiVungHex(o2, null, (_, _) => gt.Value);
            };
            _tenLanCuoi = "Inplace Edit = " + chu;
            _wb.Log($"Hexdump {Disp(o[0])}: {_tenLanCuoi} · {o.Count} element(s).");
        }

        /// <summary>
        /// <b>Change absolute</b> trong hexdump cho ô float32: hỏi một giá trị thực và ghi nó vào mọi ô
        /// đã chọn qua <see cref="GhiVungHexSoThuc(IReadOnlyList{long}, Func{double, double}, byte[])"/>.
        /// </summary>
        private void DoiTuyetDoiHexSoThuc()
        {
            if (!SanSangSuaHex("Change absolute…", out var o, true, true))
                return;
            long s = o[0];
            int le = _hex.LeSoThucHien;
            var duAn = _duAn;
            var chot = ChotNguonSua();
            // The range check passes only finite values within the float32 range. The hex view
            // shows the raw 4-byte word of a cell.
            using var dlg = new HopDoiTuyetDoi(_hex.SoThucAt(s, false), v => double.IsFinite(v) && Math.Abs(v) <= float.MaxValue ? (long)(uint)BitConverter.SingleToInt32Bits((float)v) : null,
                v => BitConverter.Int32BitsToSingle((int)v), v => HexView.InSoThuc((float)v, le), 4, false, _lichSuTuyetDoi, null,
                v => v is long ov ? ((uint)ov).ToString("X", CultureInfo.InvariantCulture) : null, v => {
                    string t = (v ?? "").Trim();
                    // Text with no 0x prefix and no '.', 'e' or 'E' is read as a decimal number.
                    // Anything else is read as hex digits for the raw word.
                    if (!t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && t.IndexOfAny(new[] { '.', 'e', 'E' }) < 0)
                        return HopDoiTuyetDoi.DocSo(v, out double d) ? (long?)d : null;   // thập phân
                    try { return Convert.ToInt64(t.Replace("0x", "", StringComparison.OrdinalIgnoreCase), 16); }   // hex
                    catch { return (long?)null; }
                }
            );
            if ((HopDoiTuyetDoiThay is { } hHexSf ? hHexSf(dlg) : dlg.ShowDialog(this)) != DialogResult.OK || double.IsNaN(dlg.GiaTri))
                return;
            if (!KiemNguonSua(duAn, chot, dlg.Text))
                return;
            // The value is rounded to float32 once, so the history, the label and the written
            // bytes all agree.
            float gt = (float)dlg.GiaTri;
            _lichSuTuyetDoi.Remove(gt);
            _lichSuTuyetDoi.Insert(0, gt);
            if (_lichSuTuyetDoi.Count > 10)
                _lichSuTuyetDoi.RemoveAt(10);
            if (NguonSuaHexTheoCheDo("Change absolute", o, out var nguon))
            {
                GhiVungHexSoThuc(o, v => gt);
                _lanCuoi = () => GhiVungHexSoThuc(o, v => gt, nguon);
                _tenLanCuoi = "Change absolute = " + HexView.InSoThuc(gt, le);
                _wb.Log($"Hexdump {Disp(s)}: {_tenLanCuoi} · {o.Count} element(s).");
            }
        }

        /// <summary>
        /// <b>Change relative</b> trên vùng đang chọn của hexdump: hỏi mức đổi (cộng hoặc phần trăm) và
        /// áp cho mọi ô đã chọn.
        /// </summary>
        private void DoiTuongDoiHex(bool? phanTram)
        {
            bool soThuc = _hex.SoThuc;
            if (!SanSangSuaHex("Change relative…", out var o, soThuc, true))
                return;
            long s = o.Min();
            // The option to work from the original values is offered only when a map lies under
            // the first selected offset. Line 364 also forces it off without a map.
            bool theoTheT = MapAt(s) != null;
            var duAn = _duAn;
            var chot = ChotNguonSua();
            using var dlg = new HopDoiTuongDoi(theoTheT, phanTram ?? _tuongDoiPhanTram, _tuongDoiW, _tuongDoiTangAm);
            if ((HopDoiTuongDoiThay is { } hRhex ? hRhex(dlg) : dlg.ShowDialog(this)) != DialogResult.OK || !dlg.DocW())
                return;
            if (!KiemNguonSua(duAn, chot, dlg.Text))
                return;
            bool tuGoc = dlg.TuGoc && theoTheT, pt = dlg.LaPhanTram, am = dlg.TangOAm;
            double w = dlg.GiaTriW;
            NhoTuongDoi(dlg);
            GhiVungHexTuongDoi(o, tuGoc, pt, am, w);
            // The replay captures these parameters by value, so Again repeats the same change even
            // after the dialog defaults change.
            _lanCuoi = () => GhiVungHexTuongDoi(o, tuGoc, pt, am, w);
            _tenLanCuoi = TenTuongDoi(tuGoc, pt, w, am);
            _wb.Log($"Hexdump {Disp(s)}: {_tenLanCuoi}.");
        }

        /// <summary>
        /// Phím lệnh một ký tự khi hexdump có focus; true = đã xử lý.
        /// </summary>
        internal bool PhimLenhHex(char k)
        {
            switch (k)
            {
                // ',' is the same as '+', probably for keyboards where '+' needs Shift.
                case '+': case ',':
                    BumpHex(+1, false);
                    return true;
                case '-':
                    BumpHex(-1, false);
                    return true;
                case '=':
                    DoChangeAbsolute();
                    return true;
                case '%':
                    DoChangeRelative(null);
                    return true;
                case '/':
                    Bao("Change by edit… (/) in the hexdump — not supported yet; use it in the map window.");
                    return true;
                case '#':
                    XoayCoO();
                    return true;
                case 'P':
                    MoThuocTinhDuAn();
                    return true;
                case 'k': CreateMapFromSelection(); return true;
                case 'K': MoMapTaiConTro(); return true;
                case 's': DoSearch(); return true;
                case 'b':
                    return ChepKhongHop(_duAn);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Phím lệnh một ký tự khi lưới 2D của map có focus; true = đã xử lý.
        /// </summary>
        internal bool PhimLenhBang(char k)
        {
            switch (k)
            {
                case '+': case ',':
                    GridBump(+1, false);
                    return true;
                case '-':
                    GridBump(-1, false);
                    return true;
                case '=':
                    DoChangeAbsolute();
                    return true;
                case '%':
                    DoChangeRelative(null);
                    return true;
                case '/':
                    DoChangeByEdit();
                    return true;
                case 'I': case 'i':
                    DoInterpolate((Control.ModifierKeys & Keys.Shift) != 0);
                    return true;
                case 'E': case 'e':
                    NhayKhacTheoCuaSo(0);
                    return true;
                case 'V': case 'v':
                    if ((Control.ModifierKeys & Keys.Shift) != 0)
                        DoStepNote(-1);
                    else
                        NhayKhacTheoCuaSo(-1);
                    return true;
                case 'N': case 'n':
                    if ((Control.ModifierKeys & Keys.Shift) != 0)
                        DoStepNote(+1);
                    else
                        NhayKhacTheoCuaSo(+1);
                    return true;
                case 'L': case 'l':
                    NhayKhacTheoCuaSo(+2);
                    return true;
                case 'C': case 'c':
                    if ((Control.ModifierKeys & Keys.Shift) != 0)
                        Bao("Checksum ranges (Shift+C) — Not available yet.");
                    else
                        DoChecksum();
                    return true;
                case 'P':
                    MoThuocTinhDuAn();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Mở hộp thoại đồng bộ cây/hexdump theo con trỏ (<see cref="HopDongBoConTro"/>).
        /// </summary>
        internal void MoHopDongBo()
        {
            using var hopDong = new HopDongBoConTro();
            if (HopDongBoThay is { } hDong)
                hDong(hopDong);
            else
                hopDong.ShowDialog(this);
        }

        /// <summary>
        /// Chọn trong cây nút của map đang nằm dưới con trỏ hexdump (theo cấu hình đồng bộ); có thể đổi
        /// bề rộng ô hexdump theo map và giữ nguyên vị trí cuộn của cây.
        /// </summary>
        private void DongBoCayTheoConTro()
        {
            if (CauHinh.HienTai.DongBoCay == 0 || _tree == null || _pr == null || _hex == null)
                return;
            var map = MapAt(_hex.CursorOffset);
            if (map == null)
                return;
            // The cell width follows the map only for 1-, 2- or 4-byte non-bit maps, and only if
            // the width differs or the view is in float mode.
            if (CauHinh.HienTai.DongBoCoO && !map.Bit)
                if (map.Elem == 1 || map.Elem == 2 || map.Elem == 4)
                    if (_hex.Elem != map.Elem || _hex.SoThuc)
                        SetElem(map.Elem);
            if (!_node.TryGetValue(map, out var nd))
                return;
            // The node is loaded first because the tree may fill lazily. A node that is not
            // attached to this tree afterwards is ignored.
            NapDenNut(nd);
            if (!ReferenceEquals(nd.TreeView, _tree))
                return;
            if (ReferenceEquals(_tree.SelectedNode, nd) && !ChonNhieuDangCo)
                return;
            // The top node is saved before the parents are expanded, so the scroll position can be
            // restored when scroll sync is off.
            var topCu = _tree.TopNode;
            for (var ch = nd.Parent; ch != null; ch = ch.Parent)
                if (!ch.IsExpanded)
                    ch.Expand();
            _tree.SelectedNode = nd;
            BamChonCay(nd, MouseButtons.Left, Keys.None, false);
            if (!CauHinh.HienTai.DongBoCuon && topCu != null && ReferenceEquals(topCu.TreeView, _tree))
                _tree.TopNode = topCu;           // không cuộn cây: khôi phục nút đầu
        }

        /// <summary>
        /// Khi bấm chuột trái (không Shift/Ctrl) vào một map trong cây và cấu hình đồng bộ bật, nhảy
        /// hexdump tới địa chỉ của map (và chỉnh hexdump theo map nếu được bật).
        /// </summary>
        internal void DongBoHexTheoCay(TreeNode node, MouseButtons nut, Keys phim)
        {
            // Only sync mode 2 jumps the hexdump from a tree click. A click with Shift or Ctrl is
            // a multi-select and does not jump.
            if (CauHinh.HienTai.DongBoCay != 2 || nut != MouseButtons.Left || (phim & (Keys.Shift | Keys.Control)) != 0)
                return;
            var map = node?.Tag as OlsMap;
            // Only maps that still belong to the loaded project are followed, because the tree
            // node may refer to a map from an earlier project.
            if (map == null || _pr == null || _hex == null || !_pr.Maps.Contains(map))
                return;
            if (CauHinh.HienTai.DongBoChinhHex)
                ChinhHexTheoMap(map);
            _hex.GotoOffset(map.Addr, 0);
        }

        /// <summary>
        /// Chỉnh hexdump theo map: số ô mỗi hàng, gốc địa chỉ, và theo cấu hình thì hệ số/độ dời, dấu và
        /// số chữ số lẻ.
        /// </summary>
        private void ChinhHexTheoMap(OlsMap m)
        {
            if (m.Cols < 1)
                return;
            var c = CauHinh.HienTai;
            _hex.PerRow = m.Cols * _hex.Elem;
            _hex.Goc = m.Addr;
            if (c.DongBoHeSo)
            {
                // A factor of 0 is replaced by 1 so that the display never divides by zero. The
                // offset is dropped for inverted maps.
                _hex.Factor = m.Factor == 0 ? 1 : m.Factor;
                _hex.DoDoi = m.NghichDao ? 0 : m.Offset;
            }
            if (c.DongBoDau)
                _hex.Signed = m.Signed;
            if (c.DongBoHeSo || c.DongBoSoLe)
                _hex.SoLeHien = c.DongBoSoLe ? Math.Max(0, Math.Min(3, m.Precision)) : 0;
            SyncHexBar();
            UpdateStatus();
        }

        /// <summary>
        /// Dựng khung dòng lệnh ở đáy cửa sổ (ẩn lúc đầu): ô nhập, nhãn và nút "Go!".
        /// </summary>
        private Panel DungKhungDongLenh()
        {
            _khungDongLenh = new Panel { Dock = DockStyle.Bottom, Height = Ui.Dp(this, 30), Visible = false, BackColor = Ui.ChromeBg, Padding = new Padding(Ui.Dp(this, 4)) };
            var hop = new TextBox { Dock = DockStyle.Fill };
            var oK = new Button { Text = "Go!", Dock = DockStyle.Right, Width = Ui.Dp(this, 42) };
            var nhanOK = new Label { Text = "Command line", Dock = DockStyle.Left, AutoSize = true, ForeColor = Ui.ChromeText, Padding = new Padding(0, Ui.Dp(this, 3), Ui.Dp(this, 6), 0) };
            _oDongLenh = hop;
            hop.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter)
                    return;
                e.SuppressKeyPress = true;
                Bao(ChayDongLenh(hop.Text));
            };
            oK.Click += (_, _) => Bao(ChayDongLenh(hop.Text));
            _khungDongLenh.Controls.Add(hop);
            _khungDongLenh.Controls.Add(nhanOK);
            _khungDongLenh.Controls.Add(oK);
            return _khungDongLenh;
        }

        /// <summary>
        /// Bật/tắt khung dòng lệnh; khi bật thì đưa focus vào ô nhập.
        /// </summary>
        internal void DaoDongLenh()
        {
            if (_khungDongLenh == null)
                return;
            _dongLenhBat = !_dongLenhBat;
            _khungDongLenh.Visible = _dongLenhBat;
            if (_dongLenhBat)
                _oDongLenh.Focus();
        }

        internal bool DongLenhDangHien => _dongLenhBat;

        /// <summary>
        /// Chạy một dòng lệnh (có thể nhiều lệnh) và trả chuỗi kết quả để báo; null khi không có gì để báo.
        /// </summary>
        internal string ChayDongLenh(string dong)
        {
            if (_pr == null || _pr.Image.Length == 0 || _hex == null)
                return "Command line — open a project first.";
            var ls = DongLenh.Doc(dong);
            if (ls.Count == 0)
                return null;
            var kq = new List<string>();
            foreach (var l in ls)
            {
                var k = ChayMotLenh(l);
                if (k != null)
                    kq.Add(k);
            }
            // When every result is a map statistic, only the last one is shown instead of a joined
            // list.
            return kq.Count == 0 ? null
                : kq.All(x => x.StartsWith(MAP_STATISTIC, StringComparison.Ordinal)) ? kq[kq.Count - 1]
                : "Command line — " + string.Join(" · ", kq);
        }

        private string ChayMotLenh(LenhDong l)
        {
            switch (l.Loai)
            {
                case LoaiLenhDong.Loi: return "\"" + l.Goc + "\": " + l.LyDo;
                case LoaiLenhDong.ChuaCo: return "\"" + l.Goc + "\": not available yet — " + l.LyDo;
                case LoaiLenhDong.Nhay: return DiToi(l.DiaChi.ToString("X"), false, null, false) ?? l.Goc;
                case LoaiLenhDong.NhayTuongDoi:
                    return DiToi((l.DiaChi < 0 ? "-" : "+") + Math.Abs(l.DiaChi).ToString("X"), false, null, false) ?? l.Goc;
                case LoaiLenhDong.Chon:
                    if (!TryAddrToOffset((ulong)l.DiaChi, true, out var a1, out _)
                        || !TryAddrToOffset((ulong)l.DiaChi2, true, out var a2, out _)
                        || a1 < 0 || a2 >= _pr.Image.Length)
                        return "\"" + l.Goc + "\": the range lies outside the image.";
                    _hex.ChonTheoKieu(a1, a2, KieuChon.LienMach);
                    return "selected " + Disp(a1) + " … " + Disp(a2) + ".";
                case LoaiLenhDong.Tinh:
                    return TinhDongLenh(l);
                default:
                    return ChuDongLenh(l.Goc);
            }
        }
    }
}
