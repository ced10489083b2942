/*
 * Parses a Compound File Binary (OLE structured storage) container held fully in memory and
 * returns the bytes of its streams. The Cfb constructor works in a fixed order: it checks the
 * header, gathers the DIFAT sector list, builds the FAT, then the mini FAT, then the directory
 * entries, and last loads the mini stream. Both Read overloads and Chain depend on those tables
 * being built first. ScriptPlan holds the results of a script run, and ScriptStopException carries
 * a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace SolbeVel.Map;
internal sealed class Cfb
{
    public readonly byte[] Data; private readonly int _ssz,_msz,_cutoff;
    private readonly uint[] _fat,_mfat;
    public readonly List<Entry> Entries=new();
    private readonly byte[] _mini;
    public Cfb(byte[] d)
    {
        Data=d; if(d.Length<512) throw new InvalidDataException(Ols.Bad);
        int ss=BitConverter.ToUInt16(d,30),ms=BitConverter.ToUInt16(d,32);
        // The sector shift must be 9 or 12, giving 512- or 4096-byte sectors, and the mini sector
        // must be smaller than a regular sector.
        if((ss!=9 && ss!=12) || ms>=ss) throw new InvalidDataException(Ols.Bad);
        _ssz=1<<ss; _msz=1<<ms;
        int c3=(int)BitConverter.ToUInt32(d,44);uint first=BitConverter.ToUInt32(d,48);
        _cutoff=(int)BitConverter.ToUInt32(d,56);
        uint minifat=BitConverter.ToUInt32(d,60);uint difat=BitConverter.ToUInt32(d,68);
        var difs=new List<uint>();for(int i=0;i<109;i++){uint e=BitConverter.ToUInt32(d,76+i*4);if(e<0xFFFFFFFA)difs.Add(e);}
        // Follows the DIFAT chain past the 109 header slots. Each DIFAT sector holds _ssz/4-1
        // entries, and its last uint links to the next one. guard caps the loop at the file's
        // sector count, so a cyclic chain still ends.
        uint n=difat;int guard=d.Length/_ssz;while(n<0xFFFFFFFA && difs.Count<c3 && guard-->0){int o=Off(n);if(o<0 || o+_ssz>d.Length)break;for(int i=0;i<_ssz/4-1;i++){uint e=BitConverter.ToUInt32(d,o+i*4);if(e<0xFFFFFFFA)difs.Add((uint)e);}n=BitConverter.ToUInt32(d,o+_ssz-4);}
        var f=new List<uint>();foreach(uint s in difs.Take(Math.Max(c3,difs.Count)))
        {int o=Off(s);if(o>=0 && o+_ssz<=d.Length)for(int i=0;i<_ssz/4;i++)f.Add(BitConverter.ToUInt32(d,o+i*4));}
        _fat=f.ToArray();
        var m=new List<uint>();foreach(uint s in Chain(minifat)){int o=Off(s);if(o>=0 && o+_ssz<=d.Length)for(int i=0;i<_ssz/4;i++)m.Add(BitConverter.ToUInt32(d,o+i*4));}_mfat=m.ToArray();
        // Each directory entry is 128 bytes long. Its name length is in bytes and counts the
        // UTF-16 terminator, so lengths outside 2..64 are skipped as unused entries.
        var dir=new List<uint>();foreach(uint s in Chain(first)){int o=Off(s);if(o<0 || o+_ssz>d.Length)break;for(int i=0;i<_ssz/128;i++){int e=o+i*128;int nl=BitConverter.ToUInt16(d,e+64);
        if(nl<2 || nl>64)continue;Entries.Add(new Entry{Name=Encoding.Unicode.GetString(d,e,nl-2),Type=d[e+66],Start=BitConverter.ToUInt32(d,e+116),Size=(long)BitConverter.ToUInt64(d,e+120)});}}
        // The root entry (type 5) points to the mini stream, which is stored in regular FAT
        // sectors.
        var root=Entries.FirstOrDefault(e=>e.Type==5);_mini=root==null?Array.Empty<byte>():Read(Chain(root.Start),_ssz);
    }
    /// <summary>
    /// The header takes up the first sector-sized block, so sector s starts at (s+1)*_ssz. For
    /// example, sector 0 with 512-byte sectors begins at offset 512.
    /// </summary>
    private int Off(uint s){long o=((long)s+1)*_ssz;return o>int.MaxValue?-1:(int)o;}
    /// <summary>
    /// A chain ends at any marker of 0xFFFFFFFA or above, at an index outside the FAT, or after
    /// 1,000,000 sectors.
    /// </summary>
    private List<uint> Chain(uint s){var l=new List<uint>();while(s<0xFFFFFFFA && l.Count<1000000){l.Add(s);s=(long)s<_fat.Length?_fat[s]:0xFFFFFFFE;}return l;}
    private byte[] Read(List<uint> ch,int sz){var ms=new MemoryStream();foreach(uint s in ch){int o=Off(s);if(o<0||o+sz>Data.Length)break;ms.Write(Data,o,sz);}return ms.ToArray();}
    public byte[] Read(Entry e)
    {
        // A stream smaller than the cutoff lives in the mini stream. For example, a 100-byte
        // stream with 64-byte mini sectors reads two mini sectors (128 bytes) and is then trimmed
        // to 100.
        if(e.Size>=_cutoff)
        {
            var b=Read(Chain(e.Start),_ssz);return b.Length>e.Size?b.Take((int)e.Size).ToArray():b;
        }
        var ms=new MemoryStream();
        for(uint s=e.Start;s<0xFFFFFFFA && ms.Length<e.Size;s=(long)s<_mfat.Length?_mfat[s]:0xFFFFFFFE)
        {
            // Mini sectors have no header offset, so mini sector s starts at s*_msz inside _mini.
            int o=(int)((long)s*_msz);if(o<0||o+_msz>_mini.Length)break;ms.Write(_mini,o,_msz);
        }
        var b2=ms.ToArray();return b2.Length>e.Size?b2.Take((int)e.Size).ToArray():b2;
    }
    public sealed class Entry{public string Name=ada.alq.F();public int Type;public uint Start;public long Size;public bool IsDir=>Type==1;public bool IsStream=>Type==2;}
}
public sealed class ScriptPlan
{
    public IReadOnlyList<ScriptMap> Maps{get;internal set;}=null!;
    public int SkippedSearchGroups{get;internal set;}
    public bool RequiresHexdump{get;internal set;}
    public bool RequiresMap{get;internal set;}
    public (int X,int Y)? RequiredMapSize{get;internal set;}
    public byte[]? Result{get;internal set;}
    public int ChangedBytes{get;internal set;}
    public int ReplaceCommands{get;internal set;}
    public IReadOnlyList<string> Messages{get;internal set;}=Array.Empty<string>();
    public string? Stopped{get;internal set;}
}
internal sealed class ScriptStopException(string message):Exception(message);
