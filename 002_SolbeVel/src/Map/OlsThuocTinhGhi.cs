/*
 * Edits the properties of map and hexdump records in an .ols byte buffer. Each writer reads the
 * version from the uint at byte 16 and passes it to OlsDanhSachMap.DocMotBanGhi, which returns the
 * byte positions the writes target. Va, VaHexdump and VaVungHexdump work on a clone and return it,
 * while VaCuaSo edits the caller's array in place once its checks pass. Strings whose length
 * changes are queued by GhiChuoi and spliced in afterwards by ThayDoan, which rebuilds the array
 * and corrects the stored block size and, when the version has it, the file length at byte 20.
 * XoaBanGhi uses the same splice to cut out a whole record.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SolbeVel.Map;

/// <summary>
/// Ghi lại thuộc tính trong khối dữ liệu .ols. Có hai dạng đối xứng với bản đọc:
/// OlsThuocTinhMap (ô dữ liệu) và OlsThuocTinhHexdump (cửa sổ hexdump). Nguyên tắc:
/// chỉ sửa khi khác bản đang có, giá trị sai định dạng bị từ chối rõ ràng chứ không
/// lưu nhầm, và chuỗi đổi độ dài thì phần sau được dời theo.
/// </summary>
internal static class OlsThuocTinhGhi
{
    /// <summary>
    /// A length prefix at or above this value is treated as a pointer rather than a length.
    /// CoChuoiCu then counts only the 4-byte field, and GhiChuoi never overwrites such a string in
    /// place.
    /// </summary>
    private const uint ConTroNgoaiVung = 0xFFFFFFF0;

    /// <summary>
    /// Ghi thuộc tính cửa sổ hexdump. Trường null nghĩa là để nguyên. Mã được kiểm trước
    /// khi chạm vào tệp nên một giá trị sai định dạng chỉ làm lỗi mà không ghi nửa chừng.
    /// </summary>
    internal static void VaCuaSo(byte[] d, int viTriBanGhi, CuaSoMap cs, bool hexdump = false)
    {
        if (d == null) throw new ArgumentNullException(nameof(d));
        if (cs == null) throw new ArgumentNullException(nameof(cs));

        // The header version decides the record layout DocMotBanGhi reads, and whether a 3D row
        // count can be stored.
        uint v = BitConverter.ToUInt32(d, 16);
        var bg = OlsDanhSachMap.DocMotBanGhi(d, viTriBanGhi, v, out string? l);
        if (bg == null)
            throw new InvalidOperationException("Không đọc được bản ghi tại vị trí " + viTriBanGhi + ": " + l);
        // Kieu 1 marks a hexdump window. The hexdump argument must agree with it, so map-window
        // offsets are never applied to a hexdump record, nor the reverse.
        if ((bg.Kieu == 1) != hexdump)
            throw new InvalidOperationException("Bản ghi tại " + viTriBanGhi + " không phải cửa sổ " + (hexdump ? "hexdump" : "map"));
        int e = bg.ViTriCuaSo;
        // e is the start of the window block. The fixed fields run from e+14 to the double ending
        // at e+76, so a length of e+77 is the smallest that holds them all. The flag bytes at
        // 77..79 are checked separately below.
        if (bg.XoayLuu == null || e <= 0 || e + 77 > d.Length)
            throw new InvalidOperationException((hexdump ? "Cửa sổ hexdump" : "Cửa sổ")
                + " tại " + viTriBanGhi + " có cấu trúc không theo mẫu chuẩn, không ghi.");

        // All checks come before the first write, so a rejected value leaves d unchanged even
        // though this method edits d in place.
        if (cs.XoayLuu is double xoa && !double.IsFinite(xoa)) throw new ArgumentException("Góc xoay phải là số hữu hạn.");
        // The test is written as !(pc > 0), so NaN fails too. The upper bound 100 is allowed, but
        // 0 is not.
        if (cs.PhoiCanh is double pc && (!(pc > 0) || !(pc <= 100))) throw new ArgumentOutOfRangeException(nameof(cs), "Phối cảnh phải trong (0, 100]: " + pc);
        if (cs.ZoomZ is double zz && (zz <= 0 || !double.IsFinite(zz))) throw new ArgumentOutOfRangeException(nameof(cs), "Zoom Z phải là số dương hữu hạn: " + zz);
        if (cs.San is double san && !double.IsFinite(san)) throw new ArgumentException("Sàn phải là số hữu hạn.");
        if (cs.CheDo is uint cd && (cd < 1 || cd > 4)) throw new ArgumentOutOfRangeException(nameof(cs), "Chế độ xem 3 chiều ngoài 1..4: " + cd);
        // A 3D row count is accepted only on a hexdump window whose version has the slot and whose
        // start block position is known. Every failing case reports the same range message.
        if (cs.SoHang3d is uint n3d && (!hexdump || !OlsHexdump.CoOSoHang3d(v) || n3d < 2 || n3d > 128 || bg.ViTriKhoiDau <= 0))
            throw new ArgumentOutOfRangeException(nameof(cs), "Số hàng hexdump ngoài 2..128: " + n3d);
        // Each requested flag must sit on an existing byte that holds 0 or 1. On a hexdump window,
        // only the flag at offset 79 is allowed.
        foreach (var (co, vt) in new (bool? gia, int vitri)[] { (cs.NhanTruc, 77), (cs.NhanZ, 78), (cs.Luoi3d, 79) })
        {
            // The length test comes before d[e + vt], so that byte is read only once e+79 is known
            // to lie inside the buffer.
            if (co is bool && (hexdump && vt != 79 || e + 80 > d.Length || d[e + vt] > 1))
                throw new InvalidOperationException("Bản ghi tại " + viTriBanGhi + " không có cờ tại vị trí tương đối " + vt + ".");
        }

        if (cs.NoiDiem is bool nd) d[e + 18] = (byte)(nd ? 1 : 0);
        if (cs.Luoi is bool luoi) d[e + 19] = (byte)(luoi ? 1 : 0);
        // The rotation is normalised to [0, 360). For -90: -90 % 360 = -90, +360 = 270, % 360 =
        // 270. For 725 the result is 5.
        if (cs.XoayLuu is double x) GhiThuc(d, e + 41, (x % 360 + 360) % 360);
        if (cs.PhoiCanh is double pc2) GhiThuc(d, e + 49, pc2);
        if (cs.ZoomZ is double z) GhiThuc(d, e + 57, z);
        if (cs.MaToiUu is uint mt) GhiNguyen(d, e + 65, mt);
        // The floor is stored negated, so 2.5 becomes -2.5. Both +0 and -0 are written as -0.0.
        if (cs.San is double san2) GhiThuc(d, e + 69, san2 == 0 ? -0.0 : -san2);
        if (cs.CheDo is uint cd2) GhiNguyen(d, e + 14, cd2);
        // The row count goes into the record's start block, 4 bytes after ViTriKhoiDau, not into
        // the window block.
        if (cs.SoHang3d is uint n) GhiNguyen(d, bg.ViTriKhoiDau + 4, n);
        if (cs.NhanTruc is bool b77) d[e + 77] = (byte)(b77 ? 1 : 0);
        if (cs.NhanZ is bool b78) d[e + 78] = (byte)(b78 ? 1 : 0);
        if (cs.Luoi3d is bool b79) d[e + 79] = (byte)(b79 ? 1 : 0);
    }

    /// <summary>
    /// Ghi thuộc tính hexdump hiển thị cùng vùng đổi giá trị. Trường mà bản gốc không
    /// có chỗ lưu thì được liệt kê trong khongLuu thay vì báo lỗi.
    /// </summary>
    internal static byte[] VaHexdump(byte[] d, int viTriBanGhi, ThuocTinhHexdump tt, out List<string> khongLuu)
    {
        if (d == null) throw new ArgumentNullException(nameof(d));
        if (tt == null) throw new ArgumentNullException(nameof(tt));
        // khongLuu collects fields that had no place to be stored instead of throwing. It stays
        // empty when everything was written.
        khongLuu = new List<string>();

        uint v = BitConverter.ToUInt32(d, 16);
        var bg = OlsDanhSachMap.DocMotBanGhi(d, viTriBanGhi, v, out string? l);
        if (bg == null)
            throw new InvalidOperationException("Không đọc được bản ghi tại vị trí " + viTriBanGhi + ": " + l);
        if (bg.Kieu != 1)
            throw new InvalidOperationException("Bản ghi tại " + viTriBanGhi + " không phải cửa sổ hexdump");

        // Vùng đổi giá trị được ghi trước trên bản sao riêng; kiểu không đọc được
        // thì chỉ ghi nhận là chưa lưu.
        byte[]? daVung = null;
        if (tt.VungMin != null || tt.VungMax != null)
        {
            // An endpoint that is not given comes from the record's current value, or 0 if the
            // record has none. Only InvalidOperationException from VaVungHexdump is caught and
            // recorded; an ArgumentException for a non-finite endpoint still propagates.
            try { daVung = VaVungHexdump(d, viTriBanGhi, tt.VungMin ?? bg.VungMin.GetValueOrDefault(), tt.VungMax ?? bg.VungMax.GetValueOrDefault()); }
            catch (InvalidOperationException) { khongLuu.Add("vùng đổi giá trị: bản gốc không thuộc tính (kiểu không đọc được), chưa ghi"); }
        }

        // When the range was written, its returned copy becomes the output so the later edits
        // build on it. Otherwise d is cloned, so the caller's array is never changed here.
        byte[] o = daVung ?? (byte[])d.Clone();
        // The scale must be finite and non-zero, while the offset below only needs to be finite.
        // They are adjacent doubles at ViTriSo and ViTriSo+8.
        if (tt.HeSo is double he) { KiemSo(he, "Hệ số", true); GhiThuc(o, bg.ViTriSo, he); }
        if (tt.DoDoi is double dd) { KiemSo(dd, "Độ dời", false); GhiThuc(o, bg.ViTriSo + 8, dd); }
        if (tt.CoHeSo is bool gia)
        {
            // The flag is stored inverted: using the scale writes 0, not using it writes 1. The
            // byte is touched only when its position lies inside the buffer and it already holds 0
            // or 1.
            if (bg.ViTriDuoi > 0 && bg.ViTriDuoi < o.Length && o[bg.ViTriDuoi] <= 1)
                o[bg.ViTriDuoi] = (byte)(gia ? 0 : 1);
            else khongLuu.Add("dùng hệ số: bản gốc không có cờ này, chưa ghi");
        }
        if (tt.Precision is int pr)
        {
            if (pr < -1 || pr > 15)
                throw new ArgumentOutOfRangeException(nameof(tt), "Số chữ số hiển thị ngoài -1..15: " + pr);
            // -1 is cast to uint and stored as 0xFFFFFFFF, so the whole range -1..15 fits the
            // 4-byte field.
            GhiNguyen(o, bg.ViTriHetKhoiDau - 4, (uint)pr);
        }
        if (tt.Leading is int le)
        {
            if (le < -1 || le > 99)
                throw new ArgumentOutOfRangeException(nameof(tt), "Chữ số in đậm ngoài -1..99: " + le);
            if (bg.CoOLeading) GhiNguyen(o, bg.ViTriDuoi + 80, (uint)le);
            else khongLuu.Add("chữ số in đậm: bản gốc không lưu chỗ này, chưa ghi");
        }
        if (tt.Dynamic is bool dyn)
        {
            // The flag position depends on the version: ViTriKieu+41 for 855 or 859, ViTriDuoi+2
            // for 250..303. Any other version gives -1, and the field is reported as unsaved.
            int viTriCo = v == 855 || v == 859 ? bg.ViTriKieu + 41
                : v >= 250 && v <= 303 ? bg.ViTriDuoi + 2 : -1;
            // Polarity also depends on the version. From 855 up, true is stored as 1; in the
            // 250..303 range the byte is inverted, so true becomes 0.
            if (viTriCo > 0 && viTriCo < o.Length && o[viTriCo] <= 1)
                o[viTriCo] = (byte)((v >= 855 ? dyn : !dyn) ? 1 : 0);
            else khongLuu.Add("đổi giá trị động: bản gốc không lưu cờ này, chưa ghi");
        }
        return o;
    }

    /// <summary>
    /// Số byte mỗi phần tử ứng với một dạng dữ liệu, 0 nếu toChuc không thuộc danh sách hợp lệ.
    /// </summary>
    internal static int CoPhanTu(uint toChuc) => toChuc switch
    {
        1 or 9 => 1, 2 or 3 => 2, 4 or 5 or 6 or 7 => 4, _ => 0,
    };

    /// <summary>
    /// Computes the byte size of a data block: columns times rows, each counted as at least 1,
    /// times bytes per element. Organisation 9 packs one bit per element, rounded up to whole
    /// bytes. For example, 10 × 3 elements take (30 + 7) / 8 = 4 bytes with organisation 9, and 120
    /// bytes with coO 4.
    /// </summary>
    private static long KichThuocDuLieu(uint toChuc, uint coO, int cot, int hang)
    {
        long soPhanTu = (long)Math.Max(1, cot) * Math.Max(1, hang);
        return toChuc == 9 ? (soPhanTu + 7) / 8 : soPhanTu * coO;
    }

    /// <summary>
    /// Chép tệp rồi đặt hai đầu mút vùng đổi giá trị của cửa sổ hexdump. Kiểu lưu số
    /// nguyên chỉ nhận giá trị nguyên trong khoảng ±9e15.
    /// </summary>
    internal static byte[] VaVungHexdump(byte[] d, int viTriBanGhi, double mn, double mx)
    {
        if (d == null) throw new ArgumentNullException(nameof(d));
        uint v = BitConverter.ToUInt32(d, 16);
        var bg = OlsDanhSachMap.DocMotBanGhi(d, viTriBanGhi, v, out string? l);
        if (bg == null)
            throw new InvalidOperationException("Không đọc được bản ghi tại vị trí " + viTriBanGhi + ": " + l);
        if (bg.Kieu != 1)
            throw new InvalidOperationException("Bản ghi tại " + viTriBanGhi + " không phải cửa sổ hexdump");
        // LechVungGiaTri gives the range field's offset from ViTriHetKhoiDau for this version and
        // element size, or 0 when there is none. sh selects 64-bit integer storage instead of
        // doubles.
        int lech = OlsDanhSachMap.LechVungGiaTri(v, bg.CoO, out bool sh);
        if (lech == 0) throw new InvalidOperationException("Kiểu cửa sổ này không có trường đổi giá trị");
        if (!double.IsFinite(mn) || !double.IsFinite(mx)) throw new ArgumentException("Các đầu mút phải là số hữu hạn.");
        byte[] o = (byte[])d.Clone();
        if (sh)
        {
            // Integer storage takes only whole values with magnitude up to 9e15, which is below
            // 2^53 where every integer is exact as a double, so the cast to long loses nothing.
            // Values such as 3.5 or 1e16 are rejected.
            if (mn != Math.Round(mn) || mx != Math.Round(mx) || Math.Abs(mn) > 9e15 || Math.Abs(mx) > 9e15)
                throw new InvalidOperationException("Cửa sổ kiểu 2 chỉ lưu số nguyên, " + mn + " đến " + mx + " không ghi được");
            // Each endpoint takes 8 bytes, min first and max right after, in the byte order
            // BitConverter uses.
            BitConverter.GetBytes((long)mn).CopyTo(o, bg.ViTriHetKhoiDau + lech);
            BitConverter.GetBytes((long)mx).CopyTo(o, bg.ViTriHetKhoiDau + lech + 8);
        }
        else { GhiThuc(o, bg.ViTriHetKhoiDau + lech, mn); GhiThuc(o, bg.ViTriHetKhoiDau + lech + 8, mx); }
        return o;
    }

    /// <summary>
    /// Ghi bộ thuộc tính map. Mọi kiểm tra đi trước khi ghi vào bản sao; chuỗi đổi độ
    /// dài được thay từ cuối lên đầu để vị trí phía trước không bị lệch.
    /// </summary>
    internal static byte[] Va(byte[] d, int viTriBanGhi, ThuocTinhMap tt)
    {
        if (d == null) throw new ArgumentNullException(nameof(d));
        if (tt == null) throw new ArgumentNullException(nameof(tt));
        uint v = BitConverter.ToUInt32(d, 16);
        var bg = OlsDanhSachMap.DocMotBanGhi(d, viTriBanGhi, v, out string? l);
        if (bg == null)
            throw new InvalidOperationException("Không đọc được bản ghi tại vị trí " + viTriBanGhi + ": " + l);

        // halcyon is true for versions up to 397 and selects NUL-terminated strings, where a
        // non-empty string takes one byte more than its length prefix.
        bool halcyon = v <= 397;
        byte[] o = (byte[])d.Clone();
        // dem queues length-changing string replacements as (position, packed bytes). They are
        // applied only at the end, because each splice shifts later positions that the
        // intermediate steps still read from bg.
        var dem = new List<(int at, byte[] bytes)>();
        // Same-length strings are written in place right away; strings of a new length only join
        // the queue.
        GhiChuoi(o, bg.ViTriChuThich, bg.ChuThich, tt.ChuThich, "Chú thích", halcyon, v, dem);
        GhiChuoi(o, bg.ViTriTen, bg.Ten, tt.Ten, "Tên", halcyon, v, dem);
        GhiChuoi(o, bg.ViTriId, bg.Id, tt.Id, "Id", halcyon, v, dem);
        GhiChuoi(o, bg.ViTriMoTa, bg.MoTa, tt.MoTa, "Mô tả", halcyon, v, dem);
        GhiChuoi(o, bg.ViTriDonVi, bg.DonVi, tt.DonVi, "Đơn vị", halcyon, v, dem);

        if (tt.HeSo is double he) { KiemSo(he, "Hệ số", true); GhiThuc(o, bg.ViTriSo, he); }
        if (tt.DoDoi is double dd) { KiemSo(dd, "Độ dời", false); GhiThuc(o, bg.ViTriSo + 8, dd); }

        // Each layout value falls back to the record's current one when not given, so the checks
        // below see the effective values.
        uint toChuc = tt.ToChuc ?? bg.ToChuc;
        int phan = CoPhanTu(toChuc);
        if (phan == 0)
            throw new ArgumentOutOfRangeException(nameof(tt), "Tổ chức cột " + toChuc + ": dải chỉ chấp nhận 1, 2, 4..7, 9.");
        int cot = tt.Cot ?? bg.Cot, hang = tt.Hang ?? bg.Hang;
        // Multiplying as long keeps the product from overflowing int. For example, 2000 × 1000
        // exceeds the 1,000,000-element cap and is rejected.
        if (cot < 1 || hang < 1 || (long)cot * hang > 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(tt), "Cot=" + cot + " ×Hàng=" + hang + " ngoài phạm vi 1..1.000.000.");
        // DiaChi holds a start address and an end address. Only the start can be set directly; the
        // end is derived below.
        uint diaChi = tt.DiaChi ?? bg.DiaChi[0];
        // Đổi tổ chức, số cột hoặc số hàng thì địa chỉ cuối được tính lại từ kích cỡ mới,
        // chỉ khi cặp địa chỉ cũ khớp đúng kích cỡ cũ.
        uint diaChi2;
        // When the layout changes, the end is recomputed from the new size, but only if the old
        // pair matched the old size exactly. For example, start 0x1000 with 16 × 8 two-byte
        // elements must have its end at 0x1100. Without a layout change, the end moves by the same
        // amount as the start, so the length is kept.
        if (toChuc != bg.ToChuc || cot != bg.Cot || hang != bg.Hang)
        {
            if ((long)bg.DiaChi[1] != (long)bg.DiaChi[0] + KichThuocDuLieu(bg.ToChuc, bg.CoO, bg.Cot, bg.Hang))
                throw new InvalidOperationException("Địa chỉ riêng lẻ đã sửa phải đi thành cặp cùng địa chỉ bổ sung, nhập giá trị nguồn khi không cần dời vùng");
            diaChi2 = (uint)((long)diaChi + KichThuocDuLieu(toChuc, (uint)phan, cot, hang));
        }
        else diaChi2 = bg.DiaChi[1] + (diaChi - bg.DiaChi[0]);

        // Organisation and element size are written together, 8 and 12 bytes after ViTriKieu, so
        // they cannot disagree.
        if (toChuc != bg.ToChuc) { GhiNguyen(o, bg.ViTriKieu + 8, toChuc); GhiNguyen(o, bg.ViTriKieu + 12, (uint)phan); }
        if (cot != bg.Cot) GhiNguyen(o, bg.ViTriHetKhoiDau - 20, (uint)cot);
        if (hang != bg.Hang) GhiNguyen(o, bg.ViTriHetKhoiDau - 16, (uint)hang);
        // The address pair is rewritten only when either value changed.
        if (diaChi != bg.DiaChi[0] || diaChi2 != bg.DiaChi[1])
        {
            GhiNguyen(o, bg.ViTriSo + 16, diaChi); GhiNguyen(o, bg.ViTriSo + 20, diaChi2);
        }
        // The signed and delta flags are single bytes just before the end of the start block.
        if (tt.CoDau is bool cd) o[bg.ViTriHetKhoiDau - 23] = (byte)(cd ? 1 : 0);
        if (tt.Delta is bool de) o[bg.ViTriHetKhoiDau - 22] = (byte)(de ? 1 : 0);
        if (tt.Precision is int dp)
        {
            if (dp < -1 || dp > 15)
                throw new ArgumentOutOfRangeException(nameof(tt), "Số chữ số hiển thị ngoài -1..15: " + dp);
            GhiNguyen(o, bg.ViTriHetKhoiDau - 4, (uint)dp);
        }
        if (tt.CoSo is uint coSo)
        {
            if (coSo != 2 && coSo != 8 && coSo != 10 && coSo != 16)
                throw new ArgumentOutOfRangeException(nameof(tt), "Cơ số " + coSo + ": chỉ 2, 8, 10, 16");
            GhiNguyen(o, bg.ViTriKieu + 16, coSo);
        }
        if (tt.BenPhai is uint gp)
        {
            if (gp > 3)
                throw new ArgumentOutOfRangeException(nameof(tt), "Phía hiển thị " + gp + ": chỉ 0..3");
            GhiNguyen(o, bg.ViTriKieu + 4, gp);
        }
        if (tt.CheDoXem is int cdX)
        {
            if (cdX < 1 || cdX > 3)
                throw new ArgumentOutOfRangeException(nameof(tt), "Chế độ xem " + cdX + ": chỉ 1..3");
            GhiNguyen(o, bg.ViTriDuoi + 14, (uint)cdX);
        }
        // The window kind can change only within 2..5, and the record's current kind must also be
        // in that range. Kind 1, the hexdump window, can therefore never be set or left here.
        if (tt.Kieu is uint kieu)
        {
            if (kieu < 2 || kieu > 5)
                throw new ArgumentOutOfRangeException(nameof(tt), "Kiểu " + kieu + ": cửa sổ này ghép với cửa sổ 2..5");
            if (bg.Kieu < 2 || bg.Kieu > 5)
                throw new InvalidOperationException("Cửa sổ này không đổi kiểu được, ghép với cửa sổ 2..5 (gốc " + bg.Kieu + ")");
            GhiNguyen(o, bg.ViTriKieu, kieu);
        }
        // Vùng giá trị được đặt theo kích cỡ phần tử mới.
        if (tt.VungMin != null || tt.VungMax != null)
        {
            // The range offset uses the new element size phan, so a range given together with a
            // new organisation lands where the new layout expects it.
            int lechMoi = OlsDanhSachMap.LechVungGiaTri(v, (uint)phan, out bool shMoi);
            if (lechMoi == 0)
                throw new InvalidOperationException("Kiểu cửa sổ này không có trường đổi giá trị");
            // An endpoint that is not given keeps the record's current value, or 0 if the record
            // has none.
            double mn = tt.VungMin ?? bg.VungMin.GetValueOrDefault(), mx = tt.VungMax ?? bg.VungMax.GetValueOrDefault();
            if (!double.IsFinite(mn) || !double.IsFinite(mx)) throw new ArgumentException("Các đầu mút phải là số hữu hạn.");
            if (shMoi)
            {
                if (mn != Math.Round(mn) || mx != Math.Round(mx) || Math.Abs(mn) > 9e15 || Math.Abs(mx) > 9e15)
                    throw new InvalidOperationException("Cửa sổ kiểu 2 chỉ lưu số nguyên, " + mn + " đến " + mx + " không ghi được");
                BitConverter.GetBytes((long)mn).CopyTo(o, bg.ViTriHetKhoiDau + lechMoi);
                BitConverter.GetBytes((long)mx).CopyTo(o, bg.ViTriHetKhoiDau + lechMoi + 8);
            }
            else { GhiThuc(o, bg.ViTriHetKhoiDau + lechMoi, mn); GhiThuc(o, bg.ViTriHetKhoiDau + lechMoi + 8, mx); }
        }
        if (tt.Leading is int ldg)
        {
            if (!bg.CoOLeading) throw new InvalidOperationException("Cửa sổ này không lưu chữ số in đậm, ghép với cửa sổ từ tiep0xa trở lên");
            if (ldg < -1 || ldg > 99)
                throw new ArgumentOutOfRangeException(nameof(tt), "Chữ số in đậm ngoài -1..99: " + ldg);
            GhiNguyen(o, bg.ViTriDuoi + 80, (uint)ldg);
        }
        if (tt.Marker is byte dauNguon)
        {
            // The marker byte at ViTriCo is replaced only when the record reports it as writable.
            if (!bg.MarkerGhiDuoc) throw new InvalidOperationException("Giá trị dấu bản gốc không phải kiểu thường, không nhập được");
            o[bg.ViTriCo] = dauNguon;
        }
        if (tt.ThuMuc is int tm)
        {
            // A record without an Id position has no hexdump folder field. The folder index is 4
            // bytes at ViTriKieu+20.
            if (bg.ViTriId < 0) throw new InvalidOperationException("Bản ghi này không lưu thư mục hexdump");
            if (tm < 0) throw new ArgumentOutOfRangeException(nameof(tt), "Thư mục hexdump âm: " + tm);
            GhiNguyen(o, bg.ViTriKieu + 20, (uint)tm);
        }

        // The axes are handled after all fixed-size fields, and their length-changing strings join
        // the same queue.
        GhiTruc(o, bg.X, tt.X, "Q", halcyon, v, dem);
        GhiTruc(o, bg.Y, tt.Y, "Kv", halcyon, v, dem);

        // Splices run from the highest position down, so growing or cutting at a later offset
        // leaves every earlier queued position valid. For example, with entries at 200 and 120,
        // growing the string at 200 by 3 bytes does not move 120.
        dem.Sort((a, b) => b.at.CompareTo(a.at));
        foreach (var (at, bytes) in dem)
        {
            // The old size is read from o at splice time. That position still holds its original
            // length prefix, because only bytes after it have moved so far.
            int cu = CoChuoiCu(o, at, halcyon);
            o = ThayDoan(o, at, cu, bytes);
        }
        return o;
    }

    /// <summary>
    /// Resizing is allowed only for versions that OlsVersionGhi.KhoaBoCuc does not lock. String
    /// resizing, splicing and deletion all share this gate.
    /// </summary>
    internal static bool DoiCoDuoc(uint phienBan) => !OlsVersionGhi.KhoaBoCuc(phienBan);

    /// <summary>
    /// Xoá một bản ghi map (không phải cửa sổ hexdump), kéo phần phía sau lên rồi giảm
    /// số mục khai. Cấu trúc không khớp thì từ chối; không xoá được bản ghi cuối cùng.
    /// </summary>
    internal static byte[] XoaBanGhi(byte[] d, int viTriBanGhi)
    {
        uint v = BitConverter.ToUInt32(d, 16);
        if (!DoiCoDuoc(v)) throw new InvalidOperationException(OlsVersionGhi.LyDoKhoaBoCuc(v));
        // This overload also returns the record's end offset, so cuoi - viTriBanGhi is the
        // record's full length.
        var bg = OlsDanhSachMap.DocMotBanGhi(d, viTriBanGhi, v, out string? l, out int cuoi);
        if (bg == null)
            throw new InvalidOperationException("Không đọc được bản ghi tại vị trí " + viTriBanGhi + ": " + l);
        if (bg.Kieu == 1)
            throw new InvalidOperationException("Bản ghi nén không xoá được bỏ trống, điền bằng 1 rồi lưu");
        // vtSoMau is the position of the declared record count. It must lie before the record, so
        // its offset stays valid after the cut.
        int vtSoMau = OlsGhi.ViTriSoMapKhai(d, OlsGhi.ViTriKhoiDuLieu(d));
        if (vtSoMau < 0 || vtSoMau >= viTriBanGhi)
            throw new InvalidOperationException("Cấu trúc dữ liệu khai khác dự kiến, không xoá được");
        uint so = BitConverter.ToUInt32(d, vtSoMau);
        // At least two records must be declared so that one remains after the deletion.
        if (so < 2) throw new InvalidOperationException("Không thể xoá bản ghi cuối cùng, chỉ giảm số khi vẫn còn tối thiểu 1 mục khai");
        // Splicing in an empty array removes the record, and ThayDoan updates the block size and
        // the file length.
        byte[] ra = ThayDoan(d, viTriBanGhi, cuoi - viTriBanGhi, System.Array.Empty<byte>());
        GhiNguyen(ra, vtSoMau, so - 1);
        return ra;
    }

    /// <summary>
    /// Thay đoạn tại vị trí bằng nội dung mới, rồi cập nhật độ lớn trong bản ghi phiên
    /// bản và độ dài tệp (nếu phiên bản có ô này) theo phần chênh lệch.
    /// </summary>
    internal static byte[] ThayDoan(byte[] d, int tu, int dai, byte[] moi)
    {
        uint v = BitConverter.ToUInt32(d, 16);
        // oat is the size change: positive when growing, negative when shrinking. Replacing 9
        // bytes with 14 gives 5.
        int oat = moi.Length - dai;
        if (!DoiCoDuoc(v)) throw new InvalidOperationException(OlsVersionGhi.LyDoKhoaBoCuc(v, oat));

        // The version record gives the position of the stored block size (ViTri) and where the
        // data block begins (KhoiDuLieu).
        var bv = OlsBanGhiVersion.DocBanGhi(d, out string? l, false);
        if (bv == null)
            throw new InvalidOperationException("Không đọc được bản ghi độ lớn: " + l + ", ghi lại tệp chưa thể thay đoạn");
        // The span must start after the size field and end at least 4 bytes before KhoiDuLieu, so
        // neither the size field nor those 4 bytes are cut.
        if (tu <= bv.ViTri || tu + dai > bv.KhoiDuLieu - 4)
            throw new InvalidOperationException("Đoạn cần thay bị cắt ngang bản ghi hoặc lan can: tại " + tu);
        bool coOCoOdo = OlsBanGhiVersion.CoOCoFile(v);

        // For versions that keep the file length at byte 20, that value must still match the
        // buffer. A buffer whose length no longer matches is refused before anything is built.
        if (coOCoOdo && BitConverter.ToUInt32(d, 20) != d.Length)
            throw new InvalidOperationException("Độ dài tệp khác độ lớn khi đọc, tệp đổi lúc đang mở, chưa ghi");

        // The output is built in three copies: the prefix up to tu, the new content, then
        // everything after the replaced span.
        byte[] ra = new byte[d.Length + oat];
        Buffer.BlockCopy(d, 0, ra, 0, tu);
        Buffer.BlockCopy(moi, 0, ra, tu, moi.Length);
        Buffer.BlockCopy(d, tu + dai, ra, tu + moi.Length, d.Length - tu - dai);
        // The stored size is adjusted by oat in long arithmetic, so a negative change subtracts.
        // For example, 5000 with oat -3 becomes 4997.
        GhiNguyen(ra, bv.ViTri, (uint)((long)BitConverter.ToUInt32(d, bv.ViTri) + oat));
        if (coOCoOdo) GhiNguyen(ra, 20, (uint)ra.Length);
        return ra;
    }

    /// <summary>Cỡ chuỗi đang lưu tại vị trí: 4 byte độ dài, nội dung và NUL nếu có; chỉ 4 khi là con trỏ ngoài vùng.</summary>
    private static int CoChuoiCu(byte[] d, int viTri, bool ketThucNul)
    {
        // For example, a prefix of 7 with NUL termination gives 4 + 7 + 1 = 12 bytes, while a
        // prefix of 0 gives 4 with no NUL byte.
        uint v = BitConverter.ToUInt32(d, viTri);
        if (v >= ConTroNgoaiVung) return 4;
        uint dai = 4 + v;
        return (int)(dai + ((ketThucNul && v > 0) ? 1 : 0));
    }

    /// <summary>
    /// Packs a string in the shape CoChuoiCu measures: length prefix, bytes, then one extra byte
    /// for non-empty NUL-terminated strings. That byte is not counted in the prefix and stays 0
    /// because new arrays are zero-filled.
    /// </summary>
    private static byte[] DongGoiChuoi(byte[] noiDung, bool ketThucNul)
    {
        byte[] ra = new byte[4 + noiDung.Length + ((ketThucNul && noiDung.Length > 0) ? 1 : 0)];
        BitConverter.GetBytes((uint)noiDung.Length).CopyTo(ra, 0);
        Buffer.BlockCopy(noiDung, 0, ra, 4, noiDung.Length);
        return ra;
    }

    /// <summary>
    /// Applies one axis's changes to o. The source can only swap between NOP (0) and Static (1),
    /// and only when the axis has no embedded values.
    /// </summary>
    private static void GhiTruc(byte[] o, TrucOlsGhi truc, ThuocTinhTruc? tt, string ten, bool ketThucNul, uint phienBan,
        List<(int at, byte[] bytes)> dem)
    {
        if (tt == null) return;
        GhiChuoi(o, truc.ViTriTen, truc.Ten, tt.Ten, "Trục " + ten + ".Tên", ketThucNul, phienBan, dem);
        GhiChuoi(o, truc.ViTriDonVi, truc.DonVi, tt.DonVi, "Trục " + ten + ".ĐơnVị", ketThucNul, phienBan, dem);
        if (tt.HeSo is double he) { KiemSo(he, "Trục " + ten + ".HệSố", true); GhiThuc(o, truc.ViTriSo, he); }
        if (tt.DoDoi is double dd) { KiemSo(dd, "Trục " + ten + ".ĐộDời", false); GhiThuc(o, truc.ViTriSo + 8, dd); }
        // kieu tracks the source after any switch, so the address check below sees the new source.
        uint kieu = truc.Nguon;
        bool manPhanHoi = false;
        if (tt.Nguon is uint nn && nn != truc.Nguon)
        {
            if (!((truc.Nguon == 0 && nn == 1) || (truc.Nguon == 1 && nn == 0)))
                throw new InvalidOperationException("Trục " + ten + ".Nguồn: chỉ đổi giữa NOP và Static, Byte.Repeat gốc " + truc.Nguon + " đổi sang " + nn + " không ghi được");
            if (truc.GiaTriNhung.Length > 0)
                throw new InvalidOperationException("Trục " + ten + ".Nguồn: nguồn đa bit nguyên bản không đổi qua tiêu đề OLS, đổi trong TunerPro rồi mở lại");
            if (nn == 1)
            {
                if (tt.DiaChi == null) throw new InvalidOperationException("Trục " + ten + ".Nguồn=1 bắt buộc có Địa chỉ, Static đọc từ đó, 0 nghĩa bảng nhập cứng");
                // Switching to 1 writes that value at ViTriSo+16. The required address is written
                // at ViTriSo+20 by the address step below.
                GhiNguyen(o, truc.ViTriSo + 16, nn);
            }
            else
            {
                if (tt.DiaChi != null) throw new InvalidOperationException("Trục " + ten + ".Nguồn=0 không đọc địa chỉ, đưa Địa chỉ về trống hoặc đổi Nguồn về 1");
                // Switching to 0 clears both address words, then writes the organisation (default
                // 1) together with its element size. Organisation 9 is refused here.
                uint coO0 = tt.ToChuc ?? 1u;
                int p0 = CoPhanTu(coO0);
                if (p0 == 0 || coO0 == 9)
                    throw new ArgumentOutOfRangeException(nameof(tt), "Trục " + ten + ".ToChứcCột " + coO0 + ": dải chỉ chấp nhận 1, 2, 4..7 khi Nguồn=0");
                GhiNguyen(o, truc.ViTriSo + 16, 0u); GhiNguyen(o, truc.ViTriSo + 20, 0u);
                GhiNguyen(o, truc.ViTriSo + 24, coO0); GhiNguyen(o, truc.ViTriSo + 28, (uint)p0);
                // manPhanHoi records that the organisation was already written, so the ToChuc step
                // below does not write it again.
                manPhanHoi = true;
            }
            kieu = nn;
        }
        if (tt.DiaChi is uint dc)
        {
            if (kieu != 1) throw new InvalidOperationException("Trục " + ten + ".ĐịaChỉ chỉ hiệu lực khi Nguồn=1, Nguồn hiện tại (sau khi sửa) là " + truc.Nguon);
            GhiNguyen(o, truc.ViTriSo + 20, dc);
        }
        if (tt.ToChuc is uint tc)
        {
            if (!manPhanHoi)
            {
                int pt = CoPhanTu(tc);
                if (pt == 0 || tc == 9) throw new ArgumentOutOfRangeException(nameof(tt), "Trục " + ten + ".ToChứcCột " + tc + ": dải chỉ chấp nhận 1, 2, 4..7 khi Nguồn=0");
                GhiNguyen(o, truc.ViTriSo + 24, tc); GhiNguyen(o, truc.ViTriSo + 28, (uint)pt);
            }
        }
        // The reversed-direction flag is one byte at ViTriSo+36.
        if (tt.NguocChieu is bool nc) o[truc.ViTriSo + 36] = (byte)(nc ? 1 : 0);
        if (tt.CoDau is bool cd) o[truc.ViTriCoDau] = (byte)(cd ? 1 : 0);
        if (tt.Precision is int dp)
        {
            if (dp < -1 || dp > 15)
                throw new ArgumentOutOfRangeException(nameof(tt), "Trục " + ten + ".Chữ số thập phân: " + dp + ", chỉ -1 (tự động) hoặc 0..15");
            GhiNguyen(o, truc.ViTriPrecision, (uint)dp);
        }
        if (tt.CoSo is uint cs)
        {
            if (cs != 2 && cs != 8 && cs != 10 && cs != 16)
                throw new ArgumentOutOfRangeException(nameof(tt), "Trục " + ten + ".CơSố " + cs + ": chỉ 2, 8, 10, 16");
            GhiNguyen(o, truc.ViTriSo + 32, cs);
        }
    }

    private static void GhiChuoi(byte[] o, int viTri, string cu, string? moi, string ten, bool ketThucNul, uint phienBan,
        List<(int at, byte[] bytes)> dem)
    {
        // null means keep the current string, and an equal string needs no write.
        if (moi == null || moi == cu) return;

        uint vCu = BitConverter.ToUInt32(o, viTri);

        byte[] n = Encoding.Latin1.GetBytes(moi);

        // Round-tripping through Latin-1 detects characters outside it, which GetBytes would
        // otherwise replace silently.
        if (Encoding.Latin1.GetString(n) != moi)
            throw new ArgumentException(ten + " chứa ký tự ngoài Latin-1");

        // The NUL-terminated form cannot hold an embedded zero byte.
        if (ketThucNul && Array.IndexOf(n, (byte)0) >= 0)
            throw new ArgumentException(ten + " chứa NUL: bản ghi này dùng dạng độ dài, NUL sẽ bị lưu vào chữ");

        // With the same length and a real length prefix, the bytes are overwritten in place; the
        // prefix is unchanged and no splice is needed.
        if (vCu < ConTroNgoaiVung && n.Length == vCu)
        {
            Buffer.BlockCopy(n, 0, o, viTri + 4, n.Length);
            return;
        }

        // On locked versions, a string whose size differs cannot be stored at all.
        if (!DoiCoDuoc(phienBan))
            throw new InvalidOperationException(ten + " chỉ có " + n.Length + " ký tự nhưng cỡ bản gốc là "
                + (vCu >= ConTroNgoaiVung ? "chuỗi sau mảng dữ liệu" : vCu + " ký tự") + ", phiên bản khai " + phienBan + " không có chuỗi ngoài vùng tiêu đề, không đổi cỡ chuỗi được");

        // The packed replacement is queued with the position of its length prefix, to be spliced
        // by Va from the highest position down.
        dem.Add((viTri, DongGoiChuoi(n, ketThucNul)));
    }

    /// <summary>
    /// Every value must be finite; khacKhong additionally refuses zero, which is used for scales.
    /// </summary>
    private static void KiemSo(double giaTri, string ten, bool khacKhong)
    {
        if (!double.IsFinite(giaTri)) throw new ArgumentException(ten + " phải là số hữu hạn.");
        if (khacKhong && giaTri == 0) throw new ArgumentException(ten + " phải khác 0 vì phép đổi giá trị mất một bậc khi dời.");
    }

    /// <summary>
    /// Writes 8 bytes in BitConverter's byte order. A position too close to the end makes CopyTo
    /// throw.
    /// </summary>
    private static void GhiThuc(byte[] o, int viTri, double giaTri) => BitConverter.GetBytes(giaTri).CopyTo(o, viTri);

    /// <summary>
    /// Writes 4 bytes in the same way; negative ints cast by callers arrive as their
    /// two's-complement bit pattern.
    /// </summary>
    private static void GhiNguyen(byte[] o, int viTri, uint giaTri) => BitConverter.GetBytes(giaTri).CopyTo(o, viTri);
}
