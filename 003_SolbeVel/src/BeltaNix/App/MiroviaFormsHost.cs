using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Media;

namespace BeltaNix.App {
	/// WindowsFormsHost forwards its available layout slot directly to its
	/// child. The child stores that size in pixels, so a high-DPI child
	/// must receive DIP-to-pixel conversion before WPF assigns it a slot.
	sealed class MiroviaFormsHost : WindowsFormsHost {
		protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize) {
			System.Windows.Size arranged = base.ArrangeOverride(finalSize);
			if (Child is not null) {
				// Example: a 200×100 DIP slot at 150% scaling becomes 300×150 pixels.
				DpiScale dpi = VisualTreeHelper.GetDpi(this);
				var pixels = new System.Drawing.Size(
					Math.Max(0, (int)Math.Round(finalSize.Width * dpi.DpiScaleX)),
					Math.Max(0, (int)Math.Round(finalSize.Height * dpi.DpiScaleY)));
				// Assigning only on change avoids a resize and relayout of the child on every
				// arrange pass.
				if (Child.Size != pixels) Child.Size = pixels;
			}
			return arranged;
		}

		protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) {
			base.OnDpiChanged(oldDpi, newDpi);
			// A new DPI changes the pixel size for the same slot, so layout is redone to resize
			// the child.
			InvalidateMeasure();
			InvalidateArrange();
		}
	}
}
