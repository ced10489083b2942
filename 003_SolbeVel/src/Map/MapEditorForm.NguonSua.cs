using BeltaNix.App;
using SolbeVel.SoSanh;

namespace SolbeVel.Map;

// The edit plumbing: what an edit may touch, where its old values come from, and what follows
// once the image bytes changed.
internal sealed partial class MapEditorForm : Form
{
    /// <summary>Pins the edit source (project, image, current map, undo and redo) before a modal
    /// dialog; <see cref="KiemNguonSua"/> refuses the write when it changed meanwhile.</summary>
    private Func<bool> ChotNguonSua() => ChotMapNguon(_cur is null ? null : new[] { _cur });

    /// <summary>The source pin of one map's edit.</summary>
    private Func<bool> ChotMapNguon(OlsMap m) => ChotMapNguon(new[] { m });

    /// <summary>The hexdump cells an edit writes: the selected cells, else the cursor cell. False
    /// (and a message) when nothing may be written. <paramref name="soThuc"/>: the caller writes
    /// float cells; <paramref name="cungCo"/>: a computed edit, refused on maps of another cell
    /// width than the hexdump.</summary>
    private bool SanSangSuaHex(string nhan, out IReadOnlyList<long> o, bool soThuc = false, bool cungCo = false)
    {
        o = Array.Empty<long>();
        if (_pr?.Image == null || _pr.Image.Length == 0 || _hex == null) { Bao(nhan + " — no file is open."); return false; }
        if (_hex.SoThuc && !soThuc)
        { Bao(nhan + " — editing floating point cells in the hexdump is not available yet. Nothing written."); return false; }
        var lyDo = LyDoGhi(ViecGhi.SuaTho);
        if (lyDo != null) { Bao("READ-ONLY — " + lyDo); return false; }
        int e = _hex.SoThuc ? 4 : Math.Max(1, _hex.Elem);
        var cac = _hex.CacOChon().ToList();
        if (cac.Count == 0 && _hex.CursorOffset >= 0 && _hex.CursorOffset + e <= _pr.Image.Length) cac.Add(_hex.CursorOffset);
        if (cac.Count == 0) { Bao(nhan + " — nothing selected."); return false; }
        if (cungCo)
        {
            long dau = cac[0], cuoi = cac[^1] + e;
            var khac = _pr.Maps.FirstOrDefault(m => !m.Bit && m.ByteLen > 0 && m.Elem != e
                && m.Addr < cuoi && m.Addr + (long)m.ByteLen > dau);
            if (khac != null)
            {
                Bao($"{nhan} — the selection lies in map \"{khac.Name}\" of {khac.Elem}-byte cells, the hexdump shows {e}-byte cells. Switch the cell width first; nothing written.");
                return false;
            }
        }
        o = cac;
        return true;
    }

    /// <summary>Where the old values of a hexdump edit are read: the image (null), or the
    /// reference while the hexdump shows the Original values.</summary>
    private bool NguonSuaHexTheoCheDo(string nhan, IReadOnlyList<long> o, out byte[]? nguon)
    {
        nguon = null;
        if (CheDoCua(_hex) != CheDoXem.Org) return true;
        var moc = Moc;
        int e = _hex.SoThuc ? 4 : Math.Max(1, _hex.Elem);
        if (moc == null || o.Any(at => at + e > moc.Length || _hex.NgoaiMienMocLech(at, e)))
        {
            Bao($"{nhan} — the Original shown does not cover every selected cell; nothing written.");
            return false;
        }
        nguon = moc;
        return true;
    }

    /// <summary>GhiVungHex with the new value computed from the old value alone.</summary>
    private void GhiVungHex(IReadOnlyList<long> o, byte[]? nguon, Func<long, long> moi, bool dauCachXem = false)
        => GhiVungHex(o, nguon, (_, v) => moi(v), dauCachXem);

    /// <summary>The selected cells of the open map, after the lock, reciprocal and view checks.</summary>
    private bool SanSangSuaMap(string nhan, out List<(int r, int c)> o)
    {
        o = new List<(int r, int c)>();
        if (_page == 0 || !Ready()) return false;
        var lyDo = LyDoSuaMap(_cur);
        if (lyDo != null) { Bao("READ-ONLY — " + lyDo); return false; }
        lyDo = LyDoKhoaNghichDao(nhan, false, false);
        if (lyDo != null) { Bao(lyDo); return false; }
        if (CheDoCua(KhungLamViec) == CheDoXem.OrgOrg)
        { Bao(nhan + " — the window shows the Original original values: the table is read-only here."); return false; }
        foreach (var (r, c) in OChonHangCot()) o.Add((r, c));
        if (o.Count == 0 && _table.CurrentCell is { ColumnIndex: >= 1 } cc && cc.RowIndex >= 0) o.Add((cc.RowIndex, cc.ColumnIndex - 1));
        if (o.Count == 0) { Bao(nhan + " — no cells selected."); return false; }
        return true;
    }

