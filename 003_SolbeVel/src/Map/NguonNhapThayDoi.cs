using System.Collections.Generic;

namespace SolbeVel.Map;

/// <summary>Where the changes come from: original and changed image, maps and folders.</summary>
sealed class NguonNhapThayDoi
{
	public string Ten = "";                                       // shown on the Reiter
	/// <summary>
	/// Goc is the original image and Ban the changed one; the tab's name goes in Ten.
	/// </summary>
	public byte[] Goc, Ban;                                       // hexdumps (Ban = null: no image)
	public System.Collections.Generic.IReadOnlyList<OlsMap> Maps = System.Array.Empty<OlsMap>();
	public IReadOnlyList<OlsThuMuc> ThuMuc = System.Array.Empty<OlsThuMuc>();
	public string TenVersion = "";
	internal DuAnMo DuAn;                                         // the parsed project
	/// <summary>
	/// Only declared here and never called in this file.
	/// </summary>
	internal System.Func<bool> ConNguon;
}
