using SolbeVel.Map;

namespace SolbeVel.Map
{
	/// <summary>Phía nội suy: trái-phải, trên-dưới, hoặc cả bốn phía</summary>
	public enum PhiaNoiSuy { TraiPhai, TrenDuoi, BonPhia }
	/// <summary>Cách toán học dùng để nội suy</summary>
	public enum CachNoiSuy { TuyenTinh, Cubic, BonGoc }
	/// <summary>Kết luận kiểm tra</summary>
	public enum KetLuanKiem { ChuaKiemDuoc, Dat, Xam, TuChoi, KhongRo, Lech }
	/// <summary>Trạng thái nội suy</summary>
	public enum TrangThaiNoiSuy { Duoc, HaCap, NgoaiSuy, KhongDuoc, TuChoi = KhongDuoc, KhongDuCho = KhongDuoc }

	/// <summary>Ảnh bộ nhớ của một file Xcal</summary>
	internal interface IAnhXcal
	{
		/// <summary>
		/// Buf and Image are separate byte arrays. This interface alone does not say which one
		/// ReadByte and WriteByte act on.
		/// </summary>
		byte[] Buf { get; }
		byte[] Image { get; }
		uint ImgMin { get; }
		int ReadByte(uint address);
		/// <summary>
		/// The value is taken as int, not byte, so the range check or narrowing rests with the
		/// implementation.
		/// </summary>
		void WriteByte(uint address, int val);
		void FixLineChecksums();
		void Save(string file);
	}

	/// <summary>Nhận dạng, mở và sửa file Xcal</summary>
	internal interface INhaMayXcal
	{
		bool IsXcal(string file);
		IAnhXcal Mo(string file);
		/// <summary>
		/// Tag takes the header line as text along with a name. Any parsing rule is up to the
		/// implementation.
		/// </summary>
		string Tag(string headerLine, string name);
		bool Fix(string file);
	}
}
