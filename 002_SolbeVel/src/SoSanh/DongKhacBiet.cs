/*
 * Holds one cell's value in two images, derives its absolute and percentage change, and formats
 * them as a line with the address and both values in hex.
 */
namespace SolbeVel.SoSanh;

/// <summary>Chênh lệch giá trị tại một ô giữa 2 ảnh.</summary>
sealed class DongKhacBiet
{
    public int So;                     // chỉ số 0..n-1
    public int DiaChi;
    public double Goc, BanXem;
    public int CoO = 1;
    public int Bit = -1;
    public double Chenh        => BanXem - Goc;
    public double ChenhPhanTram
    {
        get
        {
            // A zero original makes the percentage undefined, so the sign of the new value picks
            // the result: 0→5 gives 100, 0→-3 gives -100, and 0→0 gives 0.
            if (Goc == 0) return BanXem == 0 ? 0 : (BanXem > 0 ? 100 : -100);
            return (BanXem - Goc) / Goc * 100.0;
        }
    }
    public override string ToString()
        => $"{So}, {DiaChi:X}, {(long)Goc:X}, {(long)BanXem:X}, {Chenh:F1}, {ChenhPhanTram:F1}%)";
}
