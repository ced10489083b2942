/*
 * A dialog that lists a project's versions in a tree and lets the user pick one to open, or
 * duplicate, edit, delete, swap and promote versions. Each edit writes through one of two records:
 * `TepDuAn` on the native record when one exists, otherwise `OlsGhi` on the .ols record. After a
 * successful write, `NapLai` re-reads `_pr` from that record, clears the per-version comparison
 * cache and rebuilds the tree. `_chon` holds the multi-selection, and `ChiSoChon` is always its
 * last entry. The labels, comments and changed-map list follow `ChiSoChon` through `VeThongTin`.
 * The `…Thay` delegates, when set, replace the built-in message boxes and dialogs.
 */
using System;
using System.Linq;
namespace SolbeVel.Map{internal sealed class HopChonVersion:SolbeVel.MiroviaForm{internal const string CAU_DANG_MO="Windows of this project and version are still open. Please close these windows first.";internal const string GHI_KHI_SAVE="MIROVIA Tune changes the project in memory — the file on disk changes only on Save (a new .ols file is written; the open file is left as is).";internal readonly System.Windows.Forms.TabControl TheSapXep;internal readonly System.Windows.Forms.TabControl TheGhiChu;internal readonly System.Windows.Forms.TreeView Cay;internal readonly System.Windows.Forms.ComboBox Tim;internal readonly System.Windows.Forms.Button NutNhanDoi,NutSua,NutXoa,NutLamGoc,NutDoiCho,NutGop,Ok,Huy;internal readonly System.Windows.Forms.TextBox GhiChu;internal readonly System.Windows.Forms.Label NhanMapKhac,Tao,Sua,Checksum,Tong8,TrangThai,Credits;internal readonly System.Windows.Forms.ListView BangMapKhac,BangFile;internal int ChiSoChon{get;private set;}=-1;internal System.Collections.Generic.IReadOnlyList<int>CacChon=>_chon;internal bool DaDoi{get;private set;}
/// <summary>
/// Set once at least one delete in `LamXoa` succeeds, so the caller can tell after the dialog
/// closes.
/// </summary>
internal bool DaXoaVersion{get;private set;}
/// <summary>
/// Set after a swap through `LamGoc` or `LamDoiCho` succeeds.
/// </summary>
internal bool DaDoiChoVersion{get;private set;}
/// <summary>
/// When the dialog is shown at open time, no version counts as open in this window (-1). Otherwise
/// it is the project's open version. `HoiThay`, if set, answers the delete confirmation instead of
/// a dialog.
/// </summary>
internal int DangMo=>_khiMo?-1:_pr.VersionMo;internal System.Func<string,TraLoiTrung>HoiThay;
/// <summary>
/// If set, replaces the swap task dialog; its answer maps one-to-one onto `PhanDoiCho`, and null
/// cancels the swap.
/// </summary>
internal System.Func<string,DoiCho? >HoiDoiChoThay;
internal System.Func<HopThuocTinhVersion,System.Windows.Forms.DialogResult>HopThuocTinhThay;
/// <summary>
/// If set, receives warnings instead of a message box.
/// </summary>
internal System.Action<string>BaoThay;
/// <summary>
/// Checked by `Thu` before every write; returning false aborts the write with a message.
/// </summary>
internal System.Func<bool>ConNguon;
internal enum DoiCho{Hexdump,TenMoTa,TatCa}
/// <summary>
/// The .ols record; writes go through `OlsGhi` only when `_native` is null.
/// </summary>
private readonly HoSoOls _hs;
/// <summary>
/// When present, takes precedence over `_hs` both as the project source and as the write target.
/// </summary>
private readonly HoSoDuAn _native;
/// <summary>
/// Replaced in `NapLai` after each write, so never cache a version reference across an edit.
/// </summary>
private OlsProject _pr;
/// <summary>
/// Is 855 for a native record, otherwise read from the .ols version record, and 0 when there is no
/// record or it can't be read. It is handed to the properties dialog.
/// </summary>
private readonly uint _phienBan;
/// <summary>
/// True only when requested and a writable record exists; a read-only dialog never runs in
/// open-time mode.
/// </summary>
private readonly bool _khiMo;
/// <summary>
/// Indices in click order. `Chon`, `BamThem` and `NapLai` keep it non-empty, and its last entry is
/// `ChiSoChon`.
/// </summary>
private readonly System.Collections.Generic.List<int>_chon=new System.Collections.Generic.List<int>();
/// <summary>
/// Versions open in other windows. `LamXoa` shifts these indices down as versions are removed.
/// </summary>
private readonly System.Collections.Generic.List<int>_moCuaSoKhac=new System.Collections.Generic.List<int>();
private readonly System.Windows.Forms.ToolTip _tip=new System.Windows.Forms.ToolTip();
private readonly System.Drawing.Font _dam;
/// <summary>
/// Per-version cache keyed by version index: whether the hexdump differs from version 0, the
/// changed maps, and the percentage of differing bytes. Indices and images can change on write, so
/// `NapLai` clears it.
/// </summary>
private readonly System.Collections.Generic.Dictionary<int,(bool P,System.Collections.Generic.List<SolbeVel.SoSanh.MapDoi>Maps,double So)>_mapKhac=new System.Collections.Generic.Dictionary<int,(bool,System.Collections.Generic.List<SolbeVel.SoSanh.MapDoi>,double)>();
/// <summary>
/// True while code sets `Cay.SelectedNode`, so that `AfterSelect` doesn't call `Chon` and collapse
/// a multi-selection.
/// </summary>
private bool _dangDung;
internal System.Collections.Generic.IReadOnlyList<int>MoCuaSoKhac=>_moCuaSoKhac;
/// <summary>
/// A version is "open" if it is open in this window or in another window; open versions can't be
/// deleted or swapped.
/// </summary>
private bool LaDangMo(int i)=>i==DangMo||_moCuaSoKhac.Contains(i);
internal OlsProject DuAn=>_pr;
/// <summary>
/// Version names in the order the tree shows them, depth-first, honouring the current filter and
/// sort.
/// </summary>
internal System.Collections.Generic.IReadOnlyList<string>TenDangHien=>Duyet(Cay.Nodes).Where(n=>n.Tag is int).Select(n=>_pr.Versions[(int)n.Tag].Name).ToList();
/// <summary>
/// Pre-order walk: each node comes before its children.
/// </summary>
private static System.Collections.Generic.IEnumerable<System.Windows.Forms.TreeNode>Duyet(System.Windows.Forms.TreeNodeCollection ds){foreach(System.Windows.Forms.TreeNode n in ds){yield return n;foreach(System.Windows.Forms.TreeNode c in Duyet(n.Nodes))yield return c;}
}
/// <summary>
/// The shown project is taken from the native record, else the .ols record, else the `pr` argument.
/// `D` and `C` scale design pixels by the form's DPI. `Nut` creates buttons disabled in one column;
/// `CapNhatNut` enables them later.
/// </summary>
internal HopChonVersion(HoSoOls hs,OlsProject pr,string tenProject,bool khiMo=false,System.Collections.Generic.IEnumerable<int>moCuaSoKhac=null,HoSoDuAn native=null){_hs=hs;_native=native;_pr=native?.Du??hs?.Du??pr;_khiMo=khiMo&&(hs!=null||native!=null);if(moCuaSoKhac!=null)_moCuaSoKhac.AddRange(moCuaSoKhac);_phienBan=native!=null?855:hs!=null?OlsBanGhiVersion.Doc(hs.Tho,out _)?.PhienBan??0:0;Text="Select the version";FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog;MinimizeBox=MaximizeBox=false;ShowInTaskbar=false;StartPosition=System.Windows.Forms.FormStartPosition.CenterParent;Font=SolbeVel.Ui.Body;BackColor=System.Drawing.SystemColors.Control;ClientSize=new System.Drawing.Size(SolbeVel.Ui.Dp(this,812),SolbeVel.Ui.Dp(this,462));System.Drawing.Point D(int ngang,int doc)=>new System.Drawing.Point(SolbeVel.Ui.Dp(this,ngang),SolbeVel.Ui.Dp(this,doc));System.Drawing.Size C(int rong,int cao)=>new System.Drawing.Size(SolbeVel.Ui.Dp(this,rong),SolbeVel.Ui.Dp(this,cao));System.Windows.Forms.Label Nhan(System.String chu,System.Int32 be,System.Int32 y)=>new System.Windows.Forms.Label{Text=chu,AutoSize=true,Location=D(be,y)};System.Windows.Forms.Button Nut(string chu,int y,System.Action viec){System.Windows.Forms.Button bo=new System.Windows.Forms.Button{Text=chu,Location=D(337,y),Size=C(84,23),Enabled=false};bo.Click+=(s,e)=>viec();return bo;}
// The six info rows start at y=308 with a 21 px step, so "Credits:" lands at y=413. The caption
// labels are collected in `i` and the value labels in `h`.
var b=Nhan((BeltaNix.App.UiLanguage.Vietnamese?"Dự án: ":"Project: ")+(System.String.IsNullOrWhiteSpace(tenProject)?"?":tenProject),11,10);TheSapXep=new System.Windows.Forms.TabControl{Location=D(12,28),Size=C(250,22)};foreach(var n in new[]{"Versions","Created","Changed","A-Z"})TheSapXep.TabPages.Add(n);var hinh=new System.Windows.Forms.ImageList{ImageSize=C(16,16),ColorDepth=System.Windows.Forms.ColorDepth.Depth32Bit};hinh.Images.Add(MapIcons.Raster(MapIcons.VersionGoc(),SolbeVel.Ui.Dp(this,16)));hinh.Images.Add(MapIcons.Raster(MapIcons.VersionSua(),SolbeVel.Ui.Dp(this,16)));Cay=new System.Windows.Forms.TreeView{Location=D(12,50),Size=C(321,222),HideSelection=false,FullRowSelect=true,ImageList=hinh,ShowRootLines=false,ShowLines=true,DrawMode=System.Windows.Forms.TreeViewDrawMode.OwnerDrawText};_dam=new System.Drawing.Font(Cay.Font,System.Drawing.FontStyle.Bold);_tip.SetToolTip(Cay,"Ctrl+click to select more versions (Swap… needs two). The bold version is the open one.");Tim=new System.Windows.Forms.ComboBox{Location=D(12,276),Width=SolbeVel.Ui.Dp(this,321),DropDownStyle=System.Windows.Forms.ComboBoxStyle.DropDown};Tim.HandleCreated+=(s,e)=>SendMessage(Tim.Handle,CB_SETCUEBANNER,System.IntPtr.Zero,"e.g. BMW -Siemens");_tip.SetToolTip(Tim,"Find versions by name — e.g. \"egr off\" (all words must match), \"-dtc\" (exclude versions containing it).");NutNhanDoi=Nut("&Duplicate...",50,()=>LamNhanDoi());NutSua=Nut("C&hange...",76,()=>LamSua());NutXoa=Nut("D&elete",102,()=>LamXoa());NutLamGoc=Nut("&As Original...",128,()=>LamGoc());NutDoiCho=Nut("Swap...",154,()=>LamDoiCho());NutGop=Nut("Combine...",180,()=>{});var c=Nhan("Comments:",425,30);TheGhiChu=new System.Windows.Forms.TabControl{Location=D(425,46),Size=C(375,22)};foreach(var n in new[]{"Current version","All versions","Project"})TheGhiChu.TabPages.Add(n);GhiChu=new System.Windows.Forms.TextBox{Location=D(425,68),Size=C(375,122),Multiline=true,ReadOnly=true,ScrollBars=System.Windows.Forms.ScrollBars.Vertical,BackColor=System.Drawing.SystemColors.Window};NhanMapKhac=Nhan(SolbeVel.SoSanh.MapDaDoi.Cau(0),425,198);BangMapKhac=new System.Windows.Forms.ListView{Location=D(425,214),Size=C(375,126),View=System.Windows.Forms.View.Details,FullRowSelect=true,HeaderStyle=System.Windows.Forms.ColumnHeaderStyle.Nonclickable};BangMapKhac.Columns.Add("Address",SolbeVel.Ui.Dp(this,58));BangMapKhac.Columns.Add("Name",SolbeVel.Ui.Dp(this,160));BangMapKhac.Columns.Add("Id",SolbeVel.Ui.Dp(this,80));BangMapKhac.Columns.Add("Size",SolbeVel.Ui.Dp(this,52));var d=Nhan("Files:",425,348);BangFile=new System.Windows.Forms.ListView{Location=D(425,364),Size=C(375,90),View=System.Windows.Forms.View.Details,HeaderStyle=System.Windows.Forms.ColumnHeaderStyle.None};BangFile.Columns.Add("",SolbeVel.Ui.Dp(this,350));_tip.SetToolTip(BangFile,"Linked files of the version — not read yet.");var a=308;var f=21;string[]g={"Created:","Changed:","Checksum:","8 Bit sum:","State:","Credits:"};System.Windows.Forms.Label[]h=new System.Windows.Forms.Label[g.Length];System.Collections.Generic.List<System.Windows.Forms.Control>i=new System.Collections.Generic.List<System.Windows.Forms.Control>();for(int p=0;p<g.Length;p++){i.Add(Nhan(g[p],11,a+p*f));h[p]=new System.Windows.Forms.Label{Text="",AutoSize=true,Location=D(78,a+p*f)};}
// Ctrl+click is cancelled in `BeforeSelect`, so the tree's own selection doesn't jump and
// `NodeMouseClick` toggles the version through `BamThem` instead. A plain click on a node in a
// multi-selection goes to `Chon`, because `AfterSelect` doesn't fire when the clicked node is
// already selected. The first selection is version 0 in open-time mode, otherwise the current
// version.
Tao=h[0];Sua=h[1];Checksum=h[2];Tong8=h[3];TrangThai=h[4];Credits=h[5];Ok=new System.Windows.Forms.Button{Text="OK",DialogResult=System.Windows.Forms.DialogResult.OK,Location=D(11,432),Size=C(83,24)};Huy=new System.Windows.Forms.Button{Text="Cancel",DialogResult=System.Windows.Forms.DialogResult.Cancel,Location=D(100,432),Size=C(75,24)};AcceptButton=Ok;CancelButton=Huy;Controls.AddRange(new System.Windows.Forms.Control[]{b,TheSapXep,Cay,Tim,NutNhanDoi,NutSua,NutXoa,NutLamGoc,NutDoiCho,NutGop,c,TheGhiChu,GhiChu,NhanMapKhac,BangMapKhac,d,BangFile,Ok,Huy});Controls.AddRange(i.ToArray());Controls.AddRange(h);BangMapKhac.BringToFront();BangFile.BringToFront();TheSapXep.SelectedIndexChanged+=(s,e)=>DungCay();Tim.TextChanged+=(s,e)=>DungCay();TheGhiChu.SelectedIndexChanged+=(s,e)=>VeGhiChu();Cay.AfterSelect+=(s,e)=>{if(!_dangDung&&e.Node?.Tag is int i)Chon(i);};Cay.BeforeSelect+=(s,e)=>{if(e.Action==System.Windows.Forms.TreeViewAction.ByMouse&&System.Windows.Forms.Control.ModifierKeys.HasFlag(System.Windows.Forms.Keys.Control))e.Cancel=true;};Cay.NodeMouseClick+=(s,e)=>{if(e.Button==System.Windows.Forms.MouseButtons.Left&&e.Node?.Tag is int i){if(System.Windows.Forms.Control.ModifierKeys.HasFlag(System.Windows.Forms.Keys.Control))BamThem(i);else if(_chon.Count>1)Chon(i);}
};Cay.DrawNode+=VeDong;Cay.GotFocus+=(s,e)=>Cay.Invalidate();Cay.LostFocus+=(s,e)=>Cay.Invalidate();Disposed+=(s,e)=>{_tip.Dispose();hinh.Dispose();_dam.Dispose();};ChiSoChon=_khiMo?0:HienTai;_chon.Add(ChiSoChon);DungCay();VeThongTin(ChiSoChon);CapNhatNut();ActiveControl=Cay;BeltaNix.App.UiLanguage.ApplyDialog(this);}
/// <summary>
/// Uses the last version when the project reports no open version. In `KhopTim`, each
/// space-separated term must appear in the name, case-insensitively, unless it starts with '-' and
/// is longer than one character, in which case it must not appear. For example, "egr -dtc" accepts
/// "EGR off" and rejects "EGR dtc". A lone "-" is matched literally.
/// </summary>
private int HienTai=>_pr.VersionMo<0?_pr.Versions.Count-1:_pr.VersionMo;private bool KhopTim(OlsVersion v){var h=(Tim.Text??"").Split(new[]{' '},System.StringSplitOptions.RemoveEmptyEntries);var t=v.Name??"";foreach(var m in h){bool a=m.Length>1&&m[0]=='-';string x=a?m.Substring(1):m;bool co=t.IndexOf(x,System.StringComparison.CurrentCultureIgnoreCase)>=0;if(a==co)return false;}
return true;}
/// <summary>
/// Tab 0 keeps project order. Tab 1 sorts by created time and tab 2 by changed time, with a missing
/// time sorting first. Tab 3 sorts by the name after the last backslash. Ties fall back to the
/// index. When sorting or filtering (`ap`), the list is flat and shows full names. Image 0 marks
/// the Original.
/// </summary>
private void DungCay(){var i=System.Linq.Enumerable.Where(Enumerable.Range(0,_pr.Versions.Count),i=>KhopTim(_pr.Versions[i])).ToList();int a=TheSapXep.SelectedIndex;bool ap=a>0||!string.IsNullOrWhiteSpace(Tim.Text);if(a==1)i=i.OrderBy(i=>_pr.Versions[i].TaoLuc??System.DateTime.MinValue).ThenBy(i=>i).ToList();else if(a==2)i=i.OrderBy(i=>_pr.Versions[i].SuaLuc??System.DateTime.MinValue).ThenBy(i=>i).ToList();else if(a==3)i=i.OrderBy(i=>TenHien(_pr.Versions[i].Name),System.StringComparer.CurrentCultureIgnoreCase).ThenBy(i=>i).ToList();_dangDung=true;try{Cay.BeginUpdate();Cay.Nodes.Clear();var nut=new System.Collections.Generic.Dictionary<string,System.Windows.Forms.TreeNode>(System.StringComparer.Ordinal);System.Windows.Forms.TreeNode chon=null;foreach(int i2 in i){var t=_pr.Versions[i2].Name??"";var g=i2==0?0:1;var n=new System.Windows.Forms.TreeNode(ap?t:TenHien(t)){Tag=i2,ImageIndex=g,SelectedImageIndex=g};
// In tree mode, a name such as "A\B" nests under the node whose full name is "A", but only if that
// node was already added. Otherwise it goes to the root. With duplicate names, the later node
// replaces the earlier one as parent.
int x=t.LastIndexOf('\\');if(!ap&&x>0&&nut.TryGetValue(t.Substring(0,x),out var c))c.Nodes.Add(n);else Cay.Nodes.Add(n);nut[t]=n;if(i2==ChiSoChon)chon=n;}
// `chon` is null when the selected version is filtered out, which leaves no node selected.
// `_dangDung` keeps this assignment from resetting `_chon`.
Cay.ExpandAll();Cay.SelectedNode=chon;Cay.EndUpdate();}
finally{_dangDung=false;}
}
/// <summary>
/// Shows only the part after the last backslash, e.g. "Stage1\EGR off" gives "EGR off"; a null name
/// gives "".
/// </summary>
private static string TenHien(string ten){ten??="";int i=ten.LastIndexOf('\\');return i<0?ten:ten.Substring(i+1);}
/// <summary>
/// Only the text is owner-drawn. Nodes without a version index, or not yet laid out, use default
/// drawing.
/// </summary>
private void VeDong(object s,System.Windows.Forms.DrawTreeNodeEventArgs e){if(e.Node?.Tag is not int i||e.Bounds.IsEmpty){e.DrawDefault=true;return;}
// Open versions are bold, and the rectangle is widened to the measured text so bold text isn't
// clipped. Every index in `_chon` is highlighted, not just the tree's `SelectedNode`, and the
// focus rectangle marks `ChiSoChon`. GDI errors accepted by `Ui.LoiGdiKhiVe` skip the paint
// instead of throwing.
var ph=LaDangMo(i)?_dam:Cay.Font;int chieuNhan=System.Windows.Forms.TextRenderer.MeasureText(e.Graphics,e.Node.Text,ph,System.Drawing.Size.Empty,System.Windows.Forms.TextFormatFlags.NoPrefix|System.Windows.Forms.TextFormatFlags.SingleLine|System.Windows.Forms.TextFormatFlags.VerticalCenter).Width;var vung=new System.Drawing.Rectangle(e.Bounds.X,e.Bounds.Y,System.Math.Max(e.Bounds.Width,chieuNhan+2),e.Bounds.Height);bool duoc=_chon.Contains(i);var nen=!duoc?Cay.BackColor:Cay.Focused?System.Drawing.SystemColors.Highlight:System.Drawing.SystemColors.Control;var chu=duoc&&Cay.Focused?System.Drawing.SystemColors.HighlightText:Cay.ForeColor;try{using(var co=new System.Drawing.SolidBrush(nen))e.Graphics.FillRectangle(co,vung);System.Windows.Forms.TextRenderer.DrawText(e.Graphics,e.Node.Text,ph,vung,chu,System.Windows.Forms.TextFormatFlags.NoPrefix|System.Windows.Forms.TextFormatFlags.SingleLine|System.Windows.Forms.TextFormatFlags.VerticalCenter);if(i==ChiSoChon&&Cay.Focused)System.Windows.Forms.ControlPaint.DrawFocusRectangle(e.Graphics,vung,chu,nen);}
catch(System.Runtime.InteropServices.ExternalException kh)when(SolbeVel.Ui.LoiGdiKhiVe(kh)){e.DrawDefault=false;}
}
private System.Windows.Forms.TreeNode TimNut(int i)=>Duyet(Cay.Nodes).FirstOrDefault(x=>x.Tag is int t&&t==i);
/// <summary>
/// Resets to a single selection; out-of-range indices are ignored.
/// </summary>
internal void Chon(int i){if(i<0||i>=_pr.Versions.Count)return;_chon.Clear();_chon.Add(i);ChiSoChon=i;VeThongTin(i);CapNhatNut();Cay.Invalidate();}
/// <summary>
/// Toggles `i` in the selection but never removes the last entry. The last entry becomes
/// `ChiSoChon`. For example, with [2], Ctrl+click 5 gives [2,5] and shows 5; Ctrl+click 5 again
/// gives [2] and shows 2.
/// </summary>
internal void BamThem(int i){if(i<0||i>=_pr.Versions.Count)return;if(_chon.Contains(i)){if(_chon.Count==1)return;_chon.Remove(i);}
else _chon.Add(i);ChiSoChon=_chon[_chon.Count-1];_dangDung=true;try{if(TimNut(ChiSoChon)is{}n)Cay.SelectedNode=n;}
finally{_dangDung=false;}
VeThongTin(ChiSoChon);CapNhatNut();Cay.Invalidate();}
/// <summary>
/// Selects a version from code: the tree node is synced silently, then `Chon` updates the rest.
/// </summary>
internal void BamVersion(int i){_dangDung=true;try{if(TimNut(i)is{}n)Cay.SelectedNode=n;}
finally{_dangDung=false;}
Chon(i);}
/// <summary>
/// The 8-bit sum is shown as 4-digit hex plus decimal. A state past the name table shows its
/// number, and a negative price leaves Credits blank.
/// </summary>
private void VeThongTin(int i){var v=_pr.Versions[i];Tao.Text=HopMocDoiChieu.NgayChuan(v.TaoLuc);Sua.Text=HopMocDoiChieu.NgayChuan(v.SuaLuc);Checksum.Text=v.Checksum??"";uint t=SolbeVel.Map.OlsBanGhiVersion.Tong8(v.Image,0,v.Image.Length);Tong8.Text=t.ToString("X4",System.Globalization.CultureInfo.InvariantCulture)+" ("+t.ToString(System.Globalization.CultureInfo.InvariantCulture)+")";TrangThai.Text=v.TrangThai<TenTrangThai.Length?TenTrangThai[(int)v.TrangThai]:v.TrangThai.ToString(System.Globalization.CultureInfo.InvariantCulture);Credits.Text=v.Gia>=0?v.Gia.ToString(System.Globalization.CultureInfo.InvariantCulture):"";VeGhiChu();VeMapKhac(i);}
/// <summary>
/// Indexed by the version's state value. In `CapNhatNut`, `lyDo` applies when no record exists at
/// all. `ghiKhong` also takes the reason `OlsGhi` gives for refusing version changes, asked only
/// for an .ols record.
/// </summary>
internal static readonly string[]TenTrangThai={"no state","experimental","to do","in development","ready to test","tested with errors","finished (=read only)","finished + master (=read only)","AutoExport","AutoImport","AutoUpdate","AutoUpdateAndExport"};private void CapNhatNut(){int soi=_chon.Count;int i=ChiSoChon;var lyDo=_hs==null&&_native==null?"Opened read-only — no .ols record to write to (open the project with Project ▸ Open…).":null;string ghiKhong=lyDo??(_native!=null?null:OlsGhi.LyDoKhongDoiCoVersion(_hs));string soiMot="Select one version.";
// Duplicate needs a writable record and exactly one selection.
Dat(NutNhanDoi,ghiKhong==null&&soi==1,ghiKhong??(soi==1?"Duplicate this version: the copy \"Copy of  …\" is appended to the end of the list.":soiMot));
Dat(NutSua,soi==1,soi==1?"Version properties — name, folder, Output, Torque, CVN, State, Price, description.":soiMot);
// Delete accepts several versions, but is disabled whenever the Original (index 0) is among them.
Dat(NutXoa,ghiKhong==null&&soi>=1&&!_chon.Contains(0),ghiKhong??(_chon.Contains(0)?"The Original cannot be deleted.":"Delete the selected version (asks first)."));
// Checks only `lyDo`, not `ghiKhong`, and needs one selected non-Original version.
Dat(NutLamGoc,lyDo==null&&soi==1&&i>0,lyDo??(i==0?"This version already is the Original.":soi!=1?soiMot:"Swap this version with the Original — asks whether to swap the hexdump, the name / description, or both."));
// Swap needs exactly two selected versions.
Dat(NutDoiCho,lyDo==null&&soi==2,lyDo??"Swap two versions — Ctrl+click to select the second one.");
Dat(NutGop,false,"Not available yet: Combine versions (merging the changes of 2+ versions into a new version).");
// OK opens one version. In read-only mode only the currently shown version can be confirmed.
bool choGP=soi==1&&(_native!=null||_hs!=null||i==HienTai);
Ok.Enabled=choGP;_tip.SetToolTip(Ok,choGP?"Open this version.":soi!=1?"Select one version to open.":"Opened read-only (no .ols record) — cannot open a version other than the one shown.");}
private void Dat(System.Windows.Forms.Button b,bool duoc,string cau){b.Enabled=duoc;_tip.SetToolTip(b,cau);}
private void VeGhiChu(){if(ChiSoChon<0){GhiChu.Text="";return;}
int the=TheGhiChu.SelectedIndex;
// Tab 0 (or no tab) shows the current version's comment. Tab 1 shows every non-blank comment under
// its version name, separated by blank lines. Tab 2 shows the project comment. Line endings are
// first collapsed to LF and then expanded to CRLF, so existing CRLF pairs aren't doubled in the
// TextBox.
GhiChu.Text=the<=0?(_pr.Versions[ChiSoChon].ChuThich??"").Replace("\r\n","\n").Replace("\n","\r\n"):the==1?string.Join("\r\n\r\n",_pr.Versions.Where(v=>!string.IsNullOrWhiteSpace(v.ChuThich)).Select(v=>v.Name+":\r\n"+v.ChuThich!.Replace("\r\n","\n").Replace("\n","\r\n"))):(_pr.ThuocTinh?.ProjectComment??"").Replace("\r\n","\n").Replace("\n","\r\n");}
/// <summary>
/// Compares against version 0. Differing bytes are counted only over the common length. Version 0
/// compared with itself gives no hexdump change and an empty list.
/// </summary>
private void VeMapKhac(int i){if(!_mapKhac.TryGetValue(i,out var ct)){var goc=_pr.Versions.Count>0?_pr.Versions[0].Image:_pr.Original;var ver=_pr.Versions[i].Image;bool cohex=goc!=null&&!goc.AsSpan().SequenceEqual(ver);long khacByte=0;if(cohex){int n=System.Math.Min(goc.Length,ver.Length);for(int k=0;k<n;k++)if(goc[k]!=ver[k])khacByte++;}
// The percentage is relative to this version's length: 3 differing bytes in a 1000-byte image give
// 0.30.
double so=cohex&&ver.Length>0?100.0*khacByte/ver.Length:0;var maps=cohex?SolbeVel.SoSanh.MapDaDoi.Tim(goc,ver,_pr.Maps):new System.Collections.Generic.List<SolbeVel.SoSanh.MapDoi>();ct=(cohex,maps,so);_mapKhac[i]=ct;}
NhanMapKhac.Text=SolbeVel.SoSanh.MapDaDoi.Cau(SolbeVel.SoSanh.MapDaDoi.SoTheoChuan(ct.Maps.Count,ct.P));
// When the hexdump differs, a summary row with address 00000 comes first, then one row per changed
// map.
BangMapKhac.BeginUpdate();BangMapKhac.Items.Clear();if(ct.P)BangMapKhac.Items.Add(new System.Windows.Forms.ListViewItem(new[]{"00000","Hexdump ("+ct.So.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture)+"%)","",""}));
// The address is 5-digit hex, and the size is columns x rows.
foreach(var d in ct.Maps)BangMapKhac.Items.Add(new System.Windows.Forms.ListViewItem(new[]{d.Map.Addr.ToString("X5",System.Globalization.CultureInfo.InvariantCulture),d.Map.Name??"",d.Map.IdName??"",d.Map.Cols.ToString(System.Globalization.CultureInfo.InvariantCulture)+"x"+d.Map.Rows.ToString(System.Globalization.CultureInfo.InvariantCulture)}));
BangMapKhac.EndUpdate();}
/// <summary>
/// The copy is appended, so on success the new last version becomes the selection.
/// </summary>
private void LamNhanDoi(){int nguon=ChiSoChon;var cau=Thu(()=>{if(_native!=null){TepDuAn.NhanDoiVersion(_native,nguon);}
else{OlsGhi.NhanDoiVersion(_hs,nguon);}});if(cau!=null){Bao(cau);return;}
// Uses `Count-1` of the freshly re-read project, which is the duplicate.
NapLai((_native?.Du??_hs.Du).Versions.Count-1);}
/// <summary>
/// The save callback exists only for a writable record. It returns an error text, or null on
/// success. The list is reloaded only when the dialog reports a save.
/// </summary>
private void LamSua(){int i=ChiSoChon;System.Func<ThongTinVersion,string>ghi=null;if(_native!=null||_hs!=null)ghi=tt=>Thu(()=>{if(_native!=null)TepDuAn.SuaThongTinVersion(_native,i,tt);else OlsGhi.SuaThongTinVersion(_hs,i,tt);});
using var hop=new HopThuocTinhVersion(_pr,i,_phienBan,ghi,"Opened read-only — no .ols record to write to (open the project with Project ▸ Open…).");if(HopThuocTinhThay!=null)HopThuocTinhThay(hop);else hop.ShowDialog(this);if(hop.DaLuu)NapLai(i);}
/// <summary>
/// Descending order deletes higher indices first, so the lower pending indices stay valid;
/// selecting [2,5] deletes 5, then 2.
/// </summary>
private void LamXoa(){var chon=_chon.OrderByDescending(i=>i).ToList();if(chon.Count==0||chon.Contains(0))return;
// Refuses the whole delete if any selected version is open here or in another window.
if(chon.Any(LaDangMo)){Bao(CauDangMo(chon.First(LaDangMo)));return;}
// A single delete asks through `HopMapTrung`; several deletes use a Yes/No box that maps to `Co`
// or `Khong`.
var cau=chon.Count==1?$"Are you sure, you want to delete version \"{_pr.Versions[chon[0]].Name}\"?":"Are you sure you want to delete "+chon.Count+" versions? (This cannot be undone.)";var t=Hoi(cau+"\r\n\r\n"+(_native!=null?"Changes are kept in memory until Save.":GHI_KHI_SAVE),chon.Count==1);switch(t){case TraLoiTrung.Co:
case TraLoiTrung.CoHet:
// In open-time mode, the record's open version is moved out of the affected set before deleting.
var canh=DoiChoMo(chon);if(canh!=null){Bao(canh);break;}
// Stops at the first failure; versions already deleted stay deleted.
int xoa=0;foreach(int i in chon){var cau2=Thu(()=>{if(_native!=null)TepDuAn.XoaVersion(_native,i);else OlsGhi.XoaVersion(_hs,i);});if(cau2!=null){Bao(cau2);break;}
// Keeps other windows' indices in step: with another window on 7, deleting 5 makes it 6.
xoa++;for(int k=0;k<_moCuaSoKhac.Count;k++)if(_moCuaSoKhac[k]>i)_moCuaSoKhac[k]--;}
// After any delete, the selection goes back to the Original.
if(xoa>0){DaXoaVersion=true;NapLai(0);}
break;}
}
/// <summary>
/// Swaps the selected version with the Original; both must be closed.
/// </summary>
private void LamGoc(){int i=ChiSoChon;if(i<=0)return;if(LaDangMo(i)||LaDangMo(0)){Bao(CauDangMo(LaDangMo(i)?i:0));return;}
// `??` skips the swap when moving the open version away already produced a message.
var c=HoiDoiCho(i,0);if(c==null)return;var canh=DoiChoMo(new[]{0,i})??Thu(()=>{if(_native!=null)TepDuAn.DoiChoVersion(_native,0,i,c.Value);else OlsGhi.DoiChoVersion(_hs,0,i,c.Value);});if(canh!=null){Bao(canh);return;}
// Keeps the same index selected after the reload.
DaDoiChoVersion=true;NapLai(i);}
/// <summary>
/// Orders the pair as min and max, regardless of click order.
/// </summary>
private void LamDoiCho(){if(_chon.Count!=2)return;int a=System.Math.Min(_chon[0],_chon[1]),b=System.Math.Max(_chon[0],_chon[1]);if(LaDangMo(a)||LaDangMo(b)){Bao(CauDangMo(LaDangMo(a)?a:b));return;}
var c=HoiDoiCho(a,b);if(c==null)return;var canh=DoiChoMo(new[]{a,b})??Thu(()=>{if(_native!=null)TepDuAn.DoiChoVersion(_native,a,b,c.Value);else OlsGhi.DoiChoVersion(_hs,a,b,c.Value);});if(canh!=null){Bao(canh);return;}
// Both swapped versions stay selected.
DaDoiChoVersion=true;NapLai(a,b);}
/// <summary>
/// The message tells whether the version is open in this window or in another one.
/// </summary>
private string CauDangMo(int k)=>k==DangMo?CAU_DANG_MO+"\r\n\r\nVersion \""+_pr.Versions[k].Name+"\" is open in this window — select another version and press OK to open it first.":CAU_DANG_MO+"\r\n\r\nVersion \""+_pr.Versions[k].Name+"\" is open in another window of this project.";
/// <summary>
/// Acts only in open-time mode with an .ols record, when the record's open version is among `dinh`.
/// It then opens the first version outside `dinh` so the operation can touch the others. With two
/// versions and a swap of 0 and 1 there is none, and it returns the explanation instead.
/// </summary>
private string DoiChoMo(System.Collections.Generic.ICollection<int>dinh){if(!_khiMo||_hs==null||!dinh.Contains(_hs.Du.VersionMo))return null;int j=System.Linq.Enumerable.Range(0,_hs.Du.Versions.Count).Where(i=>!dinh.Contains(i)).DefaultIfEmpty(-1).First();return j<0?"MIROVIA Tune needs one version outside this operation to keep open temporarily — the project has only "+_hs.Du.Versions.Count+" version(s). Open the project (OK) and repeat via Project ▸ Open: Version….":Thu(()=>OlsGhi.MoVersion(_hs,j));}
private PhanDoiCho? HoiDoiCho(int a,int b){var cau="The following versions are selected for swapping:\r\n - "+_pr.Versions[a].Name+"\r\n - "+_pr.Versions[b].Name+"\r\nWhat do you want to swap?";
if(HoiDoiChoThay!=null){switch(HoiDoiChoThay(cau)){case DoiCho.Hexdump:return PhanDoiCho.Hexdump;case DoiCho.TenMoTa:return PhanDoiCho.TenMoTa;case DoiCho.TatCa:return PhanDoiCho.TatCa;default:return null;}}
// "All of the above" is the default choice.
var hexdump=new System.Windows.Forms.TaskDialogCommandLinkButton("Hexdump");var tenMoTa=new System.Windows.Forms.TaskDialogCommandLinkButton("Version name, description, ...");var tatCa=new System.Windows.Forms.TaskDialogCommandLinkButton("All of the above");var page=new System.Windows.Forms.TaskDialogPage{Caption="MIROVIA Tune",Heading=cau,Text=_native!=null?"Changes are kept in memory until Save.":GHI_KHI_SAVE,Buttons={hexdump,tenMoTa,tatCa,System.Windows.Forms.TaskDialogButton.Cancel},DefaultButton=tatCa,AllowCancel=true};
// Cancel or closing the dialog returns null, which aborts the swap.
var dap=System.Windows.Forms.TaskDialog.ShowDialog(this,page);return dap==hexdump?PhanDoiCho.Hexdump:dap==tenMoTa?PhanDoiCho.TenMoTa:dap==tatCa?PhanDoiCho.TatCa:(PhanDoiCho?)null;}
/// <summary>
/// Re-reads the project from the record and marks the dialog as changed. Requested indices are kept
/// only if valid and unique; if none remain, the current version is selected.
/// </summary>
private void NapLai(params int[]chon){_pr=_native?.Du??_hs.Du;DaDoi=true;_mapKhac.Clear();_chon.Clear();foreach(int i in chon){if(i>=0&&i<_pr.Versions.Count&&!_chon.Contains(i))_chon.Add(i);}
if(_chon.Count==0)_chon.Add(HienTai);ChiSoChon=_chon[_chon.Count-1];DungCay();VeThongTin(ChiSoChon);CapNhatNut();Cay.Invalidate();}
/// <summary>
/// The `ConNguon` check runs before the action. These four exception types become the returned
/// message; any other exception propagates.
/// </summary>
private string Thu(System.Action viec){if(ConNguon!=null&&!ConNguon())return"The source project, version or edit history changed. Nothing changed. Open the dialog again.";
try{viec();return null;}
catch(System.Exception e)when(e is System.InvalidOperationException or System.ArgumentException or System.IO.InvalidDataException or System.IO.IOException){return e.Message;}
}
private void Bao(string cau){if(BaoThay!=null)BaoThay(cau);else System.Windows.Forms.MessageBox.Show(this,cau,"Select the version",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Warning);}
/// <summary>
/// `sauNut` chooses the three-way `HopMapTrung` dialog. Otherwise a Yes/No box is shown, mapped to
/// `Co` or `Khong`.
/// </summary>
private TraLoiTrung Hoi(string cau,bool sauNut){if(HoiThay!=null)return HoiThay(cau);if(!sauNut)return System.Windows.Forms.MessageBox.Show(this,cau,"MIROVIA Tune",System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Question)==System.Windows.Forms.DialogResult.Yes?TraLoiTrung.Co:TraLoiTrung.Khong;using var hop=new HopMapTrung(cau,false,false);hop.ShowDialog(this);return hop.TraLoi;}
/// <summary>
/// Win32 combo box message that sets the grey placeholder text. It is sent in `HandleCreated`
/// because it needs the native handle.
/// </summary>
const int CB_SETCUEBANNER=0x1703;
/// <summary>
/// Unicode `SendMessage` overload, so the placeholder string is marshalled as UTF-16.
/// </summary>
[System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="SendMessage",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
static extern System.IntPtr SendMessage(System.IntPtr hWnd,int msg,System.IntPtr wParam,string lParam);}}
