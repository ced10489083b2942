namespace SolbeVel.Map;

/// <summary>Cách chuyển giá trị sang dự án kia; số khớp <see cref="LuaChonChuyen.Kieu"/>.</summary>
internal enum KieuChuyen
{
    /// <summary>Absolute: byte copy (each cell, or only the changed ones).</summary>
    ByteMoiO = 0,
    /// <summary>The source's change against its Original is added.</summary>
    SoGiaTang = 1,
    /// <summary>The target is scaled by the source's ratio to its Original.</summary>
    PhanTram = 2,
}

/// <summary>Cách tìm vùng khớp trên thanh nối; giá trị 0..6 là chỉ số nút.</summary>
internal enum KieuTim
{
    QuanhConTro,
    QuanhConTroTrongMap,
    VungChon,
    VungChonTrongMap,
    Map,
    CungId,
    CungTen,
}

/// <summary>Câu trả lời của hộp hỏi trùng (Yes / No / Skip / All yes / All no / Cancel).</summary>
internal enum TraLoiTrung
{
    Co,
    Khong,
    BoQua,
    CoHet,
    KhongHet,
    Huy,
}
