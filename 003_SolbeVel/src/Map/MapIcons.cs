using System.Runtime.CompilerServices;

namespace SolbeVel.Map;

/// <summary>
/// Biểu tượng của menu, nút công cụ và cây map. Mỗi hình lấy từ <see cref="MiroviaIcons.Draw"/> theo
/// đúng tên thành viên; phần vẽ ra ảnh (Raster, GanHinh, …) ở MapIcons.Anh.cs.
/// </summary>
internal static partial class MapIcons
{
    // The member name is the artwork key, so a parameterless icon is one line below.
    private static Luoi Ve([CallerMemberName] string ten = "") => MiroviaIcons.Draw(ten);

    /// <summary>
    /// Each method name is passed to Draw as its artwork key, so renaming a method changes the key
    /// it asks for.
    /// </summary>
    internal static Luoi BangKhacBiet() => Ve();
    internal static Luoi BanhRang() => Ve();
    internal static Luoi BaTrangThaiCs() => Ve();
    internal static Luoi BongDen() => Ve();
    internal static Luoi CapNhatDangKy() => Ve();
    internal static Luoi CapNhatDuAn() => Ve();
    internal static Luoi Cat() => Ve();
    internal static Luoi CauHinh() => Ve();
    internal static Luoi CayMapSelection() => Ve();
    internal static Luoi Chep() => Ve();
    internal static Luoi ChonClient() => Ve();
    internal static Luoi ChonCot() => Ve();
    internal static Luoi ChonHang() => Ve();
    internal static Luoi ChonManHinh() => Ve();
    internal static Luoi ChonO() => Ve();
    internal static Luoi ChonRaMap() => Ve();
    internal static Luoi ChuAb() => Ve();
    internal static Luoi CoDau() => Ve();
    internal static Luoi CoMau() => Ve();
    internal static Luoi CongMot() => Ve();
    internal static Luoi Dan() => Ve();
    internal static Luoi DanhDauMap() => Ve();
    internal static Luoi DaoChonManHinh() => Ve();
    internal static Luoi DauMoc() => Ve();
    internal static Luoi Delta() => Ve();
    internal static Luoi DiToi() => Ve();
    internal static Luoi DoMap() => Ve();
    internal static Luoi DoiTheoSua() => Ve();
    internal static Luoi DoiTuongDoi() => Ve();
    internal static Luoi DoiTuyetDoi() => Ve();
    internal static Luoi DongBoConTro() => Ve();
    internal static Luoi DongBoMayKhac() => Ve();
    internal static Luoi GhiChu() => Ve();
    internal static Luoi GiaiPhap() => Ve();
    internal static Luoi GuiMail() => Ve();
    internal static Luoi HoSoTruc() => Ve();
    internal static Luoi HoTroChonMap() => Ve();
    internal static Luoi HoanDuong() => Ve();
    internal static Luoi KetNoiCuaSo() => Ve();
    internal static Luoi KichBan() => Ve();
    internal static Luoi KinhLup() => Ve();
    internal static Luoi KyHexdump() => Ve();
    internal static Luoi LocBit() => Ve();
    internal static Luoi LocBitHex() => Ve();
    internal static Luoi LocCo() => Ve();
    internal static Luoi LocDau() => Ve();
    internal static Luoi LocDauCo() => Ve();
    internal static Luoi LocDauGhiChu() => Ve();
    internal static Luoi LocDauKhong() => Ve();
    internal static Luoi LocDauKhongGhiChu() => Ve();
    internal static Luoi LocDoi() => Ve();
    internal static Luoi LocDoiCo() => Ve();
    internal static Luoi LocDoiKhong() => Ve();
    internal static Luoi LocNoiDung() => Ve();
    internal static Luoi LocTrung() => Ve();
    internal static Luoi LocTrungAn() => Ve();
    internal static Luoi LocTrungChi() => Ve();
    internal static Luoi LocTruong() => Ve();
    internal static Luoi Luu() => Ve();
    internal static Luoi LuuVungChon() => Ve();
    internal static Luoi ManHinhCoDien() => Ve();
    internal static Luoi MayTinh() => Ve();
    internal static Luoi Mo() => Ve();
    internal static Luoi MoVersion() => Ve();
    internal static Luoi Moc() => Ve();
    internal static Luoi NenBitmap() => Ve();
    internal static Luoi NhanMot() => Ve();
    internal static Luoi NhapFile() => Ve();
    internal static Luoi NhapThayDoi() => Ve();
    internal static Luoi OSuaTaiCho() => Ve();
    internal static Luoi Org() => Ve();
    internal static Luoi OrgOrg() => Ve();
    internal static Luoi PhanTram() => Ve();
    internal static Luoi SachTroGiup() => Ve();
    internal static Luoi Tab2d() => Ve();
    internal static Luoi Tab3d() => Ve();
    internal static Luoi TabLat() => Ve();
    internal static Luoi TabText() => Ve();
    internal static Luoi TaiVungChon() => Ve();
    internal static Luoi ThongTin() => Ve();
    internal static Luoi ThuocTinh() => Ve();
    internal static Luoi ThuocTinhDuAn() => Ve();
    internal static Luoi ThuocTinhVersion() => Ve();
    internal static Luoi Ti11() => Ve();
    internal static Luoi Tim() => Ve();
    internal static Luoi TimChecksumOnline() => Ve();
    internal static Luoi TimDuAnGiong() => Ve();
    internal static Luoi TimTrung() => Ve();
    internal static Luoi TimVungChon() => Ve();
    internal static Luoi ToiUuDai() => Ve();
    internal static Luoi TongKiem() => Ve();
    internal static Luoi TongQuan() => Ve();
    internal static Luoi TrangMoi() => Ve();
    internal static Luoi TroGiupDay() => Ve();
    internal static Luoi TroLyAI() => Ve();
    internal static Luoi TruMot() => Ve();
    internal static Luoi VePlugin() => Ve();
    internal static Luoi VersionGoc() => Ve();
    internal static Luoi VersionSua() => Ve();
    internal static Luoi XemTruoc() => Ve();
    internal static Luoi XemTruocIn() => Ve();
    internal static Luoi Xoa() => Ve();
    internal static Luoi XoaChuThich() => Ve();
    internal static Luoi XuatFile() => Ve();

