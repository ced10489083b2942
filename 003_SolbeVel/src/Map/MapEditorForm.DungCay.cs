using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace SolbeVel.Map;

internal sealed partial class MapEditorForm : Form
{
    /// <summary>Blind <see cref="MapFinder"/> scan over <paramref name="img"/>: map list, conclusion,
    /// region count. <see cref="MapMoTaSiemens"/> runs first — a binary with a map descriptor
    /// table yields those definitions straight away.</summary>
    internal static List<OlsMap> MapTimNen(byte[] img, int thuMucTiemNang, out string phieu, out int soVung)
    {
        // Map descriptor table: straight to each map — no axis guessing. Generation 1 as for a
        // scan (outside My maps).
        var des = MapMoTaSiemens.Tim(img);
        if (des.Count > 0)
        {
            // Descriptor maps are marked as scan output so the next scan replaces them along with
            // the others.
            foreach (var d in des) { d.Gen = 1; d.ThuMuc = thuMucTiemNang; }   // under "Potential maps"
            phieu  = "map descriptor table: " + des.Count + " maps (Map \"Siemens 16\")";
            soVung = des.Count;
            return des;
        }

        var vung = MapFinder.Scan(img);
        phieu = MapFinder.LastVote;
        soVung = vung.Count;
        var ur = new List<OlsMap>();
        int n = 0;
        foreach (var v in vung.OrderByDescending(x => x.Score))
        {
            var m = v.ToMap();
            m.Gen = 1;    // scan result
            // Numbered in score order, from 001, so the best candidate gets the lowest number.
            m.Name = ScanPrefix + (++n).ToString("000") + " · 0x" + v.Addr.ToString("X6") + " "
                   + v.Shape + (v.Y != null ? " (2 axes)" : "");
            ur.Add(m);
        }
        return ur;
    }

    private void DoScan()
    {
        if (_pr == null || _pr.Image.Length == 0) { _wb.Log("No file is open. Open a file first."); return; }
        // The scan runs in the background on a copy, so edits made meanwhile cannot change the
        // bytes being scanned.
        var img = (byte[])_pr.Image.Clone();
        // -1 when the project has no "Potential maps" folder (reserved id 9002).
        int thuMucTiemNang = _pr.ThuMuc?.FirstOrDefault(t => t.IdDungSan == 9002)?.ChiSo ?? -1;
        ChayNenChoDuAn("Map search", () =>
        {
            var ur = MapTimNen(img, thuMucTiemNang, out var phieu, out var n);
            return (ur, phieu, n);
        }, kq =>
        {
        var (ur, phieu, n) = kq;
        _wb.Log("── Blind search over " + Fmt(img.Length));
        _wb.Log("   " + phieu);
        // This check looks at a map's name, but descriptor maps keep their own names. The suffix
        // therefore depends on what MapMoTaSiemens.Tim sets as Name.
        _wb.Log("   found " + n + " tables" + (ur.Count > 0 && ur[0].Name == "Map \"Siemens 16\""
            ? " (from the map descriptor table)" : " (sorted by score — large tables with both axes first)"));
        // Only the previous scan results (Gen 1) are replaced. Maps the user accepted or renamed
        // have Gen 0 and are kept.
        _pr.Maps.RemoveAll(m => m.Gen == 1);
        _pr.Maps.AddRange(ur);
        ClosePanesOfDroppedMaps("after re-running the blind search");
        _info.Text = ShortWho() + "  ▸  image " + Fmt(img.Length) + " · " + n + " tables found";
        _filter.Text = "";
        FillTree();
        SelectFirst(1);
        });
    }

    // ========================================================== open file

    private bool Ask(out string path, string title)
    {
        path = null!;
        using var dlg = new OpenFileDialog { Title = title, Filter = BoLocFile.AnhRom() };
        if (dlg.ShowDialog(this) != DialogResult.OK) return false;
        path = dlg.FileName;
        return true;
    }

    /// <summary>
    /// Keeps n-1 characters plus an ellipsis, so the result is n characters long. This assumes n
    /// &gt;= 1.
    /// </summary>
    private static string Clip(string s, int n) => string.IsNullOrEmpty(s) ? "" : (s.Length > n ? s[..(n - 1)] + "…" : s);

