/*
 * Writes the active project to a separate project file at a chosen path, optionally branching off
 * a new version first. It snapshots the map source before any dialog and re-checks it with choList
 * after each dialog, stopping without writing if the source changed. It also re-activates the
 * starting project after each dialog. After the dialogs it re-checks the target path and rebuilds
 * the plan for other version windows. It then builds a snapshot with ChupProjectRieng, edits that
 * snapshot's versions, writes it with TepDuAn.Luu, and switches the live _pr, _img and the other
 * version windows over to the written file.
 */
using BeltaNix.App;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>Lưu project riêng (Save As) cùng các version của nó.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>
    /// Returns true only after the file is written and the form is switched to it; every refusal,
    /// cancel, or caught IO, access, argument, operation or support exception returns false.
    /// </summary>
    private bool LuuProjectRieng(string path)
    {
        // Dialogs below may activate another project, so KichHoatDuAn(plan, true) brings this one
        // back after each of them.
        DuAnMo plan = _duAn!;
        // Chụp nguồn map trước các hộp thoại: nguồn đổi trong lúc chờ thì không ghi gì.
        System.Func<bool> choList = ChotMapNguon(Array.Empty<OlsMap>());
        if (LaNguonDangMo(path, true))
        {
            Bao("The open file is not overwritten — it is the original, read-only. Choose another name.");
            return false;
        }
        // Other version windows are gathered only while the image has no separate project yet;
        // otherwise the group is empty and no group plan is built.
        var nhom = _img?.DuAnRieng is null ? CuaSoVersionKhac().ToList() : new List<DuAnMo>();
        KeHoachMapNhom? nhomKeHoach = null;
        try
        {
            // A non-null result from ChuanBiMapNhom is an error message for the user, and the save
            // stops.
            string? loi = nhom.Count > 0 ? ChuanBiMapNhom(nhom, out nhomKeHoach) : null;
            if (loi != null) { Bao(loi); return false; }
            string? vMoi = null, chuThich = null;
            bool versionMapMoi = false;
            // vGoc is the version open before saving; the branching question below is asked only
            // when it is above 0.
            int vGoc = _pr.VersionMo;
            var gocGoc = OriginalChoProjectRieng();
            // Project chưa có version nào: hỏi đặt tên trước khi tách khỏi Original; Cancel huỷ lưu.
            if ((_pr.Versions.Count == 0 || _pr.VersionMo == 0) && gocGoc != null
                && !_pr.Image.AsSpan().SequenceEqual(gocGoc))
            {
                // With no versions yet, the dialog gets a one-item list named Original holding the
                // original image; otherwise it gets the existing versions.
                using var hop = new HopTenVersionMoi(_pr.Versions.Count == 0
                    ? new OlsVersion[] { new() { Name = "Original", Image = gocGoc } }
                    : _pr.Versions.ToArray(), _tt?.Xe);
                // Hook order: HopTenVersionMoiThay first, then HopTenVersionMoiMacDinh, and only
                // without both is the real dialog shown modally.
                DialogResult kq = HopTenVersionMoiThay != null ? HopTenVersionMoiThay(hop)
                                : HopTenVersionMoiMacDinh != null ? HopTenVersionMoiMacDinh(hop)
                                : hop.ShowDialog(this);
                if (!choList())
                {
                    Bao("The source project or version changed. Start Save again. Nothing written.");
                    return false;
                }
                KichHoatDuAn(plan, true);
                // The save goes on only if the result is OK and BamOk() returns null.
                if (kq != DialogResult.OK || hop.BamOk() is not null) return false;
                vMoi = hop.TenDayDu;
                chuThich = hop.MoTa.Text ?? "";
            }
            // Ảnh hiện tại ≠ snapshot version đang mở → hỏi có tạo version mới nhánh từ đó không.
            else if (_img!.DuAnRieng is not null && vGoc > 0
                && !_pr.Image.AsSpan().SequenceEqual(_pr.Versions[vGoc].Image))
            {
                var veMo = _pr.Versions[vGoc];
                var nguyenDinhVuaKhong = HopTaoVersionMoiThay ?? HopTaoVersionMoiMacDinh;
                string thongBao = TenDuAnChuan + " (" + veMo.Name + ")\r\n\r\nCreate a new version?";
                // Yes asks for a name for the new version, No saves without a new version, and
                // Cancel or any other result stops.
                var tao = nguyenDinhVuaKhong != null ? nguyenDinhVuaKhong(thongBao)
                        : MessageBox.Show(this, thongBao, "MIROVIA Tune", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                if (!choList()) return false;
                KichHoatDuAn(plan, true);
                if (tao == DialogResult.Cancel) return false;
                if (tao != DialogResult.No)
                {
                    if (tao != DialogResult.Yes) return false;
                    using var hop = new HopTenVersionMoi(_pr.Versions, _tt?.Xe);
                    // The suggested name comes from TenVersionGoiY applied to the open version's
                    // name after BoSoCuoi; its comment is prefilled as well.
                    var mac = TenVersionGoiY(BoSoCuoi(veMo.Name));
                    hop.Ten.Text = mac.Item1;
                    hop.MoTa.Text = veMo.ChuThich ?? "";
                    DialogResult kq = HopTenVersionMoiThay != null ? HopTenVersionMoiThay(hop)
                                    : HopTenVersionMoiMacDinh != null ? HopTenVersionMoiMacDinh(hop)
                                    : hop.ShowDialog(this);
                    if (!choList()) return false;
                    KichHoatDuAn(plan, true);
                    if (kq != DialogResult.OK || hop.BamOk() is not null) return false;
                    versionMapMoi = true;
                    vMoi = hop.TenDayDu;
                    chuThich = hop.MoTa.Text ?? "";
                }
            }
            // The dialogs can take time, so the target path is checked again before anything is
            // written.
            if (LaNguonDangMo(path, true)) // trong lúc hỏi có thể đã mở cùng file đích
            {
                Bao("The open file is not overwritten — it is the original, read-only. Choose another name.");
                return false;
            }

            // Dialogs may have opened or closed windows, so the group and its plan are rebuilt
            // from scratch.
            nhom = _img?.DuAnRieng is null ? CuaSoVersionKhac().ToList() : new List<DuAnMo>();
            nhomKeHoach = null;
            loi = nhom.Count > 0 ? ChuanBiMapNhom(nhom, out nhomKeHoach) : null;
            if (loi != null) { Bao(loi); return false; }
            // Everything from here up to the write edits only the snapshot du, not the live
            // project.
            var du = ChupProjectRieng(nhomKeHoach);
            if (versionMapMoi)
            {
                // Version nền giữ ảnh đã lưu; version mới nhận ảnh hiện tại.
                du.Du.Versions[vGoc].Image = (byte[])_pr.Versions[vGoc].Image.Clone();
                du.Du.Versions.Add(new OlsVersion { Name = vMoi!, Image = du.Du.Image });
                du.Du.VersionMo = du.Du.Versions.Count - 1;
            }
            if (vMoi != null)
            {
                var veMoi = du.Du.Versions[du.Du.VersionMo];
                // The source comment is carried over only if it is non-empty and not already
                // contained in the user's comment.
                var nguon = du.Du.Versions[Math.Max(0, vGoc)];
                veMoi.Name = vMoi;
                string? theoDoi = string.IsNullOrEmpty(nguon.ChuThich) || chuThich!.Contains(nguon.ChuThich) ? null : nguon.ChuThich;
                // The non-empty parts are joined with blank lines in this order: the user's
                // comment, the carried-over comment, and the derivation sentence.
                veMoi.ChuThich = string.Join("\r\n\r\n", new[] { chuThich, theoDoi,
                    "The version '" + vMoi + "' was derived from the version '" + nguon.Name + "'." }.Where(s => !string.IsNullOrEmpty(s)));
                veMoi.TaoLuc = veMoi.SuaLuc = DateTime.UtcNow;
                veMoi.Checksum = "NOCS";
            }
            else if (vGoc > 0 && !_pr.Image.AsSpan().SequenceEqual(_pr.Versions[vGoc].Image))
            {
                // With no new version but an image that differs from the open version, only that
                // version's modified time and checksum marker change.
                du.Du.Versions[vGoc].SuaLuc = DateTime.UtcNow; du.Du.Versions[vGoc].Checksum = "NOCS";
            }
            // From here on the live objects are switched over to the file just written.
            TepDuAn.Luu(path, du);
            var pr = du.Du;
            bool camChoProjectRieng = _img.DuAnRieng is not null;
            if (camChoProjectRieng)
            {
                du.MapLienKet = _img.DuAnRieng!.MapLienKet;
                du.NguonMapPhien = _img.DuAnRieng!.NguonMapPhien;
            }
            if (camChoProjectRieng)
            {
                // Live version objects are updated in place, and any extra ones are appended, so
                // existing references to them stay the same objects.
                for (int vidx = 0; vidx < pr.Versions.Count; vidx++)
                {
                    if (vidx < _pr.Versions.Count)
                    {
                        _pr.Versions[vidx].Image = pr.Versions[vidx].Image;
                        _pr.Versions[vidx].SuaLuc = pr.Versions[vidx].SuaLuc;
                        _pr.Versions[vidx].Checksum = pr.Versions[vidx].Checksum;
                    }
                    else _pr.Versions.Add(pr.Versions[vidx]);
                }
            }
            else _pr.Versions = pr.Versions;
            _pr.Original = pr.Original;
            _pr.VersionMo = pr.VersionMo;
            _pr.ThuocTinh ??= pr.ThuocTinh;
            if (nhomKeHoach != null)
            {
                // The group plan entry for this project supplies its map links and session source.
                NhanMapNhom(nhomKeHoach.CuaSo[plan], nhomKeHoach.ThuMuc);
                du.MapLienKet = nhomKeHoach.CuaSo[plan].LienKet;
                du.NguonMapPhien = nhomKeHoach.CuaSo[plan].Nguon;
            }

            // Map của bản chụp được đổi về map đang sống trong _pr ở cùng vị trí.
            var bam = pr.Maps.Select((m, i) => (m, _pr.Maps[i])).ToDictionary(x => x.Item1, x => x.Item2);
            // Snapshot maps are matched to live maps by position: snapshot map i becomes
            // _pr.Maps[i].
            du.MapTuFile = du.MapTuFile.Select(m => bam[m]).ToList();
            du.MapTuChon = du.MapTuChon.Select(m => bam[m]).ToList();

            // From now on, du wraps the live _pr rather than the snapshot.
            du.Du = _pr;
            _img.Project = _pr; _img.Original = _pr.Original; _img.Kind = "rignostune";
            _img.DuAnRieng = du;
            TepDuAn.TachAnhCuaSo(du);
            // The save baseline and the saved-map set are reset so that change tracking starts
            // from this file.
            _hs = null; _luuRa = path; _mocProjectRieng = MocProjectRiengHienTai();
            _mapDaLuuRieng = new HashSet<OlsMap>(_pr.Maps);
            _daSuaTuLanLuu = false;
            var goc = _pr.Original;
            // The other version windows are moved into the same file only when a group was
            // gathered.
            if (nhom.Count > 0) ChuyenNhomSangRieng(nhom, du, path, nhomKeHoach);
            if (camChoProjectRieng)
                // Các cửa sổ version khác của cùng project đồng bộ lại sau khi lưu.
                foreach (var cs in CuaSoVersionKhac().ToList())
                    TrongDuAn(cs, () =>
                    {
                        // Each window that already has a separate project re-syncs its versions,
                        // takes the saved Original and path, and computes its baseline with the
                        // open version's image swapped in. The image is restored in finally.
                        if (_img?.DuAnRieng is not { } cu) return;
                        TepDuAn.DongBoVersion(cu);
                        _pr.Original = goc; _img.Original = _pr.Original;
                        _luuRa = path; var img = _pr.Image;
                        try { _pr.Image = _pr.Versions[_pr.VersionMo].Image; _mocProjectRieng = MocProjectRiengHienTai(); }
                        finally { _pr.Image = img; }
                    });
            var elementCu = _tt?.Element;
            // Project info is re-read from the new path, but an element already set is kept.
            _tt = BeltaNix.App.ThongTinDuAn.Doc(_img.Path, _pr); _tt.LaDuAnOls = true;
            _tt.Element = elementCu ?? _pr.ThuocTinh?.TieuDeElement ?? "";
            var gocCay = GocCuaDuAn(_duAn!);
            if (gocCay != null) { gocCay.Text = _tt.DongGocCay; gocCay.ToolTipText = _tt.TieuDe + "\r\nVersions: " + string.Join(", ", _tt.Versions) + "\r\n" + _pr.Path; }
            // The tree is refilled only when other windows were moved, since their nodes change.
            if (nhom.Count > 0) FillTree();
            CapNhatKhoaGhi(); CapNhatTieuDe();
            Bao("Project saved — image data, maps and settings kept; checksum not recalculated."
                + (nhom.Count > 0 ? " The other " + nhom.Count + " version window(s) of this project now save into the same file." : ""));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                   or ArgumentException or NotSupportedException)
        {
            // The failure goes both to the log and to the user.
            _wb.Log("Could not save project: " + ex.Message);
            Bao("Could not save project: " + ex.Message);
            return false;
        }
    }
}
