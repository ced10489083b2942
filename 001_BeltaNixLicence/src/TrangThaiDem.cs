using System;

namespace BeltaNix.Licence;

/// <summary>Trạng thái của sổ đếm lượt cho một mã khoá.</summary>
internal readonly record struct TrangThaiDem(int DaDung, DateTime? LanCuoi, DateTime? NgayGo = null);