    /// <summary>
    /// Example: 1536 bytes gives "1.5 KB", and 3 MB gives "3 MB".
    /// </summary>
    private static string Fmt(long bytes) =>
        bytes >= 1024L * 1024        ? (bytes / 1024.0 / 1024.0).ToString("0.##") + " MB"
      : bytes >= 1024                ? (bytes / 1024.0).ToString("0.#") + " KB"
      : bytes + " byte";

    /// <summary>
    /// Category 1 means a scan result, shown under Potential maps. Everything else is category 0,
    /// shown under My maps.
    /// </summary>
    private static int CatOf(OlsMap m) => m.Gen == 1 ? 1 : 0;

    private static string Trim(string name, string prefix) =>
        name.StartsWith(prefix, StringComparison.Ordinal) ? name[prefix.Length..] : name;

    private string Disp(long off) => "0x" + ((_img?.BaseAddr ?? 0) + off).ToString("X6");

    internal void DoSaveAll()
    {
        var ht = _duAn;
        int luu = 0, boQua = 0;
        // Takes a snapshot of each project's source object before any save. A project whose source
        // was replaced while saving is skipped, not saved over.
        var chup = _cacDuAn.Select(d => TrongDuAn(d, () => (d, (object?)_hs ?? _img))).ToArray();
        foreach (var (d, ho) in chup)
        {
            // An earlier save can close or remove a project, so each one is checked again before
            // it is activated.
            if (!_cacDuAn.Contains(d)) continue;
            if (!TrongDuAn(d, () => ((object?)_hs ?? _img) == ho)) continue;
            KichHoatDuAn(d, woTroi: true);
            if (CoDoiChuaLuu) { if (DoSave()) luu++; else boQua++; }
        }
        // Restores the project that was active before the loop, because saving activated every
        // other project in turn.
        if (ht != null) KichHoatDuAn(ht, woTroi: true);
        Bao(luu + boQua == 0 ? "Save all projects: no project has unsaved changes."
            : "Save all projects: saved " + luu + " projects" + (boQua > 0 ? " · " + boQua + " projects not saved (write locked or Cancel)." : "."));
    }

    // ========================================================== tree view

    // --- Search for bytes in a file -----------
    /// <summary>Search buffer: <paramref name="original"/> unchanged version (nếu có),
    /// else the working image <see cref="OlsProject.Image"/>.</summary>
    internal byte[]? SearchBuffer(bool original = false)
    {
        if (!original) return _pr?.Image;
        return _pr?.Original ?? _img?.Original;
    }
    internal bool SearchHasOriginal => (_pr?.Original ?? _img?.Original) != null;
    internal (int Elem, bool Be) SearchCell => (_hex.Elem, _hex.Be);
    internal bool SearchSigned => _hex.Signed;
    internal string SearchAddrText(long off) => Disp(off);
    internal void SearchGoto(long off, int bytes) { ShowPage(PageKind.Hex); _hex.GotoOffset(off, bytes); }
    internal void SearchFilter(string text) { _filter.Text = text ?? ""; FillTree(); }
    internal string SearchMapNameAt(long off)
    {
        if (_pr?.Maps == null) return "";
        foreach (var m in _pr.Maps)
            if (off >= m.Addr && off < m.Addr + m.ByteLen) return m.Name;
        return "";
    }
    internal void SearchReplace(long off, byte[] data)
    {
        if (_pr?.Image == null || data == null) return;
        // Rejects ranges that start before the image or run past its end. Nothing is written or
        // pushed for undo.
        if (off < 0 || off + data.Length > _pr.Image.Length) return;
        var truoc = new byte[data.Length];
        Array.Copy(_pr.Image, off, truoc, 0, data.Length);
        // The old bytes are pushed for undo before the write. The undo entry exists even if the
        // write fails.
        PushUndo(((uint)off, truoc, null));
        if (!GhiTho(off, data)) return;
        AfterImageEdit((uint)off, data.Length);
    }

