using SolbeVel.DinhDang;

namespace SolbeVel.SoSanh {
	/// <summary>Kiểu hiển thị giá trị trong ô</summary>
	internal enum KieuHienO { GiaTri, Chenh, PhanTram, Thuc = GiaTri, Goc = GiaTri, Hieu = Chenh, Phan = PhanTram }
	/// <summary>Kiểu so sánh giá trị</summary>
	internal enum KieuSoSanh { Khac, LonHon, NhoHon, Bang = Khac, NoiBo = Khac, Lon = LonHon, Nho = NhoHon }

	/// <summary>Kiểu gộp thay đổi</summary>
	internal enum KieuGop {
		/// <summary>
		/// Values are implicit 0, 1 and 2, in this order. MoiThayDoi is 0 and the default, so
		/// reordering changes both stored numbers and the default.
		/// </summary>
		MoiThayDoi,
		BanDauTruBanKhac,
		ChiThayDoiChung
	}

	/// <summary>Cách nhận diện địa chỉ map</summary>
	internal enum CachNhanDiaChi { NoiDung, MapId, TenMap }

	/// <summary>Chế độ nhập giá trị</summary>
	internal enum CheDoNhap { DoiTuyetDoi , DoiChenhLech , DoiPhanTram , MoiOGoc , MoiOBan }

	/// <summary>Kiểu giá trị: tuyệt đối, chênh lệch hay phần trăm</summary>
	internal enum KieuTruyen { TuyetDoi, ChenhLech, PhanTram }

	/// <summary>Lệnh sửa nhanh</summary>
	internal enum LenhSuaNhanh { VeGoc, Cong1, Tru1, Cong100, Tru100, Goc = VeGoc }
}
