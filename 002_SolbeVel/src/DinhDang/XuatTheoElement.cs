using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ada;

namespace SolbeVel.DinhDang;

/// <summary>
/// Phần tính toán chung của "xuất theo element" — dùng chung cho cả Motorola S-record, Intel-Hex lẫn ca giống nhập.
/// Không động chạm file / hộp thoại: cho ra phạm vi tuyệt đối trong ảnh memin, địa chỉ bắt đầu nên ghi vào file, và giải
/// thích vì sao từng ô không dùng được.
/// </summary>
internal sealed class XuatTheoElement
{
    /// <summary>Câu cảnh báo cần hỏi xác nhận khi chọn chung nhiều element.</summary>
    internal const string CAU_CANH_BAO = "Warning: This will export all element contents one after the other. Address gaps are ignored.";

    /// <summary>Câu chặn khi ghi Intel-Hex / Motorola-Hex mà bảng element không đọc được — không còn địa chỉ để ghi.</summary>
    internal const string CAU_KHONG_BANG = "Intel-Hex / Motorola-Hex: the element table of this project could not be read, so the addresses of the export are unknown. Nothing written — Binary file works.";

    /// <summary>Số byte của ảnh memin.</summary>
    public long CoAnh { get; private set; }

    /// <summary>Chỉ có một element trên lưới.</summary>
    public bool MotElement { get; private set; }

    /// <summary>Địa chỉ hiển thị của element đó (chỉ có nghĩa lúc <see cref="MotElement"/>).</summary>
    public uint NenMot { get; private set; }

    /// <summary>Element đang chọn, null nếu không chọn hoặc phải xuất hết.</summary>
    public Element ElementChon { get; private set; }

    /// <summary>Có một nhóm element đang chọn hay không.</summary>
    public bool CoNhomChon => ElementChon != null;

    /// <summary>Lý do nút "Full" không dùng được, null nếu dùng được.</summary>
    public string LyDoKhongDiaChi { get; private set; }

    /// <summary>Lý do ứng với khoảng chọn của nhóm đang chọn, null nếu dùng được.</summary>
    public string LyDoKhongDiaChiElement { get; private set; }

    /// <summary>Lý do nút "Only data in selected element" không dùng được, null nếu dùng được.</summary>
    public string LyDoKhongElement { get; private set; }

    /// <summary>Các element phần cứng không nối liền nhau về offset hiển thị.</summary>
    public bool CanhBaoNoiTiep { get; private set; }

    private static string ChuoiSo(long so)
    {
        return so.ToString(alq.Q(), CultureInfo.InvariantCulture);
    }

    private static string CauKhongTronAnh(string use, long tu, long den)
    {
        return alq.go() + ((use == null) ? alq.F() : (alq.gP() + use + alq.gp())) + alq.gQ() + ChuoiSo(tu) + alq.gq() + ChuoiSo(den) + alq.gR();
    }

    private static string CauLechCpu(Element e)
    {
        return alq.gr() + e.Use + alq.gS() + ChuoiSo(e.DisplayOffset) + alq.gs() + ((e.CpuOffset == uint.MaxValue) ? alq.gT() : ChuoiSo(e.CpuOffset)) + alq.gt();
    }

    private static string CauNgoaiAnh(Element e)
    {
        return alq.gU() + e.Use + alq.ED() + ChuoiSo(e.From) + alq.gq() + ChuoiSo(e.To) + alq.gu();
    }

    /// <summary>Chế độ chỉ một element, chọn được một phần hay xuất hết đều xuất một khối (SREC và địa chỉ cơ sở).</summary>
    internal static XuatTheoElement MotKhoi(long coAnh, uint nen)
    {
        return new XuatTheoElement
        {
            CoAnh = coAnh,
            MotElement = true,
            NenMot = nen
        };
    }

