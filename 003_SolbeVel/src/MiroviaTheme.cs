using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using SolbeVel.Map;
namespace SolbeVel;
/// <summary>
/// Theme state and colour mapping for the editor: the palette follows Dark, and Enabled decides
/// whether controls are recoloured at all. Original colours are recorded before the first recolour
/// so that KhoiPhuc can put them back.
/// </summary>
internal static class MiroviaTheme
{
    /// <summary>
    /// Scope that turns the theme off and puts the previous Enabled value back on Dispose, so
    /// nested scopes unwind in the right order.
    /// </summary>
    private sealed class TamTat : IDisposable
    {
        /// <summary>
        /// The field initialiser runs before the constructor body, so this holds the value from
        /// before the constructor sets Enabled to false.
        /// </summary>
        private readonly bool _cu = Enabled;
        internal TamTat() { Enabled = false; }
        public void Dispose() { Enabled = _cu; }
    }
    /// <summary>
    /// Every flag below is per thread. A thread that never calls Start or StartMauCoDien sees all
    /// of them as false, and Apply then does nothing there.
    /// </summary>
    [ThreadStatic] internal static bool Enabled;
    [ThreadStatic] internal static bool Khung;
    [ThreadStatic] internal static bool Dark;
    [ThreadStatic] internal static bool BitmapBackground;
    [ThreadStatic] internal static bool BitmapBackgroundCoDien;
    /// <summary>
    /// Themed icon colours need both the frame flag and the theme to be on. With the classic
    /// colours, Icon returns the colour it was given.
    /// </summary>
    internal static bool IconMirovia => Khung && Enabled;
    /// <summary>
    /// Weak tables let a disposed item or control be collected without removing its entry first.
    /// </summary>
    private static readonly ConditionalWeakTable<ToolStripItem, GocMuc> GocMucs = new();
    /// <summary>
    /// Marker objects compared by reference against Control.Tag. A grid tagged MapTable gets the
    /// map palette, and a TabControl tagged CustomTabs keeps its own drawing and sizing.
    /// </summary>
    internal static readonly object MapTable = new();
    internal static readonly object CustomTabs = new();
    private sealed class GocMuc { internal bool Rieng; internal Color Chu; }
    internal static Color Canvas => Dark ? Hex(0x12212A) : Hex(0xFFFFFF);
    internal static Color Surface => Dark ? Hex(0x182832) : Hex(0xF4F7F8);
    internal static Color Workspace => Enabled ? (Dark ? Hex(0x0E1921) : Hex(0xE8EFF2)) : Hex(0xE6E6E6);
    internal static Color Ink => Dark ? Hex(0xDCE9EE) : Hex(0x203944);
    internal static Color Muted => Dark ? Hex(0xA1B5BF) : Hex(0x607783);
    internal static Color Accent => Dark ? Hex(0x2EC4A0) : Hex(0x148F73);
    internal static Color Line => Dark ? Hex(0x3A505C) : Hex(0xCEDDE2);
    internal static Color Hover => Dark ? Hex(0x27463E) : Hex(0xE0F3ED);
    internal static Color Selection => Dark ? Hex(0x27594E) : Hex(0xCFE9E0);
    internal static Color SelectedInk => Dark ? Hex(0xF0FFF9) : Hex(0x123F32);
    internal static Color MenuSurface => Dark ? Hex(0x15242E) : Hex(0xF8FBFC);
    internal static Color ToolbarSurface => Dark ? Hex(0x182832) : Hex(0xF1F6F7);
    internal static Color MapCanvas => Dark ? Hex(0x12212A) : Hex(0xF9FCFC);
    internal static Color MapInk => Dark ? Hex(0xD7E7EC) : Hex(0x294955);
    internal static Color MapAlternate => Dark ? Hex(0x192D36) : Hex(0xF0F6F8);
    internal static Color MapAxis => Dark ? Hex(0x7DDBBE) : Hex(0x287567);
    internal static Color MapAxisCanvas => Dark ? Hex(0x1D333B) : Hex(0xEFF6F6);
    internal static Color Caption => Dark ? Hex(0x203C3C) : Hex(0xEEF8F4);
    internal static Color CaptionInk => Dark ? Hex(0xE8F8F2) : Hex(0x245447);
    internal static Color CaptionLine => Dark ? Hex(0x359B81) : Hex(0x8AC7B6);
    internal static Color CaptionInactive => Dark ? Hex(0x1E303A) : Hex(0xF3F7F9);
    internal static Color HexCanvas => Dark ? Hex(0x14252E) : Hex(0xF5FAFB);
    internal static Color HexInk => Dark ? Hex(0xBFD4DB) : Hex(0x355967);
    internal static Color Increased => Dark ? Hex(0xFFAAA0) : Hex(0xA72C28);
    internal static Color Decreased => Dark ? Hex(0x9BBCFF) : Hex(0x345FBD);
    internal static Color Modified => Dark ? Hex(0xE9BB61) : Hex(0xA36D13);
    internal static Color ModifiedMarker(bool selected)
        => !selected ? Modified : Dark ? Hex(0xEFC568) : Hex(0xB57B16);
    internal static Color ModifiedMarkerEdge => Dark ? Hex(0xEFC568) : Hex(0x815613);
    internal static Color Graph2dLine => Dark ? Hex(0x4FE0BE) : Hex(0x07614F);
    internal static Color Graph2dFaded => Dark ? Hex(0x3B5C57) : Hex(0xB8C9C5);
    internal static Color Graph2dGrid => Dark ? Hex(0x24363F) : Hex(0xE3E9EB);
    internal static Color Graph2dText => Dark ? Hex(0x9FB8C2) : Hex(0x3E5F6A);
    internal static Color Graph2dSelection => Dark ? Hex(0x21467F) : Hex(0xC9DBFF);
    internal static Color Graph2dMapArea => Dark ? Hex(0x1A2B33) : Hex(0xF2F4F1);
    internal static Color Graph2dIncreased => Dark ? Hex(0xFFAAA0) : Hex(0x9C2420);
    internal static Color Graph2dDecreased => Dark ? Hex(0x9BBCFF) : Hex(0x2A4FA6);
    /// <summary>
    /// Picks black or white text for a heat-map cell from the cell's relative luminance, worked out
    /// on sRGB values converted to linear light. Mid grey 128 gives v = 0.502, which is about 0.216
    /// linear. That is above 0.179, so the text is black. Pure blue gives 0.0722, so the text is
    /// white.
    /// </summary>
    internal static Color HeatInk(Color background)
    {
        static double Linear(byte x) { var v = x / 255d; return v <= .04045 ? v / 12.92 : Math.Pow((v + .055) / 1.055, 2.4); }
        var luma = .2126 * Linear(background.R) + .7152 * Linear(background.G) + .0722 * Linear(background.B);
        return luma > .179 ? Color.Black : Color.White;
    }
    /// <summary>
    /// Takes 0xRRGGBB, always fully opaque. For example, 0x148F73 becomes R = 0x14, G = 0x8F, B =
    /// 0x73.
    /// </summary>
    private static Color Hex(int rgb) => Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
    internal static void Start()
    {
        Enabled = true;
        Khung = true;
        Dark = false;
        BitmapBackground = true;
        BitmapBackgroundCoDien = false;
    }
    /// <summary>
    /// Same as Start except Enabled is false: the frame and icons stay on while the colours stay
    /// classic.
    /// </summary>
    internal static void StartMauCoDien()
    {
        Enabled = false;
        Khung = true;
        Dark = false;
        BitmapBackground = true;
        BitmapBackgroundCoDien = false;
    }

