namespace SolbeVel.Map;

/// <summary>Tiện ích cho kiểm thử: vị trí và giá trị CRC trong bản ghi version của tệp OLS.</summary>
internal static class VersionOlsChoTest {
	/// <summary>(số khoá CRC, chỗ CRC của khoá cuối, CRC ảnh mục cuối). Không đọc được hoặc rỗng → (0, -1, 0); ảnh mục cuối ngoài tệp → (số khoá, -1, 0).</summary>
	internal static (int SoKhoa, int DongMoi, uint CrcKhoaCuoi) CrcVersionCuoi(byte[]? tep) {
		var v = tep == null ? null : OlsBanGhiVersion.Doc(tep, out _);
		if (v == null || v.Crc.Length < 1 || v.SoMuc < 1) { return (0, -1, 0); }
		int soKhoa = v.Crc.Length;
		// The last entry's image must lie wholly inside the file, or only the key count is
		// returned, with position -1 and CRC 0.
		int o = v.AnhThu(v.SoMuc - 1); if (o < 0 || o + v.CoAnh > tep!.Length) { return (soKhoa, -1, 0); }
		// The last key's CRC slot sits 4 bytes past ViTriCrc plus 4 per earlier key. With 3 keys
		// it is ViTriCrc + 12.
		return (soKhoa, v.ViTriCrc + 4 + 4 * (soKhoa - 1), OlsBanGhiVersion.Crc(tep, o, v.CoAnh));
	}

	/// <summary>(chỗ CRC khoá k, CRC ảnh bắt đầu ở oAnh). k ngoài dải → (-1, 0); oAnh ngoài dải → (chỗ CRC, 0).</summary>
	internal static (int ViCrc, uint Crc) CrcVersion(byte[]? tep, int k, int oAnh) {
		var v = tep == null ? null : OlsBanGhiVersion.Doc(tep, out _);
		if (v == null || k < 0 || k >= v.Crc.Length) { return (-1, 0); }
		// The CRC slot for key k is 4-byte aligned after a 4-byte lead. For k = 0 it is ViTriCrc +
		// 4.
		int viCrc = v.ViTriCrc + 4 + 4 * k;
		// An image that runs past the file end still reports the slot position, with CRC 0.
		if (oAnh < 0 || oAnh + v.CoAnh > tep!.Length) { return (viCrc, 0); }
		return (viCrc, OlsBanGhiVersion.Crc(tep, oAnh, v.CoAnh));
	}
}
