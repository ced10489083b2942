using System;
using System.Collections.Generic;

namespace SolbeVel.Checksum
{
    /// <summary>
    /// Một checksum tại một offset.
    ///
    /// Chỉ lưu checksum và offset, không lưu bytes dữ liệu.
    /// </summary>
    public sealed record ChecksumObservation(
        string Name, int Offset, uint Current, uint? Expected, bool? Valid);

    public sealed class ChecksumProbeResult
    {
        public ChecksumProfile Profile { get; internal set; }

        /// <summary>
        /// Mô tả ngắn vì sao chọn profile này.
        /// </summary>
        public string Description { get; internal set; } = "";

        public string Note { get; internal set; } = "";

        /// <summary>null = không biết.</summary>
        public long? AddressOrigin { get; internal set; }

        /// <summary>payload xử lý từ offset này.</summary>
        public int PayloadOffset { get; internal set; }

        public bool Relocated { get; internal set; }

        /// <summary>
        /// Never null by default; empty until records are set.
        /// </summary>
        public IReadOnlyList<ChecksumObservation> Records { get; internal set; } = Array.Empty<ChecksumObservation>();
    }
}