    // Icons with a value: the value picks the form (see MiroviaIcons.Draw for each key).
    /// <summary>Hình theo nhãn lệnh (menu, thẻ, nút); nhãn null cho hình mặc định.</summary>
    internal static Luoi ChucNang(string? ten) => MiroviaIcons.Command(ten ?? "");
    /// <summary>
    /// nameof ties the key to the method name, as Ve does. A rename changes the key and must be
    /// matched in MiroviaIcons.
    /// </summary>
    internal static Luoi CoSo(string chu) => MiroviaIcons.Draw(nameof(CoSo), chu);
    /// <summary>soByte chấm sáng trên bốn chấm, kèm chữ (ví dụ "16", "Fl.").</summary>
    internal static Luoi DoRong(int soByte, string chu) => MiroviaIcons.Draw(nameof(DoRong), soByte, chu);
    /// <summary>
    /// The level picks the form of the icon; the same key serves every level.
    /// </summary>
    internal static Luoi LocBitBat(int muc) => MiroviaIcons.Draw(nameof(LocBitBat), muc);
    internal static Luoi LocCoBat(int muc) => MiroviaIcons.Draw(nameof(LocCoBat), muc);
    /// <summary>
    /// The flag picks the direction; several commands below reuse this one key.
    /// </summary>
    internal static Luoi TamGiac(bool phai) => MiroviaIcons.Draw(nameof(TamGiac), phai);
    internal static Luoi TamGiacDoi(bool phai) => MiroviaIcons.Draw(nameof(TamGiacDoi), phai);
    internal static Luoi NoiDiemToMat(bool ba) => MiroviaIcons.Draw(nameof(NoiDiemToMat), ba);
    internal static Luoi DuongPhu(bool ba) => MiroviaIcons.Draw(nameof(DuongPhu), ba);
    internal static Luoi ThuTuByte(bool be) => MiroviaIcons.Draw(nameof(ThuTuByte), be);
    internal static Luoi PhongTo(bool to) => MiroviaIcons.Draw(nameof(PhongTo), to);
    internal static Luoi BenPhaiHinh(BenPhai kieu) => MiroviaIcons.Draw(nameof(BenPhaiHinh), kieu);

