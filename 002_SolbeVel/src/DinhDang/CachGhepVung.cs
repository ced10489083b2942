namespace SolbeVel.DinhDang {
	/// <summary>Giá trị cho cách ghép vùng tải vào bộ nhớ.</summary>
	internal enum CachGhepVung {
		/// <summary>Dùng cơ chế mặc định theo nền.</summary>
		TheoNen,
		/// <summary>Giữ từng element riêng, không gộp thành một khối.</summary>
		TungElement,
		/// <summary>Gộp các element thành một khối liền.</summary>
		MotKhoi
	}
}
