using System.Drawing.Printing;

namespace SolbeVel.Map;

/// <summary>What a text printout covers.</summary>
internal enum VungIn { TatCa, Trang, VungChon, ManHinh, DiaChi }

/// <summary>The print options (Print / Print preview), kept for the next print.</summary>
internal sealed class TuyChonIn
{
    /// <summary>The three optional header lines (with placeholders) and whether each is printed.</summary>
    internal bool[] Dong = [true, true, false];
    internal string[] ChuDong = ["%NAME%", "%FN%", ""];
    internal bool DongDauDuAn, Mau, KhacBiet, Logo;
    internal string? DuongLogo;
    /// <summary>Logo size on paper, mm.</summary>
    internal double LogoRong = 40, LogoCao = 15;
    internal VungIn Vung = VungIn.TatCa;
    internal int TrangTu = 1, TrangDen = 1;
    internal string DiaChiTu = "0", DiaChiDen = "0";
    /// <summary>Row lines of the 2D view; null until chosen (then it follows the view).</summary>
    internal bool? DauHang;
    /// <summary>Text size in percent.</summary>
    internal int Zoom = 100;
    internal Margins Le = new(40, 40, 40, 40);

    /// <summary>An independent copy (arrays and margins copied too).</summary>
    internal TuyChonIn SaoChep()
    {
        var t = (TuyChonIn)MemberwiseClone();
        t.Dong = (bool[])Dong.Clone();
        t.ChuDong = (string[])ChuDong.Clone();
        t.Le = (Margins)Le.Clone();
        return t;
    }
}
