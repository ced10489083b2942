namespace SolbeVel.DinhDang {
	/// <summary>Giá trị cho cách ghép vùng tải vào bộ nhớ.</summary>
	internal enum CachGhepVung {
		/// <summary>Dùng cơ chế mặc định theo nền.</summary>
		TheoNen,
		/// <summary>Giữ từng element riêng, không gộp thành một khối.</summary>
		TungElement,
		/// <summary>Gộp các element thành một khối liền.</summary>
		MotKhoi,
		/// <summary>Các tên mà chương trình gọi: ghép theo nền, hoặc từng element (kể cả khi sẽ hỏi cách ghép).</summary>
		MotDachVung = TheoNen, AngHung = TheoNen, NoiTiep = TheoNen, BanSao = TheoNen, ChayLien = TheoNen, Tu = TheoNen, AutoAddOn = TheoNen,
		TungVung = TungElement, TheoElement = TungElement, Hoi = TungElement
	}
}
