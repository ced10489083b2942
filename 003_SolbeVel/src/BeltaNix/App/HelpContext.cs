/*
 * Maps dialog names and menu captions to help topic ids, and makes F1 inside bound menus report
 * the topic of the highlighted entry. BindMenus walks a menu tree and calls Remember to cache each
 * item's topic from its caption. It also hooks one KeyDown handler per strip. On F1, Selected
 * finds the highlighted item in the innermost open dropdown, ForItem resolves its topic, the menus
 * are closed and the caller's callback receives the topic. Caption lookup goes through Command,
 * which normalizes mnemonic and ellipsis marks before matching the case-insensitive Commands
 * table.
 */
namespace BeltaNix.App;

static class HelpContext
{
  /// <summary>
  /// The topic is fixed when Remember first sees an item, so later caption changes don't alter it.
  /// Weak keys let discarded items drop out without explicit removal.
  /// </summary>
  static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ToolStripItem,Topic> ItemTopics=new();
  /// <summary>
  /// Records strips that already carry the F1 handler, so repeated BindMenus calls don't attach it
  /// twice. The stored object is only a placeholder.
  /// </summary>
  static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ToolStrip,object> BoundMenus=new();
  /// <summary>
  /// Keyed by exact, case-sensitive dialog name. Many dialogs share one topic.
  /// </summary>
  internal static readonly IReadOnlyDictionary<string,string>
    Dialogs=new Dictionary<string,string>(StringComparer.Ordinal)
    {["HopMoDuAn"]="open",["HopTuyChonMo"]="open",["HopNhapDuAn"]="open",
      ["HopNhanDangFile"]="open",["HopLuuDuAn"]="projects",["HopLuuKhiThoat"]="projects",
      ["HopThuocTinhDuAn"]="projects",["HopDoiTenThuocTinh"]="projects",["HopTuLuu"]="projects",
      ["HopCuuDuAn"]="recovery",["HopDanhSachPhien"]="recovery",
      ["HopDocBanCuu"]="recovery",["HopDiToi"]="goto",["HopHoanTacNhieu"]="undo",
      ["HopDoiTuyetDoi"]="change-values",["HopDoiTuongDoi"]="change-values",
      ["HopDoiTheoSua"]="change-values",["HopLamTron"]="round-values",
      ["HopNoiSuy"]="interpolate",["HopHoanDuong"]="interpolate",
      ["HopSmooth"]="smooth",["HopBoHangCot"]="resize-map",["HopDanMap"]="clipboard",
      ["HopChepVungNho"]="clipboard",["HopChepKhacTruc"]="clipboard",
      ["HopNhapFile"]="import",["HopNhapThuMuc"]="import",
      ["HopCapNhatDuAn"]="import",["HopNhapDamos"]="definition-import",
      ["HopThongBaoDamos"]="definition-import",["HopLocDamos"]="definition-import",
      ["HopTuyChonDamos"]="definition-import",["HopNhapMapPack"]="definition-import",
      ["HopNhapDinhNghia"]="definition-import",["HopChonVersion"]="versions",
      ["HopNhapVersion"]="versions",["HopTenVersionMoi"]="versions",
      ["HopThuocTinhVersion"]="versions",["HopNhapThayDoi"]="transfer",
      ["HopKhoiDongBo"]="transfer",["HopChuyenMap"]="transfer",
      ["HopDongBoConTro"]="compare",["HopMapSongSong"]="compare",
      ["HopChonNoi"]="compare",["CuaSoKhacBiet"]="compare",["HopChepKhacGoc"]="offset",
      ["HopInAn"]="printing",["HopKichBan"]="scripts",["HopScript"]="scripts",
      ["HopTaoScript"]="scripts",["HopGhiChuDuAn"]="annotations",
      ["HopSuaGhiChu"]="annotations",["HopThamSoTim"]="search",
      ["HopTimTrongDuAn"]="search",["HopTimTrung"]="search",
      ["MapSearchForm"]="search",["HopTaoMap"]="maps",["HopThuocTinhMap"]="maps",
      ["HopChonMapDieuKien"]="maps",["MapGroupForm"]="maps",["HopMapTrung"]="maps",
      ["HopXoaMap"]="maps",["HopChepThuocTinh"]="maps",["HopSuaNhieuMap"]="maps",
      ["HopThuocTinhHex"]="hex",["BangElement"]="hex",["KhungTaoVungChon"]="selection",
      ["HopChecksums"]="checksum",["HopTimChecksum"]="checksum",
      ["HopCauHinh"]="configuration",["HopGiayPhep"]="registration",
      ["HopCapNhatPhanMem"]="updates",["HopThongTinApp"]="plugins",
      ["HopThongTinPlugin"]="plugins",["HopVisualizer"]="visualizer",
      ["HopTinhCongSuat"]="calculator",["HopLoiUngDung"]="errors",
      ["HopBaoLoi"]="errors",["HopThaoTacTroLy"]="assistant",
      ["CuaSoTongQuan"]="dialogs",["HopMeoNho"]="help",["HopMeoNgay"]="help",
      ["HelpWindow"]="help",["HopMocDoiChieu"]="reference",
      ["HopXuatFile"]="export",["HopXuatDanhSachMap"]="export"};
  /// <summary>
  /// Built once when the type initializes.
  /// </summary>
  internal static readonly IReadOnlyDictionary<string,string> Commands=CreateCommands();
  static Dictionary<string,string> CreateCommands()
  {
    // Keys ignore case, and Dictionary.Add throws on a repeated key. A caption repeated in any
    // casing would therefore make the type's initialization fail.
    var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    // Local helper that files every listed caption under the one topic.
    void Add(string topic,params string[] captions)
    { foreach(var caption in captions)result.Add(caption,topic); }
    Add("open","New","Open","Open another file");
    Add("projects","Project","Advanced","Save","Save as","Close","Save all projects",
      "Close all with saving","Close all without saving",
      "Close all (except this) with saving","Close all (except this) without saving",
      "Close + delete project","Properties: Project","Exit");
    Add("versions","Open: Version","Properties: Version");
    Add("search","Find","Find similar projects","Find similar maps",
      "Byte sequence / Text","Selection search","Start search","Continue search",
      "Search backwarts","Restart background map search","Axis description profiles",
      "Parallel maps");
    Add("maps","Find duplicate objects","Insert new Map","Open map","Delete map",
      "Delete selected maps","Detect map","Support map selection","Map selection",
      "Selection -> Map","Selection (Pointer table) -> Maps");
    Add("import","Export & Import","Import file","Import directory",
      "Update all projects","Update map list from CSV/JSON");
    Add("export","Export file","Export CSV/JSON map list","Export project properties",
      "Send project as mail");
    Add("definition-import","Import map pack","Import maps from .OLS project",
      "Import Damos & ASAP2","Import XDF / E2M");
    Add("transfer","Import changes","Transfer selected values",
      "Copy map text infos to connected project");
    Add("printing","Print","Print preview","Configure printer","Page setup");
    Add("undo","Undo","Undo more","Redo");
    Add("clipboard","Paste","Copy","Copy advanced","Copy address","Copy map",
      "Copy map properties","Copy both axes","Copy both axes (Text only)",
      "Copy X axis","Copy X axis (Text only)","Copy Y axis","Copy Y axis (Text only)",
      "Copy as C array","Copy as C string","Copy as text","Copy memory ranges","Cut");
    Add("map-edit","Edit","As text","Inplace Edit","Value + 1","Value - 1","Original value","Again");
    Add("change-values","Change absolute","Change relative","Change by percent","Change by edit");
    Add("round-values","Round","Round/limit values");
    Add("interpolate","Interpolate","Interpolate values");
    Add("smooth","Smooth values");
    Add("resize-map","Remove row / column");
    Add("checksum","Checksums","Checksum ranges","Recognize checksums",
      "2. Recognize checksums");
    Add("reference","Reference version","Percent","Delta","Ignore factor / offset",
      "Original values","Original Original values","Percent & Co.","Choose reference version");
    Add("hex","View","Properties: Window","Move origin left","Move origin right",
      "Cursor position as origin","More columns","Less columns","Default view");
    Add("graphs","Scale of 1:1","Connect dots","Show helping lines","Mark current map",
      "Right side","Zoom","Unzoom","Optimize value range","1. View in 3d");
    Add("compare","Compare","Differences list","First difference",
      "Previous difference","Next difference","Last difference",
      "Synchronize scrolling","Connect windows","Connect files / windows",
      "Disconnect","Differences","Sync cursors","- first","- previous","- next","- last");
    Add("selection","Selection","Select cell","Select row","Select column","Select all",
      "Select screen","Invert screen selection","Select changes",
      "Create selection","Selection from clipboard","Selection from live search",
      "Deselect","Select nothing","Restore last selection","Original","Load",
      "Selection beginning","Selection end","3. Selections in 2d","4. Selection wizard");
    Add("goto","Go to","Go to address","Jump to address from hexdump",
      "Previous map","Next map");
    Add("annotations","Copy comments / markers to connected project","Previous comment",
      "Next comment","Delete comment","Previous marker","Next marker",
      "Insert/delete marker","Project comment");
    Add("scripts","Scripts");
    Add("registration","Account & licence");
    Add("updates","Software updates");
    Add("recovery","Rescue project");
    Add("configuration","Miscellaneous","Configuration","Symbol bars","Status bar");
    Add("dialogs","Window","Tab mode","Split window horizontally",
      "Split window vertically","Maximize","Cascade","Tile horizontally","Tile vertically",
      "Toggle floating windows","Tri-View","Optimal size","Close all map windows",
      "Close all minimized map windows","Insert / Delete window","Activate Hexdump window",
      "Delete Window","Overview","Preview");
    Add("calculator","Calculate output","Calculator");
    Add("visualizer","Visualizer");
    Add("assistant","AI assistant");
    Add("errors","Create problem report");
    Add("plugins","About plug-ins","About MIROVIA Tune");
    Add("help","?","Help topics","Help for this window","More","Tip of the day",
      "Don't show tips any more","Bubble-Tips","Show all again","Don't show anymore");
    Add("changes","What's new?");
    Add("context-menus","Help topics : Context menus");
    Add("drag-drop","Help topics : Drag & Drop");
    Add("keyboard","Help topics : Keyboard");
    Add("mouse","Help topics : Mouse cursor");
    Add("unavailable","Hardware","Swap lines","Command line","QuickFix",
      "Delete all maps and folders","AutoUpdate/AutoImport","Export map pack",
      "Translate map text","Import IDA Pro map-file","Import project properties","Search checksum online");
    // The topics "dialogs" and "selection" get a second Add call here. This only works because
    // these captions are new keys.
    Add("dialogs","Help topics : Floating / dockable dialogs");
    Add("selection","Help topics : Selections");
    return result;
  }
  internal static string Command(string caption)
  {
    // Builds the lookup key from a menu text. Doubled ampersands are parked as \x01 so single
    // mnemonic ampersands can be dropped, then they are restored as one literal &. The ellipsis
    // character, outer whitespace and trailing periods are also removed. For example "Save &as..."
    // becomes "Save as" and yields "projects". A null caption becomes empty and finds nothing.
    var normalized=(caption??"").Replace("&&","\x01").Replace("&","").Replace("\x01","&")
      .Replace("…","").Trim().TrimEnd('.');
    // An unmatched caption gives null, meaning no topic.
    return Commands.TryGetValue(normalized,out var topic)?topic:null;
  }
  /// <summary>
  /// Wraps the id because ConditionalWeakTable needs a reference-type value. Id may be null, which
  /// caches "no topic" instead of leaving the item unrecorded.
  /// </summary>
  sealed class Topic { internal string Id; internal Topic(string id)=>Id=id; }
  /// <summary>
  /// The first call wins: an item already in the table keeps its stored topic.
  /// </summary>
  internal static void Remember(ToolStripItem item)
  { if(!ItemTopics.TryGetValue(item,out _)) ItemTopics.Add(item,new Topic(Command(item.Text))); }
  /// <summary>
  /// An item never remembered falls back to a live lookup of its current text.
  /// </summary>
  static string ItemTopic(ToolStripItem item)=>ItemTopics.TryGetValue(item,out var topic)?topic.Id:Command(item.Text);
  internal static string Selected(ToolStrip strip)
  {
    if(strip==null)return null;
    // Open submenus are searched first, depth-first, so a highlighted entry in the innermost
    // visible dropdown beats the parent item that opened it.
    foreach(ToolStripItem item in strip.Items)
      if(item is ToolStripMenuItem menu&&menu.DropDown.Visible&&Selected(menu.DropDown)is var sub&&sub!=null)
        return sub;
    // Used only when no open submenu produced a topic. It returns null when nothing on this strip
    // is highlighted.
    var selected=strip.Items.Cast<ToolStripItem>().FirstOrDefault(i=>i.Selected);
    return selected==null?null:ForItem(selected);
  }
  internal static string ForItem(ToolStripItem selected)
  {
    var owner=selected.Owner; var dropDown=owner as ToolStripDropDown;
    // An item under a parent whose topic is "selection" is filed under selection when its own
    // caption maps to projects or search. For example, "Save" beneath "Selection" gives
    // "selection", not "projects".
    if(dropDown?.OwnerItem is ToolStripItem parent&&ItemTopic(parent)=="selection"
      &&(ItemTopic(selected)=="projects"||ItemTopic(selected)=="search"))
      return "selection";
    string topic=ItemTopic(selected);
    if(topic!=null)return topic;
    // Otherwise the loop climbs the owning menu items until one has a topic, so an unmapped entry
    // inside "Compare" reports "compare". It returns null if no ancestor matches.
    for(var owningItem=dropDown?.OwnerItem;owningItem!=null;
      owningItem=(owningItem.Owner as ToolStripDropDown)?.OwnerItem)
      if((topic=ItemTopic(owningItem))!=null)return topic;
    return null;
  }
  internal static void BindMenus(ToolStrip strip,Action<string> show,string fallback=null)
  {
    // The handler captures show and fallback from the first binding of a strip. Later calls only
    // refresh the cached item topics.
    if(!BoundMenus.TryGetValue(strip,out _))
    {
      BoundMenus.Add(strip,new object());
      strip.KeyDown+=(_,e)=>
      {
        // KeyData must equal F1 exactly, so F1 pressed with a modifier is ignored.
        if(e.KeyData!=Keys.F1)return;
        var topic=Selected(strip)??fallback;
        // With no topic the key is left unhandled and passes on.
        if(topic==null)return;
        e.Handled=e.SuppressKeyPress=true;
        // Climbs from a dropdown through its owning items to the top strip, so F1 in any nested
        // submenu dismisses the whole menu.
        ToolStrip root=strip;
        while(root is ToolStripDropDown dropDown&&dropDown.OwnerItem?.Owner is{} owner)
          root=owner;
        // A context menu is closed as a whole. A menu bar instead hides each top-level dropdown
        // and stays visible itself.
        if(root is ContextMenuStrip context)context.Close(ToolStripDropDownCloseReason.Keyboard);
        else foreach(ToolStripItem item in root.Items)
        { if(item is ToolStripDropDownItem drop)drop.HideDropDown(); }
        // The callback runs only after the menus have been dismissed.
        show(topic);
      };
    }
    // Recurses into every submenu so each nested dropdown gets its own handler and cached topics.
    // Items added later are still resolved by live lookup until another call caches them.
    foreach(ToolStripItem item in strip.Items)
    {
      Remember(item);
      if(item is ToolStripMenuItem menu&&menu.HasDropDownItems)
        BindMenus(menu.DropDown,show,fallback);
    }
  }
}