    private void FillTree()
    {
        if (_tree == null) return;

        NapTongQuan();
        AnGoiYDongMap();

        SoLanDungCayChoTest++;    // testing: counts every tree rebuild
        BoHenDungCay();

        // Measurement starts here so DongBoMapRieng and ThemGocCay are included.
        var t0 = Environment.TickCount64;

        DongBoMapRieng();         // sync list to separate .olsmap files
        // Remember the selected map to reselect it after the rebuild.
        var truocDo = _tree.SelectedNode?.Tag as OlsMap;
        _loading = true;
        _tree.BeginUpdate();
        try
        {
            _tree.Nodes.Clear();
            // Every cache keyed by tree nodes is cleared together with the nodes, so no stale node
            // references survive.
            BoChoNap();
            _node.Clear();
            _changed.Clear();
            _hexKhac.Clear();
            _gocDuAn.Clear();
            _chonCay.Clear();
            _mocChonCay = null; _dongBoChon = null;

            var f = (_filter.Text ?? "").Trim();
            var loc = BoLocMap.Doc(f);

            // One tree root per opened ROM project; with the option on, the search applies
            // only to the active project.
            var lamViec = _duAn;
            var chiLamViec = BeltaNix.App.CauHinh.HienTai.TimChiDuAnLamViec;
            if (_cacDuAn.Count == 0)                            // no project list yet: a single root.
                ThemGocCay(f, loc, null, apTim: true);
            else
                foreach (var d in _cacDuAn.ToArray())           // snapshot: event can add projects.
                {
                    // Each root grows its own map tree (each has OlsProject / Maps / ThuMuc).
                    TrongDuAn(d, () => ThemGocCay(f, loc, d,
                        apTim: !chiLamViec || ReferenceEquals(d, lamViec)));
                }

            // Lazily loaded folders are loaded first, so the node is actually in the tree before
            // it is selected.
            if (truocDo != null && _node.TryGetValue(truocDo, out var truocNut))
            {
                NapDenNut(truocNut);
                _tree.SelectedNode = truocNut;
            }
        }
        finally { _tree.EndUpdate(); _loading = false; }

        // Nothing selected: bring the active project's root to the top.
        if (_tree.SelectedNode == null && _tree.Nodes.Count > 0)
            _tree.TopNode = GocCuaDuAn(_duAn) ?? _tree.Nodes[0];

        UpdateHexRegions();
        _lanDungCayMs = Environment.TickCount64 - t0;
    }

    /// <summary>Root node currently representing the given project; null when gone from tree.</summary>
    private TreeNode? GocCuaDuAn(DuAnMo? d)
    {
        if (d == null) return null;
        foreach (var kv in _gocDuAn)
            if (ReferenceEquals(kv.Value, d)) return kv.Key;
        return null;
    }