    /// <summary>
    /// Chế độ địa chỉ thật của Intel/Motorola-Hex.
    /// <paramref name="soElement"/>: -1 là không bắt được bảng, 0 là có bảng mà rỗng, 1 là đúng một dòng, > 1 là nhiều element.
    /// <paramref name="khoangDau"/> là khoảng xuất mặc định — chỉ để nhận ra ảnh hiển thị một khối cho cả ảnh.
    /// </summary>
    internal static XuatTheoElement Lap(IReadOnlyList<Element> el, string lamViec, long coAnh, int soElement, (long dau, long cuoi)? khoangDau, uint nenHien)
    {
        XuatTheoElement kq = new XuatTheoElement
        {
            CoAnh = coAnh
        };
        if (el == null || el.Count == 0)
        {
            // A negative soElement means no table was read, so real addresses are unknown and the
            // whole-image export is blocked.
            if (soElement < 0)
            {
                kq.LyDoKhongDiaChi = alq.gV();
                return kq;
            }
            kq.MotElement = soElement <= 1;
            if (kq.MotElement)
            {
                kq.NenMot = nenHien;
                if (soElement == 1)
                {
                    if (!khoangDau.HasValue)
                    {
                        kq.LyDoKhongDiaChi = alq.gV();
                    }
                    else if (khoangDau.Value.dau != 0L || (khoangDau.Value.cuoi != coAnh - 1 && khoangDau.Value.cuoi != coAnh))
                    {
                        kq.LyDoKhongDiaChi = CauKhongTronAnh(null, khoangDau.Value.dau, khoangDau.Value.cuoi);
                    }
                }
            }
            return kq;
        }
        kq.MotElement = el.Count == 1;
        if (kq.MotElement)
        {
            Element elMot = el[0];
            kq.NenMot = elMot.DisplayOffset;
            // A single element can give addresses for the whole image only if it covers the image
            // exactly.
            if (elMot.From != 0L || elMot.Size != coAnh)
            {
                kq.LyDoKhongDiaChi = CauKhongTronAnh(elMot.Use, elMot.From, elMot.To);
            }
            else if (elMot.DisplayOffset != 0 && elMot.CpuOffset != elMot.DisplayOffset)
            {
                kq.LyDoKhongDiaChi = CauLechCpu(elMot);
            }
        }
        List<Element> chon = el.Where((Element x) => x.Use == lamViec).ToList();
        if (chon.Count == 1)
        {
            Element elChon = chon[0];
            // An element that already covers the whole image at display 0 is the same as a full
            // export, so it is not stored as a selection.
            if (elChon.From != 0L || elChon.Size != coAnh || elChon.DisplayOffset != 0)
            {
                kq.ElementChon = elChon;
                if (elChon.From < 0 || elChon.From + elChon.Size > coAnh)
                {
                    kq.LyDoKhongElement = CauNgoaiAnh(elChon);
                }
                else if (kq.MotElement)
                {
                    // With a single element, the selected range inherits the reason why the whole
                    // image cannot be addressed.
                    kq.LyDoKhongDiaChiElement = kq.LyDoKhongDiaChi;
                }
                else if (elChon.DisplayOffset != elChon.CpuOffset)
                {
                    kq.LyDoKhongDiaChiElement = CauLechCpu(elChon);
                }
            }
        }
        List<Element> phanCung = (from x in el
            where x.Hardware
            orderby x.From
            select x).ToList();
        // Hardware elements are sorted by image position; a gap in display offsets between
        // neighbours triggers the warning shown before exporting them one after another.
        for (int i = 1; i < phanCung.Count; i++)
        {
            if ((ulong)(phanCung[i - 1].DisplayOffset + phanCung[i - 1].Size) != phanCung[i].DisplayOffset)
            {
                kq.CanhBaoNoiTiep = true;
                break;
            }
        }
        return kq;
    }

    /// <summary>Khoảng hợp lệ của ô From/To: cả ảnh khi xuất hết hoặc không có element chọn, ngược lại là khoảng hiển thị của element.</summary>
    public (long min, long max) MinMax(bool chiElement)
    {
        if (!chiElement || ElementChon == null)
        {
            return (0L, Math.Max(0L, CoAnh - 1L));
        }
        ulong displayOffset = ElementChon.DisplayOffset;
        // The range is given in display addresses, not image positions; Khoang maps it back
        // through From.
        return ((long)displayOffset, (long)displayOffset + ElementChon.Size - 1L);
    }

    /// <summary>
    /// Phạm vi được xuất (vị trí bắt đầu trong ảnh memin và số byte). Ném <see cref="T:SolbeVel.DinhDang.LoiDinhDang" />
    /// đúng thông điệp phải báo khi không xuất được.
    /// </summary>
    public (long dau, long dai) Khoang(bool chiElement, long? tu, long? den)
    {
        if (!chiElement)
        {
            return VanBan.KhoangXuat(CoAnh, tu, den);
        }
        if (ElementChon == null)
        {
            throw new LoiDinhDang(alq.gv());
        }
        if (LyDoKhongElement != null)
        {
            throw new LoiDinhDang(LyDoKhongElement);
        }
        var (min, max) = MinMax(chiElement: true);
        long tuThuc = tu ?? min;
        long denThuc = den ?? max;
        if (tuThuc < min || tuThuc > max || denThuc < min || denThuc > max || tuThuc > denThuc)
        {
            throw new LoiDinhDang(alq.gW() + ChuoiSo(tuThuc) + alq.gw() + ChuoiSo(denThuc) + alq.gX() + ElementChon.Use + alq.gx() + ChuoiSo(min) + alq.gY() + ChuoiSo(max) + alq.gy());
        }
        // A display address is mapped to an image position, e.g. display 0x4000..0x40FF with From
        // 0x200 and tu 0x4010 gives start 0x210.
        return (ElementChon.From + (tuThuc - min), denThuc - tuThuc + 1);
    }

    /// <summary>Địa chỉ bắt đầu đưa vào file: theo địa chỉ hiển thị của element/khối, hoặc <paramref name="offset"/> nhập vào.</summary>
    public ulong DiaChiDau(bool chiElement, long dau, uint offset)
    {
        // With several elements, a per-element export takes its address from that element.
        // Single-element mode falls through to the whole-image rules.
        if (chiElement && !MotElement)
        {
            if (ElementChon == null)
            {
                throw new LoiDinhDang(alq.gv());
            }
            if (LyDoKhongElement != null)
            {
                throw new LoiDinhDang(LyDoKhongElement);
            }
            if (LyDoKhongDiaChiElement != null)
            {
                throw new LoiDinhDang(LyDoKhongDiaChiElement);
            }
            return ElementChon.DisplayOffset + (ulong)(dau - ElementChon.From) + offset;
        }
        if (LyDoKhongDiaChi != null)
        {
            throw new LoiDinhDang(LyDoKhongDiaChi);
        }
        if (MotElement)
        {
            // For a single block a nonzero offset replaces the address; otherwise the address is
            // the block's display base plus the position.
            return (offset != 0) ? offset : NenMot + (ulong)dau;
        }
        // With several elements and a whole-image export, the offset entered by the user is the
        // only start address.
        return offset;
    }
}
