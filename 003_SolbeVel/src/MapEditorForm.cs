/*
 * Manages project annotations (comments and markers) in the map editor, and keeps the embedded
 * compare views aligned. Edit, delete and marker-toggle commands, and the copy commands between
 * two connected projects, follow one pattern. They snapshot the current notes, capture change
 * guards, ask for confirmation and a licence check, and then re-check the guards and snapshots.
 * Only then does DatGhiChuDuAn commit the new list, and most commands also push an undo step
 * holding the before and after lists. The compare-view methods copy zoom, scroll and 3D camera
 * state between the two sides under a re-entrancy flag, or turn a manual scroll into a new offset.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Windows.Forms; namespace SolbeVel.Map; sealed partial class MapEditorForm:Form{
    /// <summary>
    /// Compares field by field in sequence order, so the same notes in a different order count as
    /// different; a null list equals an empty one.
    /// </summary>
    internal static bool GhiChuGiong(IEnumerable<GhiChuOls> a,IEnumerable<GhiChuOls> b)=>(a ?? []).Select(GiaTriGhiChu).SequenceEqual((b ?? []).Select(GiaTriGhiChu)); static (uint,uint,string,uint,uint,byte,bool,bool)GiaTriGhiChu(GhiChuOls n)=>(n.Dau,n.Cuoi,n.Chu,n.MauKhung,n.MauNen,n.CoDau,n.CoNen,n.LaMarker);
    /// <summary>
    /// Markers are never picked. With no selection, only comments whose start..end contains the
    /// cursor byte are chosen.
    /// </summary>
    internal static List<GhiChuOls> ChonGhiChuCompare(IEnumerable<GhiChuOls> notes, IReadOnlyList<(long First,long Last)> selection, long cursor)
    {
        if(selection.Count==0)
        {
            long at=cursor; return SaoGhiChu(notes?.Where(n=>!n.LaMarker && at>=n.Dau && at<=n.Cuoi));
        }
        var ranges=selection.OrderBy(s=>s.First).ToArray(); var ends=new long[ranges.Length];
        // ends is a running maximum of Last. Example: sorted ranges (0,3),(5,20),(10,12) give ends
        // 3,20,20, so a range that started earlier but reaches further is still seen.
        for(int i=0;i<ranges.Length;i++)ends[i]=i==0?ranges[i].Last:Math.Max(ends[i-1],ranges[i].Last);
        // Finds notes overlapping any selected range: ranges are sorted by First and ends[i] holds
        // the largest Last up to i, so only the last range starting at or before the note's end
        // needs checking. Example: ranges (0,9),(5,6) give ends 9,9; a note 8..8 lands on index 1
        // and matches because ends[1]=9>=8.
        return SaoGhiChu(notes?.Where(n=>{if(n.LaMarker)return false; long f=n.Dau,l=n.Cuoi; int j=Array.BinarySearch(ranges,(l,0),Comparer<(long,long)>.Create((a,b)=>a.Item1.CompareTo(b.Item1))); if(j<0)j=~j-1; return(uint)j<ranges.Length && ends[j]>=f && ranges[j].First<=l;}));
    }
    /// <summary>
    /// Builds the target's new list without changing the inputs: each selected note is shifted by
    /// delta and checked against both image lengths. Any failure throws InvalidOperationException
    /// before a list is returned, so the caller writes nothing.
    /// </summary>
    internal static List<GhiChuOls> GhepGhiChuCompare(IReadOnlyList<GhiChuOls> target, IReadOnlyList<GhiChuOls> selected, long delta, long sourceLength, long targetLength)
    {
        var result=SaoGhiChu(target); var byKey=new Dictionary<(uint,uint),(GhiChuOls Note,int Order)>(); int order=0;
        foreach(var n in selected)
        {
            long f,l;
            // checked arithmetic turns a wrapped sum into an error rather than a wrong address.
            try{f=checked((long)n.Dau+delta);l=checked((long)n.Cuoi+delta);}
            catch(OverflowException){throw new InvalidOperationException("Address offset overflows. Nothing copied.");}
            // l>uint.MaxValue guards the uint casts below. Example: Dau 0x100 with delta -0x200
            // gives f=-0x100 and is rejected.
            if(n.Dau>n.Cuoi || n.Cuoi>=sourceLength || f<0 || l<f || l>=targetLength || l>uint.MaxValue)throw new InvalidOperationException("A comment / marker lies outside the source or target image. Nothing copied.");
            // Keyed by the shifted range, so a later selected note with the same start and end
            // overwrites an earlier one and takes the later order number.
            var m=SaoGhiChu([n])[0]; m.Dau=(uint)f; m.Cuoi=(uint)l; byKey[(m.Dau,m.Cuoi)]=(m,order++);
        }
        var copied=byKey.Values.OrderBy(x=>x.Order).Select(x=>x.Note).ToList();
        // Target entries are replaced only on an exact start-and-end match. The 100000 cap is
        // checked before AddRange, so an oversize result is never produced.
        var keys=copied.Select(n=>(n.Dau,n.Cuoi)).ToHashSet(); result.RemoveAll(n=>keys.Contains((n.Dau,n.Cuoi))); if(result.Count+copied.Count>100000)throw new InvalidOperationException("Too many comments / markers. Nothing copied."); result.AddRange(copied);
        return result;
    }
    /// <summary>
    /// sangPhai true copies from side A to side B, false from B to A; confirm replaces the message
    /// box when supplied.
    /// </summary>
    internal void ChepGhiChuQuaThanh(bool sangPhai,Func<string,DialogResult> confirm=null)
    {
        var pair=_ketNoi; if(pair==null || !DangNoi(_duAn)){CompareWarn("Copy comments / markers: connect two open projects first. Nothing changed.");return;}
        DuAnMo source=sangPhai?pair.A:pair.B,target=sangPhai?pair.B:pair.A; var sourceHex=sangPhai?pair.HexA:pair.HexB;
        // Guards are captured now and evaluated only after the dialog and licence check, so
        // changes made meanwhile are detected.
        Func<bool> sourceGuard=ChotCapChuyen(source); Func<bool> sourceNoteGuard=TrongDuAn(source,()=>ChotGhiChuDuAn(_pr)); Func<bool> targetGuard=TrongDuAn(target,()=>ChotGhiChuDuAn(_pr));
        var sourceBefore=TrongDuAn(source,()=>_pr.GhiChu); var targetBefore=TrongDuAn(target,()=>_pr.GhiChu);
        var selected=ChonGhiChuCompare(sourceBefore,sourceHex.CacDoanChonByte(),sourceHex.CursorOffset); if(selected.Count==0){CompareWarn("Copy comments / markers: no comment or marker at the source cursor / selection. Nothing changed.");return;}
        if(!TrongDuAn(target,()=>_img?.DuAnRieng!=null)){CompareWarn("Copy comments / markers: save and reopen the target as a MIROVIA project first. OLS / BIN annotation writing is not supported. Nothing changed.");return;}
        var chanBoDem=TrongDuAn(target,()=>ChanChinhSuaTho());
        if(chanBoDem!=null){CompareWarn("Copy comments / markers: "+chanBoDem);return;}
        // _delta is read in A's context as the A-to-B offset. Example: delta 0x10 maps A's 0x100
        // to B's 0x110, and a B-to-A copy uses -0x10.
        long delta=TrongDuAn(pair.A,()=>_delta); if(!sangPhai)delta=-delta;
        List<GhiChuOls> after;
        try{after=GhepGhiChuCompare(targetBefore,selected,delta,TrongDuAn(source,()=>_pr.Image.Length),TrongDuAn(target,()=>_pr.Image.Length));}
        catch(InvalidOperationException ex){CompareWarn("Copy comments / markers: "+ex.Message);return;}
        // Counts distinct source ranges, matching the entries that survive de-duplication in
        // GhepGhiChuCompare.
        int count=selected.Select(n=>(n.Dau,n.Cuoi)).Distinct().Count();
        string text="Copy "+count+" comment(s) / marker(s) to the connected project?\r\nAddress offset: "+DeltaText(delta)+"\r\nComplete ranges, text and colors will be kept. Comments / markers with the same start AND end will be replaced; other ranges stay unchanged.\r\nCopied entries move to the end in source order. An identical repeat also adds one Undo step and clears the target's Redo branch.\r\nThis changes project annotations only; ROM bytes stay unchanged. Ctrl+Z in the target project undoes this command.";
        if((confirm?.Invoke(text)??MessageBox.Show(this,text,"Copy comments / markers",MessageBoxButtons.OKCancel,MessageBoxIcon.Question))!=DialogResult.OK)return;
        var q=BeltaNix.App.GiayPhepApp.Hoi("Copy comments / markers"); if(!q.Mo){CompareWarn("Copy comments / markers: "+q.Cau);return;}
        // Any change to projects, offset or either note list since the snapshots aborts without
        // writing.
        if(!sourceGuard()||!sourceNoteGuard()||!targetGuard()||!TrongDuAn(source,()=>GhiChuGiong(_pr.GhiChu,sourceBefore))||!TrongDuAn(target,()=>GhiChuGiong(_pr.GhiChu,targetBefore))){CompareWarn("Copy comments / markers: projects, annotations or offset changed. Nothing copied; run the command again.");return;}
        // The write runs in the target's context, so its annotations and title update there.
        TrongDuAn(target,()=>DatGhiChuDuAn(after)); CapNhatTieuDe();
        CompareWarn((sangPhai?"► ":"◄ ")+count+" comment(s) / marker(s) copied. Undo is in the target project.");
    }
    /// <summary>
    /// Deletes the single comment overlapping the cursor cell. In a table page without a cell
    /// address, it falls back to a one-byte cell at the current map's address, or 0 when there is
    /// no map.
    /// </summary>
    void XoaGhiChuTaiConTro()
    {
        if(_img?.DuAnRieng is null)
        {
            Bao("Delete comment — open a MIROVIA project to edit its annotations.");
            return;
        }
        var why=LyDoGhi(BeltaNix.App.ViecGhi.SuaTho);
        if(why!=null){Bao("Delete comment — "+why);return;}
        long? attachedAt=_page!=0?DiaChiConTroBang():null;
        long at=_page==0?_hex.CursorOffset:attachedAt??(_cur is null?0:_cur.Addr);
        // cuoiO is the last byte of the cursor cell; overlap means n.Dau<=cuoiO and at<=n.Cuoi.
        long cuoiO=at+(_page==0||attachedAt!=null?CoOConTro():1)-1;
        var before=SaoGhiChu(_pr.GhiChu);
        // Take(2) is enough to tell none, one and several apart.
        var matches=before.Where(n=>!n.LaMarker && n.Dau<=cuoiO && at<=n.Cuoi).Take(2).ToArray();
        if(matches.Length!=1){Bao(matches.Length==0?"No comment at the cursor.":"Several comments overlap at the cursor. Move to an address with one comment.");return;}
        // Removal is by reference, so another entry with equal values stays.
        var after=before.Where(n=>!ReferenceEquals(n,matches[0])).ToList();
        DatGhiChuDuAn(after);
        DayBuocDinhNghia(new BuocDinhNghia{Nhan="Delete comment",GhiChuTruoc=before,GhiChuSau=after},true);
        Bao("Comment deleted at "+Disp(at)+".");
    }
    /// <summary>
    /// Toggles a marker. An existing marker at the cursor (or exactly matching the selection) is
    /// removed; otherwise a marker is added over the cursor cell or the selected range.
    /// </summary>
    void DoiMarkerTaiConTro()
    {
        if(_img?.DuAnRieng is null)
        {
            Bao("Insert/delete marker — open a MIROVIA project to edit its annotations.");
            return;
        }
        var why=LyDoGhi(BeltaNix.App.ViecGhi.SuaTho);
        if(why!=null){Bao("Insert/delete marker — "+why);return;}
        long? at=_page==0?_hex.CursorOffset:DiaChiConTroBang(); if(at is null){Bao("Insert/delete marker — select a data cell first.");return;}
        long first=at.Value,last=first; bool selection=false;
        if(_page==0)
        {
            var ranges=_hex.CacDoanChonByte();
            if(ranges.Count>1){Bao("Insert/delete marker — select one contiguous range.");return;}
            if(ranges.Count==1){(first,last)=ranges[0];selection=true;}
        }
        else
        {
            var cells=OChonHangCot();
            if(cells.Count>1)
            {
                // Cells count as contiguous when last-first+span equals count*span. Example: Elem
                // 2 with 0x10,0x12,0x14 gives 6=3*2; 0x10,0x14 gives 6 versus 4 and is rejected.
                var addrs=cells.Select(cell=>DiaChiOMap(_cur,cell.Item1,cell.Item2)).OrderBy(value=>value).ToArray();
                int span=Math.Max(1,_cur.Elem);
                if(addrs[^1]-addrs[0]+span != (long)addrs.Length*span){Bao("Insert/delete marker — select one contiguous range.");return;}
                (first,last)=(addrs[0],addrs[^1]+span-1);selection=true;
            }
        }
        // Out-of-image ranges return silently.
        if(first<0 || last<first || last>=_pr.Image.Length)return;
        var before=SaoGhiChu(_pr.GhiChu); long cuoiO=at.Value+CoOConTro()-1;
        // With a selection, only a marker with exactly that start and end matches; otherwise any
        // marker overlapping the cursor cell does.
        var markers=before.Where(n=>n.LaMarker && (selection ? n.Dau==first && n.Cuoi==last : n.Dau<=cuoiO && at.Value<=n.Cuoi)).Take(2).ToArray();
        if(markers.Length>1){Bao("Several markers match here. Select one marker's exact range.");return;}
        var after=new List<GhiChuOls>(before); string nhan;
        if(markers.Length==1){after.Remove(markers[0]);nhan="Delete marker";}
        else{after.Add(new GhiChuOls{Dau=(uint)first,Cuoi=(uint)last,LaMarker=true});nhan="Insert marker";}
        DatGhiChuDuAn(after); DayBuocDinhNghia(new BuocDinhNghia{Nhan=nhan,GhiChuTruoc=before,GhiChuSau=after},true); Bao(nhan+" at "+Disp(first)+".");
    }
    /// <summary>
    /// Decides which write check the comment menu entry uses: SuaTho when a project is open, Khac
    /// otherwise.
    /// </summary>
    BeltaNix.App.ViecGhi ViecChuThich()=>_img?.DuAnRieng is null ? BeltaNix.App.ViecGhi.Khac : BeltaNix.App.ViecGhi.SuaTho;
    ToolStripMenuItem LenhGhiChu(string ten){var m=Lenh(ten,DoEditNote,0,"Shift+Enter");m.Tag=new LenhGhiTag(BeltaNix.App.ViecGhi.Khac,true,ViecChuThich);DatTrangThaiGhi(m);return m;}
    /// <summary>
    /// Edits the one comment at the cursor or creates a new one. The dialog result is re-validated
    /// against the snapshot before it is written with an undo step.
    /// </summary>
    void DoEditNote()
    {
        if(_img?.DuAnRieng is null)
        {
            Bao("Open a MIROVIA project to edit its comments.");
            return;
        }
        var ghi=LyDoGhi(BeltaNix.App.ViecGhi.SuaTho);
        if(ghi!=null){Bao(ghi);return;}
        long? at=_page==0?_hex.CursorOffset:DiaChiConTroBang();
        if(at is null || at<0 || at>=_pr.Image.Length)return;
        long cuoiO=at.Value+CoOConTro()-1; var before=SaoGhiChu(_pr.GhiChu);
        var matches=before.Where(n=>!n.LaMarker && n.Dau<=cuoiO && at<=n.Cuoi).Take(2).ToArray();
        if(matches.Length>1){Bao("Several comments overlap at the cursor. Move to an address with one comment.");return;}
        var old=matches.SingleOrDefault();
        if(old is null)
        {
            // A new comment's default span is one element at the cursor (hex Elem, 1 for a bit
            // map, else the map's Elem), clamped to the image. Example: Elem 4 two bytes before
            // the end gives to = length-1.
            long from=at.Value,to=Math.Min(_pr.Image.Length-1,from+(_page==0?_hex.Elem:_cur.Bit?1:_cur.Elem)-1);
            if(_page==0)
            {
                var ranges=_hex.CacDoanChonByte();
                if(ranges.Count>1){Bao("Select one contiguous range for the comment.");return;}
                // One hex selection overrides that default; several are refused.
                if(ranges.Count==1){from=ranges[0].Dau;to=ranges[0].Cuoi;}
            }
            old=new GhiChuOls{Dau=(uint)from,Cuoi=(uint)to,CoNen=true,MauNen=0x8080};
        }
        var sourceGuard=ChotMapNguon();
        using var form=new HopSuaGhiChu(old,_img.BaseAddr,_pr.Image.Length);
        // HopSuaGhiChuThay, when set, is used instead of ShowDialog.
        if(((HopSuaGhiChuThay?.Invoke(form))??form.ShowDialog(this))!=DialogResult.OK)return;
        // Doc returns null for missing text or an invalid range.
        var note=form.Doc(); if(note is null){Bao("Enter comment text and a valid address range.");return;}
        var q=BeltaNix.App.GiayPhepApp.Hoi("Insert / edit comment");if(!q.Mo){Bao("Comment editing was blocked by the licence.");return;}
        if(!sourceGuard()||!GhiChuGiong(_pr.GhiChu,before)){Bao("The project or its comments changed. Start again.");return;}
        // An edited comment keeps its list position; a new one is appended.
        var after=new List<GhiChuOls>(before); if(matches.Length==1)after[after.IndexOf(old)]=note;else after.Add(note);
        // An unchanged result writes nothing and adds no undo step.
        if(GhiChuGiong(before,after))return; DatGhiChuDuAn(after); DayBuocDinhNghia(new BuocDinhNghia{Nhan="Edit comment",GhiChuTruoc=before,GhiChuSau=after},true); Bao("Comment saved in the working project at "+Disp(note.Dau)+".");
    }
    void DatGhiChuDuAn(IEnumerable<GhiChuOls> notes)
    {
        // Clears LyDoGhiChu, points the hex view at the same list, marks the project modified and
        // repaints the table and views.
        _pr.GhiChu=SaoGhiChu(notes); _pr.LyDoGhiChu=null; LoadNotes(); _hex.GhiChu=_pr.GhiChu; _daSuaTuLanLuu=true; DongBoMapRieng(); Invalidate(true); _table?.Invalidate(); CapNhatTieuDe();
    }
    /// <summary>
    /// True when a second image is loaded for embedded compare with no project connection.
    /// </summary>
    bool SoSanhNhung => _cmpB!=null && _ketNoi==null;
    void DatDoThiNhung()
    {
        if(_cmp2d==null||_cmp3d==null||_ketNoi!=null)return;
        // _hexMode 0 shows the hex view, 1 the 2D compare, and 2 or 3 the 3D compare; 3 sets
        // CheDoLat.
        bool cmp=SoSanhNhung; _hex2.Visible=!cmp||_hexMode==0; _cmp2d.Visible=cmp&&_hexMode==1;_cmp3d.Visible=cmp&&_hexMode is >=2 and <=3;
        var orientation=cmp&&_hexMode==1?Orientation.Horizontal:Orientation.Vertical;
        bool splitChanged=_cmpSplit.Orientation!=orientation; if(splitChanged)_cmpSplit.Orientation=orientation;
        if(cmp)
        {
            if(splitChanged)
            {
                int length=orientation==Orientation.Horizontal?_cmpSplit.Height:_cmpSplit.Width;
                int reserve=orientation==Orientation.Vertical?SolbeVel.Ui.Dp(this,98):0;
                // Only a changed orientation re-centres the splitter. A vertical split shifts it
                // by half the 98-dp reserve; example: width 800, splitter 4 gives
                // (800-4+98)/2=447. Out-of-bounds values leave the splitter unchanged.
                int distance=(length-_cmpSplit.SplitterWidth+reserve)/2;
                if(distance>=_cmpSplit.Panel1MinSize&&distance<=length-_cmpSplit.SplitterWidth-_cmpSplit.Panel2MinSize)_cmpSplit.SplitterDistance=distance;
            }
            _cmp3d.CheDoLat=_hexMode==3; CanDoThiNhung(true);
        }
    }
    /// <summary>
    /// Copies view state from a to b, with b starting d bytes after a's start.
    /// </summary>
    static void CanGoc3d(HexDo3d a,HexDo3d b,long d)
    {
        b.SoHangHex=a.SoHangHex;b.VaoTu(a.Dau+d);b.Xoay=a.Xoay;b.HuongMacDinh=a.HuongMacDinh;b.DatPhoiCanh(a.PhoiCanh);b.SanHex=a.SanHex;b.ZoomZ=a.ZoomZ;
    }
    /// <summary>
    /// _dangCanDoThiNhung stops the scroll events raised here from re-entering.
    /// </summary>
    void CanDoThiNhung(bool tuA)
    {
        if(!SoSanhNhung||_dangCanDoThiNhung||_cmp2d==null)return;
        // When sticky is off, a manual scroll of either side redefines the offset as the
        // difference between the two starts. This applies only when the offset differs, the images
        // still overlap and no connect command is pending.
        if(_cmpSticky?.Checked==false)
        {
            if(_hexMode==1&&_lenhNoiDangDoi==0)
            {
                var total=_cmp2d.DauOff-_hex2d.DauOff;
                if(total!=_delta&&MapCompare.Overlap(_pr.Image.Length,_cmpB.Image.Length,total)>0)
                {
                    _dangCanDoThiNhung=true;
                    try
                    {
                        // _cmpShare is reset to -1 before DatOffset applies the scrolled offset.
                        _cmpShare=-1;
                        DatOffset(total,true);
                    }
                    finally{_dangCanDoThiNhung=false;}
                }
            }
            else if(_hexMode is >=2 and <=3&&_lenhNoiDangDoi==0)
            {
                var total=_cmp3d.Dau-_hex3d.Dau;
                if(total!=_delta&&MapCompare.Overlap(_pr.Image.Length,_cmpB.Image.Length,total)>0)
                {
                    _dangCanDoThiNhung=true;
                    try
                    {
                        _cmpShare=-1;
                        DatOffset(total,true);
                    }
                    finally{_dangCanDoThiNhung=false;}
                }
            }
            return;
        }
        _dangCanDoThiNhung=true;
        try
        {
            var nguon=tuA?_hex:_hex2; var hedo=tuA?_hex2:_hex; CanCachXemKhiCuon(nguon,hedo);
            // Going from B to A uses the negated offset.
            long dv=tuA?_delta:-_delta;
            if(_hexMode==1)
            {
                var n=tuA?_hex2d:_cmp2d; var h=tuA?_cmp2d:_hex2d;
                // The follower's start is clamped at 0.
                h.ZoomX=n.ZoomX; if(h.ZoomYThat!=n.ZoomYThat)h.DatZoomYHienGiuDay(n.ZoomYThat); h.CuonToi(Math.Max(0,n.DauOff+dv));
            }
            else if(_hexMode is >=2 and <=3)
            {
                var n=tuA?_hex3d:_cmp3d; var h=tuA?_cmp3d:_hex3d; CanGoc3d(n,h,dv);
            }
        }
        finally{_dangCanDoThiNhung=false;}
    }
    /// <summary>
    /// Name, id, unit, factor, offset, precision and Type come from the source. Description and
    /// RightSide stay from the target, and Signed comes from the source only when withTypeSign is
    /// set.
    /// </summary>
    internal static GoiThuocTinhMap GoiThongTinCompare(OlsMap source,OlsMap target,bool withTypeSign)=>new(){Nguon=source.Name??"",Ten=source.Name??"",Id=source.IdName??"",DonVi=source.Unit??"",HeSo=source.Factor,DoDoi=source.Offset,Precision=source.Precision,MoTa=target.Desc??"",BenPhai=target.RightSide,CoDau=withTypeSign?source.Signed:target.Signed,Kieu=source.Type,Chon=new TuyChonGoi{Ten=true,Id=true,HeSo=true,MoTaMap=true,Kieu=withTypeSign}};
    internal void ChepThongTinQuaThanh(bool sangPhai,bool withTypeSign)
    {
        var pair=_ketNoi; if(pair==null||!DangNoi(_duAn)){CompareWarn("Copy text infos: connect two open projects first. Nothing changed.");return;}
        var source=sangPhai?pair.A:pair.B;var target=sangPhai?pair.B:pair.A;var from=(sangPhai?pair.HexA:pair.HexB)?.MapTaiConTro;var to=(sangPhai?pair.HexB:pair.HexA)?.MapTaiConTro;
        if(from==null||to==null){CompareWarn("Copy text infos: place both hexdump cursors inside registered maps. Nothing changed.");return;}
        // A Type change is allowed only when KieuDoiDuoc accepts the conversion.
        if(withTypeSign && from.Type!=to.Type && !KieuDoiDuoc(from.Type,to.Type)){CompareWarn("Copy text infos: this Type conversion is not supported. Nothing changed.");return;}
        var data=GoiThongTinCompare(from,to,withTypeSign);var sourceGuard=TrongDuAn(source,()=>ChotMapNguon(from));var targetGuard=TrongDuAn(target,()=>ChotMapNguon(to));
        string chan=TrongDuAn(target,()=>LyDoGhi(BeltaNix.App.ViecGhi.SuaTho)); if(chan!=null){CompareWarn("Copy text infos: "+chan);return;}
        var q=BeltaNix.App.GiayPhepApp.Hoi("Copy text infos");if(!q.Mo){CompareWarn("Copy text infos: "+q.Cau);return;}
        // Inside the target's context, the connection and both maps are re-checked before
        // DanThuocTinhMap writes; its result text becomes the status message.
        string kq=TrongDuAn(target,()=>{ if(!ReferenceEquals(_ketNoi,pair)||!KiemNguonSua(target,targetGuard,"Copy text infos")||!TrongDuAn(source,()=>KiemNguonSua(source,sourceGuard,"Copy text infos")))return "Copy text infos: source, target or connection changed. Nothing changed.";return DanThuocTinhMap(data,to,true);});
        CompareWarn((sangPhai?"► ":"◄ ")+"Copy text infos: "+kq);
    }
    internal CuaSoTongQuan TongQuanChoTest=>_tongQuan;
}
