/*
 * Reads and writes clipboard data. KhoiOChuan turns a raw byte block, under the format named by
 * TEN, into per-cell raw bytes, values and coordinates and back again, with bounds checks
 * throughout the parser. ClipboardRieng gets named formats from an IDataObject and turns the read
 * errors listed in LoiDoc into null or false. KhoiChep holds a copied range as offsets from an
 * origin row and column. HopSuaGhiChu edits a copy of a GhiChuOls: it shows addresses shifted by a
 * display base, parses them back to file offsets, and stays open on OK until they form a valid
 * range.
 */
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using WF = System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>Clipboard bytes and gradation deliberately separate from ordinary text.</summary>
internal sealed class KhoiChep // one copied range plus kiểu-byte relation
{
    /// <summary>
    /// The origin of the range; the dH and dC of each cell are relative to it.
    /// </summary>
    internal int Hang0, Cot0; // gốc, hàng
    internal int CoO;
    internal readonly List<(int dH, int dC, double gt, long? tho)> O = []; // ô
}

/// <summary>Bảng chép WinOLS.</summary>
internal sealed class KhoiOChuan
{
    internal const string TEN = "WinOLS Clipboard Format"; // tên định dạng
    /// <summary>
    /// Ghi puts this into the value slot of every byte after the first byte of a cell.
    /// </summary>
    internal const double KHONG_PHAI_DAU_O = -99999; // ô không có toạ độ nguồn
    internal int SoCot, SoHang, CoO; // kích thước
    internal bool ChuNhat = true; // dữ liệu ô theo hàng
    internal uint ToChuc, CheDo; // tổ chức byte và kiểu giá trị WinOLS
    internal bool CoToaDo; // khối có vị trí ô nguồn
    /// <summary>
    /// True for CheDo 0, 1 or 2. Hex pasting allows only CheDo 0 when the block has coordinates.
    /// </summary>
    internal bool DanDuocVaoMap => CheDo <= 2;
    internal bool DanDuocVaoHex => CoToaDo ? CheDo == 0 : CheDo <= 2;
    internal readonly List<(int C, int R, byte[] B, double V)> O = []; // ô byte 0, giá trị đã lọc/giải mã

    /// <summary>
    /// Layout codes: a bit gives 9. Integers give 1 for one byte, 2 or 3 for two bytes and 4 or 5
    /// for four bytes, with big-endian taking the lower code. Four-byte floats give 6 or 7.
    /// Anything else gives 0.
    /// </summary>
    internal static uint ToChucCua(OlsMap m)
    {
        if (m.Bit) return 9;
        if (!m.Float) return m.Elem switch { 1 => 1u, 2 => m.Be ? 2u : 3u, 4 => m.Be ? 4u : 5u, _ => 0u };
        return m.Elem switch { 4 => m.Be ? 6u : 7u, _ => 0u };
    }

    /// <summary>
    /// The byte count must fit the code, otherwise the result is null; codes 0, 9 and null input
    /// also give null. For example, code 3 with bytes 34 12 is read from the last byte and gives
    /// 0x1234 = 4660. Codes 6 and 7 give the raw bits as an integer, not the float value.
    /// </summary>
    internal static long? ThoKhongDau(byte[]? tho, uint toChuc)
    {
        int n = tho?.Length ?? 0; bool be;
        switch (toChuc)
        {
            case 1: if (n != 1) return null; be = false; break;
            case 2: if (n != 2) return null; be = true; break;
            case 3: if (n != 2) return null; be = false; break;
            case 4 or 6: if (n != 4) return null; be = true; break;
            case 5 or 7: if (n != 4) return null; be = false; break;
            default: return null;
        }
        long v = 0;
        if (be)
            for (int i = 0; i < n; i++)
                v = (v << 8) | tho![i];
        else
            for (int i = n - 1; i >= 0; i--)
                v = (v << 8) | tho![i];
        return v;
    }

