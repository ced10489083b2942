namespace SolbeVel.DinhDang {
	/// <summary>Loại định dạng file.</summary>
	internal enum LoaiFile {
		/// <summary>
		/// Every value is explicit and they run without gaps from 0 to 28. Auto is 0 and is also
		/// the default. New formats should take the next free number so existing stored values keep
		/// their meaning.
		/// </summary>
		Auto = 0, Binary = 1, Ols = 2, OlsAll = 3, EcuX = 4, EcuXAll = 5,
		IntelHex = 6, MotorolaHex = 7, EDX = 8, BdmToGo = 9, BslToGo = 10,
		VSpire = 11, OlsX = 12, OlsAllX = 13, VBF = 14, FLS = 15, CMDSlave = 16,
		ODX = 17, CFF = 18, CRE = 19, BFlashSlave = 20, SMRF = 21, AutotunerSlave = 22,
		AutoflasherSlave = 23, MagicmotorsportSlave = 24, JCBS = 25, Xcal = 26, Fl2 = 27,
		/// <summary>Dự án riêng của chương trình (.rignostune).</summary>
		MiroviaTune = 28,
		/// <summary>Các tên mà chương trình gọi cho các loại ở trên.</summary>
		Tu = Auto, TuNhanDang = Auto, TuDongNhan = Auto, TuningFile = Auto, PhanMem = Auto, Map = Auto, Raw = Auto,
		Nhi = Binary, Tho = Binary, FileNhiPhan = Binary, OLS = Ols, Rigp = Ols, OLSNhieu = OlsAll,
		OLSX = OlsX, OLSXNhieu = OlsAllX, EcuXNhieu = EcuXAll, IHex = IntelHex, Intel = IntelHex,
		SRec = MotorolaHex, Motorola = MotorolaHex, BinMapPack = MiroviaTune
	}
}
