/*
 * Locates and parses the notes list of .ols projects in formats 855 and 859. The public `Doc`
 * bounds its search by a 4-byte data-block signature, or the buffer end when the signature is
 * absent. It scans forward from the eprom anchor for a length-prefixed ASCII version string. The
 * bytes right after the first match go to the private `Doc`, which checks a 40-byte header and
 * reads the note count. It then decodes each note's start, text, end, two colours and three flags,
 * returning null with a reason on any failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SolbeVel.Map;

public sealed class GhiChuOls
{
    public uint Dau, Cuoi;
    public uint MauKhung, MauNen;
    public byte CoDau;
    public bool CoNen, LaMarker;
    public string Chu = "";
}

/// <summary>Reads the editor notes block of an .ols project.</summary>
internal static class OlsGhiChu
{
    private static ReadOnlySpan<byte> DauKhoiDuLieu => new byte[] { 0x33, 0x88, 0x72, 0x98 };

    /// <summary>Formats 855/859 only. The notes follow the version string found between the
    /// eprom anchor and the data block.</summary>
    internal static List<GhiChuOls> Doc(byte[] d, int hetCay, out string lyDo)
    {
        lyDo = null;
        uint ver = d != null && d.Length >= 20 ? BitConverter.ToUInt32(d, 16) : 0;
        if (ver != 0x357 && ver != 0x35B)
        {
            lyDo = "OLS version " + ver + " has no notes block (ends right after the version map).";
            return null;
        }
        if (hetCay < 0) { lyDo = "eprom anchor missing"; return null; }
        int at = d.AsSpan().IndexOf(DauKhoiDuLieu);
        if (at < 0) at = d.Length;
        // Each offset is tried as a 32-bit length of 3..40 whose following bytes must match
        // `PhienBan`; the first hit wins.
        for (int k = hetCay; k + 8 <= at; k++)
        {
            int dai = BitConverter.ToInt32(d, k);
            if (dai < 3 || dai > 40 || k + 4 + dai > at || !PhienBan.IsMatch(Encoding.ASCII.GetString(d, k + 4, dai)))
                continue;
            return Doc(d, k + 4 + dai, at, out lyDo);
        }
        lyDo = "eprom anchor found but no .NET version string before the data/notes region";
        return null;
    }

    private static List<GhiChuOls> Doc(byte[] d, int p, int het, out string lyDo)
    {
        lyDo = null;
        // Header bytes 0..11 and 20..27 must be zero, while bytes 12..19 and 28..35 are not
        // checked. The note count sits at bytes 36..39.
        if (p + 40 > het) { lyDo = "eprom region truncated"; return null; }
        for (int i = 0; i < 12; i++)
            if (d[p + i] != 0) { lyDo = "unexpected note header at 0x" + p.ToString("X"); return null; }
        for (int i = 20; i < 28; i++)
            if (d[p + i] != 0) { lyDo = "unexpected note header at 0x" + (p + 20).ToString("X"); return null; }
        uint du = BitConverter.ToUInt32(d, p + 36);
        // The cap keeps a corrupt count from forcing a huge list allocation.
        if (du > 100000) { lyDo = "note count " + du + " is out of range"; return null; }
        var ds = new List<GhiChuOls>((int)du);
        int o = p + 40;
        try
        {
            for (int i = 0; i < du; i++)
            {
                int bat = o;
                if (o + 4 > het) throw new System.IO.InvalidDataException("note #" + i + ": truncated");
                var gc = new GhiChuOls { Dau = BitConverter.ToUInt32(d, o) }; o += 4;
                gc.Chu = OlsDanhSachMap.Chuoi(d, ref o, false);
                // After the text, each note has 15 fixed bytes: end, border colour, background
                // colour and three one-byte flags.
                if (o + 15 > het) throw new System.IO.InvalidDataException("note #" + i + ": truncated");
                gc.Cuoi = BitConverter.ToUInt32(d, o);
                gc.MauKhung = BitConverter.ToUInt32(d, o + 4);
                gc.MauNen = BitConverter.ToUInt32(d, o + 8);
                gc.CoDau = d[o + 12];
                byte nen = d[o + 13], coMK = d[o + 14];
                o += 15;
                // Colours must fit in 24 bits, every flag must be 0 or 1, and the end may not
                // precede the start.
                if (gc.Cuoi < gc.Dau || gc.MauKhung >> 24 != 0 || gc.MauNen >> 24 != 0 || gc.CoDau > 1 || nen > 1 || coMK > 1)
                    throw new System.IO.InvalidDataException("note #" + i + " at 0x" + bat.ToString("X") + ": range/color/flag failure");
                gc.CoNen = nen == 1;
                gc.LaMarker = coMK == 1;
                ds.Add(gc);
            }
        }
        catch (Exception e) { lyDo = "corrupt notes (" + e.Message; return null; }
        return ds;
    }

    /// <summary>
    /// Accepts "v" followed by one to five dot-separated digit groups, such as "v1.2".
    /// </summary>
    private static readonly Regex PhienBan = new Regex(@"^v\d+(\.\d+){0,4}$", RegexOptions.CultureInvariant);
}