    /// <summary>Ghi khối WinOLS, byte 0 của từng ô theo thứ tự đã cho.</summary>
    internal static byte[] Ghi(int soCot, int soHang, int coO, uint toChuc, IReadOnlyList<(int cot, int hang, byte[] byte0, double giaTri, long tho)> o)
    {
        // nO counts every byte of every cell, so each array below has one entry per byte, not per
        // cell.
        int nO = o.Count * coO;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // This is a placeholder for the total length and is patched once the stream is complete.
        w.Write(0u);
        w.Write((uint)nO);
        foreach (var ole in o)
            for (int i = 0; i < coO; i++) w.Write((uint)(ole.tho + i));
        w.Write((uint)nO);
        // Exactly coO bytes are taken from each byte0.
        foreach (var ole in o) w.Write(ole.byte0, 0, coO);
        w.Write((uint)soCot);
        w.Write((uint)soHang);
        // Doc reads this byte back as ChuNhat.
        w.Write((byte)1); // có tọa độ ô nguồn
        w.Write((uint)nO);
        // Each cell's pair is repeated for every one of its bytes, which gives the equal source
        // and byte counts that Doc requires.
        foreach (var ole in o) for (int i = 0; i < coO; i++) { w.Write((uint)ole.cot); w.Write((uint)ole.hang); }
        // Doc reads this word as CheDo, so a block written here has CheDo 0.
        w.Write(0u);
        // One value per byte means Doc steps by the cell width and reads only the first value of
        // each cell.
        w.Write((uint)nO);
        foreach (var ole in o) for (int i = 0; i < coO; i++) w.Write(i == 0 ? ole.giaTri : KHONG_PHAI_DAU_O);
        w.Write((uint)coO);
        w.Write(toChuc);
        w.Flush();
        var data = ms.ToArray();
        // The stored size leaves out the 4-byte size field itself.
        BitConverter.TryWriteBytes(data.AsSpan(0, 4), (uint)(data.Length - 4));
        return data;
    }

    /// <summary>
    /// Sections are read in order: a skipped root array, cell bytes, column and row counts, a flag
    /// byte, source coordinates, mode, values, width and layout. They must end exactly at het, and
    /// any mismatch gives null instead of an exception.
    /// </summary>
    internal static KhoiOChuan? Doc(byte[] b)
    {
        if (b == null || b.Length < 4) return null;
        // Kích thước ở đầu không gồm 4 byte tiêu đề; từng khối có số phần tử trước dữ liệu.
        uint tong = BitConverter.ToUInt32(b, 0);
        // The comparison is done in long so that a huge size cannot wrap. Bytes after het are
        // ignored.
        if ((long)tong > b.Length - 4L) return null; // kích thước
        int het = (int)tong + 4, p = 4;
        // c reads one uint and moves past it, and fails if fewer than 4 bytes remain before het.
        bool c(out uint x) { x = 0; if (het - p < 4) return false; x = BitConverter.ToUInt32(b, p); p += 4; return true; }
        bool nho(long n)
        {
            if (n < 0 || n > het - p) return false;
            p += (int)n;
            return true;
        }
        // The count is multiplied in long, so an oversized count fails nho instead of overflowing.
        if (!c(out uint nByteGoc) || !nho(nByteGoc * 4L)) return null;
        if (!c(out uint nByteO) || nByteO == 0 || nByteO > het - p) return null;
        int phanByte = p;
        p += (int)nByteO;
        if (!c(out uint soCot) || !c(out uint soHang) || het - p < 1) return null;
        int cot = (int)soCot, hang = (int)soHang;
        bool chuNhat = b[p++] != 0;
        if (!c(out uint nNguon) || (long)nNguon * 8 > het - p) return null;
        int nguon = p; p += (int)nNguon * 8;
        if (!c(out uint nGiaTri) || !c(out uint nTungML) || (long)nTungML * 8 > het - p) return null;
        int giaTri = p; p += (int)nTungML * 8;
        if (!c(out uint bieuDien) || !c(out uint toChuc) || p != het) return null;
        // The width must be 1 to 8 and divide the byte count evenly; n is the number of cells.
        if (bieuDien < 1 || bieuDien > 8 || nByteO % bieuDien != 0) return null;
        int n = (int)(nByteO / bieuDien);
        // Values come either one per byte (step equals the width) or one per cell (step 1); any
        // other count is rejected. For example, 6 bytes of width 2 give n = 3: with 6 values the
        // step is 2 and values 0, 2 and 4 are read, while with 3 values the step is 1.
        int buoc = nTungML == nByteO ? (int)bieuDien : (nTungML == (uint)n ? 1 : -1);
        bool coToaDo = nNguon != 0;
        if (buoc < 0 || (coToaDo && nNguon != nByteO)) return null;
        // A rectangular block without coordinates must have columns × rows equal to n unless it is
        // a single cell.
        if (chuNhat && !coToaDo && n != 1 && (cot <= 0 || hang <= 0 || (long)cot * hang != n)) return null;
        var tep = new KhoiOChuan { SoCot = cot, SoHang = hang, CoO = (int)bieuDien, ToChuc = toChuc, CheDo = nGiaTri, ChuNhat = chuNhat, CoToaDo = coToaDo };
        for (int k = 0; k < n; k++)
        {
            int c0, h0;
            if (coToaDo)
            {
                // The coordinates are taken at the first byte of the cell, because every byte
                // carries its own 8-byte pair.
                uint xc = BitConverter.ToUInt32(b, nguon + k * (int)bieuDien * 8);
                uint xh = BitConverter.ToUInt32(b, nguon + k * (int)bieuDien * 8 + 4);
                // The cap keeps the cast to int non-negative.
                if (xc > 0x3fff_ffff || xh > 0x3fff_ffff) return null; // giá trị âm/vượt phạm vi
                c0 = (int)xc; h0 = (int)xh;
            }
            else if (!chuNhat || n == 1) { c0 = chuNhat ? 0 : k; h0 = 0; }
            else { c0 = k % cot; h0 = k / cot; }
            var byte0 = new byte[bieuDien];
            Buffer.BlockCopy(b, phanByte + k * (int)bieuDien, byte0, 0, (int)bieuDien);
            double gt = BitConverter.ToDouble(b, giaTri + k * buoc * 8);
            tep.O.Add((c0, h0, byte0, gt));
        }
        return tep;
    }

