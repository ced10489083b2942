namespace SolbeVel.DinhDang {
	/// <summary>Phạm vi các map được xuất ra danh sách.</summary>
	internal enum MapXuatDanhSach {
		/// <summary>
		/// Values are implicit, running 0 to 3 in this order. TatCa is 0 and so is the default, and
		/// reordering renumbers the other members.
		/// </summary>
		TatCa, DaChon, CoThayDoi, CoDanhDau
	}
}