    internal static IDisposable TamCoDien() => new TamTat();

    /// <summary>
    /// Maps a hard-coded chrome colour to the palette. Black becomes Ink and any non-grey becomes
    /// Line. Greys go by brightness: a grey of 200 falls in the 180 to 234 band and becomes Hover.
    /// </summary>
    internal static Color Chrome(Color original)
    {
        if (!Enabled) return original;
        if (original.ToArgb() == Color.Black.ToArgb()) return Ink;
        if (original.R != original.G || original.G != original.B) return Line;
        return original.R >= 235 ? Surface : original.R >= 180 ? Hover : original.R >= 120 ? Muted : Ink;
    }

    /// <summary>
    /// Maps the fixed colours used by the data views. Alpha is masked off, so only RGB has to
    /// match.
    /// </summary>
    internal static Color Data(Color original)
    {
        if (!Enabled) return original;
        return (original.ToArgb() & 0xffffff) switch
        {
            0x000000 => Canvas,
            0xffffff => SelectedInk,
            0xff0000 or 0xff5050 or 0xff8080 => Increased,
            0x8080e0 => Decreased,
            0x1e4678 or 0x3366cc => Selection,
            0x78aaff or 0xff00ff or 0xff6fd8 => Accent,
            0x3c3c8c => Dark ? Hex(0x233F50) : Hex(0xE4F0F5),
            0x28285d or 0x5050ba => Line,
            0x1e1e46 or 0x262610 or 0x301a10 => Surface,
            _ => original.G > original.R * 1.2 && original.G > original.B * 1.1 ? original.G > 180 ? Accent : Muted : original,
        };
    }

