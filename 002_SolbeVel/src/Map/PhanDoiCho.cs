namespace SolbeVel.Map {
	/// <summary>Tuỳ chọn phần nội dung hiển thị.</summary>
	internal enum PhanDoiCho {
		/// <summary>
		/// TatCa equals Hexdump | ThongTin (1 | 2 = 3), so a bit test for either part also matches
		/// TatCa. No member is 0, so a default-initialized field holds an unnamed value.
		/// </summary>
		Hexdump = 1, ThongTin = 2, TatCa = 3,
		/// <summary>Tên khác của ThongTin mà chương trình gọi: tên và mô tả Version.</summary>
		TenMoTa = ThongTin
	}
}