    // One form of a two-way icon; the menu passes these as factories (() => MapIcons.HoanTac).
    internal static Luoi HoanTac => MiroviaIcons.Draw(nameof(HoanTac), false);
    /// <summary>
    /// Redo has no key of its own: it is the HoanTac artwork with the flag set to true. These
    /// properties draw anew on every access; nothing is cached here.
    /// </summary>
    internal static Luoi LamLai => MiroviaIcons.Draw(nameof(HoanTac), true);
    internal static Luoi ThuNho => PhongTo(false);
    /// <summary>
    /// Find next and next map share the same right-pointing triangle, and the previous ones share
    /// the left, so they look alike.
    /// </summary>
    internal static Luoi TimTiep => TamGiac(true);
    internal static Luoi TimLui => TamGiac(false);
    internal static Luoi MapSau => TamGiac(true);
    internal static Luoi MapTruoc => TamGiac(false);
    /// <summary>
    /// These keys are literal strings, not member names, so they must match Draw's keys exactly.
    /// Each pair differs only by the flag.
    /// </summary>
    internal static Luoi DauSau => MiroviaIcons.Draw("DauMocDi", true);
    internal static Luoi DauTruoc => MiroviaIcons.Draw("DauMocDi", false);
    internal static Luoi GhiChuSau => MiroviaIcons.Draw("ChuThichDi", true);
    internal static Luoi GhiChuTruoc => MiroviaIcons.Draw("ChuThichDi", false);
    internal static Luoi DauChonBatDau => MiroviaIcons.Draw("MocVungChon", false);
    internal static Luoi DauChonKetThuc => MiroviaIcons.Draw("MocVungChon", true);
    // The View menu items act on the 2d view, so they show the 2d forms.
    internal static Luoi NoiMat => NoiDiemToMat(false);
    /// <summary>
    /// The property has the same name as its type Luoi; C# tells them apart by context.
    /// </summary>
    internal static Luoi Luoi => DuongPhu(false);

    /// <summary>Font chữ số cỡ vừa 4x7 ('#' là điểm vẽ) cho Luoi.Chu.</summary>
    internal static readonly IReadOnlyDictionary<char, string[]> Vua = new Dictionary<char, string[]>
    {
        ['0'] = [".##.", "#..#", "#..#", "#..#", "#..#", "#..#", ".##."],
        ['1'] = [".#..", "##..", ".#..", ".#..", ".#..", ".#..", "###."],
        ['2'] = [".##.", "#..#", "...#", "..#.", ".#..", "#...", "####"],
        ['3'] = ["###.", "...#", "...#", ".##.", "...#", "...#", "###."],
        ['4'] = ["#..#", "#..#", "#..#", "####", "...#", "...#", "...#"],
        ['5'] = ["####", "#...", "#...", "###.", "...#", "...#", "###."],
        ['6'] = [".##.", "#...", "#...", "###.", "#..#", "#..#", ".##."],
        ['7'] = ["####", "...#", "..#.", "..#.", ".#..", ".#..", ".#.."],
        ['8'] = [".##.", "#..#", "#..#", ".##.", "#..#", "#..#", ".##."],
        ['9'] = [".##.", "#..#", "#..#", ".###", "...#", "...#", ".##."],
    };
}
