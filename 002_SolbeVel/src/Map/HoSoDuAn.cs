using System.Collections.Generic;

namespace SolbeVel.Map
{
    // Hồ sơ một dự án: file nguồn và các map của dự án.
    internal sealed class HoSoDuAn
    {
        public OlsProject Du;
        // Loại file nguồn.
        public string LoaiNguon = ada.alq.F();
        public byte[] TepNguon;
        internal OlsVersion VersionCuaSo;
        // Map đọc từ file.
        public List<OlsMap> MapTuFile = new List<OlsMap>();
        // Map do người dùng chọn thêm.
        public List<OlsMap> MapTuChon = new List<OlsMap>();
        /// <summary>
        /// Keys and values are map objects, so lookups go by the map instance.
        /// </summary>
        internal Dictionary<OlsMap, OlsMap> MapLienKet = new Dictionary<OlsMap, OlsMap>();
        internal bool DoiKhiMo;
        /// <summary>
        /// Per-session flag for each map, keyed by map instance.
        /// </summary>
        internal Dictionary<OlsMap, bool> NguonMapPhien = new Dictionary<OlsMap, bool>();
    }
}