    /// <summary>One project tree root — its own OlsProject's Hexdump / My maps / Potential maps.
    /// <paramref name="apTim"/>: whether the search string is applied to this root.</summary>
    private void ThemGocCay(string f, BoLocMap loc, DuAnMo? d, bool apTim)
    {
        void TiaThuMucRong(TreeNode cha)
        {
            for (int c = cha.Nodes.Count - 1; c >= 0; c--)
            {
                var ct = cha.Nodes[c];
                if (ct.Tag as string != "thumuc") continue;
                TiaThuMucRong(ct);
                if (ct.Nodes.Count == 0) cha.Nodes.RemoveAt(c);
            }
        }

        // A root that does not take the search shows all its maps.
        if (!apTim) { f = ""; loc = BoLocMap.Doc(""); }
        if (_pr == null) return;
        var my = new List<OlsMap>(); var pm = new List<OlsMap>();

        // Split the project's maps into My maps and Potential maps.
        foreach (var m in _pr.Maps)
        {
            if (MapBiAn(m)) continue;   // hidden map
            if (!(loc.Rong || loc.Khop(m, null))) continue;   // search filter
            if (!QuaNutLoc(m)) continue;                     // filter button
            (CatOf(m) == 1 ? pm : my).Add(m);
        }

        // Maps that differ from the reference image.
        if (Moc != null)
            foreach (var m in my.Concat(pm))
                if (IsChanged(m)) _changed.Add(m);

        // Root title from the project info, else the file name; tooltip: title, versions and path.
        var goc = new TreeNode(_tt?.DongGocCay ?? Path.GetFileName(_pr.Path) + " (Original)")
            { Tag = "root", ToolTipText = _tt == null ? _pr.Path
                : _tt.TieuDe + "\r\nVersions: " + string.Join(", ", _tt.Versions) + "\r\n" + _pr.Path };

        // ---- Hexdump (1): placed before "My maps" ----
        var hexdir = new TreeNode("Hexdump (1)") { Tag = "hexdir", Name = "Hexdump" };

        // Single Hexdump node: click opens the whole-image view.
        _nodeHex = new TreeNode("00000  Hexdump") { Tag = "hex" };
        hexdir.Nodes.Add(_nodeHex);
        DatHexKhac();

        var my0 = new TreeNode("My maps") { Tag = "my" };
        var my1 = new TreeNode("Potential maps") { Tag = "scan" };

        // Tree folders: the reserved top folders (9001 Hexdump, 9000 My maps, 9002 Potential maps)
        // take the fixed nodes; any other folder gets its own node.
        string nhanMy = "My maps", nhanScan = "Potential maps";
        var giaMy   = new Dictionary<int, TreeNode>();
        var giaQuet = new Dictionary<int, TreeNode>();
        var trongHexdir = new List<TreeNode>();
        var thumuc = new List<(OlsThuMuc T, TreeNode K)>();
        foreach (var t in _pr.ThuMuc)
        {
            bool traiRong = t.Cha == -1;
            // Only top-level folders (parent -1) with reserved ids map to the fixed nodes. A
            // reserved id deeper in the tree is treated as an ordinary folder.
            if (traiRong && t.IdDungSan == 9001)
            { giaQuet[t.ChiSo] = hexdir; if (!trongHexdir.Contains(hexdir)) trongHexdir.Add(hexdir); }
            else if (traiRong && t.IdDungSan == 9000)
            { nhanMy   = t.TenHien; giaMy[t.ChiSo] = giaQuet[t.ChiSo] = my0;
              if (!trongHexdir.Contains(my0)) trongHexdir.Add(my0); }
            else if (traiRong && t.IdDungSan == 9002)
            { nhanScan = t.TenHien; giaMy[t.ChiSo] = giaQuet[t.ChiSo] = my1;
              if (!trongHexdir.Contains(my1)) trongHexdir.Add(my1); }
            else
            {
                var node = new TreeNode(t.Ten) { Tag = "thumuc", Name = t.Ten };
                // Both lookup tables point to the same node, so maps and sub-folders resolve a
                // folder index the same way.
                giaMy[t.ChiSo] = giaQuet[t.ChiSo] = node;     // folder index shared — either side fits
                if (traiRong) trongHexdir.Add(node);    // top-level folder
                else thumuc.Add((t, node));
            }
        }

        // Hexdump stays first, My maps right after it.
        if (!trongHexdir.Contains(hexdir)) trongHexdir.Insert(0, hexdir);
        // Ensures My maps comes right after Hexdump even when the project has no folder 9000.
        if (!trongHexdir.Contains(my0)) trongHexdir.Insert(trongHexdir.IndexOf(hexdir) + 1, my0);

        // A sub-folder nests under its parent's node when its parent chain reaches the top;
        // otherwise it joins the root's list.
        var chiSoCha = new Dictionary<int, int>();
        bool DenGoc(int chiSo)
        {
            // The loop is capped at one step more than the number of folders. A parent cycle
            // therefore ends and returns false instead of looping forever.
            for (int c = 0; c <= chiSoCha.Count; c++)       // each step follows parent; cap breaks loops.
            {
                if (chiSo == -1) return true;
                if (!chiSoCha.TryGetValue(chiSo, out chiSo)) return false;
            }
            return false;
        }

        TreeNode MapNode(OlsMap m, string text)
        {
            var tn = new TreeNode(text) { Tag = m };
            // The map's comment goes first in the tooltip.
            if (!string.IsNullOrEmpty(m.Comment))
                tn.ToolTipText = string.IsNullOrEmpty(tn.ToolTipText) ? m.Comment : m.Comment + "\r\n\r\n" + tn.ToolTipText;
            _node[m] = tn;
            return tn;
        }

        // 1) sub-folders to their parent nodes.
        foreach (var t in _pr.ThuMuc) chiSoCha[t.ChiSo] = t.Cha;
        var congVaoHexdir = new Dictionary<TreeNode, List<TreeNode>>();
        foreach (var (t, k) in thumuc)
            if (giaQuet.TryGetValue(t.Cha, out var chaGiaMy) && DenGoc(t.Cha))
                (congVaoHexdir.TryGetValue(chaGiaMy, out var dsCong) ? dsCong : congVaoHexdir[chaGiaMy] = new()).Add(k);
            else trongHexdir.Add(k);

        // 2) maps into their folders; an unknown folder falls back to My maps.
        foreach (var m in SapMapKhiDung(my))
            (giaMy.TryGetValue(m.ThuMuc, out var dau) ? dau : my0).Nodes.Add(MapNode(m, DispName(m)));
        my0.Name = nhanMy;
        my1.Name = nhanScan;
        foreach (var m in SapMapKhiDung(pm))
            my1.Nodes.Add(MapNode(m, Trim(m.Name, ScanPrefix)));

        // 3) folder captions.
        DatChuThuMuc(hexdir);
        DatChuThuMuc(my0);
        foreach (var nut in giaMy.Values)
            if (nut != my0) DatChuThuMuc(nut);
        DatChuThuMuc(my1);

        // 4) sub-folders go ahead of the maps in their parent.
        foreach (var cap in congVaoHexdir)
            for (int i = 0; i < cap.Value.Count; i++) cap.Key.Nodes.Insert(i, cap.Value[i]);

        // Filtering: prune empty folders when the option is on.
        bool locLamHep = f.Length > 0 || NutLocDangBat;
        bool anThuMucRong = locLamHep && BeltaNix.App.CauHinh.HienTai.AnThuMucRongKhiTim;
        if (anThuMucRong)
            foreach (var nd in trongHexdir) TiaThuMucRong(nd);

        // Potential maps shown only when it has content.
        bool coPhuQuet = pm.Count > 0 || aqg(my1);
        foreach (var nd in trongHexdir)
            if (nd == my1) { if (coPhuQuet) goc.Nodes.Add(my1); }
            else if (!anThuMucRong || (nd.Tag as string != "thumuc" && nd != my0) || nd.Nodes.Count > 0) goc.Nodes.Add(nd);
        // Covers projects with no folder 9002: Potential maps then goes last.
        if (!trongHexdir.Contains(my1) && coPhuQuet) goc.Nodes.Add(my1);
        if (_locTrung != 0) LocTrungCay(goc);

        // Not filtering: folders load their content on demand.
        bool esGoc = locLamHep || _locTrung != 0;
        // While filtering, folders are filled at once so every match is visible and can be
        // expanded.
        if (!esGoc)
            foreach (var nut in giaMy.Values)
                if (nut.Tag as string == "thumuc") DeLaiChoNap(nut);
        // Potential maps that is empty or very large also loads on demand.
        if (!esGoc)
            if (pm.Count <= 0 || pm.Count > TRO_LY_RONG) DeLaiChoNap(my1);

        _tree.Nodes.Add(goc);
        if (d != null) _gocDuAn[goc] = d;
        hexdir.Expand();                       // Hexdump first
        my0.Expand();                          // then My maps
        if (locLamHep || _locTrung != 0)
            foreach (var nut in giaMy.Values)
                nut.Expand();              // every folder
        // A large Potential maps list is expanded only while filtering narrows it.
        if (pm.Count > 0 && (pm.Count <= TRO_LY_RONG || locLamHep)) my1.Expand();
        goc.Expand();
    }

