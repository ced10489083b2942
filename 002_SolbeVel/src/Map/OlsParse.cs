namespace SolbeVel.Map;

using ada;
using static ada.alq;

/// <summary> Một thư mục trong cây của project. </summary>
public sealed class OlsThuMuc
{
    public string Ten = " ";
    public int Cha = -1, ChiSo;
    public string GhiChu = " ";

    public int IdDungSan;

    public int DoSau;

    /// <summary>Tên hiển thị; thư mục dựng sẵn có tên riêng.</summary>
    public string TenHien => IdDungSan switch
    {
        9000 => qH(),
        9002 => Ry(),
        _ => Ten,
    };

    /// <summary>Đường dẫn từ gốc đến thư mục <paramref name="chiSo"/>; null khi gặp cha không tồn tại hoặc vượt số lượt lên.</summary>
    public static string? DuongDan(IReadOnlyList<OlsThuMuc> cay, int chiSo)
    {
        if (cay == null) return null;
        var parts = new List<string>();
        // Allows at most Count + 1 steps upward, so a cycle in the Cha links ends with null
        // instead of looping forever.
        for (var m = 0; m <= cay.Count; m++)
        {
            // Folders are matched by their ChiSo, not by their position in the list; on duplicates
            // the first one wins.
            var n = (from x in cay where x.ChiSo == chiSo select x).FirstOrDefault();
            if (n == null) return null;
            parts.Add(n.TenHien);
            // Cha == -1 marks the root; the parts were gathered from leaf to root, so they are
            // reversed.
            if (n.Cha == -1) { parts.Reverse(); return string.Join(DA(), parts); }
            chiSo = n.Cha;
        }
        return null;
    }
}

public sealed class OlsHexdump
{
    public uint Goc, DiaChiHien;
    public bool Be, Float;
    public int Cot, CoSo;
    public uint HangConTro, CotConTro;
    public double? VungMin, VungMax;
    public bool? Dynamic;
    public double DoDoi;
    public bool? BoHeSo;
    public bool CoCuaSo;
    public double? PhoiCanhLuu, ZoomZLuu, SanZLuu;
    public uint? MaToiUu3d;

    public int CoO = 1, CheDo = 1;
    public uint BenPhai = 2;

    public int Precision = -1, Leading = -1;
    public double HeSo = 1, ZoomX = 1, ZoomY = 1;
    public bool LuoiPhu = true, LuoiPhu3d = true, NoiDiem = true;
    public double XoayLuu = 300;
    public bool Huong3dMacDinh = true;

    /// <summary>
    /// Only version 303 and later carry the 3D row count.
    /// </summary>
    public static bool CoOSoHang3d(uint phienBan) => phienBan >= 303u;

    public double Rot3d => ((XoayLuu + 90) % 360 + 360) % 360;

    public bool ChuaMo3dLuu, ChuToiUuLucMo;
    public int? SoHang3d;
}
