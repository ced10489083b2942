using System.Text.RegularExpressions;
using SolbeVel.Map;

namespace BeltaNix.App {
	/// Thông tin nhận dạng và hiển thị của một dự án
	sealed class ThongTinDuAn {
		public string TenFile = "";
		public string Xe = "";             // Engine 1 + Engine 2
		public string PhanMem = "";        // phiên bản phần mềm ECU
		public List<string> Versions = new() { "Original" };
		public int ChiSoDangMo = -1;	// phiên bản đang mở
		public bool LaDuAnOls = true;	// Phân biệt giữa dự án mapped và dự án Ols thường
		public string Element = "";

		/// <summary>
		/// An out-of-range index falls back to the last version; Versions is never set empty, so
		/// the list always has at least one entry.
		/// </summary>
		public string VersionDangMo
			=> Versions[ChiSoDangMo >= 0 && ChiSoDangMo < Versions.Count ? ChiSoDangMo : Versions.Count - 1];

		/// Tên dự án ở đầu (bỏ qua xe nếu thiếu): chuỗi ở đầu cửa sổ và dòng gốc cây thư mục.
		public string TenDau => Xe.Length > 0 ? Xe : LaDuAnOls ? TenFile : "";

		string VersionVaElement => " (" + VersionDangMo + ")" + (Element.Length > 0 ? " as " + Element : "");

		/// Tiêu đề đầy đủ: tên dự án, phiên bản đang mở và phần mềm.
		public string TieuDe => TenDau + VersionVaElement + ", " + PhanMem;

		/// Dòng gốc cây thư mục, bỏ khoảng trắng thừa phía trước khi xe không có
		public string DongGocCay => (TenDau + VersionVaElement).TrimStart();

		/// Dòng đầu tiên trong cửa sổ danh sách dự án gần đây — Xe + phiên bản đang mở,
		/// bỏ nhãn phần mềm và phiên bản phần mềm ECU.
		public string DongGanDay => DongGanDayTheoFile(TenFile);
		/// <summary>
		/// Falls back to the given file name when Xe is empty, so this line is never blank unlike
		/// TenDau.
		/// </summary>
		internal string DongGanDayTheoFile(string tenFile) => (Xe.Length > 0 ? Xe : tenFile) + VersionVaElement;

		/// Tên gốc (không phiên bản): "Xe (Primary 97CE5121), 4X.FTV"
		public string TenGocMoc => (Xe.Length > 0 ? Xe : TenFile) + " (" + PhanMem + "), " + TenFile;

		/// <summary>
		/// Matches a header line such as "3 (A, B, C)" and captures the comma list inside the
		/// parentheses.
		/// </summary>
		static readonly Regex DongVersion = new(@"^\d+ \((.+)\)$");

		internal static ThongTinDuAn Doc(string duongDan, OlsProject pr) {
			var d = new ThongTinDuAn { TenFile = Path.GetFileName(duongDan ?? "") };
			if (pr != null) {
				if (pr.Versions.Count > 0) {
					d.Versions = pr.Versions.Select(v => v.Name).ToList();
					// Without a stored open index, the open version is the one whose image equals
					// the project image; FindIndex gives -1 when none match.
					d.ChiSoDangMo = pr.VersionMo >= 0 ? pr.VersionMo : pr.Versions.FindIndex(v => v.Image == pr.Image);
				} else {
					foreach (var hangHeader in pr.Header) {
						var match = DongVersion.Match(hangHeader ?? "");
						if (!match.Success) continue;
						var versions = match.Groups[1].Value.Split(new[] { ", " }, StringSplitOptions.None)
							.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
						// Only the first matching header line is used; if it yields no names the
						// default "Original" is kept.
						if (versions.Count > 0) d.Versions = versions;
						break;
					}
				}
			}
			if (pr?.ThuocTinh is { } t) {
				d.Xe = t.TenTieuDe; d.PhanMem = t.SoTieuDe;
			} else if (Ols.Looks(duongDan)) {
				// Header không có thuộc tính: đọc nhận dạng trực tiếp từ tệp
				try {
					var id = NhanDangOls.Doc(duongDan);
					// Blank engine parts are dropped so no doubled or edge spaces appear.
					d.Xe = string.Join(" ", new[] { id.Engine1, id.Engine2 }.Where(s => !string.IsNullOrWhiteSpace(s)));
					if (id.PhanMem.CoGiaTri) d.PhanMem = id.PhanMem.GiaTri.Trim();
				} catch (Exception) {
				}
			}
			return d;
		}
	}
}