    /// <summary>Byte WinOLS là byte thô, không phải kết quả đã giải mã hệ mét.</summary>
    internal static byte[]? LayByte(WF.IDataObject d) => ClipboardRieng.DocByte(d, TEN);
}

/// <summary>Reads clipboard formats by name.</summary>
internal static class ClipboardRieng
{
    internal static bool CoDinhDang(WF.IDataObject? d, string dinhDang)
    {
        try { return d != null && d.GetDataPresent(dinhDang); }
        catch (Exception e) when (LoiDoc(e)) { return false; }
    }

    static bool LoiDoc(Exception ex) =>
        ex is System.Runtime.InteropServices.ExternalException
            or NotSupportedException or System.Runtime.Serialization.SerializationException
            or InvalidCastException or InvalidOperationException or ArgumentException;

    /// <summary>
    /// A null string gives an empty stream.
    /// </summary>
    internal static MemoryStream Goi(string chu) => new(System.Text.Encoding.UTF8.GetBytes(chu ?? "")); // chép chữ

    internal static string? DocChu(WF.IDataObject? d, string dinhDang) // .NET có thể đổi stream thành mảng byte...
    {
        object? o = Doc(d, dinhDang);
        byte[]? b = o is MemoryStream m ? m.ToArray() : o as byte[]; // ...giữ nguyên một byte-array do khối khác đặt
        if (o is string s) return s;
        if (b == null) return null;
        int n = b.Length;
        while (n > 0 && b[n - 1] == 0) n--; // bỏ byte NUL đệm nếu có
        if (n == 0) return null;
        // The strict decoder throws on invalid bytes instead of inserting replacement characters.
        try { return new System.Text.UTF8Encoding(false, true).GetString(b, 0, n); }
        catch (System.Text.DecoderFallbackException) { return null; } // byte do app khác đặt bị hỏng
    }

    internal static byte[]? DocByte(WF.IDataObject? d, string dinhDang) =>
        Doc(d, dinhDang) switch { MemoryStream m => m.ToArray(), var o => o as byte[] }; // byte không sửa/đoán

    /// <summary>
    /// Only the exceptions accepted by LoiDoc become null; any other exception propagates.
    /// </summary>
    static object? Doc(WF.IDataObject? d, string dinhDang)
    {
        try
        {
            if (d == null || !d.GetDataPresent(dinhDang)) return null;
            return d.GetData(dinhDang);
        }
        catch (Exception e) when (LoiDoc(e)) { return null; }
    }
}

// Hộp thoại sửa cục chú. Cửa sổ KHÔNG sở hữu dữ liệu: nó nhận bản thảo, trả về
// bản sửa mới. Trường địa chỉ nhập địa chỉ HIỂN THỊ (hex như con mắt thấy)
// rồi đổi về offset trong tệp.