    /// <summary>Where the old values of a table edit are read: the working values (null), or the
    /// reference values while the window shows the Original.</summary>
    private bool NguonSuaMapTheoCheDo(string nhan, out double[,]? nguon)
    {
        nguon = null;
        var cd = CheDoCua(KhungLamViec);
        if (cd == CheDoXem.OrgOrg)
        { Bao(nhan + " — the window shows the Original original values: the table is read-only here."); return false; }
        if (cd != CheDoXem.Org) return true;
        nguon = GiaTriMocMap();
        if (nguon == null) { Bao(nhan + " — the reference does not cover this map; nothing written."); return false; }
        return true;
    }

    /// <summary>Why a reciprocal map (factor ÷ raw) refuses the edit; null when it may go on.
    /// <paramref name="laBuoc"/>: a step edit, allowed when steps follow the displayed digits
    /// (or <paramref name="canSoHien"/> is off).</summary>
    private string? LyDoKhoaNghichDao(string nhan, bool laBuoc, bool canSoHien)
    {
        if (_cur is not { NghichDao: true }) return null;
        if (laBuoc && (!canSoHien || SuaTheoSoHien)) return null;
        return $"{nhan} — \"{_cur.Name}\" shows reciprocal values (factor ÷ raw): "
            + (laBuoc ? "it can only be stepped by its displayed digits; switch that option on in the configuration." : "this edit is not supported for it yet. Nothing changed.");
    }

    /// <summary>The window the view-mode buttons act on: the active map window, else the hexdump.</summary>
    private object? KhungLamViec => _page != 0 ? _active : _hex;

    /// <summary>The twin pane being worked in, or null.</summary>
    private KhungDoiMot? KhungDoiDangLam => _doiLam;

    /// <summary>The view mode of a map window or hexdump: values, Δ, %, ×1, Org or Org-original.</summary>
    private CheDoXem CheDoCua(object? khung) => khung switch
    {
        MapPane { Them: CheDoXem.X1 or CheDoXem.Org or CheDoXem.OrgOrg } p => p.Them,
        MapPane p => TheoKieu(p.Kieu),
        HexView h => h.ShowOrig ? (h.GocGoc ? CheDoXem.OrgOrg : CheDoXem.Org) : TheoKieu(h.KieuHien),
        _ => CheDoXem.GiaTri,
    };

    private static CheDoXem TheoKieu(KieuHienO k)
        => k == KieuHienO.Chenh ? CheDoXem.Chenh : k == KieuHienO.PhanTram ? CheDoXem.PhanTram : CheDoXem.GiaTri;

    /// <summary>Name of the reference the differences are taken from.</summary>
    private string TenMoc => _moc is { LaOriginal: false } m ? "the reference version \"" + m.Ten + "\"" : "Original";

    /// <summary>Whether every byte of a cell lies in the range [Item1, Item2) the reference covers.</summary>
    private static bool OMapDuMoc(OlsMap m, (int hang, int cot) o, (long, long) mien)
    {
        long dau = m.Addr + m.Abs(o.hang, o.cot);
        return dau >= mien.Item1 && dau + (m.Bit ? 1 : m.Elem) <= mien.Item2;
    }

    /// <summary>The selected value cells of the table as (row, column), in row order.</summary>
    private List<(int, int)> OChonHangCot()
    {
        var o = new List<(int, int)>();
        if (_table == null || _cur == null) return o;
        foreach (DataGridViewCell cl in _table.SelectedCells)
            if (cl.ColumnIndex >= 1 && cl.RowIndex >= 0 && cl.RowIndex < _cur.Rows && cl.ColumnIndex - 1 < _cur.Cols)
                o.Add((cl.RowIndex, cl.ColumnIndex - 1));
        return o.Distinct().OrderBy(x => x.Item1).ThenBy(x => x.Item2).ToList();
    }

    /// <summary>Takes the working values of the open map (they also become the active pane's).</summary>
    private void UseVals(double[,] vals)
    {
        _vals = vals;
        if (_active != null && ReferenceEquals(_active.Map, _cur)) _active.Vals = vals;
        _stale3d = true;
    }

    /// <summary>Redraws the open map's cells, its 3D surface and its graph from the working values.</summary>
    private void RefreshCells()
    {
        if (_cur == null || _vals == null) return;
        if (_active != null && ReferenceEquals(_active.Map, _cur) && _active.Filled)
        { RefreshPane(_active); PaneTitle(_active); }
        if (MatDangHien) { _s3d.SetMap(_cur, _vals, GocMapDangLam(), MienMocDoThi); _stale3d = false; }
        if (DoThiDangHien) CapNhatDoThi();
        CapNhatKhungDoi();
    }