    private string DispName(OlsMap m)
    {
        // Display address: map base address plus the stored offset.
        return (NenDiaChiMap + m.Addr).ToString("X6") + "  " + m.Name;
    }

    /// <summary>Map differs from the reference image at its offset. Compared only where the map
    /// lies inside the reference bounds.</summary>
    private bool IsChanged(OlsMap m)
    {
        var truoc = Moc;
        int o = (int)m.Addr;
        long n = m.Addr + m.ByteLen;        // absolute offsets — same as _pr.Image
        // A map that runs past the end of either image is not compared. A map with zero or
        // negative length counts as unchanged.
        if (truoc == null || m.ByteLen <= 0 || n > truoc.Length || n > _pr!.Image.Length) return false;
        if (MienMocLechHieuLuc is (long lo, long hi))   // compare only inside the valid diff range
        {
            int phanTu = m.Bit ? 1 : Math.Max(1, m.Elem);
            long a = Math.Max(o, lo), b = Math.Min(n, hi);
            // The map lies wholly outside the diff range, so it is never marked as changed.
            if (b <= a) return false;                 // outside diff range
            // Trims the compared span to whole elements that lie fully inside the diff range. The
            // end rounds down and the start rounds up. Example: o=0x100, elem 2, range
            // 0x103..0x108 gives o=0x104, n=0x108.
            n = o + (b - o) / phanTu * phanTu; o += (int)((a - o + phanTu - 1) / phanTu * phanTu);
        }
        int len = (int)(n - o);
        return len > 0 && !_pr.Image.AsSpan(o, len).SequenceEqual(truoc.AsSpan(o, len));
    }

