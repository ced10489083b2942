/*
 * Holds the options for exporting the map list: a selection, a set of chosen positions, and flags,
 * eight of which start enabled.
 */
using System.Collections.Generic;
using SolbeVel.Map;

namespace SolbeVel.DinhDang;

/// <summary>
/// Tùy chọn cho danh sách Map.
/// </summary>
internal sealed class TuyChonDanhSachMap {
    public MapXuatDanhSach Chon;
    public bool CaTiemNang;
    public bool Id;
    public bool ChuThich;
    public bool TatCaCot;
    public bool DoiTruc2dNguoc;
    public bool DiaChiCpu;
    public bool DiaChiHex;
    public bool DoiGiaTri2dNguoc;
    public ISet<int> ViTriDaChon;

    /// <summary>
    /// MemberwiseClone copies fields shallowly, so the copy shares the same ViTriDaChon set.
    /// </summary>
    public TuyChonDanhSachMap SaoChep() => (TuyChonDanhSachMap)MemberwiseClone();

    public bool MotGiaTri = true;
    public bool MotChieu = true;
    public bool HaiChieu = true;
    public bool DiaChi = true;
    public bool Ten = true;
    public bool Co = true;
    public bool DiaChiTho = true;
    public bool GiaTri = true;
}
