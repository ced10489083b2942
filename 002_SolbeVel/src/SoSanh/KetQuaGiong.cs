namespace SolbeVel.SoSanh
{
    /// <summary>Hai dữ liệu có giống nhau không và tỉ lệ. <c>null</c> không có project chọn.</summary>
    public readonly struct KetQuaGiong
    {
        /// <param name="giongHet">Hai dữ liệu giống hệt nhau.</param>
        /// <param name="phanTramProject">Validate Bosch giống Project bao nhiêu %. <c>null</c> nếu không có.</param>
        /// <param name="phanTramDuLieu">Validate Bosch giống dữ liệu sửa bao nhiêu %.</param>
        public KetQuaGiong(bool giongHet, int? phanTramProject, int phanTramDuLieu)
        {
            GiongHet = giongHet;
            PhanTramProject = phanTramProject;
            PhanTramDuLieu = phanTramDuLieu;
        }

        /// <summary>Hai dữ liệu giống hệt nhau.</summary>
        public bool GiongHet { get; }
        /// <summary>Validate Bosch giống validate Project bao nhiêu % — tỉ lệ Project giống mức gốc. <c>null</c> nếu không có.</summary>
        public int? PhanTramProject { get; }
        /// <summary>Validate Bosch giống dữ liệu sửa bao nhiêu % — tỉ lệ sửa giống mức gốc.</summary>
        public int PhanTramDuLieu { get; }
        /// <summary>Chuỗi hiển thị tỉ lệ Project.</summary>
        public string ChuProject => PhanTramProject is int p ? p + "%" : "chưa chọn project";
        /// <summary>Chuỗi hiển thị tỉ lệ sửa.</summary>
        public string ChuDuLieu => PhanTramDuLieu == PhanTramProject ? PhanTramDuLieu + "%" : PhanTramDuLieu + "%";
    }
}
