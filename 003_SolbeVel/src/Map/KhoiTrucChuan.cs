using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Khối paste chuẩn <c>WinOLS Clipboard Map Information Format</c>: tên, đơn vị và (tuỳ
/// chọn) đặc tả đầy đủ cho trục X/Y. Đầu khối là độ dài 32-bit rồi bốn cờ
/// (có X, X đủ, có Y, Y đủ), sau đó là dữ liệu từng trục.
/// </summary>
internal sealed class KhoiTrucChuan
{
	internal const string TEN = "WinOLS Clipboard Map Information Format";

	internal Truc? X;
	internal Truc? Y;

	/// <summary>Có trục chỉ mang tên/đơn vị, không có đặc tả đủ.</summary>
	internal bool ChiChu => X != null && X.Du == null || Y != null && Y.Du == null;

	internal static KhoiTrucChuan? Doc(byte[] b)
	{
		if (b == null || b.Length < 8) return null;
		uint cl = BitConverter.ToUInt32(b, 0);
		// cl must cover at least the four flag bytes at offsets 4 to 7.
		if (cl < 4 || cl > (long)b.Length - 4) return null;
		int het = (int)cl + 4;
		var d = new byte[het];
		Buffer.BlockCopy(b, 0, d, 0, het);
		bool coX = d[4] != 0, duX = d[5] != 0, coY = d[6] != 0, duY = d[7] != 0;
		// A block that declares neither axis is treated as unreadable.
		if (!coX && !coY) return null;
		int p = 8;
		var kq = new KhoiTrucChuan();
		// X is read before Y because both calls advance the same cursor p.
		if (coX && (kq.X = DocTruc(duX)) == null) return null;
		if (coY && (kq.Y = DocTruc(duY)) == null) return null;
		// Every byte of the block must be consumed, otherwise the layout guess was wrong.
		if (p != het) return null;
		return kq;

		Truc? DocTruc(bool du)
		{
			string? ten = null, donVi = null;
			TrucOlsGhi? ghi = null;
			if (!OlsDanhSachMap.DocTrucClipboard(d, ref p, du, ref ten, ref donVi, ref ghi)) return null;
			return new Truc { Ten = ten!, DonVi = donVi!, Du = ghi };
		}
	}

	/// <summary>Dựng khối từ dữ liệu trục X/Y đã ghi; <c>null</c> nếu khối dựng ra không đọc lại được.</summary>
	internal static byte[]? Ghi(byte[]? x, byte[]? y, bool du)
	{
		if (x == null && y == null) return null;
		var a = new byte[8 + (x?.Length ?? 0) + (y?.Length ?? 0)];
		// The prefix excludes itself. With x of 10 bytes and y of 6, the array is 24 bytes and the
		// prefix is 20.
		BitConverter.TryWriteBytes(a.AsSpan(0, 4), (uint)(a.Length - 4));
		a[4] = (byte)(x != null ? 1 : 0);
		// The "full" flag is only set for an axis that is present.
		a[5] = (byte)(x != null && du ? 1 : 0);
		a[6] = (byte)(y != null ? 1 : 0);
		a[7] = (byte)(y != null && du ? 1 : 0);
		x?.CopyTo(a, 8);
		y?.CopyTo(a, 8 + (x?.Length ?? 0));
		var kiemTra = Doc(a);
		// The built block is read back. It must parse and its name-only state must match du, or it
		// is refused.
		if (kiemTra == null || kiemTra.ChiChu != !du) return null;
		return a;
	}

	internal static byte[]? LayByte(IDataObject d) => ClipboardRieng.DocByte(d, TEN);

	/// <summary>Chuyển sang gói thuộc tính map; <c>null</c> nếu hệ số/độ lệch không hợp lệ.</summary>
	internal GoiThuocTinhMap? ThanhGoi()
	{
		GoiTruc? G(Truc? t) => t == null ? null : new GoiTruc
		{
			Ten = t.Ten ?? "",
			DonVi = t.DonVi ?? "",
			HeSo = t.Du?.HeSo ?? 1d,
			DoDoi = t.Du?.DoDoi ?? 0d,
			Precision = t.Du?.Precision ?? -1,
			CoDau = t.Du?.CoDau ?? false,
			Nguon = t.Du?.Nguon,
			DiaChi = t.Du?.Nguon == 1 ? t.Du.DiaChi : null,
			ToChuc = t.Du?.Nguon <= 1 ? t.Du.ToChuc : null,
		};

		var tx = G(X);
		var ty = G(Y);
		// A zero or non-finite factor, or a non-finite offset, cannot be used for conversion, so
		// the whole package is refused.
		if (tx != null && (!double.IsFinite(tx.HeSo) || tx.HeSo == 0d || !double.IsFinite(tx.DoDoi))
			|| ty != null && (!double.IsFinite(ty.HeSo) || ty.HeSo == 0d || !double.IsFinite(ty.DoDoi)))
			return null;
		return new GoiThuocTinhMap
		{
			Nguon = "",
			X = tx,
			Y = ty,
			Chon = new TuyChonGoi
			{
				Ten = true,
				HeSo = !ChiChu,
				MoTaX = tx != null,
				MoTaY = ty != null,
				DiaChi = !ChiChu,
				DuLieuX = X?.Du != null,
				DuLieuY = Y?.Du != null,
			},
		};
	}

	internal sealed class Truc
	{
		internal string Ten = "";
		internal string DonVi = "";
		internal TrucOlsGhi? Du;

		internal bool CoKhoi => Du != null;
		internal double HeSo => Du?.HeSo ?? 1d;
		internal double DoDoi => Du?.DoDoi ?? 0d;
	}
}
