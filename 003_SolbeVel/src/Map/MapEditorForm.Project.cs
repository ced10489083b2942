/*
 * Opens files into the map editor and resets all per-project editor state around them.
 * OpenPathSync calls MoAnh, which parses either an .ols profile or a raw or text image, and then
 * hands the result to FinishLoad. FinishLoad may ask how to merge separated regions and whether to
 * save the old project, then replaces the image, project, undo history, comparison base and hex
 * view settings. CachXemKhiMo restores the hexdump layout from the project, or from the
 * configuration and the map definitions. CoAnhChoA2l and SauKhiNhapA2l wrap an A2L import: the
 * first makes sure image bytes are loaded, and the second reports the result and refreshes the
 * tree.
 */
using System.Runtime.CompilerServices;
using System.Linq;
using System.Security.Cryptography;
using BeltaNix.App;
using SolbeVel.DinhDang;
using SolbeVel.SoSanh;
namespace SolbeVel.Map;

internal sealed partial class MapEditorForm {
    /// <summary>
    /// Returns true only when a project with a non-empty image is loaded afterwards. When there is
    /// none, it tells the user, asks for an image and loads it through the short MoAnh overload. It
    /// then resets state much as FinishLoad does. It returns false if the user picks nothing or the
    /// file cannot be read.
    /// </summary>
    bool CoAnhChoA2l()
    {
        if (_pr is null || _pr.Image.Length == 0)
        {
            System.Windows.Forms.MessageBox.Show(
                this,
                "An A2L only holds map definitions, no data.\r\n\r\nNext, choose the ROM image (.bin) or the .ols project of this ECU.",
                "Import A2L",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            if (!Ask(out var anh, "Choose the ROM image for the A2L"))
            {
                return false;
            }

            try
            {
                _img = MoAnh(anh);
                // The short MoAnh overload discards the .ols profile, so an image loaded here
                // never has a writable profile, even when the chosen file is an .ols.
                _hs = null;
                _luuRa = null;
                // The snapshot is cloned so that later edits to the working image leave the
                // at-open bytes intact. Original is preferred when the image carries one.
                _anhLucMo = (byte[])(_img.Original ?? _img.Image).Clone();
                _mocProjectRieng = null;
                _mapDaLuuRieng = new System.Collections.Generic.HashSet<OlsMap>();
                // A raw image without its own project is wrapped in a fresh OlsProject that points
                // at the same byte arrays.
                _pr = _img.Project ?? new OlsProject { Path = anh, Image = _img.Image, Original = _img.Original };
                if (_pr.Header.Count == 0)
                {
                    // With no header entries, the file name without its extension becomes the
                    // first entry, which ShortWho shows.
                    _pr.Header.Add(System.IO.Path.GetFileNameWithoutExtension(anh));
                }

                FillModules();
                foreach (var note in _img.Notes)
                {
                    _wb.Log("   " + note);
                }
            }
            catch (System.Exception exception)
            {
                _wb.Log("Image could not be read: " + exception.Message);

                return false;
            }

            // Undo and redo entries refer to the previous image's bytes, so they are dropped
            // before editing starts on the new one.
            _undo.Clear();
            _redo.Clear();
            _btnUndo.Enabled = false;
            LoadNotes();
            HoanDuong = HoanDuongDuAn.TuDuAn(_pr);
            CloseCompare();
            _hex.SetData(_pr.Image, Moc, _img?.BaseAddr ?? 0, MienMocLechHieuLuc);
            _hex.GhiChu = _pr.GhiChu;
            SyncHexBar();
            CapNhatKhoaGhi();
        }

        // Reached both when a project was already present and after loading. An existing project
        // with an empty image falls through the branch above only after being replaced.
        if (_pr is null)
        {
            return false;
        }

        return _pr.Image.Length > 0;
    }

    /// <summary>
    /// Finishes an A2L import that produced res. When an .ols profile is open, the profile takes
    /// the A2L definitions. The method then logs notes and counts, updates the info line and
    /// rebuilds the map tree, selecting the first entry.
    /// </summary>
    void SauKhiNhapA2l(string path, A2lResult res, int soMapA2l, bool hoiOffset)
    {
        if (_hs is not null)
        {
            OlsGhi.NhanDinhNghiaA2l(_hs, res);
        }

        // Without the offset prompt the import works on the open image, so panes of maps that
        // vanished are closed and stale groups rebuilt. With hoiOffset the maps are added and
        // nothing is closed.
        if (!hoiOffset)
        {
            ClosePanesOfDroppedMaps("after importing the A2L");
            GroupStale();
        }

        _wb.Log("── Import A2L: " + System.IO.Path.GetFileName(path));
        foreach (var note in res.Notes)
        {
            _wb.Log("   " + note);
        }

        // With hoiOffset, 40 chosen maps out of 120 in the A2L log as "40 maps added to the
        // project (chosen 40 / 120)".
        _wb.Log("   " + res.Maps.Count + " maps " + (hoiOffset ? "added to the project (chosen " + res.Maps.Count + " / " + soMapA2l + ")" : "usable on the open image"));
        if (_hs is not null)
        {
            // A null LyDoKhoaGhi means the base address check passed. The ascending-axis share is
            // then shown with format "0.#", so 98 prints as "98" and 97.5 as "97.5".
            _wb.Log("   " + (res.LyDoKhoaGhi ?? "A2L base address check passed (" + ((res.TuKiem?.NenTiLe.ToString("0.#"))) + " % ascending axes) — cells can be edited, Save writes a new .ols file."));

            _wb.Log("   ⚠ " + CauMapChuaVaoFile(MapChuaVaoFile.Count));
            Bao(
                "Import A2L: " + res.Maps.Count + " maps. " + CauMapChuaVaoFile(MapChuaVaoFile.Count));
        }

        // The project name prefix and its " · " separator appear only when the A2L names a
        // project.
        _info.Text = (string.IsNullOrEmpty(res.Project)
            ? ""
            : res.Project + " · ") + System.IO.Path.GetFileName(path)
            + "  ▸  image " + Fmt(_pr.Image.Length) + " · " + res.Maps.Count + " maps";
        _filter.Text = "";
        FillTree();
        SelectFirst(0);
        CapNhatKhoaGhi();
    }

    /// <summary>
    /// Test entry point that imports an A2L without any file dialog.
    /// </summary>
    internal void NapA2lChoTest(string path, bool hoiOffset = false) => LoadA2l(path, hoiOffset);

    internal void NhapDamosChoTest() => NhapDamos(null);

    /// <summary>
    /// Opens with MotDachVung region handling and automatic type detection, discarding any .ols
    /// profile.
    /// </summary>
    static LoadedImage MoAnh(string path, int catModule = -1)
        => MoAnh(path, catModule, CachGhepVung.MotDachVung, out _);

    /// <summary>
    /// Sets hs only on the .ols route, so callers can use a non-null hs as the sign of an editable
    /// profile. With auto or forced Ols, a file that does not look like an .ols still goes to
    /// MapImage.Open. The other forced types skip the .ols check entirely.
    /// </summary>
    static LoadedImage MoAnh(string path, int catModule, CachGhepVung cach, out HoSoOls hs, LoaiFile ep = LoaiFile.Tu)
    {
        hs = null;
        switch (ep)
        {
            case LoaiFile.Tu:
            case LoaiFile.Ols:
                if (!Ols.Looks(path))
                {
                    return MapImage.Open(path, catModule, cach, ep);
                }

                hs = OlsGhi.Mo(path);
                // Byte order is settled on the parsed project before its arrays are wrapped in the
                // LoadedImage.
                Ols.DecideEndian(hs.Du);
                return new LoadedImage
                {
                    Path = path,
                    Kind = "ols",
                    Image = hs.Du.Image,
                    Original = hs.Du.Original,
                    Project = hs.Du,
                };
            default:
                return MapImage.Open(path, catModule, cach, ep);
        }
    }

    public void OpenPath(string path) => OpenPath(path, -1);

    public void OpenPath(string path, int catModule)
        => OpenPath(path, catModule, LoaiFile.Tu, true, null, -1, true, null);

    /// <summary>
    /// Returns the region merge mode chosen for a file with several separated areas, or null when
    /// the user cancels. When HoiCachGhepThay is set, its answer replaces the dialog, and any value
    /// other than the two known choices counts as a cancel.
    /// </summary>
    System.Nullable<CachGhepVung> HoiCachGhep()
    {
        if (HoiCachGhepThay is not null)
        {
            switch (HoiCachGhepThay())
            {
                case ChonGhepVung.MotKhoi:
                    return CachGhepVung.MotKhoi;
                case ChonGhepVung.AsElements:
                    return CachGhepVung.TheoElement;
                default:
                    return null;
            }
        }

        var nutTheoElement = new System.Windows.Forms.TaskDialogCommandLinkButton("As elements", null, true, true);
        var nutMotKhoi = new System.Windows.Forms.TaskDialogCommandLinkButton("Force data into a single block", "Recommended", true, true);
        var trang = new System.Windows.Forms.TaskDialogPage
        {
            Caption = "MIROVIA Tune",
            Heading = "The file contains several separated areas. How do you want to import them?",
        };
        trang.Buttons.Add(nutTheoElement);
        trang.Buttons.Add(nutMotKhoi);
        trang.Buttons.Add(System.Windows.Forms.TaskDialogButton.Cancel);
        // Single-block merging is the preselected choice.
        trang.DefaultButton = nutMotKhoi;
        trang.AllowCancel = true;
        var chon = System.Windows.Forms.TaskDialog.ShowDialog(this, trang, System.Windows.Forms.TaskDialogStartupLocation.CenterOwner);
        if (chon == nutTheoElement)
        {
            return CachGhepVung.TheoElement;
        }

        if (chon == nutMotKhoi)
        {
            return CachGhepVung.MotKhoi;
        }

        return null;
    }

    /// <summary>
    /// Opens a file on the calling thread. With duAnMoi, an already open path is only switched to.
    /// The file is first read as separate elements, and FinishLoad may reopen it as one block. Read
    /// errors are passed to FinishLoad, which reports them.
    /// </summary>
    internal void OpenPathSync(string path, bool hoiVersion = false, bool duAnMoi = true)
    {
        if (duAnMoi && ChuyenToiNeuDaMo(path))
        {
            return;
        }

        LoadedImage img;
        HoSoOls hs;
        try
        {
            img = MoAnh(path, -1, CachGhepVung.TheoElement, out hs, LoaiFile.Tu);
        }
        catch (System.Exception exception)
        {
            FinishLoad(path, null, null, exception);
            return;
        }

        if (hoiVersion)
        {
            // Declining the version choice abandons the open, and the current project stays
            // untouched.
            if (!ChonVersionKhiMo(path, hs, ref img, -1))
            {
                return;
            }
        }

        FinishLoad(path, img, hs, null, false, duAnMoi: duAnMoi);
    }

    /// <summary>
    /// Central step of opening a file. It returns false, leaving the current project in place, on a
    /// read error, a cancelled merge choice or a refused save. Otherwise it replaces every piece of
    /// per-project state and returns true.
    /// </summary>
    bool FinishLoad(string path, LoadedImage img, HoSoOls hs, System.Exception err, bool hoiBoCu = false,
        System.Action truocKhiThay = null, bool duAnMoi = false)
    {
        if (err is not null || img is null)
        {
            var err2 = err?.Message ?? "the file could not be read";
            _wb.Log("Could not open " + System.IO.Path.GetFileName(path) + ": " + err2);
            // The rescue hint is added only for malformed-data errors on files CoTheCuu accepts.
            if (err is System.IO.InvalidDataException && CoTheCuu(path))
            {
                err2 += "\r\n\r\nMiscellaneous ▸ Rescue project… can save the readable parts of this project into a new file.";
            }

            if (BaoLoiMoThay is not null)
            {
                BaoLoiMoThay(err2);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(
                    this, err2, "Open file", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
            return false;
        }

        // Text images with several areas were read as elements. Only the single-block choice
        // triggers a second read, forced to the file's own text format.
        if (img.CanHoiCachGhep)
        {
            var cach = HoiCachGhep();
            if (cach is null)
            {
                _wb.Log("Opening " + System.IO.Path.GetFileName(path) + " cancelled.");
                return false;
            }

            try
            {
                // SHA-256 of the original file bytes, as uppercase hex, is handed to MoNguonDaKiem
                // for the scope of the re-read.
                var dv = System.Convert.ToHexString(SHA256.HashData(img.VanBan.FileGoc));
                using (var _ = ImportProjectProperties.MoNguonDaKiem(path, dv))
                {
                    if (cach == CachGhepVung.MotKhoi)
                    {
                        // Any text type other than "ihex" is reopened as S-record.
                        var loai = img.VanBan.Loai == "ihex" ? LoaiFile.IHex : LoaiFile.SRec;
                        img = MoAnh(path, -1, cach.Value, out hs, loai);
                    }
                }
            }
            catch (System.Exception exception)
            {
                // Passing a null image routes the exception through the error branch above, which
                // reports it and returns false.
                return FinishLoad(path, null, null, exception);
            }
        }

        // Asking to save the old project is skipped when the file opens as a new project, since
        // the old one is not discarded then.
        var chuyenSangDuAnMoi = duAnMoi && CanDuAnMoi;
        if (hoiBoCu && !chuyenSangDuAnMoi && !HoiLuuTruocKhiBo("opening " + System.IO.Path.GetFileName(path)))
        {
            return false;
        }

        // The callback runs only after every cancel point has passed and before any state is
        // replaced.
        truocKhiThay?.Invoke();
        if (chuyenSangDuAnMoi)
        {
            TaoDuAnMoi();
        }
        else
        {
            NgatNoiNeuLienQuan(_duAn);
        }
        SolbeVel.TheNoiDung.DuAnDoi(System.IO.Path.GetFileName(path));
        _hs = hs;
        _luuRa = null;
        _mocProjectRieng = null;
        _mapDaLuuRieng = new System.Collections.Generic.HashSet<OlsMap>();
        _anhLucMo = (byte[])(img.Original ?? img.Image).Clone();
        _daSuaTuLanLuu = false;
        _vuaTao = false;
        _img = img;
        _pr = _img.Project ?? new OlsProject { Path = path, Image = _img.Image, Original = _img.Original };
        // Reference equality keeps distinct map objects apart even when their contents compare
        // equal.
        _mapTrongFile = hs is null
            ? new System.Collections.Generic.HashSet<OlsMap>(System.Collections.Generic.ReferenceEqualityComparer.Instance)
            : new System.Collections.Generic.HashSet<OlsMap>(hs.MapTrongFile, System.Collections.Generic.ReferenceEqualityComparer.Instance);
        // Hidden maps are rebuilt from each map's An flag, so none carry over from the previous
        // project.
        _mapAn.Clear();
        foreach (var map in _pr.Maps)
        {
            if (map.An)
            {
                _mapAn.Add(map);
            }
        }

        if (_pr.Header.Count == 0)
        {
            _pr.Header.Add(System.IO.Path.GetFileNameWithoutExtension(path));
        }

        // Only .ols and rignostune kinds bring map definitions, so every other kind gets a note
        // pointing to the ways to find maps.
        if (_img.Kind != "ols" && _img.Kind != "rignostune")
        {
            _pr.Notes.Add(_img.Label + " — no map definitions yet. Search ▸ Restart background map search to find maps, or load an A2L / map pack, or Window ▸ Differences… (Ctrl+U).");
        }

        FillModules();
        _undo.Clear();
        _redo.Clear();
        _undoBytes = 0;
        LoadNotes();
        KhoiTaoDongBoLucMo();
        _btnUndo.Enabled = false;
        HoanDuong = HoanDuongDuAn.TuDuAn(_pr);
        CloseAllPanes();
        _cur = null;
        _vals = null;
        GroupStale();
        _table.Rows.Clear();
        _table.Columns.Clear();
        _s3d.Clear();
        XoaKhungDoi();
        _stale2d = _stale3d = true;
        _mapInfo.Text = "";
        CloseCompare();
        // The comparison base, its offset, its shifted image and its tolerance are reset together
        // so that no view keeps a base from the previous file.
        _moc = null;
        _lechMoc = 0;
        _anhMocLech = null;
        _hex.DungSaiMoc = _dungSaiMoc = 0;
        NgatMocSongCuaNguon();
        _kieuMoc = SolbeVel.SoSanh.KieuSoSanh.NoiBo;
        _hex.KieuMoc = _kieuMoc;
        // Unlike the A2L path, no offset-base range is passed, since the base was just cleared.
        _hex.SetData(_pr.Image, Moc, _img.BaseAddr, null);
        _hex.GhiChu = _pr.GhiChu;
        CachXemKhiMo();
        SyncHexBar();
        // Hex modes 2 and 3 put the 3D view at the hexdump's current top row.
        if (_hexMode == 2)
        {
            _hex3d?.VaoTu(_hex.DauHangTren);
        }
        else if (_hexMode == 3)
        {
            _hex3d?.VaoLatTu(_hex.DauHangTren);
        }

        _tt = BeltaNix.App.ThongTinDuAn.Doc(path, _pr);
        _tt.LaDuAnOls = _img.Kind == "ols" || _img.Kind == "rignostune";
        // Text images show "<All elements>" with several elements and an empty string with one.
        // Other kinds use the project's element title, or an empty string when there is none.
        _tt.Element = _img.VanBan is not null ? _img.CacElement.Count > 1 ? "<All elements>" : "" : _pr.ThuocTinh?.TieuDeElement ?? "";
        _wb.Log("── " + System.IO.Path.GetFileName(path));
        foreach (var note in _img.Notes)
        {
            _wb.Log("   " + note);
        }

        foreach (var note in _pr.Notes)
        {
            _wb.Log("   " + note);
        }

        _wb.Log($"   {_pr.Maps.Count} maps, ROM image {Fmt(_pr.Image.Length)}");
        // Non-text images with elements and properties log the working element and any non-zero
        // base address. Otherwise only multi-element images log their element ranges.
        if (_img.VanBan is null && _img.CacElement.Count > 0 && _pr.ThuocTinh is not null)
        {
            _wb.Log($"   {_img.CacElement.Count}{(_img.CacElement.Count == 1 ? " element" : " elements")}"
                + $", working element \"{_pr.ThuocTinh.ElementLamViec}\""
                + (_img.BaseAddr != 0
                    ? " — addresses shown from 0x" + _img.BaseAddr.ToString("X")
                    : "")
                + ". Project ▸ Properties: Project ▸ Multiple elements….");
        }
        else if (_img.CacElement.Count > 1)
        {
            _wb.Log($"   {_img.CacElement.Count} elements — the hexdump shows <All elements> (index within the block): "
                + string.Join(" · ", System.Linq.Enumerable.Select(_img.CacElement,
                    e => ((e.Hardware ? "" : "Virtual ") + BangElement.HexNhom(e.From) + "…" + BangElement.HexNhom(e.To) + " = " + BangElement.HexNhom(e.DisplayOffset))))
                + ". Project ▸ Properties: Project ▸ Multiple elements….");
        }

        // The lock reason is computed once and reused in the status message below. It is logged
        // only when an .ols profile could have been edited.
        var khoaGhi = LyDoGhi(ViecGhi.SuaMap);
        if (_hs is not null && khoaGhi is not null)
        {
            _wb.Log("   ⚠ Editing locked: " + khoaGhi);
        }

        CapNhatKhoaGhi();
        _filter.Text = "";
        FillTree();
        if (chuyenSangDuAnMoi)
        {
            var gocDuAn = GocCuaDuAn(_duAn);
            if (gocDuAn is not null)
            {
                _tree.TopNode = gocDuAn;
            }
        }

        // CheDoMo maps a saved mode of 1–4 to 0–3. Anything else, or a project without a saved
        // window, gives 0.
        DatCheDoHex(0, true, false);
        DatCheDoHex(CheDoMo, true, false);
        if (KhacBietDangMo)
        {
            NapKhacBiet();
        }

        UpdateStatus();
        BongSauKhiMo();
        if (BeltaNix.App.UiLanguage.Vietnamese)
        {
            Bao($"{System.IO.Path.GetFileName(path)} — {_pr.Maps.Count:N0} map · Ctrl+2 nối file B · ảnh {Fmt(_pr.Image.Length)}"
                + (_pr.Original is not null ? " · có bản Original" : "")
                + (_img.Kind == "cat" ? $" · ghi ngược được {_img.CatWritablePct:0}%" : "")
                + (_hs is not null && khoaGhi is null ? " · sửa được: Save ghi ra file MỚI, file này giữ nguyên · checksum not recalculated." : " · mở CHỈ ĐỌC, file trên đĩa không bị ghi."));
        }
        else
        {
            Bao($"{System.IO.Path.GetFileName(path)} — {_pr.Maps.Count:N0} maps · Ctrl+2 connect file B · image {Fmt(_pr.Image.Length)}"
                + (_pr.Original is not null ? " · Original available" : "")
                + (_img.Kind == "cat" ? $" · reversible {_img.CatWritablePct:0}%" : "")
                + (_hs is not null && khoaGhi is null ? " · editable: Save writes a NEW file; source unchanged · checksum NOT recalculated." : " · READ-ONLY; source file unchanged."));
        }

        // An image of 0 bytes means a project with no data source, and it is reported separately
        // after the normal status.
        if (_pr.Image.Length == 0)
        {
            Bao(System.IO.Path.GetFileName(path) + " — the project has no data yet (0 bytes): it is a new project with no data source chosen. MIROVIA Tune cannot load data into a project yet.");
        }

        // For a project file, every loaded map counts as already saved. The saved-state snapshot
        // is an empty array when the project changed while opening, so it differs from any later
        // snapshot. The flag is then cleared.
        if (_img.DuAnRieng is not null)
        {
            TepDuAn.TachAnhCuaSo(_img.DuAnRieng);
            Bao("MIROVIA project opened — image data, maps and settings loaded. Verified map definitions, raw-byte editing and Export are available. Open: Version opens another version in its own window.");
            _mapDaLuuRieng = new System.Collections.Generic.HashSet<OlsMap>(_pr.Maps);
            _mocProjectRieng = _img.DuAnRieng.DoiKhiMo ? System.Array.Empty<byte>() : MocProjectRiengHienTai();
            _img.DuAnRieng.DoiKhiMo = false;
        }

        return true;
    }

    /// <summary>
    /// Without a saved hexdump, view settings come from the configuration, and CachDocTheoMap then
    /// may adjust element width, byte order and row width. With a saved hexdump, its values are
    /// applied and the cursor is restored.
    /// </summary>
    void CachXemKhiMo()
    {
        var h = _pr?.Hexdump;
        DatCuaSoHex(h is not null && h.CoCuaSo ? h : null);
        var cd = BeltaNix.App.CauHinh.HienTai;
        if (h is null)
        {
            if (_hex.Goc != 0)
            {
                _hex.Goc = 0;
            }

            _hex.SoThuc = false;
            _hex.PrecisionHex = _hex.LeadingHex = -1;
            _hex.Elem = cd.HexCoO;
            _hex.Be = cd.HexBe;
            _hex.HexBase = cd.HexCoSo != 10;
            _hex.RightSide = (BenPhai)cd.HexBenPhai;
            _hex.VungBar = default;
            _hex.Dynamic = true;
            _hex.PerRow = cd.HexCot * _hex.Elem;
            CachDocTheoMap();
            return;
        }

        // Only widths 1, 2 and 4 are accepted, anything else becomes 1, and float display needs a
        // width of 4.
        _hex.Elem = h.CoO is 1 or 2 or 4 ? h.CoO : 1;
        _hex.SoThuc = h.Float && _hex.Elem == 4;
        _hex.PrecisionHex = h.Precision;
        _hex.LeadingHex = h.Leading;
        // BoHeSo forces identity scaling. Otherwise a non-default factor or offset is applied,
        // with a factor of 0 read as 1. When both are default, the current Factor and DoDoi stay
        // as they were.
        if (h.BoHeSo == true)
        {
            _hex.Factor = 1.0;
            _hex.DoDoi = 0.0;
        }
        else if (h.HeSo != 1.0 || h.DoDoi != 0.0)
        {
            _hex.Factor = h.HeSo == 0 ? 1.0 : h.HeSo;
            _hex.DoDoi = h.DoDoi;
        }
        _hex.Be = h.Be;
        // Row width in bytes is columns times element width, with at least one column. For
        // example, 16 columns of 2-byte cells give 32.
        _hex.PerRow = System.Math.Max(1, h.Cot) * _hex.Elem;
        _hex.HexBase = h.CoSo != 10;
        _hex.DatGocLuu(h.Goc);
        // 0 means none, 1 ASCII and 3 both. Every other value, including 2, selects the bar.
        _hex.RightSide = h.BenPhai switch { 0 => BenPhai.Khong, 1 => BenPhai.Ascii, 3 => BenPhai.CaHai, _ => BenPhai.Bar };
        _hex.VungBar = h.VungMin is { } mn && h.VungMax is { } mx ? (mn, mx) : default;
        _hex.Dynamic = h.Dynamic ?? true;
        // Depends on PerRow and Elem being set above. For example, RowBias 0, row 3, PerRow 32,
        // column 5 and Elem 2 give offset 106.
        _hex.GotoOffset(_hex.RowBias + h.HangConTro * _hex.PerRow + h.CotConTro * _hex.Elem, 0);
    }

    /// <summary>
    /// Does nothing until both graph views exist. Saved zooms are stored as fractions and scaled by
    /// 100. 0xFF is passed as the rotation when there is no saved non-default 3D direction.
    /// </summary>
    void DatCuaSoHex(OlsHexdump h)
    {
        if (_hex2d is null || _hex3d is null)
        {
            return;
        }

        var cd = BeltaNix.App.CauHinh.HienTai;
        _hex2d.ZoomX = h is not null ? h.ZoomX * 100.0 : cd.ZoomX2d;
        _hex2d.ZoomY = h is not null ? (int)System.Math.Round(h.ZoomY * 100.0) : 100;
        _hex2d.DuongPhu = h is not null ? h.LuoiPhu : cd.LuoiPhu2d;
        _hex3d.DuongPhu = h is not null ? h.LuoiPhu3d : cd.LuoiPhu3d;
        _hex2d.NoiDiem = h is not null && h.CoCuaSo ? h.NoiDiem : cd.NoiDiem2d;
        _hex3d.ToMat = cd.ToMat3d;
        _hex3d.DatThangHexdump(h, h is not null && !h.Huong3dMacDinh ? (int)System.Math.Round(h.Rot3d) : 0xFF);
    }

    int CheDoMo => _pr?.Hexdump is { CoCuaSo: true, CheDo: >= 1 and <= 4 } h ? h.CheDo - 1 : 0;

    /// <summary>
    /// Guesses the hex layout from the maps when the project saved none, and leaves it unchanged
    /// when no map has width 1, 2 or 4. Two-dimensional maps are preferred when any exist. The most
    /// common width wins, and ties go to the width seen first.
    /// </summary>
    void CachDocTheoMap()
    {
        var cac = _pr?.Maps.Where(m => m.Elem is 1 or 2 or 4).ToList();
        if (cac is null || cac.Count == 0)
        {
            return;
        }

        var nhieuChieu = cac.Where(m => m.Rows > 1 && m.Cols > 1).ToList();
        if (nhieuChieu.Count > 0)
        {
            cac = nhieuChieu;
        }

        var elem = cac.GroupBy(m => m.Elem).OrderByDescending(g => g.Count()).First().Key;
        cac = cac.Where(m => m.Elem == elem).ToList();
        _hex.Elem = elem;
        // Big-endian only by strict majority. For 3 maps of the chosen width with 2 big-endian, 4
        // > 3 gives true, while 1 of 2 gives false.
        _hex.Be = cac.Count(m => m.Be) * 2 > cac.Count;
        // The row is capped at 32 bytes, so 16 columns of 4-byte cells give 32 rather than 64.
        _hex.PerRow = System.Math.Min(32, BeltaNix.App.CauHinh.HienTai.HexCot * elem);
    }

    /// <summary>
    /// The module selector is filled and shown only for cat images with more than one module. The
    /// filling flag is raised while items change and lowered in finally even if filling throws.
    /// </summary>
    void FillModules()
    {
        if (_catMod is null)
        {
            return;
        }

        var nhieu = _img is not null && _img.Kind == "cat" && _img.CatModuleCount > 1;
        _catModFilling = true;
        try
        {
            _catMod.Items.Clear();
            if (nhieu)
            {
                var size = MapImage.CatModuleSizes(_img.Path);
                for (var i = 0; i < _img.CatModuleCount; i++)
                {
                    // A module's size is appended only when the size list reaches that index.
                    _catMod.Items.Add("module " + (i + 1) + "/" + _img.CatModuleCount
                        + (i < size.Count ? " · " + Fmt(size[i]) : ""));
                }

                // The saved module index is clamped into range, so -1 selects the first module.
                _catMod.SelectedIndex = System.Math.Min(System.Math.Max(_img.CatModule, 0), _img.CatModuleCount - 1);
            }

            _catMod.Visible = nhieu;
        }
        finally
        {
            _catModFilling = false;
        }
    }

    /// <summary>
    /// Builds a short label from the header: the first entry, cut to 23 characters plus an ellipsis
    /// when longer than 24. When an entry other than the last matches Makers, that entry and the
    /// next one follow. For example, header ["ABC", "Maker", "X1"] yields "ABC · Maker X1" if
    /// "Maker" is in Makers.
    /// </summary>
    string ShortWho()
    {
        var n = _pr.Header;
        var head = n.Count > 0 ? n[0] : "";
        if (head.Length > 24)
        {
            head = head[..23] + "…";
        }

        // The loop stops one before the end so that n[i + 1] always exists.
        for (var i = 0; i + 1 < n.Count; i++)
        {
            if (System.Array.IndexOf(Makers, n[i]) >= 0)
            {
                return (head.Length > 0 ? head + " · " : "") + n[i] + " " + n[i + 1];
            }
        }

        return head;
    }
}
