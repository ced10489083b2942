/*
 * Describes one file format: its type, display name, extensions, and whether a reader Kind exists.
 */
using SolbeVel.Map;

namespace SolbeVel.DinhDang;

internal sealed class DinhDangFile
{
    public LoaiFile Loai;
    public string? Kind;
    public bool CoBoDoc => Kind != null;
    public string Ten = "";
    public string[] Duoi = Array.Empty<string>();
    public string CanGi => CoBoDoc ? "" : "Chưa có bộ đọc cho định dạng này.";
}
