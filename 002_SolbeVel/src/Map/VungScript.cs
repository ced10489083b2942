using System.Collections.Generic;

namespace SolbeVel.Map
{
    /// <summary>
    /// Một vùng nhớ với cấu trúc như sau: 
    /// [byte]      /Bit/?    6A 20 80 01 == ?
    /// [byte]      /Be/ [SoO][   01    ]
    /// [byte]     /Map/[SoO]  {SoRuot}
    /// [byte]  /Truc/[SoO] [o][  01    ]
    /// [byte]   /Doi/ [Doi][  True   ] Data cũ
    /// </summary>
    public sealed class VungScript
    {
        internal VungScript SaoChep()
        {
            var y = (VungScript)MemberwiseClone();
            // MemberwiseClone shares arrays, so Doi gets its own copy. TrucDoi and Map stay shared
            // with the original.
            y.Doi = (bool[])Doi.Clone();
            return y;
        }

        public uint DiaChi;
        /// <summary>
        /// CoO defaults to a width of 1 per cell.
        /// </summary>
        public int SoO, CoO = 1;
        public bool Be;

        /// <summary>
        /// Khối được lựa chọn / đặt trong MapEditor.
        /// </summary>
        public OlsMap Map;

        /// <summary>
        /// Đây là bitchanneled
        /// </summary>
        public bool Bit;

        /// <summary>
        /// Dữ liệu thập phân được dùng trên CEL.
        /// </summary>
        public bool Float;

        public bool[] Doi = [];
        public List<(OlsAxis Truc, bool[] Doi)> TrucDoi = [];

        /// <summary>
        /// This is the last byte address, inclusive. With DiaChi 0x1000 and SoByte 32 it is 0x101F.
        /// When SoByte is 0 it lands one below DiaChi.
        /// </summary>
        public long Den => DiaChi + SoByte - 1;
        /// <summary>
        /// When Bit is set, each cell is one bit, so the byte count rounds up: 10 cells take (10 +
        /// 7) / 8 = 2 bytes. Otherwise it is cells times width, for example 16 cells of width 2
        /// take 32 bytes. The count is widened to long before multiplying.
        /// </summary>
        public long SoByte => Bit ? (SoO + 7L) / 8 : (long)SoO * CoO;

        #region Để hiển thị
        public int SoODoi
        {
            get
            {
                var MayO = 0;

                foreach (var it in Doi)
                    if (it)
                        MayO++;

                return MayO;
            }
        }

        public string DataOrg
        {
            get
            {
                // Bit format wins over Float and byte order.
                if (Bit)
                    return ChanneledType.ThapLuc;

                if (Float)
                {
                    if (Be)
                        return ChanneledType.ThapPhanBe;

                    return ChanneledType.ThapPhanLe;
                }

                return TaoScript.TenDataOrg(CoO, Be);
            }
        }
        #endregion
    }

    public sealed class TuyChonTaoScript
    {


        public bool ChiMapHienTai;

        // Optimazation nên chỉ đưa vào map hiện tại thôi.
        public int MapHienTaiCot;
        public int MapHienTaiHang;

        // Kiểm để tính toán xem co phần mềm tương thích hay không.
        public bool KiemProducer = false;
        public bool KiemChassis = false;
        public bool KiemModel = false;
        public bool KiemSoftwareversion = false;
        public bool KiemSoftwaresize = false;
        public bool ChuyenCauTrucMap = false;

        public int CheDo;

        public bool KhopTronMap = true;
        public bool KhopTronVung = true;
        public bool ChoDoiCheDo = true;

        //Độ chênh lệch map
        public int DungSai = 0;
        public bool NoiRong;
        public int MapTheo;
        public bool CungDoLech;
        /// <summary>
        /// This allows 32 MiB, which is 33554432 bytes.
        /// </summary>
        public long DoLechToiDa = 1024L * 1024 * 32;
    }
}
