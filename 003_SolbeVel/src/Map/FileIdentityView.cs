namespace SolbeVel.Map;

/// <summary>
/// The identification of an opened file (<see cref="LoadedImage.Identification"/>) as a table of
/// name, value and where it was found, with the warning above it when the image is not to be
/// trusted. Shown by <see cref="HopNhanDangFile"/> and on the import wizard's "Found Properties" page.
/// </summary>
internal sealed class FileIdentityView : UserControl
{
    internal readonly Label TieuDe, CanhBao;
    internal readonly ListView Bang;

    internal FileIdentityView()
    {
        Dock = DockStyle.Fill; Font = Ui.Body;
        TieuDe = new Label { Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false, Padding = new Padding(0, 0, 0, 4) };
        CanhBao = new Label { Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false, ForeColor = Ui.Danger, Visible = false, Padding = new Padding(0, 0, 0, 4) };
        Bang = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        Bang.Columns.Add("Name", 150); Bang.Columns.Add("Value", 300); Bang.Columns.Add("Evidence", 220);
        // Ctrl+C copies the selected rows (all rows when none is selected) as tab-separated text.
        Bang.KeyDown += (_, e) =>
        {
            if (!e.Control || e.KeyCode != Keys.C || Bang.Items.Count == 0) return;
            var hang = Bang.SelectedItems.Count > 0 ? Bang.SelectedItems.Cast<ListViewItem>() : Bang.Items.Cast<ListViewItem>();
            Clipboard.SetText(string.Join("\r\n", hang.Select(h => string.Join("\t", h.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)))));
            e.Handled = true;
        };
        Controls.Add(Bang); Controls.Add(CanhBao); Controls.Add(TieuDe);
    }

    /// <summary>
    /// Fills the view for <paramref name="anh"/> (nothing listed when null) under the heading
    /// <paramref name="ghiChu"/>, or the file name when that is empty.
    /// </summary>
    internal void Populate(LoadedImage? anh, string ghiChu)
    {
        var nd = anh?.Identification;
        TieuDe.Text = !string.IsNullOrEmpty(ghiChu) ? ghiChu : anh != null ? anh.Label : "No file has been read.";
        CanhBao.Text = nd?.Warning ?? "";
        CanhBao.Visible = CanhBao.Text.Length > 0;
        Bang.BeginUpdate();
        Bang.Items.Clear();
        foreach (var f in nd?.Fields ?? [])
            Bang.Items.Add(new ListViewItem([f.Name, f.Value, f.Evidence]));
        Bang.EndUpdate();
    }
}