    /// <summary>Marks the map regions in the hex view.</summary>
    private void UpdateHexRegions()
    {
        _hex?.SetRegions(_pr?.Maps.Select(m => (m.Addr, m.ByteLen, CatOf(m))));     // color map bytes
        _hex?.DatMapVe(_pr?.Maps.Select(m => (m, CatOf(m))));                       // draw maps in view
        CapNhatNutChepMap();
        HenTuTim();
    }

    private void SelectTreeNode(OlsMap m)
    {
        if (m != null && _node.TryGetValue(m, out var n))
        {
            NapDenNut(n);
            _tree.SelectedNode = n;
            BamChonCay(n, MouseButtons.Left);
            n.EnsureVisible();
            SelectMap(m);
        }
        else if (m != null)
            SelectMap(m);
    }

    private void SelectFirst(int cat)
    {
        var m = _pr?.Maps.FirstOrDefault(x => CatOf(x) == cat);
        if (m != null) SelectTreeNode(m);
    }

    // ========================================================== menu chuột phải trên bản đồ

    private void RenameMap(OlsMap m)
    {
        var ten = Prompt("Rename map", "Map name:", m.Name);
        if (string.IsNullOrWhiteSpace(ten)) return;
        // A name the user sets means the map is no longer a scan result, so the next scan will not
        // remove it.
        m.Name = ten.Trim(); m.Gen = 0;       // tên mình đặt thì không còn là "quét-sau"
        FillTree(); SelectTreeNode(m);
        if (m == _cur) ShowMapInfo();
    }

    private void PromoteMap(OlsMap m)
    {
        var ten = Prompt("Accept into My maps", "Map name:", "map " + Disp(m.Addr));
        if (string.IsNullOrWhiteSpace(ten)) return;
        // Gen 0 moves the map into My maps and keeps it safe from the next scan's removal.
        m.Name = ten.Trim(); m.Gen = 0;
        FillTree(); SelectTreeNode(m);
    }

