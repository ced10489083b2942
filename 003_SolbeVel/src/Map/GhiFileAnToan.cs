using System.Security.Cryptography;
using System.Text.Json;

namespace SolbeVel.Map;

/// <summary>
/// Safe writes: the bytes go to a temporary file next to the target first, a record in
/// <see cref="ThuMucGiaoDich"/> names the target, the temporary file and the backup of the old
/// target, and only then the target is replaced. A write cut off half-way is finished or rolled
/// back by <see cref="PhucHoiDangDo"/> at the next start; while its record is unresolved the target
/// is not written again.
/// </summary>
internal static class GhiFileAnToan
{
    /// <summary>Folder of the write records; null writes without records.</summary>
    internal static string? ThuMucGiaoDich;

    private sealed class BienBan
    {
        public string Dich { get; set; } = "";
        public string Tam { get; set; } = "";
        public string? DuPhong { get; set; }
        public long Dai { get; set; }
        public string Sha256 { get; set; } = "";
    }

    /// <summary>Writes <paramref name="noiDung"/> to <paramref name="path"/>, replacing a file that is there.</summary>
    internal static void Ghi(string path, byte[] noiDung) => GhiVao(path, noiDung, true);

    /// <summary>Writes a new file; an existing <paramref name="path"/> throws <see cref="IOException"/> and stays as it is.</summary>
    internal static void GhiMoi(string path, byte[] noiDung) => GhiVao(path, noiDung, false);

    private static void GhiVao(string path, byte[] noiDung, bool thay)
    {
        string dich = Path.GetFullPath(path), ma = Guid.NewGuid().ToString("N");
        if (ChuaXong(dich) is { } bb)
            throw new IOException("An interrupted write of " + dich + " is not resolved yet (record " + bb + "). Nothing was written.");
        if (!thay && File.Exists(dich)) throw new IOException(dich + " already exists.");
        var b = new BienBan { Dich = dich, Tam = dich + "." + ma + ".tmp", Dai = noiDung.Length, Sha256 = Convert.ToHexString(SHA256.HashData(noiDung)) };
        if (thay && File.Exists(dich)) b.DuPhong = dich + "." + ma + ".bak";
        using (var f = new FileStream(b.Tam, FileMode.CreateNew, FileAccess.Write))
        {
            f.Write(noiDung, 0, noiDung.Length);
            f.Flush(true);
        }
        string? banGhi = null;
        try
        {
            if (ThuMucGiaoDich != null)
            {
                Directory.CreateDirectory(ThuMucGiaoDich);
                banGhi = Path.Combine(ThuMucGiaoDich, ma + ".json");
                File.WriteAllBytes(banGhi, JsonSerializer.SerializeToUtf8Bytes(b));
            }
            if (b.DuPhong != null) File.Replace(b.Tam, dich, b.DuPhong);
            else File.Move(b.Tam, dich);
        }
        catch
        {
            // The temporary file still there, with the target still in place, means the target was
            // not touched: it goes, and so does the record. Otherwise (the target already moved to
            // its backup, or replaced) the record stays for the recovery at the next start.
            if (File.Exists(b.Tam) && (b.DuPhong == null || File.Exists(dich))) { XoaNeuCo(b.Tam); if (banGhi != null) XoaNeuCo(banGhi); }
            throw;
        }
        XoaNeuCo(b.DuPhong);
        if (banGhi != null) XoaNeuCo(banGhi);
    }

    /// <summary>
    /// Finishes or rolls back every write recorded in <paramref name="thuMuc"/>; a record that cannot
    /// be resolved (target drive missing, files changed) stays and is reported to <paramref name="baoLoi"/>.
    /// </summary>
    internal static void PhucHoiDangDo(string thuMuc, Action<string>? baoLoi)
    {
        if (!Directory.Exists(thuMuc)) return;
        foreach (var banGhi in Directory.GetFiles(thuMuc, "*.json"))
        {
            BienBan? b;
            try { b = JsonSerializer.Deserialize<BienBan>(File.ReadAllBytes(banGhi)); }
            catch (JsonException) { b = null; }
            if (b == null || b.Dich.Length == 0) { baoLoi?.Invoke(banGhi + ": the record cannot be read."); continue; }
            try
            {
                if (File.Exists(b.Tam) && Xong(b))
                {
                    // The new content is complete: put it in place.
                    if (File.Exists(b.Dich)) File.Replace(b.Tam, b.Dich, null); else File.Move(b.Tam, b.Dich);
                }
                else if (File.Exists(b.Dich) && DungNoiDung(b.Dich, b)) { }
                else if (b.DuPhong != null && File.Exists(b.DuPhong))
                {
                    // The new content is incomplete: the old file comes back.
                    if (File.Exists(b.Dich)) File.Delete(b.Dich);
                    File.Move(b.DuPhong, b.Dich);
                }
                else if (b.DuPhong != null && !File.Exists(b.Dich) || !Directory.Exists(Path.GetDirectoryName(b.Dich)))
                {
                    baoLoi?.Invoke(b.Dich + ": neither the new content nor the previous file can be found — writing it stays blocked.");
                    continue;
                }
                XoaNeuCo(b.Tam);
                XoaNeuCo(b.DuPhong);
                File.Delete(banGhi);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                baoLoi?.Invoke(b.Dich + ": " + ex.Message);
            }
        }
    }

    /// <summary>The record of an unresolved write of <paramref name="dich"/>, or null.</summary>
    private static string? ChuaXong(string dich)
    {
        if (ThuMucGiaoDich == null || !Directory.Exists(ThuMucGiaoDich)) return null;
        foreach (var banGhi in Directory.GetFiles(ThuMucGiaoDich, "*.json"))
        {
            try
            {
                if (JsonSerializer.Deserialize<BienBan>(File.ReadAllBytes(banGhi)) is { } b
                    && string.Equals(b.Dich, dich, StringComparison.OrdinalIgnoreCase)) return banGhi;
            }
            catch (Exception ex) when (ex is JsonException or IOException) { }
        }
        return null;
    }

    private static bool Xong(BienBan b) => DungNoiDung(b.Tam, b);

    private static bool DungNoiDung(string path, BienBan b)
    {
        var d = File.ReadAllBytes(path);
        return d.Length == b.Dai && Convert.ToHexString(SHA256.HashData(d)) == b.Sha256;
    }

    private static void XoaNeuCo(string? path)
    {
        try { if (path != null && File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