    /// <summary>
    /// Icon colour is looked up by a one-character code. Unknown codes keep the colour that was
    /// passed in.
    /// </summary>
    internal static Color Icon(char code, Color original) => !IconMirovia ? original : code switch
    {
        'u' => Dark ? Hex(0x8FB6FF) : Hex(0x000080),
        'v' => Dark ? Hex(0x69D891) : Hex(0x008000),
        'z' => Dark ? Hex(0xFFA29C) : Hex(0x800000),
        'G' or 'N' or 'b' or 'c' or 'l' or 'p' => Accent,
        'D' or 'd' or 'k' => Ink,
        'e' or 'g' or 'q' or 's' => Muted,
        'Y' or 'o' or 'y' => Modified,
        'R' or 'r' => Increased,
        'w' => Canvas,
        _ => original,
    };

    private static readonly ConditionalWeakTable<Control, Hook> Hooks = new();
    private static readonly ConditionalWeakTable<ToolStripDropDownItem, object> DropHooks = new();
    private static readonly ConditionalWeakTable<TabPage, string> TabTitles = new();
    private static readonly ConditionalWeakTable<ToolStripItem, object> AutoMenuIcons = new();
    /// <summary>
    /// Per-control state: recorded original colours plus the icon recipes and the image lists and
    /// bitmaps this class creates and disposes.
    /// </summary>
    private sealed class Hook
    {
        internal bool Primary; internal ImageList? TabImages;
        internal ImageList? TreeImages;
        internal Func<Luoi>? ButtonIcon;
        internal Func<Luoi>? TitleIcon;
        internal Bitmap? TitleImage;
        internal Func<TreeNode, Luoi>? TreeIcon;
        internal bool CoGoc;
        internal bool NenRieng, ChuRieng, NutHeThong, TieuDeBang;
        internal Color Nen, Chu, VienNut, ReNut, NenBang, VachBang;
        internal Color[]? KieuBang;
        internal TabDrawMode VeThe;
        internal TreeViewDrawMode VeCay;
        internal Size CoThe;
        internal ToolStripRenderMode KieuVe;
        internal ToolStripRenderer? VeThanh;
    }
    /// <summary>
    /// The order fixes the layout of Hook.KieuBang: four colours per style (back, fore, selection
    /// back, selection fore), so 16 entries.
    /// </summary>
    private static DataGridViewCellStyle[] KieuCua(DataGridView g)
        => [g.DefaultCellStyle, g.AlternatingRowsDefaultCellStyle, g.ColumnHeadersDefaultCellStyle, g.RowHeadersDefaultCellStyle];
    /// <summary>
    /// True only when the property was set on the object itself. An inherited ambient colour reads
    /// as false, and KhoiPhuc then resets it instead of pinning the inherited value.
    /// </summary>
    private static bool DatRieng(object o, string ten) => TypeDescriptor.GetProperties(o)[ten]?.ShouldSerializeValue(o) ?? false;
    /// <summary>
    /// Must run before the first recolour, otherwise the themed colours would be recorded as the
    /// originals.
    /// </summary>
    private static void GhiGoc(Control c, Hook h)
    {
        h.CoGoc = true;
        h.NenRieng = DatRieng(c, nameof(Control.BackColor)); h.Nen = c.BackColor;
        h.ChuRieng = DatRieng(c, nameof(Control.ForeColor)); h.Chu = c.ForeColor;
        if (c is Button n) { h.NutHeThong = n.UseVisualStyleBackColor; h.VienNut = n.FlatAppearance.BorderColor; h.ReNut = n.FlatAppearance.MouseOverBackColor; }
        if (c is TabControl t) { h.VeThe = t.DrawMode; h.CoThe = t.ItemSize; }
        if (c is TreeView cay) h.VeCay = cay.DrawMode;
        // The renderer is kept only when it was a custom one. Any other mode is restored through
        // RenderMode. A strip's colours are read through its own properties (see Apply).
        if (c is ToolStrip s) { h.KieuVe = s.RenderMode; h.VeThanh = s.RenderMode == ToolStripRenderMode.Custom ? s.Renderer : null; h.Nen = s.BackColor; h.Chu = s.ForeColor; }
        if (c is DataGridView g)
        {
            h.NenBang = g.BackgroundColor; h.VachBang = g.GridColor; h.TieuDeBang = g.EnableHeadersVisualStyles;
            var kieu = KieuCua(g);
            h.KieuBang = new Color[kieu.Length * 4];
            for (var i = 0; i < kieu.Length; i++) { h.KieuBang[4 * i] = kieu[i].BackColor; h.KieuBang[4 * i + 1] = kieu[i].ForeColor; h.KieuBang[4 * i + 2] = kieu[i].SelectionBackColor; h.KieuBang[4 * i + 3] = kieu[i].SelectionForeColor; }
        }
    }
    /// <summary>
    /// Walks the tree and restores what GhiGoc recorded. CoGoc is cleared so the next themed Apply
    /// records fresh originals.
    /// </summary>
    internal static void KhoiPhuc(Control? root)
    {
        if (root is null || root.IsDisposed) return;
        root.SuspendLayout();
        try
        {
            if (Hooks.TryGetValue(root, out var h) && h.CoGoc)
            {
                h.CoGoc = false;
                if (h.NenRieng) root.BackColor = h.Nen; else root.ResetBackColor();
                if (h.ChuRieng) root.ForeColor = h.Chu; else root.ResetForeColor();
                if (root is Button n) { n.UseVisualStyleBackColor = h.NutHeThong; n.FlatAppearance.BorderColor = h.VienNut; n.FlatAppearance.MouseOverBackColor = h.ReNut; }
                if (root is TabControl t) { t.DrawMode = h.VeThe; t.ItemSize = h.CoThe; }
                if (root is TreeView cay) cay.DrawMode = h.VeCay;
                if (root is ToolStrip s)
                {
                    // A custom renderer that was never captured is left as it is.
                    if (h.KieuVe == ToolStripRenderMode.Custom) { if (h.VeThanh is not null) s.Renderer = h.VeThanh; } else s.RenderMode = h.KieuVe;
                    s.BackColor = h.Nen; s.ForeColor = h.Chu;
                }
                if (root is DataGridView g && h.KieuBang is not null)
                {
                    g.BackgroundColor = h.NenBang; g.GridColor = h.VachBang; g.EnableHeadersVisualStyles = h.TieuDeBang;
                    var kieu = KieuCua(g);
                    for (var i = 0; i < kieu.Length; i++) { kieu[i].BackColor = h.KieuBang[4 * i]; kieu[i].ForeColor = h.KieuBang[4 * i + 1]; kieu[i].SelectionBackColor = h.KieuBang[4 * i + 2]; kieu[i].SelectionForeColor = h.KieuBang[4 * i + 3]; }
                    // Row-header cells of a map table were given their own axis style. Replacing
                    // it with an empty style lets the restored grid defaults show through.
                    if (g.Tag == MapTable) foreach (DataGridViewRow r in g.Rows) if (!r.IsNewRow && r.Cells.Count > 0 && r.Cells[0].HasStyle) r.Cells[0].Style = new();
                }
            }
            if (root is ToolStrip menu) KhoiPhucMuc(menu.Items);
            if (root.ContextMenuStrip is { } context) KhoiPhuc(context);
            foreach (Control child in root.Controls) KhoiPhuc(child);
            root.Invalidate(true);
        }
        finally { root.ResumeLayout(false); }
    }
    private static void KhoiPhucMuc(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            // The entry is removed so the next themed pass records the item's colour again.
            if (GocMucs.TryGetValue(item, out var g)) { GocMucs.Remove(item); if (g.Rieng) item.ForeColor = g.Chu; else item.ResetForeColor(); }
            if (item is ToolStripDropDownItem drop && drop.HasDropDownItems) KhoiPhuc(drop.DropDown);
        }
    }
    /// <summary>
    /// Invalid input is always shown on a reddish background, including with the classic colours.
    /// </summary>
    internal static Color InputBackground(bool valid) => Enabled ? (valid ? Canvas : (Dark ? Hex(0x451E29) : Color.MistyRose)) : (valid ? SystemColors.Window : Color.MistyRose);

    /// <summary>Gắn biểu tượng cho từng nút của TreeView.</summary>
    internal static void SetTreeIcons(TreeView tree, Func<TreeNode, Luoi> recipe)
    {
        // The first Apply registers the hook and records the originals. The second one, after the
        // recipe is set, builds the image list.
        if (!Khung) return;
        Apply(tree);
        var ban = Hooks.GetValue(tree, _ => new Hook());
        // The draw handler is attached only once, and only when the theme is on at that point,
        // because the hook's recipe is already non-null on later calls.
        if (ban.TreeIcon is null && Enabled)
        {
            tree.DrawMode = TreeViewDrawMode.OwnerDrawText;
            tree.DrawNode += (_, e) =>
            {
                var chon = tree.SelectedNode == e.Node;
                var nen = chon ? Selection : Canvas;
                using var but = new SolidBrush(nen);
                e.Graphics.FillRectangle(but, e.Bounds);
                TextRenderer.DrawText(e.Graphics, e.Node.Text, tree.Font, e.Bounds, chon ? SelectedInk : Ink, nen, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            };
        }
        ban.TreeIcon = recipe;
        Apply(tree);
    }

    /// <summary>Gắn biểu tượng vào nhãn tiêu đề. Giữ lại chữ, chỉ thêm hình.</summary>
    internal static void SetTitleIcon(Label label, Func<Luoi> recipe)
    {
        if (!Khung) return;
        Apply(label);
        var ban = Hooks.GetValue(label, _ => new Hook());
        // The paint handler is attached once and draws whatever TitleImage Apply last rasterised,
        // so a new recipe needs no new handler.
        if (ban.TitleIcon is null)
        {
            label.Paint += (_, e) =>
            {
                if (ban.TitleImage is { } ban1) e.Graphics.DrawImageUnscaled(ban1, Ui.Dp(label, 4), (label.Height - ban1.Height) / 2);
            };
        }
        ban.TitleIcon = recipe;
        Apply(label);
    }
    internal static bool IsTextOnlyOk(Button button) => string.Equals(button.Text.Replace("&", "").Trim(), "OK", StringComparison.OrdinalIgnoreCase);

    /// <summary>Gắn biểu tượng cho một nút. Nút OK chỉ có chữ.</summary>
    internal static void SetButtonIcon(Button button, Func<Luoi> recipe)
    {
        if (!Khung) return;
        // A button whose text is just OK (ignoring mnemonic ampersands and case) gets no icon.
        if (IsTextOnlyOk(button)) return;
        Apply(button);
        var ban = Hooks.GetValue(button, _ => new Hook());
        ban.ButtonIcon = recipe;
        Apply(button);
    }
    internal static void Apply(Control root)
    {
        if (!Khung || root is null || root.IsDisposed) return;
        root.SuspendLayout();
        try
        {
            // Event handlers are attached only when the control is seen for the first time, so
            // repeated Apply calls never stack them.
            if (!Hooks.TryGetValue(root, out var hook))
            {
                // Primary is decided once, from the colour the button has before theming. Later
                // themed colours cannot change it.
                hook = new() { Primary = root is Button && (root.BackColor == Ui.Accent || root.BackColor == Ui.Blue) };
                Hooks.Add(root, hook);
                // In a TabControl the image list covers every page, so adding a page rebuilds the
                // whole control rather than only the new child.
                root.ControlAdded += (_, e) => Apply(root is TabControl ? root : e.Control);
                root.FontChanged += (_, _) => Apply(root);
#if !MONO_WINFORMS
                root.DpiChangedAfterParent += (_, _) => Apply(root);
#endif
                if (root is Button) root.EnabledChanged += (_, _) => Apply(root);
                // Images this class created are freed together with their control.
                root.Disposed += (_, _) =>
                {
                    hook.TabImages?.Dispose();
                    hook.TreeImages?.Dispose();
                    hook.TitleImage?.Dispose();
                    if (hook.ButtonIcon is not null && root is Button nutBo) nutBo.Image?.Dispose();
                };
                if (root is ToolStrip observed) observed.ItemAdded += (_, _) => Apply(observed);
                if (root is ToolStripDropDown opening) opening.Opening += (_, _) => Apply(opening);
                if (root is ToolStripDropDown popup) popup.Opened += (_, _) => Apply(popup);
                // Mono fills the selected row of a normally drawn tree with the system colours (a
                // light box under the dark look's light text while the tree is not focused), so in
                // the dark look the tree draws its rows itself. Trees with their own drawing are
                // left alone.
                if (root is TreeView cayVe && cayVe.DrawMode == TreeViewDrawMode.Normal)
                {
                    cayVe.DrawNode += (_, e) =>
                    {
                        var chon = cayVe.SelectedNode == e.Node && (cayVe.Focused || !cayVe.HideSelection);
                        var nen = chon ? Selection : Canvas;
                        using var but = new SolidBrush(nen);
                        // Mono hands over the node's box moved 3 px right and 1 px down, after
                        // filling the box itself white.
                        e.Graphics.FillRectangle(but, Rectangle.Union(e.Bounds, e.Node.Bounds));
                        TextRenderer.DrawText(e.Graphics, e.Node.Text, e.Node.NodeFont ?? cayVe.Font, e.Bounds, chon ? SelectedInk : Ink, nen, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    };
                }
                if (root is TabControl ownerTabs && root.Tag != CustomTabs)
                {
                    ownerTabs.DrawItem += (_, e) =>
                    {
                        var selected = ownerTabs.SelectedIndex == e.Index;
                        var panel = selected ? Hover : Surface;
                        using var bosung = new SolidBrush(panel);
                        e.Graphics.FillRectangle(bosung, e.Bounds);
                        var x = e.Bounds.Left + Ui.Dp(ownerTabs, 5);
                        if (ownerTabs.ImageList is not null && e.Index < ownerTabs.ImageList.Images.Count)
                        {
                            var phien = ownerTabs.ImageList.ImageSize;
                            ownerTabs.ImageList.Draw(e.Graphics, x, e.Bounds.Top + ((e.Bounds.Height - phien.Height) / 2), e.Index);
                            x += phien.Width + Ui.Dp(ownerTabs, 4);
                        }
                        TextRenderer.DrawText(e.Graphics, ownerTabs.TabPages[e.Index].Text, ownerTabs.Font, new Rectangle(x, e.Bounds.Top, Math.Max(0, e.Bounds.Right - x - 4), e.Bounds.Height), Ink, panel, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                        if (selected) using (var dau = new SolidBrush(Accent)) e.Graphics.FillRectangle(dau, e.Bounds.Left, e.Bounds.Bottom - 2, e.Bounds.Width, 2);
                    };
                }
            }
            var control = root is HexView or HexDo2d or HexDo3d or Surface3D or DoThi2D or DataGridView or TreeView or TextBoxBase or ComboBox or ListView or NumericUpDown;
            // Originals are recorded only on the first themed pass after start-up or after
            // KhoiPhuc.
            if (Enabled && !hook.CoGoc) GhiGoc(root, hook);
            if (Enabled && root is TabControl tabTheme && root.Tag != CustomTabs) tabTheme.DrawMode = TabDrawMode.OwnerDrawFixed;
            if (Enabled && root is TreeView cayTheme && hook.VeCay == TreeViewDrawMode.Normal) cayTheme.DrawMode = Dark ? TreeViewDrawMode.OwnerDrawText : TreeViewDrawMode.Normal;
            if (Enabled) root.BackColor = root is VungMdi ? Workspace : root is MiroviaTitleStrip ? Dark ? Surface : Canvas : root is MenuStrip ? MenuSurface : root is ToolStrip and not ToolStripDropDown ? ToolbarSurface : control ? Canvas : Surface;
            if (Enabled) root.ForeColor = Ink;
            else if (root is MiroviaTitleStrip) root.BackColor = Canvas;
            if (root is Label && hook.TitleIcon is not null)
            {
                hook.TitleImage?.Dispose();
                hook.TitleImage = MapIcons.Raster(hook.TitleIcon(), Math.Max(16, Ui.Dp(root, 16)));
            }
            if (root is TreeView tree && hook.TreeIcon is not null)
            {
                var phien = new ImageList { ImageSize = new(Ui.Dp(tree, 16), Ui.Dp(tree, 16)), ColorDepth = ColorDepth.Depth32Bit };
                // Reading Handle creates the native image list before images are added.
                _ = phien.Handle;
                static void Them(TreeNodeCollection nodes, ImageList phien, Hook ban)
                {
                    foreach (TreeNode node in nodes)
                    {
                        using var hinh = MapIcons.Raster(ban.TreeIcon!(node), phien.ImageSize.Width);
                        // Indexes follow a depth-first walk, so each node's index matches the
                        // order in which its image is added.
                        node.ImageIndex = node.SelectedImageIndex = phien.Images.Count;
                        phien.Images.Add(hinh);
                        Them(node.Nodes, phien, ban);
                    }
                }
                Them(tree.Nodes, phien, hook);
                var cu = hook.TreeImages;
                tree.ImageList = phien;
                hook.TreeImages = phien;
                // The old list is freed only after the tree points at the new one.
                cu?.Dispose();
            }
            if (root is Button ban1 && hook.ButtonIcon is not null)
            {
                var cu = ban1.Image;
                // Disabled buttons get a greyed raster of the same icon.
                ban1.Image = MapIcons.Raster(hook.ButtonIcon(), Math.Max(16, Ui.Dp(ban1, 16)), !ban1.Enabled);
                cu?.Dispose();
            }
            if (Enabled && root is Button button)
            {
                button.UseVisualStyleBackColor = false;
                if (hook.Primary && button.Enabled) { button.BackColor = Selection; button.ForeColor = SelectedInk; }
                else if (!button.Enabled) button.ForeColor = Muted;
                button.FlatAppearance.BorderColor = Line;
                button.FlatAppearance.MouseOverBackColor = hook.Primary ? Selection : Hover;
            }
            if (root is TabControl tabs && root.Tag != CustomTabs)
            {
                // The tab height grows with the font: at least 24 dp, or the font height plus 8
                // dp.
                if (Enabled) tabs.ItemSize = new(tabs.ItemSize.Width, Math.Max(Ui.Dp(tabs, 24), tabs.Font.Height + Ui.Dp(tabs, 8)));
                var cu = hook.TabImages;
                var phien = new ImageList { ImageSize = new(Math.Max(16, Ui.Dp(tabs, 16)), Math.Max(16, Ui.Dp(tabs, 16))), ColorDepth = ColorDepth.Depth32Bit };
                _ = phien.Handle;
                for (var i = 0; i < tabs.TabPages.Count; i++)
                {
                    // The first text seen for a page is cached, so the icon keeps matching the
                    // original title even after the page is renamed.
                    var luoi = MapIcons.ChucNang(TabTitles.GetValue(tabs.TabPages[i], page => page.Text)!);
                    using var hinh = MapIcons.Raster(luoi, phien.ImageSize.Width);
                    phien.Images.Add(hinh);
                    tabs.TabPages[i].ImageIndex = i;
                }
                tabs.ImageList = phien;
                hook.TabImages = phien;
                cu?.Dispose();
            }
            if (Enabled && root is DataGridView grid)
            {
                grid.BackgroundColor = Canvas;
                grid.GridColor = Line;
                grid.EnableHeadersVisualStyles = false;
                foreach (var style in new[] { grid.DefaultCellStyle, grid.AlternatingRowsDefaultCellStyle, grid.ColumnHeadersDefaultCellStyle, grid.RowHeadersDefaultCellStyle })
                {
                    style.BackColor = Canvas; style.ForeColor = Ink;
                    style.SelectionBackColor = Selection; style.SelectionForeColor = SelectedInk;
                }
                if (grid.Tag == MapTable)
                {
                    grid.BackgroundColor = MapCanvas;
                    grid.DefaultCellStyle.BackColor = MapCanvas;
                    grid.DefaultCellStyle.ForeColor = MapInk;
                    grid.AlternatingRowsDefaultCellStyle.BackColor = MapAlternate;
                    grid.AlternatingRowsDefaultCellStyle.ForeColor = MapInk;
                    grid.ColumnHeadersDefaultCellStyle.BackColor = MapAxisCanvas;
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = MapAxis;
                    foreach (DataGridViewRow trucY in grid.Rows)
                        if (!trucY.IsNewRow && trucY.Cells.Count > 0)
                        {
                            var truc = trucY.Cells[0].Style;
                            truc.BackColor = MapAxisCanvas;
                            truc.ForeColor = MapAxis;
                            truc.SelectionBackColor = MapAxisCanvas;
                            truc.SelectionForeColor = MapAxis;
                        }
                }
            }
            if (root is ToolStrip strip)
            {
                // Only the stock professional or system renderers are replaced, so a custom
                // renderer stays in place.
                if (Enabled && (strip.Renderer.GetType() == typeof(ToolStripProfessionalRenderer) || strip.Renderer is ToolStripSystemRenderer))
                    strip.Renderer = Ui.KieuThanh;
                ApplyItems(strip.Items);
                // Mono's ToolStrip keeps BackColor and ForeColor in fields of its own (properties
                // that hide Control's), which the strip, its items and renderers paint with. They
                // follow after the items have recorded the colour they inherit.
                if (Enabled) { strip.BackColor = root.BackColor; strip.ForeColor = root.ForeColor; }
                // The check margin is shown only when some item is, or can become, checked.
                if (strip is ToolStripDropDownMenu popup) { popup.ShowImageMargin = true; popup.ShowCheckMargin = Enabled && popup.Items.OfType<ToolStripMenuItem>().Any(x => x.Checked || x.CheckOnClick); }
            }
            if (root.ContextMenuStrip is not null) Apply(root.ContextMenuStrip);
            foreach (Control child in root.Controls) Apply(child);
            root.Invalidate(true);
        }
        finally { root.ResumeLayout(false); }
    }
    private static void ApplyItems(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            if (Enabled && item is not ToolStripSeparator and not ToolStripControlHost)
            {
                if (!GocMucs.TryGetValue(item, out var goc))
                    GocMucs.Add(item, new GocMuc { Rieng = DatRieng(item, nameof(ToolStripItem.ForeColor)), Chu = item.ForeColor });
                item.ForeColor = item.Enabled ? Ink : Muted;
            }
            // With the theme off, icons that were added automatically are taken back off.
            if (!Enabled && AutoMenuIcons.TryGetValue(item, out _)) { MapIcons.RemoveThemeIcon(item); AutoMenuIcons.Remove(item); }
            if (Enabled && item is ToolStripMenuItem menuIcon && menuIcon.Owner is ToolStripDropDown && menuIcon.Image is null)
            {
                // The title is captured now, so a later rename does not change the icon.
                var title = menuIcon.Text;
                MapIcons.GanHinh(menuIcon, () => MapIcons.ChucNang(title));
                AutoMenuIcons.Add(menuIcon, new object());
            }
            if (item is ToolStripDropDownItem drop && drop.HasDropDownItems)
            {
                Apply(drop.DropDown);
                if (Enabled) drop.DropDown.Renderer = Ui.KieuThanh;
            }
            // DropHooks makes sure the opening handler is attached once per item.
            if (item is ToolStripDropDownItem observed && !DropHooks.TryGetValue(observed, out _))
            {
                DropHooks.Add(observed, new object());
                observed.DropDownOpening += (_, _) => Apply(observed.DropDown);
            }
            MapIcons.RefreshTheme(item);
        }
    }
}