    /// <summary>After bytes [addr, addr+n) of the image changed: straight sync copies follow (not
    /// while undo replays them), the windows over the range are read again and the changed marks,
    /// title and status follow.</summary>
    internal void AfterImageEdit(uint addr, int n)
    {
        if (_pr?.Image == null || n <= 0) return;
        if (!_khongLanTruyen) ChepQuaKhoiDongBo(addr, n);
        if (_hs == null && !LaProjectRieng) _daSuaTuLanLuu = true;
        RefreshPanesOver(addr, n);
        bool doi = DatHexKhac();
        foreach (var m in _pr.Maps)
            if (addr < (long)m.Addr + m.ByteLen && addr + (long)n > m.Addr)
                doi |= IsChanged(m) ? _changed.Add(m) : _changed.Remove(m);
        if (doi) DemLaiThuMuc();
        if (_cur != null && addr < (long)_cur.Addr + _cur.ByteLen && addr + (long)n > _cur.Addr)
        {
            if (MatDangHien) { _s3d.SetMap(_cur, _vals, GocMapDangLam(), MienMocDoThi); _stale3d = false; }
            if (DoThiDangHien) CapNhatDoThi();
        }
        _hex?.Invalidate();
        _tree?.Invalidate();
        CapNhatTieuDe();
        UpdateStatus();
    }

    /// <summary>Writes an edit of one member of a straight-copy sync group into the other members;
    /// the bytes overwritten ride along with the newest undo step.</summary>
    private void ChepQuaKhoiDongBo(uint addr, int n)
    {
        if (!CoDongBo || _undo.Count == 0) return;
        var anh = _pr!.Image;
        var khoa = _undo.Peek().Item2;
        if (khoa == null) return;
        foreach (var nhom in _pr.SyncBlock!.Where(s => OlsSyncBlock.ChepThang(s) && _khoiDaTraLoi.Contains(s))
                     .GroupBy(s => (s.Dich, s.SoByte)))
        {
            var thanh = nhom.Select(s => (long)s.Nguon).Prepend(nhom.Key.Dich).Distinct().ToList();
            long dai = nhom.Key.SoByte;
            var nguon = thanh.Where(a => addr < a + dai && addr + (long)n > a).DefaultIfEmpty(-1).First();
            if (nguon < 0) continue;
            long tu = Math.Max(addr, nguon), den = Math.Min(addr + (long)n, nguon + dai);
            var moi = anh.AsSpan((int)tu, (int)(den - tu)).ToArray();
            _khongLanTruyen = true;
            try
            {
                foreach (var a in thanh.Where(a => a != nguon))
                {
                    long dich = a + (tu - nguon);
                    if (dich + moi.Length > anh.Length || anh.AsSpan((int)dich, moi.Length).SequenceEqual(moi)) continue;
                    if (!_kemDongBo.TryGetValue(khoa, out var kem)) _kemDongBo[khoa] = kem = new List<(uint, byte[])>();
                    kem.Add(((uint)dich, anh.AsSpan((int)dich, moi.Length).ToArray()));
                    Buffer.BlockCopy(moi, 0, anh, (int)dich, moi.Length);
                    AfterImageEdit((uint)dich, moi.Length);
                    _wb.Log($"Sync block: {moi.Length} bytes copied to {Disp(dich)}.");
                }
            }
            finally { _khongLanTruyen = false; }
        }
    }

    /// <summary>Shows the lock state: the READ-ONLY labels, the Save button and the write commands.</summary>
    private void CapNhatKhoaGhi()
    {
        string? tho = _pr == null ? null : LyDoGhi(ViecGhi.SuaTho);
        string? luu = _pr == null ? "no project is open." : LyDoGhi(ViecGhi.Luu);
        if (_tbKhoa != null) { _tbKhoa.Visible = tho != null; if (tho != null) _tbKhoa.ToolTipText = tho; }
        if (_stKhoa != null)
        {
            _stKhoa.Visible = tho != null;
            if (tho != null) { _stKhoa.Text = "READ-ONLY — " + tho; _stKhoa.ToolTipText = tho; }
        }
        if (_tbSave != null)
        {
            _tbSave.Enabled = luu == null;
            _tbSave.ToolTipText = "Save (Ctrl+S) — " + (luu ?? "writes a new file; the open file is left as is.");
        }
        if (_menu != null) DatLaiLenhGhi(_menu.Items);
    }

    private void DatLaiLenhGhi(ToolStripItemCollection muc)
    {
        foreach (ToolStripItem it in muc)
            if (it is ToolStripMenuItem mi)
            {
                if (mi.Tag is LenhGhiTag) DatTrangThaiGhi(mi);
                if (mi.HasDropDownItems) DatLaiLenhGhi(mi.DropDownItems);
            }
    }

    /// <summary>Shows the map being edited in the preview pane.</summary>
    private void XemTruocMapDangSua()
    {
        if (_cur != null && _page != 0 && _node.TryGetValue(_cur, out var nut)) XemTruocDongCay(nut);
    }
}
