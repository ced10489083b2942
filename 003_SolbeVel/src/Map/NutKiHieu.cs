using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map
{
    internal sealed class NutKiHieu : ToolStripButton
    {
        private readonly Func<Luoi> _ve;            // nguồn ki hiệu hiện hành
        private int _coVe;                          // cỡ ảnh hiện có
        private ToolStrip _chuDpi;                  // owner đang theo dõi đổi dpi

        // ảnh xám của ki hiệu hiện hành
        internal Bitmap AnhXam { get; private set; }

        // ki hiệu hiện hành
        internal Luoi LuoiHienTai { get; private set; }

        internal NutKiHieu(Func<Luoi> ve, string goiY, EventHandler lam, bool batTat = false)
        {
            _ve = ve;
            DisplayStyle = ToolStripItemDisplayStyle.Image;
            ImageScaling = ToolStripItemImageScaling.None;
            AutoToolTip = false;
            ToolTipText = goiY;
            AccessibleName = goiY;
            CheckOnClick = batTat;       // nút bật/tắt
            if (lam != null) Click += lam;
            VeLai();
        }

        // vẽ lại ki hiệu ở dpi hiện có
        internal void VeLai(bool force = false)
        {
            Luoi hienTai = _ve();
            // Never drawn below 16 pixels, even when Ui.Dp returns less or there is no owner yet.
            int co = Math.Max(16, Ui.Dp(Owner, 16));
            // Skip the redraw when the size, the shape and the existing image are all unchanged;
            // force bypasses this check.
            if (!force && Image != null && co == _coVe && hienTai.Giong(LuoiHienTai)) return;
            _coVe = co;
            // Swap in the new images before disposing the old ones, so the button never holds a
            // disposed image while it paints.
            Image cu = Image;
            Bitmap caption0 = AnhXam;
            LuoiHienTai = hienTai;
            AnhXam = MapIcons.Raster(hienTai, co, forDisabled: true);
            Image = MapIcons.Raster(hienTai, co);
            cu?.Dispose();
            caption0?.Dispose();
        }

        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); VeLai(); }

        // nút đổi owner — theo dõi đổi dpi của owner mới
        protected override void OnOwnerChanged(EventArgs e)
        {
            // Detach from the previous owner first, or it keeps calling DoiDpi after the button
            // has moved.
#if !MONO_WINFORMS
            if (_chuDpi != null) _chuDpi.DpiChangedAfterParent -= DoiDpi;
#endif
            base.OnOwnerChanged(e);
            _chuDpi = Owner;
#if !MONO_WINFORMS
            if (_chuDpi != null) _chuDpi.DpiChangedAfterParent += DoiDpi;
#endif
            VeLai();
        }

        private void DoiDpi(object sender, EventArgs e) => VeLai();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhook from the owner so its later dpi changes do not redraw a disposed button.
#if !MONO_WINFORMS
                if (_chuDpi != null) _chuDpi.DpiChangedAfterParent -= DoiDpi;
#endif
                Image?.Dispose();
                AnhXam?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
