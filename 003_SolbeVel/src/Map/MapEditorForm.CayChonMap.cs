/*
 * Supports the map editor's selection tree. A tag holds a write job that is either fixed or
 * fetched from a delegate on each read. A double-buffered TreeView cancels expand and collapse
 * while a double-click message is being handled, so double-clicking a node doesn't toggle it.
 */
using BeltaNix.App;

namespace SolbeVel.Map;

sealed partial class MapEditorForm : Form
{
	private sealed class LenhGhiTag
	{
		private readonly ViecGhi _viec;
		private readonly Func<ViecGhi>? _chonViec;
		internal readonly bool CoViec;

		/// <summary>
		/// When a delegate was given, it is called on every read and its result replaces the stored
		/// job.
		/// </summary>
		internal ViecGhi Viec => _chonViec?.Invoke() ?? _viec;

		internal bool TheoCuaSo => _chonViec != null;

		internal LenhGhiTag(ViecGhi viec, bool coViec, Func<ViecGhi>? chonViec = null)
		{
			_viec = viec;
			CoViec = coViec;
			_chonViec = chonViec;
		}
	}

	private sealed class CayMapSelection : TreeView
	{
		internal CayMapSelection()
		{
			DoubleBuffered = true;
		}

		internal bool DangDup { get; private set; }

		protected override void WndProc(ref Message m)
		{
			// nhấp đúp chuột trái
			if (m.Msg != 0x0203)
			{
				base.WndProc(ref m);
				return;
			}
			// The flag stays true only while the base handler runs. The finally block clears it
			// even if a handler throws.
			DangDup = true;
			try
			{
				base.WndProc(ref m);
			}
			finally
			{
				DangDup = false;
			}
		}

		protected override void OnBeforeExpand(TreeViewCancelEventArgs e)
		{
			if (DangDup)
				e.Cancel = true;
			base.OnBeforeExpand(e);
		}

		protected override void OnBeforeCollapse(TreeViewCancelEventArgs e)
		{
			if (DangDup)
				e.Cancel = true;
			base.OnBeforeCollapse(e);
		}

		protected override CreateParams CreateParams
		{
			get
			{
				var cp = base.CreateParams;
				cp.Style |= 0x8000;
				cp.Style |= 0x4000;
				return cp;
			}
		}
	}
}
