/*
 * Replaces English user-interface captions with Vietnamese ones when the configured interface
 * language is "vi", and leaves any string without a table entry untouched. The language choice is
 * read once from CauHinh.HienTai.NgonNgu and cached until ResetForNewSession clears it. Menus go
 * through ApplyMenu or ApplyItems, which walk tool-strip items and their drop-downs. Forms go
 * through ApplyDialog, which walks the control tree, and ApplyConfiguration also translates the
 * nodes of tree views placed directly on the form. Every caption is looked up in one ordinal
 * dictionary through Text, so a caption changes only when it matches a key exactly, ampersands and
 * dots included.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BeltaNix.App;

/// <summary>
/// Dịch nhãn giao diện sang tiếng Việt; mã định danh và đường dẫn giữ nguyên.
/// </summary>
internal static class UiLanguage
{
    /// <summary>
    /// Cached interface language code, where null means it has not been read yet in this session.
    /// If the configured value is itself null, the field stays null and the setting is read again
    /// on every access.
    /// </summary>
    private static string? _active;

    /// <summary>
    /// The ??= reads the setting and assigns it only while the cache is null; later calls compare
    /// the cached value. The == comparison is ordinal and case-sensitive, so only exactly "vi"
    /// turns translation on, while "VI" or "vi-VN" keep the interface in English.
    /// </summary>
    internal static bool Vietnamese => (_active ??= CauHinh.HienTai.NgonNgu) == "vi";

    /// <summary>
    /// Clears the cache so the next use of Vietnamese reads the configuration again. Captions that
    /// were already translated are not switched back; only later calls to the Apply methods and to
    /// Text see the new setting.
    /// </summary>
    internal static void ResetForNewSession() => _active = null;

    /// <summary>
    /// Returns the Vietnamese entry on an exact ordinal match and the argument itself otherwise.
    /// For example, "&amp;Save" gives "&amp;Lưu", while "save" or "&amp;Save " come back unchanged
    /// because case and spacing must match. Outside Vietnamese mode the dictionary is not consulted
    /// at all.
    /// </summary>
    internal static string Text(string english) => Vietnamese && Vi.TryGetValue(english, out var text) ? text : english;

    /// <summary>
    /// Entry point for a main menu. It forwards the top-level items to ApplyItems, which reaches
    /// every nested drop-down, so one call covers the whole menu tree.
    /// </summary>
    internal static void ApplyMenu(MenuStrip menu)
    {
        if (!Vietnamese) return;
        ApplyItems(menu.Items);
    }

    /// <summary>
    /// Translates a collection of items and, through TranslateItem, every submenu below them. It is
    /// reachable from outside for context menus or tool strips, and also from TranslateControls for
    /// any ToolStrip found on a form, so it repeats the language check itself.
    /// </summary>
    internal static void ApplyItems(ToolStripItemCollection items)
    {
        if (!Vietnamese) return;
        foreach (ToolStripItem item in items) TranslateItem(item);
    }

    private static void TranslateItem(ToolStripItem item)
    {
        // Runs for every item, submenu entries included, and before Text is replaced, so
        // HelpContext receives the item while its Text is still the English caption. Moving this
        // line below the assignment would hand it an item that already carries the Vietnamese
        // caption.
        HelpContext.Remember(item);
        item.Text = Text(item.Text);
        // Only drop-down items own child items, so recursion follows each submenu level, and any
        // other kind of item ends the walk for its branch.
        if (item is ToolStripDropDownItem drop)
            foreach (ToolStripItem child in drop.DropDownItems) TranslateItem(child);
    }

    /// <summary>
    /// Used for the configuration window. Besides the dialog controls, it translates tree view
    /// nodes, which TranslateControls does not handle.
    /// </summary>
    internal static void ApplyConfiguration(Form form)
    {
        if (!Vietnamese) return;
        ApplyDialog(form);
        // Only direct children of the form are checked for TreeView. A tree view nested inside a
        // panel or split container is not reached by this loop.
        foreach (Control c in form.Controls)
        {
            if (c is not TreeView tree) continue;
            foreach (TreeNode node in tree.Nodes) TranslateNode(node);
        }
    }

    /// <summary>Dịch các dialog ngoài cây Cấu hình: nhãn, nút, nhóm, cột bảng và menu công cụ.</summary>
    internal static void ApplyDialog(Form form)
    {
        // The walk starts at the form itself, so the window caption is translated along with the
        // controls below it.
        if (Vietnamese) TranslateControls(form);
    }

    /// <summary>
    /// Translates a node and all its descendants depth-first. Only the displayed Text is
    /// reassigned, so anything else stored on the node is left unchanged.
    /// </summary>
    private static void TranslateNode(TreeNode node)
    {
        node.Text = Text(node.Text);
        foreach (TreeNode child in node.Nodes) TranslateNode(child);
    }

    /// <summary>
    /// Recursive walk over a control and every descendant. Each check below is independent, so one
    /// control can match more than one of them, and the recursion into Controls runs for every
    /// control whether or not its own text changed.
    /// </summary>
    private static void TranslateControls(Control root)
    {
        // Only these control types have their Text replaced. Text boxes, combo boxes and other
        // input controls are skipped, so values typed by the user or filled in by the program stay
        // as they are. Form is in the list so that the root window's title is translated.
        if (root is Label or GroupBox or Button or CheckBox or RadioButton or TabPage or Form)
            root.Text = Text(root.Text);
        // ListView column headers are not child controls, so the recursion does not reach them and
        // they are translated here.
        if (root is ListView list)
            foreach (ColumnHeader col in list.Columns) col.Text = Text(col.Text);
        // The items of a ToolStrip are not in its Controls collection either. MenuStrip and
        // StatusStrip placed on a form derive from ToolStrip, so they are handled by this branch.
        if (root is ToolStrip strip)
            ApplyItems(strip.Items);
        // Recursing through container controls such as group boxes, tab pages and panels reaches
        // labels and buttons at any depth.
        foreach (Control c in root.Controls) TranslateControls(c);
    }

    /// <summary>
    /// Maps each English caption to its Vietnamese caption, compared ordinally. An &amp; in a key
    /// marks the mnemonic letter and &amp;&amp; shows a literal ampersand, so "&amp;Copy" and
    /// "Copy" are separate entries, and "Export &amp;&amp; Import" is the key for the caption
    /// displayed as "Export &amp; Import". Three dots and the single … character also differ, so
    /// "Add..." does not match "Add…". The initializer uses the indexer, so a repeated key
    /// overwrites the earlier value instead of throwing: "Changed" appears twice and ends up mapped
    /// to "Ngày sửa", the later value, everywhere it is shown.
    /// </summary>
    private static readonly Dictionary<string, string> Vi = new(StringComparer.Ordinal)
    {
        ["&Project"] = "&Dự án",       ["&Edit"] = "&Sửa",        ["&Hardware"] = "&Phần cứng",
        ["&View"] = "&Xem",            ["Sele&ction"] = "&Vùng chọn", ["&Find"] = "&Tìm",
        ["&Miscellaneous"] = "&Khác",  ["&Window"] = "&Cửa sổ",    ["&?"] = "&?",
        ["&New…"] = "&Tạo mới…",       ["&Open…"] = "&Mở…",        ["Open: Version…"] = "Mở: Phiên bản…",
        ["&Close"] = "&Đóng",          ["Advanced"] = "Nâng cao",   ["&Save"] = "&Lưu",
        ["Open"] = "Mở",                ["Close"] = "Đóng",
        ["Copy"] = "Sao chép",          ["Cut"] = "Cắt",             ["Paste"] = "Dán",
        ["Properties…"] = "Thuộc tính…",
        ["Properties: P&roject…"] = "Thuộc tính: &Dự án…",
        ["Properties: &Version…"] = "Thuộc tính: &Phiên bản…",
        ["Export && Import"] = "Xuất && nhập",
        ["&Export file…"] = "&Xuất file…", ["&Import file…"] = "&Nhập file…", ["E&xit"] = "&Thoát",
        ["Save"] = "Lưu",
        ["AutoUpdate/AutoImport…"] = "Tự cập nhật/tự nhập…",
        ["&Print…"] = "&In…",
        ["Print preview…"] = "Xem trước khi in…",
        ["Configure printer …"] = "Cấu hình máy in…",
        ["Save all projects"] = "Lưu mọi dự án",
        ["Close all with saving"] = "Đóng tất cả và lưu",
        ["Close all without saving"] = "Đóng tất cả không lưu",
        ["Close all (except this) with saving"] = "Đóng các dự án khác và lưu",
        ["Close all (except this) without saving"] = "Đóng các dự án khác không lưu",
        ["Close + delete project"] = "Đóng + xóa dự án",
        ["Delete all maps and folders"] = "Xóa mọi map và thư mục",
        ["Find similar projects…"] = "Tìm dự án tương tự…",
        ["Find duplicate objects…"] = "Tìm đối tượng trùng…",
        ["Update all projects…"] = "Cập nhật mọi dự án…",
        ["Send project as mail…"] = "Gửi dự án qua thư…",
        ["Import directory…"] = "Nhập thư mục…",
        ["Export CSV/JSON map list…"] = "Xuất danh sách map CSV/JSON…",
        ["Update map list from CSV/JSON…"] = "Cập nhật danh sách map từ CSV/JSON…",
        ["Export map pack…"] = "Xuất map pack…",
        ["Import map pack…"] = "Nhập map pack…",
        ["Import maps from .OLS project…"] = "Nhập map từ dự án .OLS…",
        ["Import changes…"] = "Nhập thay đổi…",
        ["Translate map text…"] = "Dịch chữ trong map…",
        ["Import IDA Pro map-file…"] = "Nhập map-file IDA Pro…",
        ["Export project properties…"] = "Xuất thuộc tính dự án…",
        ["Import project properties…"] = "Nhập thuộc tính dự án…",
        ["Import Damos && ASAP2…"] = "Nhập Damos && ASAP2…",
        ["&Undo"] = "&Hoàn tác",        ["&Redo"] = "&Làm lại",
        ["&Copy"] = "&Sao chép",        ["Cu&t"] = "Cắ&t",              ["&Paste"] = "&Dán",
        ["Copy advanced"] = "Sao chép nâng cao",
        ["Copy address"] = "Sao chép địa chỉ",
        ["Copy map"] = "Sao chép map",
        ["Copy map properties…"] = "Sao chép thuộc tính map…",
        ["Copy both axes"] = "Sao chép cả hai trục",
        ["Copy X axis"] = "Sao chép trục X",
        ["Copy Y axis"] = "Sao chép trục Y",
        ["Copy as C array"] = "Sao chép thành mảng C",
        ["Copy as text"] = "Sao chép dạng chữ",
        ["Copy both axes (Text only)"] = "Sao chép hai trục (chỉ Text)",
        ["Copy X axis (Text only)"] = "Sao chép trục X (chỉ Text)",
        ["Copy Y axis (Text only)"] = "Sao chép trục Y (chỉ Text)",
        ["Copy as C string"] = "Sao chép thành chuỗi C",
        ["Copy memory ranges…"] = "Sao chép các vùng nhớ…",
        ["Undo more…"] = "Hoàn tác thêm…",
        ["Insert / Delete window"] = "Thêm / xóa cửa sổ",
        ["Activate Hexdump window"] = "Kích hoạt Hexdump",
        ["Close all map windows"] = "Đóng mọi cửa sổ map",
        ["Open map"] = "Mở map",
        ["Close all minimized map windows"] = "Đóng mọi cửa sổ map đã thu nhỏ",
        ["Insert new &Hexdump"] = "Thêm &Hexdump mới", ["Insert new &Map"] = "Thêm &Map mới",
        ["&Delete Window"] = "&Xóa cửa sổ",
        ["Delete selected maps"] = "Xóa các map đã chọn",
        ["As te&xt…"] = "Dạng &chữ…",
        ["Si&gn hexdump…"] = "&Dấu hexdump…",
        ["QuickFix…"] = "Sửa nhanh…",
        ["Remo&ve row / column…"] = "Xóa &hàng / cột…",
        ["Again"] = "Làm lại thao tác",
        ["Apply all checksums and patches"] = "Áp mọi checksum và bản vá",
        ["Search checksum o&nline…"] = "Tìm checksum trực tu&yến…",
        ["Checksum ranges…"] = "Vùng checksum…",
        ["Delete m&ap"] = "Xóa m&ap", ["&Inplace Edit"] = "&Sửa tại chỗ",
        ["Value &+ 1"] = "Giá trị &+ 1", ["Value -& 1"] = "Giá trị -& 1",
        ["Change a&bsolute…"] = "Đổi &tuyệt đối…",
        ["Change re&lative…"] = "Đổi tư&ơng đối…",
        ["Change by &edit…"] = "Đổi bằng &chỉnh sửa…",
        ["&Original value"] = "Giá trị &gốc", ["Round/li&mit values…"] = "Làm tròn/giới &hạn…",
        ["&Smooth values…"] = "Làm &mượt…", ["Interpol&ate values…"] = "Nội su&y…",
        ["C&hecksums…"] = "&Checksum…",
        ["Properties: &Window…"] = "Thuộc tính: &Cửa sổ…",
        ["Symbol bars"] = "Thanh công cụ", ["Status bar"] = "Thanh trạng thái",
        ["File"] = "File", ["Navigation"] = "Điều hướng", ["Maps"] = "Map", ["Selection"] = "Vùng chọn",
        ["Move origin left"] = "Dời gốc sang trái", ["Move origin right"] = "Dời gốc sang phải",
        ["Right window: &nothing"] = "Cột phải: &không", ["Right window: &bar"] = "Cột phải: &cột",
        ["Right window: &ASCII"] = "Cột phải: &ASCII", ["Right window: b&oth"] = "Cột phải: &cả hai",
        ["Copy as text:"] = "Sao chép dạng chữ:", ["Cursor position as origin"] = "Lấy con trỏ làm gốc",
        ["More columns"] = "Thêm cột", ["Less columns"] = "Bớt cột",
        ["Default view"] = "Kiểu xem mặc định", ["Percent && Co."] = "Phần trăm && khác",
        ["&Percent"] = "&Phần trăm", ["&Delta"] = "&Chênh lệch", ["&Ignore factor / offset"] = "&Bỏ hệ số / độ dời", ["Original values"] = "Giá trị gốc", ["Original Original values"] = "Giá trị gốc ban đầu",
        ["Right side: &nothing"] = "Cột phải: &không", ["Right side: &bars"] = "Cột phải: &cột",
        ["Right side: &ASCII"] = "Cột phải: &ASCII", ["Right side: b&oth"] = "Cột phải: &cả hai",
        ["&Right side"] = "Cột &phải",
        ["Differences"] = "Khác biệt", ["Connect windows…"] = "Nối cửa sổ…", ["Map selection…"] = "Danh sách map…",
        ["- first"] = "- đầu tiên", ["- previous"] = "- trước",
        ["- next"] = "- sau", ["- last"] = "- cuối",
        ["&Zoom"] = "&Phóng to", ["&Unzoom"] = "&Thu nhỏ", ["Scale of &1:1"] = "Tỉ lệ &1:1",
        ["Connect dot&s"] = "&Nối các điểm", ["Sho&w helping lines"] = "Hiện đường &phụ",
        ["Choose reference version…"] = "Chọn phiên bản làm mốc…", ["Optimize value range"] = "Tối ưu khoảng giá trị",
        ["Detect map"] = "Nhận diện map", ["Support map selection"] = "Hỗ trợ chọn map",
        ["Sync cursors…"] = "Đồng bộ con trỏ…", ["Details"] = "Chi tiết",
        ["Mark current map"] = "Đánh dấu map hiện tại",
        ["Selection mode"] = "Kiểu vùng chọn", ["&Deselect"] = "&Bỏ chọn", ["Select &nothing"] = "Bỏ chọn &hết",
        ["&Original"] = "&Gốc", ["Select &cell"] = "Chọn &ô",
        ["Select &row"] = "Chọn &hàng", ["Select col&umn"] = "Chọn &cột",
        ["Select all"] = "Chọn tất cả", ["Select screen"] = "Chọn màn hình",
        ["&Invert screen selection"] = "Đảo &vùng chọn trên màn hình",
        ["Select changes"] = "Chọn chỗ đã đổi", ["Create selection…"] = "Tạo vùng chọn…",
        ["Selection -> Map"] = "Vùng chọn -> Map",
        ["Deselect"] = "Bỏ chọn", ["Changed"] = "Đã đổi", ["Positive changed"] = "Đã tăng", ["Negative changed"] = "Đã giảm", ["Unchanged"] = "Chưa đổi",
        ["Consecutive"] = "Liên tiếp", ["Rectangle"] = "Chữ nhật", ["Rows"] = "Hàng",
        ["Parallel maps…"] = "Map song song…", ["Hide map"] = "Ẩn map",
        ["Copy selected maps"] = "Sao chép các map đã chọn", ["Move selected maps…"] = "Di chuyển các map đã chọn…",
        ["Value + 1"] = "Giá trị + 1", ["Value - 1"] = "Giá trị - 1",
        ["Change absolute…"] = "Đổi tuyệt đối…", ["Change relative…"] = "Đổi tương đối…",
        ["Change by edit…"] = "Đổi bằng chỉnh sửa…", ["Round/limit values…"] = "Làm tròn/giới hạn…",
        ["Interpolate values…"] = "Nội suy…",
        ["Original value"] = "Giá trị gốc",
        ["Selection from clipboard"] = "Vùng chọn từ bộ nhớ tạm",
        ["Selection from live search"] = "Vùng chọn từ tìm kiếm trực tiếp",
        ["R&estore last selection"] = "Khôi phục vùng chọn &trước",
        ["Selection (Pointer table) -> Maps…"] = "Vùng chọn (bảng con trỏ) -> Map…",
        ["Selection -> &Map"] = "Vùng chọn -> &Map",
        ["Selection &beginning"] = "&Đầu vùng chọn",
        ["Selection end"] = "Cuối vùng chọn",
        ["&Load…"] = "&Nạp…", ["&Save…"] = "&Lưu…",
        ["&Byte sequence / Text…"] = "&Dãy byte / Chữ…", ["&Selection…"] = "&Vùng chọn…",
        ["S&tart search"] = "&Bắt đầu tìm", ["&Continue search"] = "&Tìm tiếp",
        ["Search back&warts"] = "Tìm &ngược",
        ["Restart background map search"] = "Tìm lại map nền",
        ["&Parallel maps…"] = "Map &song song…", ["Find similar maps…"] = "Tìm map tương tự…",
        ["&Go to address…"] = "&Đến địa chỉ…",
        ["Jump to address from hexdump"] = "Nhảy theo địa chỉ trong hexdump",
        ["Previous map"] = "Map trước",
        ["Next map"] = "Map sau",
        ["&Previous comment"] = "Ghi chú &trước", ["&Next comment"] = "Ghi chú &sau",
        ["&Insert / edit comment…"] = "&Thêm / sửa ghi chú…",
        ["Axis description profiles…"] = "Hồ sơ mô tả trục…",
        ["&Delete comment"] = "&Xóa ghi chú",
        ["Previous marker"] = "Dấu trước", ["Next marker"] = "Dấu sau",
        ["Insert/delete marker"] = "Thêm/xóa dấu",
        ["&Solutions…"] = "&Giải pháp…", ["&Scripts…"] = "&Script…",
        ["Account && licence…"] = "Tài khoản & giấy phép…",
        ["Software updates…"] = "Cập nhật phần mềm…",
        ["&Configuration…"] = "&Cấu hình…", ["C&alculator…"] = "&Máy tính…",
        ["R&escue project…"] = "&Cứu dự án…",
        ["Synchronize &projects with notebook…"] = "Đồng bộ &dự án với máy xách tay…",
        ["Maximize"] = "Phóng to",
        ["Tile horizontally"] = "Xếp ngang", ["Tile vertically"] = "Xếp dọc",
        ["Differences…"] = "Khác biệt…",
        ["Optimal size"] = "Kích thước vừa đủ",
        ["Help for this window"] = "Trợ giúp cho cửa sổ này",
        ["Help topics"] = "Trợ giúp",
        ["Calculate output…"] = "Tính công suất…",
        ["Command line…"] = "Dòng lệnh…",
        ["Map database…"] = "Cơ sở dữ liệu map…",
        ["Overview…"] = "Tổng quan…",
        ["Preview…"] = "Xem trước…",
        ["Project comment…"] = "Ghi chú dự án…",
        ["Visualizer…"] = "Trực quan hóa…",
        ["Tab mode"] = "Chế độ thẻ",
        ["Split window horizontally"] = "Chia cửa sổ ngang",
        ["Split window vertically"] = "Chia cửa sổ dọc",
        ["Toggle floating windows"] = "Bật/tắt cửa sổ nổi",
        ["Tri-View"] = "Xem ba khung",
        ["Cascade"] = "Xếp tầng",
        ["Producer…"] = "Nhà sản xuất…",
        ["Swap lines…"] = "Hoán đổi đường…",
        ["What's new?"] = "Có gì mới?",
        ["About plug-ins…"] = "Giới thiệu plugin…",
        ["AI assistant"] = "Trợ lý AI",
        ["Create problem report…"] = "Tạo báo cáo sự cố…",
        ["Ask the assistant about this map"] = "Hỏi trợ lý về map này",
        ["About MIROVIA Tune…"] = "Giới thiệu MIROVIA Tune…",
        ["Info about plug-ins"] = "Thông tin plugin",
        ["Info about MIROVIA Tune"] = "Thông tin MIROVIA Tune",
        ["Registration"] = "Đăng ký",
        ["System"] = "Hệ thống",
        ["The following checksum plug-ins are installed:"] = "Các plugin checksum đã cài:",
        ["The following other plug-ins are installed:"] = "Các plugin khác đã cài:",
        ["Productnumber"] = "Mã sản phẩm",
        ["Version"] = "Phiên bản",
        ["Date"] = "Ngày",
        ["Registered?"] = "Đã đăng ký?",
        ["&Description..."] = "&Mô tả...",
        ["DLL-&Conflicts..."] = "&Xung đột DLL...",
        ["&Open plug-in folder..."] = "Mở thư mục &plugin...",
        ["Re-activate plugin..."] = "Bật lại plugin...",
        ["Configuration"] = "Cấu hình",
        ["Cancel"] = "Hủy",
        ["Help"] = "Trợ giúp",
        ["Search"] = "Tìm kiếm",
        ["Colours"] = "Màu sắc",
        ["View"] = "Hiển thị",
        ["Messages"] = "Thông báo",
        ["Paths"] = "Đường dẫn",
        ["Automatically"] = "Tự động",
        ["Import"] = "Nhập",
        ["Export"] = "Xuất",
        ["Map search"] = "Tìm map",
        ["Report"] = "Báo cáo",
        ["Miscellaneous"] = "Khác",
        ["Edit"] = "Sửa",
        ["Debug"] = "Gỡ lỗi",
        ["Language"] = "Ngôn ngữ",
        ["Internet"] = "Internet",
        ["Hardware"] = "Phần cứng",
        ["Read protection"] = "Bảo vệ đọc",
        ["Simulator"] = "Mô phỏng",
        ["Third party"] = "Bên thứ ba",
        ["Selection & Clipboard:"] = "Vùng chọn && bộ nhớ tạm:",
        ["Strength of..."] = "Mức thay đổi...",
        ["Keyboard:"] = "Bàn phím:",
        ["When selecting, only use visible parts for:"] = "Khi chọn, chỉ dùng phần đang thấy cho:",
        ["Columns"] = "Cột",
        ["Screen"] = "Màn hình",
        ["Changes"] = "Thay đổi",
        ["Delete selection when:"] = "Bỏ vùng chọn khi:",
        ["Moving the text cursor"] = "Dời con trỏ văn bản",
        ["Clicking into an inactive window"] = "Bấm vào cửa sổ không hoạt động",
        ["When copying ignore 'original' view mode"] = "Khi sao chép, bỏ chế độ xem gốc",
        ["When pasting a single value onto a selection, fill the area"] = "Khi dán một giá trị vào vùng chọn, điền toàn vùng",
        ["Scale when inserting into a rectangular selection"] = "Co giãn khi chèn vào vùng chữ nhật",
        ["Wizard 'Create map' when no map was created from selection"] = "Mở hướng dẫn tạo map nếu vùng chọn chưa có map",
        ["...the function value +/- 1:"] = "...giá trị hàm +/- 1:",
        ["...Ctrl + PageUp / PageDown:"] = "...Ctrl + PageUp / PageDown:",
        ["Bytes (hex)"] = "Byte (hex)",
        ["...the mouse wheel (1=default):"] = "...con lăn chuột (1=mặc định):",
        ["The hotkey # rotates between:"] = "Phím # đổi lần lượt:",
        ["Number keys start in text mode the 'Inplace edit' mode"] = "Phím số mở chế độ sửa tại chỗ trong Text",
        ["CapsLock works like Shift (and can skip dialogs/reloads)"] = "CapsLock hoạt động như Shift (có thể bỏ qua hộp thoại/nạp lại)",
        ["Immediately open newly created maps"] = "Mở ngay map vừa tạo",
        ["After creating a map, select the area after it"] = "Sau khi tạo map, chọn vùng phía sau",
        ["Double-click opens map/hexdump properties"] = "Bấm đúp mở thuộc tính map/hexdump",
        ["Hide duplicate maps in hexdump popup menus"] = "Ẩn map trùng trong menu hexdump",
        ["Compare name, too"] = "So cả tên",
        ["Live-Preview map/hexdump properties"] = "Xem trước thuộc tính map/hex",
        ["Live-Preview edit-functions"] = "Xem trước thao tác sửa",
        ["Place edit windows optimally"] = "Đặt cửa sổ sửa ở vị trí tốt nhất",
        ["Line change from keys <- / ->"] = "Đổi dòng bằng phím <- / ->",
        ["Editing operations work with shown values (Text+2d)"] = "Sửa theo giá trị hiển thị (Text+2d)",
        ["Language:"] = "Ngôn ngữ:",
        ["Changing the interface language takes effect after restarting MIROVIA Tune."] = "Đổi ngôn ngữ giao diện có hiệu lực sau khi mở lại MIROVIA Tune.",
        ["Please choose a subpage to configure."] = "Hãy chọn một trang con để cấu hình.",
        ["Map selection"] = "Danh sách map",
        ["Address"] = "Địa chỉ",
        ["Name"] = "Tên",
        ["Size"] = "Kích thước",
        ["Parallel group"] = "Nhóm song song",
        ["Select the version"] = "Chọn phiên bản",
        ["Versions"] = "Phiên bản",
        ["Created"] = "Ngày tạo",
        ["Changed"] = "Ngày sửa",
        ["&Duplicate..."] = "&Nhân bản...",
        ["C&hange..."] = "&Sửa...",
        ["D&elete"] = "&Xóa",
        ["&As Original..."] = "Làm bản &gốc...",
        ["Swap..."] = "Đổi chỗ...",
        ["Combine..."] = "Gộp...",
        ["Comments:"] = "Ghi chú:",
        ["Current version"] = "Phiên bản hiện tại",
        ["All versions"] = "Mọi phiên bản",
        ["Project"] = "Dự án",
        ["Id"] = "Mã",
        ["Files:"] = "File:",
        ["Created:"] = "Ngày tạo:",
        ["Changed:"] = "Ngày sửa:",
        ["State:"] = "Trạng thái:",
        ["Import-Wizard: New version"] = "Nhập file: Phiên bản mới",
        ["Select file(s)"] = "Chọn file",
        ["Browse…"] = "Duyệt…",
        ["File infos"] = "Thông tin file",
        ["File header"] = "Đầu file",
        ["Client"] = "Khách hàng",
        ["&Cancel import"] = "&Hủy nhập",
        ["Always use the same client as for import and for main window/project list"] = "Luôn dùng cùng khách hàng khi nhập và trong danh sách dự án",
        ["Properties: Version"] = "Thuộc tính: Phiên bản",
        ["Create new version: (recommended)"] = "Tạo phiên bản mới: (khuyên dùng)",
        ["Name:"] = "Tên:",
        ["Folder:"] = "Thư mục:",
        ["Description:"] = "Mô tả:",
        ["Linked files:"] = "File liên kết:",
        ["Add..."] = "Thêm...",
        ["Delete"] = "Xóa",
        ["Save as..."] = "Lưu thành...",
        ["< &Back"] = "< &Quay lại",
        ["&Next >"] = "&Tiếp >",
        ["Finish immediately"] = "Hoàn tất ngay",
        ["&Finish"] = "&Hoàn tất",
        ["Finish"] = "Hoàn tất",
    };
}