    internal void DeleteMaps(IList<OlsMap> maps)
    {
        if (_pr == null || maps == null || maps.Count == 0) return;
        // The source is captured before the prompt. The delete goes ahead only if the source is
        // unchanged after the user answers.
        var trinh = _duAn; var ngon = ChotMapNguon(maps);   // được hỏi, đồng ý rồi mới kiểm
        if (HoiXoaMap(maps) != DialogResult.Yes) return;
        if (!KiemNguonSua(trinh, ngon, "Delete maps")) return;
        XoaMapKhongHoi(maps);
    }
    /// <summary>Xoá map mà KHÔNG hỏi lại — người gọi đã hỏi trước. Map khai trong file thì gỡ khỏi dự án .ols;
    /// còn lại chỉ gỡ định nghĩa khỏi <see cref="OlsProject.Maps"/> và đóng khung.</summary>
    internal void XoaMapKhongHoi(IList<OlsMap> maps)
    {
        if (_pr == null || maps == null || maps.Count == 0) return;
        // Without an .ols file source, no map counts as declared in a file.
        var trongFile = _hs == null ? new List<OlsMap>() : maps.Where(m => _hs!.LaMapTrongFile(m)).ToList();
        _wb.Log(trongFile.Count > 0
            ? "Maps declared in the file are removed from the .ols project — MIROVIA Tune changes the project in memory — the file on disk changes only on Save (a new .ols file is written; the open file is left as is)."
            : "Only the definition is removed from the list — the ROM image is not touched.");

        // Ghi nhận các map ngoài file của dự án .ols đang bị xoá.
        if (_hs != null)
            _duAn?.Nhom?.GhiNhanMapNgoai(_duAn, maps.Where(m => !_hs.LaMapTrongFile(m) && _pr.Maps.Contains(m)));

        // Maps declared in the file go through the file path; otherwise the Edit data permission is needed.
        if (trongFile.Count > 0) { XoaMapTrongFile(maps, trongFile); return; }
        if (LyDoGhi(BeltaNix.App.ViecGhi.SuaTho) is { } lyd) { Bao("Delete maps — " + lyd); return; }
        var trinh = _duAn; var ngon = ChotMapNguon(maps);   // hỏi xong nguồn phải còn như lúc được hỏi
        var q = BeltaNix.App.GiayPhepApp.Hoi("Edit data");
        if (!q.Mo) { Bao(q.Cau); return; }
        // The source is checked again after the permission prompt, which could let the active
        // project change.
        if (!KiemNguonSua(trinh, ngon, "Delete maps")) return;

        // Distinct: one map may be selected under more than one node.
        var dn = new BuocDinhNghia();
        // A map selected under more than one node is removed only once.
        foreach (var m in maps.Distinct())
        {
            int viTri = _pr.Maps.IndexOf(m);
            if (viTri >= 0)
            {
                // The index is recorded before removal so undo can put the map back in its place.
                dn.BoKhoiDanhSach.Add((m, viTri)); _pr.Maps.Remove(m);
                var panel = PaneFor(m);
                if (panel != null) ClosePane(panel);                 // mở thì đóng khung
                else if (_cur == m) CloseMap();                      // chưa có khung mà là bản đồ được mở
            }
        }
        FillTree(); _wb.Log("Removed " + maps.Count + " maps from the list (ROM image unchanged).");
        DayBuocXoa(dn, quyenDaKiem: true);   // bước xoá vào lịch sử để Undo đưa map về
    }

    /// <summary>Đẩy một bước xoá vào lịch sử của dự án; <paramref name="soTrongFile"/> là số bản đồ đã gỡ khỏi file. <paramref name="quyenDaKiem"/>:
    /// quyền đã được kiểm trước bước này.</summary>
    private void DayBuocXoa(BuocDinhNghia dn, int soTrongFile = 0, bool quyenDaKiem = false)
    {
        // Vị trí gỡ được tính lại theo các vị trí đã gỡ trước nó để Undo đưa map về đúng chỗ.
        var viTri = new List<(OlsMap, int)>();
        var soHo = new List<int>();
        foreach (var (m, v) in dn.BoKhoiDanhSach)
        {
            // Each removal index was taken after the earlier maps were already gone, so it is
            // shifted up once for every earlier restored slot at or below it. Example: removals at
            // 2 then 2 become slots 2 and 3 in the full list.
            int vt = v;
            foreach (var x in soHo.OrderBy(x => x))
                if (x <= vt) vt++;
            soHo.Add(vt);
            // Maps removed from the file come first in the list, so every slot is pushed past them
            // by soTrongFile.
            viTri.Add((m, vt + soTrongFile));
        }
        dn.BoKhoiDanhSach.Clear();
        dn.BoKhoiDanhSach.AddRange(viTri);

        int tong = soTrongFile + dn.BoKhoiDanhSach.Count;
        // Nothing was removed, so no empty undo step is pushed.
        if (tong == 0) return;
        dn.Nhan = tong + " map(s) removed";
        DayBuocDinhNghia(dn, quyenDaKiem);
    }
}
