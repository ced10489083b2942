namespace SolbeVel.DinhDang {
	/// <summary>Loại lỗi của EPROM.</summary>
	internal enum LoiEprom {
		/// <summary>
		/// Values are implicit (0 to 3), so reordering changes stored numbers. Khong is 0, which is
		/// also what a default-initialized field holds.
		/// </summary>
		Khong, MoiByteGiongNhau, DuongDuLieu, DuongDiaChi,
		/// <summary>Tên khác của Khong mà chương trình gọi.</summary>
		None = Khong
	}
}