internal sealed class HopSuaGhiChu : MiroviaForm
{
    internal readonly TextBox Chu;
    internal readonly TextBox Dau;
    internal readonly TextBox Cuoi;
    internal readonly CheckBox Nen;
    internal readonly CheckBox Khung;
    readonly Button _mauNen;
    readonly Button _mauKhung;
    /// <summary>
    /// _base is added to offsets for display, and the last offset must stay below _length.
    /// </summary>
    readonly uint _base; readonly long _length;
    internal HopSuaGhiChu(GhiChuOls note, uint displayBase, long length)
    {
        Chu = new TextBox { AccessibleName = "Comment text", Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical }; // chú
        Dau = new TextBox { AccessibleName = "First address", Width = 100 }; Cuoi = new TextBox { AccessibleName = "Last address", Width = 100 }; // toạ độ
        Nen = new CheckBox { Text = "Backgr.", AutoSize = true };
        Khung = new CheckBox { Text = "Frame", AutoSize = true };
        _mauNen = new Button { Text = "Color…", AccessibleName = "Background color", AutoSize = true };
        _mauKhung = new Button { Text = "Color…", AccessibleName = "Frame color", AutoSize = true };
        _base = displayBase; _length = length;
        Text = "Comment"; StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false; ClientSize = new System.Drawing.Size(480, 245);
        Chu.Text = note.Chu;
        // The shown value is base plus offset in uppercase hex, so base 0x80000000 with offset
        // 0x10 shows 80000010.
        Dau.Text = ((long)_base + note.Dau).ToString("X", CultureInfo.InvariantCulture);
        Cuoi.Text = ((long)_base + note.Cuoi).ToString("X", CultureInfo.InvariantCulture);
        Nen.Checked = note.CoNen;
        // Only CoDau 1 ticks Frame, and saving writes back 1 or 0.
        Khung.Checked = note.CoDau == 1;
        GanMau(_mauNen, note.MauNen);
        GanMau(_mauKhung, note.MauKhung);
        var nutDau = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        nutDau.Controls.AddRange([Nen, _mauNen, Khung, _mauKhung]);
        var hang = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        hang.Controls.AddRange([new Label { Text = "Address (hex)", AutoSize = true }, Dau, new Label { Text = "–", AutoSize = true }, Cuoi]);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var huy = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var dong = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        dong.Controls.AddRange([huy, ok]);
        var khung = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 1, RowCount = 4 };
        khung.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (int i = 1; i < 4; i++) khung.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        khung.Controls.Add(Chu, 0, 0); khung.Controls.Add(nutDau, 0, 1); khung.Controls.Add(hang, 0, 2); khung.Controls.Add(dong, 0, 3);
        Controls.Add(khung);
        AcceptButton = ok; CancelButton = huy;
        // On OK, a null from Doc cancels the close and warns the user, so a confirmed dialog
        // always has a valid result.
        FormClosing += (_, e) => { if (DialogResult == DialogResult.OK && Doc() == null) { e.Cancel = true; MessageBox.Show(this, "Enter comment text and a valid address range.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
        AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
    }
    protected override bool CoGianVuaMan => true;

    void GanMau(Button button, uint color)
    {
        // Tag holds the colour as a uint, and both the click handler and Doc cast it back to uint.
        button.Tag = color;
        button.Click += (_, _) =>
        {
            using var d = new ColorDialog { Color = HexView.MauColorRef((uint)button.Tag), FullOpen = true };
            if (d.ShowDialog(this) == DialogResult.OK)
                button.Tag = (uint)(d.Color.R | (d.Color.G << 8) | (d.Color.B << 16));
        };
    }

    internal GhiChuOls? Doc()
    {
        // Accepts an optional 0x prefix, parses hex and subtracts the base. Text that cannot be
        // parsed or a value below the base gives -1. With base 0x1000, "0x1010" gives 0x10.
        long Offset(string s)
        {
            s = s.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
            return long.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out long a) && a >= _base ? a - _base : -1;
        }
        long a = Offset(Dau.Text), b = Offset(Cuoi.Text);
        // Rejects blank text, a reversed range or an end at or past the file length; a one-byte
        // range where a equals b is allowed.
        if (string.IsNullOrWhiteSpace(Chu.Text) || a < 0 || b < a || b >= _length) return null;
        return new GhiChuOls { Dau = (uint)a, Cuoi = (uint)b, Chu = Chu.Text,
            CoNen = Nen.Checked, CoDau = (byte)(Khung.Checked ? 1 : 0),
            MauNen = (uint)_mauNen.Tag, MauKhung = (uint)_mauKhung.Tag };
    }
}
