namespace SolbeVel.Map;

/// <summary>What one command-line command is.</summary>
internal enum LoaiLenhDong { Loi, ChuaCo, Nhay, NhayTuongDoi, Chon, Tinh, Chu }

/// <summary>The shape of a hexdump selection for Selection -> Map.</summary>
internal enum KieuVungK { MotO, MotHang, TronHang, Thang, ChuNhatHep, KhongLienMach }
