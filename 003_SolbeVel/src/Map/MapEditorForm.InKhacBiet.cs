using SolbeVel.SoSanh;

namespace SolbeVel.Map;

// Printing the differences list, and the 3D surface marks of a table edit.
internal sealed partial class MapEditorForm : Form
{
    /// <summary>Whether the Differences window is open.</summary>
    private bool KhacBietDangMo => _khacBiet is { IsDisposed: false };

    /// <summary>Decimals of float cells in the differences, or null for integer cells.</summary>
    private int? LeSoThucKhacBiet => _hex is { SoThuc: true } ? _hex.LeSoThucHien : null;

    /// <summary>The number base of the differences: as the hexdump shows its cells.</summary>
    private CuaSoKhacBiet.CoSo CoSoKhacBiet => _hex is { HexBase: true } ? CuaSoKhacBiet.CoSo.Hex : CuaSoKhacBiet.CoSo.ThapPhan;

    /// <summary>The cell width the differences are listed in: the hexdump's, where it is 1, 2 or 4 bytes.</summary>
    private int CoOKhacBiet => _hex.Elem is 1 or 2 or 4 ? _hex.Elem : 1;

    /// <summary>The differences to print: the rows of the open Differences window, or else the
    /// whole hexdump against the reference; with the scope line, map, cell width and decimals.</summary>
    private (List<DongKhacBiet> ds, string? pham, OlsMap? map, int coO, int? leSoThuc) DocKhacBiet(CuaSoKhacBiet? k)
    {
        var map = _page != 0 ? _cur : null;
        if (k != null)
        {
            string pham = k.PhamViChon switch
            {
                CuaSoKhacBiet.PhamVi.VungDangThay => "Range: the visible area",
                CuaSoKhacBiet.PhamVi.VungChon => "Range: the selection",
                _ => "Range: hexdump and maps",
            };
            return (k.Hang.ToList(), pham + " · " + KhacBiet.TieuDe(_moc), map, k.CoO, LeSoThucKhacBiet);
        }
        int coO = CoOKhacBiet;
        var ds = KhacBiet.Bang(Moc, _pr!.Image, 0, KhacBiet.MAC_DINH_MAX, 0, coO, _hex.Be, _hex.Signed, 0, 0, _hex.SoThuc);
        return (ds, "Range: the whole hexdump · " + KhacBiet.TieuDe(_moc), map, coO, LeSoThucKhacBiet);
    }

    /// <summary>The printed columns of one difference row.</summary>
    private string[] HangBang(DongKhacBiet d, CuaSoKhacBiet.CoSo coSo, uint nen)
        => CuaSoKhacBiet.Dong(d, nen, coSo, LeSoThucKhacBiet, d.CoO);

    /// <summary>A differences row for the print: number, cells and, with <paramref name="mau"/> set,
    /// the change columns coloured by the sign of the change.</summary>
    private static (string Dao, string[] O, int[] VungO, string Dau) BangKhacBiet(string[] o, int mau)
        => TachHangTieuDe(o, mau == 0 || o.Length < 5 ? 0 : o[4].TrimStart().StartsWith("-") ? -1 : 1);

    /// <summary>A fingerprint of the open map's values before an edit over <paramref name="chay"/>
    /// (0 when it runs over no cell).</summary>
    private uint MatXong3DVungChay(List<(int r, int c)> chay) => chay.Count == 0 ? 0 : DauVetBang();

    private uint DauVetBang()
    {
        uint h = 2166136261;
        if (_vals != null) foreach (double v in _vals) foreach (byte b in BitConverter.GetBytes(v)) h = (h ^ b) * 16777619;
        return h;
    }

    /// <summary>After the edit: the 3D surface is marked stale when the values changed, and the
    /// change is logged when <paramref name="bao"/> is set.</summary>
    private void DanhDauHienTai3DBan(string nhan, uint truoc, bool bao)
    {
        if (truoc == 0 || DauVetBang() == truoc) return;
        _stale3d = true;
        if (bao) _wb.Log(nhan + ": the 3D view of \"" + _cur?.Name + "\" follows the new values.");
    }

    /// <summary>Draws the open map's 3D surface again when it is shown (always with
    /// <paramref name="rebuild"/>, else only when stale).</summary>
    private void VeMat3DBan(bool rebuild = false)
    {
        if (_cur == null || !MatDangHien || !(rebuild || _stale3d)) return;
        _s3d.SetMap(_cur, _vals, GocMapDangLam(), MienMocDoThi);
        _stale3d = false;
        DatConTroLat(null);
    }
}
