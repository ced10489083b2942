/*
 * A modal dialog for choosing which map row or column to remove, which way the remaining data
 * moves, and a new axis value. The caller's statistics function is called with whether rows are
 * meant, and its list fills the table. The table is refilled whenever the mode changes, and the
 * entry picked by BoHangCot.TuChon is preselected. OK is enabled only while a row is selected and
 * the axis text parses. KetQua reads the choices back after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SolbeVel.Map;

/// <summary>Hộp thoại Bỏ hàng/cột.</summary>
internal sealed class HopBoHangCot : MiroviaForm
{
  internal readonly RadioButton BoHang;
  internal readonly RadioButton BoCot;
  internal readonly RadioButton LenTrai;
  internal readonly RadioButton XuongPhai;
  internal readonly TextBox TrucMoi;
  internal readonly ListView Bang;
  internal readonly Button DongY;
  internal readonly Button Huy;
  /// <summary>
  /// Called with true for rows and false for columns; its entries appear in the table in list
  /// order.
  /// </summary>
  private readonly Func<bool, List<DongBoHangCot>> _thongKe;
  private List<DongBoHangCot> _ds = [];
  /// <summary>
  /// Index of the selected table row, or -1 when none; kept in step with the list view selection.
  /// </summary>
  private int _chon = -1;
  /// <summary>
  /// Set while the table is refilled, so selection events raised by clearing and adding items do
  /// not overwrite _chon.
  /// </summary>
  private bool _dangNap;
  internal int ChiSoChon => _chon;

  internal HopBoHangCot(Func<bool, List<DongBoHangCot>> thongKe)
  {
    // Local helpers that scale design pixel values to the form's DPI.
    Point D(int x, int y) => new Point(Ui.Dp(this, x), Ui.Dp(this, y));
    Size C(int w, int l) => new Size(Ui.Dp(this, w), Ui.Dp(this, l));
    _thongKe = thongKe ?? throw new ArgumentNullException(nameof(thongKe));
    Text = "Remove row / column";
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MinimizeBox = MaximizeBox = false;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterParent;
    Font = Ui.Body;
    BackColor = SystemColors.Control;
    ClientSize = new Size(Ui.Dp(this, 585), Ui.Dp(this, 514));

    // Radio buttons in one container are mutually exclusive, so each pair sits in its own panel to
    // keep the mode and direction choices independent.
    var mode = new Panel { Location = D(0, 33), Size = C(300, 46) };
    var axisP = new Panel { Location = D(0, 418), Size = C(585, 46) };
    var lblMode = new Label { Text = "Mode:", Location = D(11, 18), AutoSize = true };
    BoHang = new RadioButton { Text = "Remove &row", Location = D(11, 3), AutoSize = true, Checked = true };
    BoCot = new RadioButton { Text = "Remove c&olumn", Location = D(11, 22), AutoSize = true };
    var lblAxis = new Label { Text = "New axis value:", Location = D(11, 85), AutoSize = true };
    TrucMoi = new TextBox { Location = D(111, 80), Size = C(60, 22) };
    var lblBang = new Label { Text = "Statistics:", Location = D(11, 115), AutoSize = true };
    Bang = new ListView
    {
      Location = D(11, 132), Size = C(562, 261), View = View.Details, FullRowSelect = true,
      MultiSelect = false, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable
    };
    string[] cots = { "Row", "Axis: Value", "Axis: Distance", "Map: Ø error", "Map: Max. error" };
    foreach (var tieu in cots)
      Bang.Columns.Add(tieu, Ui.Dp(this, 108));
    var lblHuong = new Label { Text = "Movement direction:", Location = D(11, 402), AutoSize = true };
    LenTrai = new RadioButton { Text = "&Up / left (Empty area is created at bottom / right)", Location = D(11, 3), AutoSize = true, Checked = true };
    XuongPhai = new RadioButton { Text = "&Down / right (Empty area is created at top / left)", Location = D(11, 22), AutoSize = true };
    DongY = new Button { Text = "&OK", Location = D(11, 479), Size = C(75, 22), DialogResult = DialogResult.OK };
    Huy = new Button { Text = "&Cancel", Location = D(89, 479), Size = C(75, 22), DialogResult = DialogResult.Cancel };
    mode.Controls.AddRange([BoHang, BoCot]);
    axisP.Controls.AddRange([LenTrai, XuongPhai]);
    Controls.AddRange([lblMode, mode, lblAxis, TrucMoi, lblBang, Bang, lblHuong, axisP, DongY, Huy]);
    AcceptButton = DongY; CancelButton = Huy;
    // Both handlers test Checked because CheckedChanged also fires on the button being cleared;
    // without it the table would reload twice per switch.
    BoHang.CheckedChanged += delegate { if (BoHang.Checked) NapBang(); };
    BoCot.CheckedChanged += delegate { if (BoCot.Checked) NapBang(); };
    Bang.SelectedIndexChanged += delegate
    {
      // Events during a reload, or before the handle exists, are ignored so that the index chosen
      // by NapBang is not lost.
      if (_dangNap || !Bang.IsHandleCreated) return;
      _chon = Bang.SelectedIndices.Count == 1 ? Bang.SelectedIndices[0] : -1;
      CapNhatOk();
    };
    // A selection made before the handle exists may not show, so it is reapplied after creation;
    // BeginInvoke defers this until creation has finished.
    Bang.HandleCreated += delegate { Bang.BeginInvoke((Action)HienDongChon); };
    TrucMoi.TextChanged += delegate { CapNhatOk(); };
    NapBang();
  }

  private void NapBang()
  {
    _ds = _thongKe(BoHang.Checked);
    _dangNap = true;
    Bang.BeginUpdate();
    try
    {
      Bang.Items.Clear();
      Bang.Columns[0].Text = BoHang.Checked ? "Row" : "Column";
      foreach (var d in _ds)
      {
        var item = new ListViewItem(d.So) { Tag = d };
        item.SubItems.Add(BoHangCot.ChuTruc(d.Truc));
        // " <==" marks each entry flagged as the smallest value for that statistic.
        item.SubItems.Add(BoHangCot.ChuTruc(d.KhoangCach) + (d.NhoNhatKhoang ? " <==" : ""));
        item.SubItems.Add(BoHangCot.ChuSaiSo(d.SaiSoTB) + (d.NhoNhatTB ? " <==" : ""));
        item.SubItems.Add(BoHangCot.ChuSaiSo(d.SaiSoMax) + (d.NhoNhatMax ? " <==" : ""));
        Bang.Items.Add(item);
      }
      // The selection is recomputed for every new list, so a previous index never carries over
      // between row and column mode.
      _chon = BoHangCot.TuChon(_ds);
      HienDongChon();
    }
    finally { Bang.EndUpdate(); _dangNap = false; }
    CapNhatOk();
  }

  private void HienDongChon()
  {
    // Skips a -1 or out-of-range index, which includes the case of an empty list.
    if (Bang.IsDisposed || _chon < 0 || _chon >= Bang.Items.Count) return;
    Bang.Items[_chon].Selected = true;
    Bang.Items[_chon].Focused = true;
    if (Bang.IsHandleCreated) Bang.EnsureVisible(_chon);
  }

  private void CapNhatOk()
  {
    DongY.Enabled = _chon >= 0 && HopThuocTinhMap.DocSo(TrucMoi.Text, out _);
  }

  internal (bool boHang, int chiSo, bool lenTrai, double truc) KetQua
  {
    get
    {
      HopThuocTinhMap.DocSo(TrucMoi.Text, out double truc);
      // Yields the entry's ChiSo taken from the item Tag rather than its position in the table, or
      // -1 when nothing is selected.
      int so = _chon >= 0 && _chon < Bang.Items.Count ? ((DongBoHangCot)Bang.Items[_chon].Tag).ChiSo : -1;
      return (BoHang.Checked, so, LenTrai.Checked, truc);
    }
  }
}
