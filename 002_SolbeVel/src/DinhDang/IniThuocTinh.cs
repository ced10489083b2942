namespace SolbeVel.DinhDang;

/// Xuất thuộc tính ra văn bản dạng INI (Latin-1).
internal static class IniThuocTinh
{
    /// Thứ tự các khóa khi xuất.
    public static readonly string[] ThuTu = new[]
    {
         ada.alq.FT() ,
         ada.alq.Ft() ,
         ada.alq.FU() , ada.alq.Fu() ,
         ada.alq.FV() , ada.alq.Fv() ,
         ada.alq.FW() , ada.alq.Fw() ,
         ada.alq.FX() , ada.alq.Fx() ,
         ada.alq.FR() ,
         ada.alq.FY() , ada.alq.Fy() , ada.alq.FZ() , ada.alq.Fz() ,
         ada.alq.fA() , ada.alq.fa() , ada.alq.fB() , ada.alq.fb() , ada.alq.fC() ,
         ada.alq.fc() , ada.alq.fD() , ada.alq.fd() , ada.alq.fE() , ada.alq.fe() ,
         ada.alq.fF() , ada.alq.ff() , ada.alq.fG() , ada.alq.fg() , ada.alq.fH() ,
         ada.alq.Fr() , ada.alq.fh() , ada.alq.fI() ,
    };

    /// Ghi từng khóa theo thứ tự ThuTu; khóa phiên bản lấy giá trị <paramref name="versionComment"/>. Mã hóa Latin-1.
    public static byte[] Xuat(SolbeVel.Map.OlsThuocTinh tt, string versionComment)
    {
        if (tt == null) throw new ArgumentNullException(ada.alq.FQ() );
        // The builder starts with fixed leading text before any key is written.
        var nh = new System.Text.StringBuilder(ada.alq.Fq() );
        foreach (string khoa in ThuTu)
        {
            // This key expands into numbered keys starting at 1, one for each Userdef element.
            if (khoa == ada.alq.FR() )
            {
                // Userdef is assumed non-null here; a null value throws.
                for (int i = 0; i < tt.Userdef!.Length; i++)
                    dat(nh, ada.alq.FR() + (i + 1), tt.Userdef[i]);
            }
            else
                dat(nh, khoa, khoa == ada.alq.Fr() ? versionComment : tt.TheoKhoaIni(khoa));
        }
        // Latin-1 cannot hold characters above U+00FF; the .NET encoder replaces them with '?'.
        return System.Text.Encoding.Latin1.GetBytes(nh.ToString());
    }

    /// Bỏ qua giá trị rỗng; giá trị bị cắt tại ký tự '\0' đầu tiên.
    private static void dat(System.Text.StringBuilder nh, string khoa, string? tri)
    {
        // Text after the first NUL is discarded, as if it were a fixed-size C string.
        int loc = tri?.IndexOf('\0') ?? -1;
        if (loc >= 0) tri = tri![..loc];
        // Empty or null values omit the key line entirely.
        if (string.IsNullOrEmpty(tri)) return;
        // Keys are padded to 20 characters so the values line up in a column.
        nh.Append(khoa.PadRight(20)).Append(ada.alq.FS() ).Append(tri.Replace(ada.alq.CT() , ada.alq.Fs() )).Append(ada.alq.CT() );
    }
}
