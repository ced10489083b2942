namespace SolbeVel.DinhDang;

/// <summary>Một bản ghi dữ liệu của file HEX/S-record và các mảnh của nó trong ảnh.</summary>
internal sealed class BanGhiDuLieu
{
    /// <summary>Vị trí chữ số hex đầu tiên của phần dữ liệu trong file gốc.</summary>
    public int ViTriHexDuLieu;
    public int SoByte;

    /// <summary>Các byte đầu bản ghi (độ dài, địa chỉ, loại) dùng tính lại checksum.</summary>
    public byte[] DauBanGhi = Array.Empty<byte>();
    public bool ChuThuong;
    public ulong DiaChi;

    /// <summary>Chỉ số bản ghi mở rộng đang áp dụng, -1 nếu chưa có.</summary>
    public int MoRong = -1;

    /// <summary>Các mảnh đã chép vào ảnh: vị trí trong ảnh, vị trí trong bản ghi, độ dài.</summary>
    public readonly List<(long Adr, int Trong, int Dai)> Manh = new();
}

/// <summary>Bản ghi mở rộng địa chỉ của Intel HEX (loại 02 hoặc 04).</summary>
internal sealed class BanGhiMoRong
{
    public int ViTriHexDuLieu;
    public byte[] DauBanGhi = Array.Empty<byte>();
    public int Loai;
    public int GiaTri;
    public bool ChuThuong;
}

/// <summary>
/// Một dòng trong khuôn của file gốc. Kieu: 'r' dòng rác đầu (Chu), 'x' bản ghi mở rộng và 'd'
/// bản ghi dữ liệu (ChiSo), '0' tiêu đề S0 (DiaChi, DuLieu), '7' kết thúc S7.
/// </summary>
internal sealed class MucKhuon
{
    public char Kieu;
    public int ChiSo;
    public string Chu = "";
    public uint DiaChi;
    public byte[] DuLieu = Array.Empty<byte>();
}

/// <summary>Kết quả ghi: nội dung file mới, số dòng đã sửa và các byte đổi mà không bản ghi nào phủ.</summary>
internal sealed class KetQuaGhi
{
    public byte[] NoiDung = Array.Empty<byte>();
    public int SoDongDaSua;
    public int SoByteNgoaiVungPhu;

    /// <summary>Vị trí byte đổi đầu tiên nằm ngoài vùng phủ, -1 nếu không có.</summary>
    public long ByteNgoaiDauTien = -1;
}

/// <summary>File không đúng định dạng hoặc không ghi được theo định dạng.</summary>
internal sealed class LoiDinhDang : Exception
{
    public LoiDinhDang(string thongBao) : base(thongBao) { }
}
