using System.Text;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>
/// Khối paste chuẩn <c>WinOLS Clipboard Map Format</c>: độ dài 32-bit, bản ghi map theo
/// khuôn của phiên bản, rồi bốn chuỗi có tiền tố độ dài (thư mục, dữ liệu, trục X, trục Y).
/// Thử lần lượt các khuôn đã biết; khuôn nào đọc hết đúng khối thì dùng.
/// </summary>
internal sealed class KhoiMapChuan
{
	internal const string TEN = "WinOLS Clipboard Map Format";

	internal string ThuMuc = "";
	internal byte[] DuLieu = [];
	internal byte[] TrucX = [], TrucY = [];

	internal uint PhienBan;
	byte[] _goc = [];

	/// <summary>Bản ghi map đọc theo khuôn của phiên bản đã dò.</summary>
	internal BanGhiMapOls BanGhiMoi()
		=> OlsDanhSachMap.DocMotBanGhi(_goc, 16, PhienBan, out _);

	/// <summary>(địa chỉ, kích thước, X, Y, tên map) tóm tắt để làm báo cáo.</summary>
	internal (uint DiaChi, uint KichThuoc, uint? TruX, uint? TruY, string Ten) TomTat()
	{
		var bg = BanGhiMoi();
		return (bg.DiaChi[0], bg.DiaChi[1],
			TrucTrongAnh(bg.X) ? bg.X.DiaChi : null,
			TrucTrongAnh(bg.Y) ? bg.Y.DiaChi : null,
			bg.Ten);
	}

	// Các khuôn theo phiên bản, thử từ lớn tới nhỏ.
	internal static readonly uint[] KHUON = [
		859,
		855,
		839,
		834,
		804,
		750,
		597,
		503,
		478,
		440,
	];

	internal static KhoiMapChuan? Doc(byte[] b)
	{
		// A valid block needs the 4-byte length plus at least the 16 bytes before the map record,
		// so anything under 20 bytes is rejected.
		if (b == null || b.Length < 20) return null;
		uint cl = BitConverter.ToUInt32(b, 0);
		// cl counts the bytes after the length field. It is checked as long so a huge value cannot
		// wrap, and it must cover the 16 bytes before the record.
		if (cl > (long)b.Length - 4 || cl < 16) return null;
		// The block length includes its own prefix. For example, cl = 100 gives H = 104.
		var H = (int)cl + 4;
		var goc = new byte[H];
		// Trailing clipboard bytes are cut off so that "ends exactly at H" means the end of the
		// declared block.
		Buffer.BlockCopy(b, 0, goc, 0, H);
		// thử từng khuôn, khuôn nào đọc hết đúng khối thì dùng
		foreach (var phien in KHUON)
		{
			try
			{
				// The map record always starts at offset 16. ketDo is where it ended under this
				// layout.
				var bgDo = OlsDanhSachMap.DocMotBanGhi(goc, 16, phien, out _, out int ketDo);
				if (bgDo is null || ketDo < 16 || ketDo > H) continue; // bản ghi tràn ra ngoài
				var kq = new KhoiMapChuan { PhienBan = phien, _goc = goc };
				int p = ketDo;
				if (!Chuoi(goc, ref p, H, out var thuMuc)
					|| !Chuoi(goc, ref p, H, out kq.DuLieu)
					|| !Chuoi(goc, ref p, H, out kq.TrucX)
					|| !Chuoi(goc, ref p, H, out kq.TrucY)) continue;
				// các chuỗi phải kết thúc đúng ở cuối khối
				if (p != H) continue;
				// The folder name is decoded as Latin-1, one byte per character, so any byte
				// sequence decodes.
				kq.ThuMuc = Encoding.Latin1.GetString(thuMuc);
				return kq;
			}
			catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or OverflowException) { continue; }
		}
		return null;
	}

	/// <summary>Đọc một chuỗi có tiền tố độ dài 32-bit. <c>false</c> = tràn khỏi khối.</summary>
	static bool Chuoi(byte[] b, ref int p, int het, out byte[] ra)
	{
		ra = [];
		if (het - p < 4) return false;
		uint n = BitConverter.ToUInt32(b, p);
		// The comparison is done in long so a length near uint.MaxValue cannot overflow the int
		// arithmetic.
		if (n > (long)(het - p - 4)) return false;
		ra = new byte[n];
		Buffer.BlockCopy(b, p + 4, ra, 0, (int)n);
		// p only advances on success, so on failure it still points at the bad prefix.
		p += 4 + (int)n;
		return true;
	}

	internal static byte[]? LayByte(IDataObject d) => ClipboardRieng.DocByte(d, TEN);

	/// <summary>
	/// Only source codes 1, 2, 3 and 5 count as axis data held in the image. Other codes give a
	/// null axis address in TomTat.
	/// </summary>
	internal static bool TrucTrongAnh(TrucOlsGhi t) => t is not null && t.Nguon is 1 or 2 or 3 or 5;
}
