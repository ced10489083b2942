namespace SolbeVel.Map;

/// <summary>Cây danh sách map: thư mục nạp khi mở ra, map ẩn, tên kết quả quét.</summary>
internal sealed partial class MapEditorForm
{
    /// <summary>Tiền tố tên của map do tìm nền (Gen 1) đặt; cây bỏ nó khi hiện.</summary>
    internal const string ScanPrefix = "Scan ";

    /// <summary>Thư mục có nhiều hơn chừng này map thì nạp khi mở ra; cũng là chiều cao tối thiểu (dp) của khung trợ lý.</summary>
    internal const int TRO_LY_RONG = 200;

    /// <summary>Số lần dựng lại cây (kiểm tra).</summary>
    internal int SoLanDungCayChoTest;

    /// <summary>Map bị ẩn khỏi cây: đánh dấu ẩn trong phiên và "Hiding active" đang bật.</summary>
    private bool MapBiAn(OlsMap m) => _anHoatDong && _mapAn.Contains(m);

    /// <summary>Chạy <paramref name="viec"/> trên cây mà chỉ vẽ lại một lần ở cuối.</summary>
    private void TrongMotLanVe(Action viec)
    {
        _tree?.BeginUpdate();
        try { viec(); }
        finally { _tree?.EndUpdate(); }
    }

    /// <summary>Cất các nút con của <paramref name="nut"/> để nạp khi mở ra; một nút chờ giữ dấu mở rộng.</summary>
    private void DeLaiChoNap(TreeNode nut)
    {
        if (nut.Nodes.Count == 0 || _conChoNap.ContainsKey(nut)) return;
        var con = nut.Nodes.Cast<TreeNode>().ToList();
        nut.Nodes.Clear();
        foreach (var c in con) _choCuaNut[c] = nut;
        _conChoNap[nut] = con;
        nut.Nodes.Add(new TreeNode("…"));
    }

    /// <summary>Nút chưa vào cây: nó hoặc một thư mục cha còn chờ nạp.</summary>
    private bool DongChoNap(TreeNode nut)
    {
        for (var x = nut; x != null; x = x.Parent)
            if (_choCuaNut.ContainsKey(x)) return true;
        return false;
    }

    /// <summary>
    /// Nạp các thư mục chờ trên đường tới <paramref name="nut"/>, từ trên xuống, để nút có mặt trong
    /// cây; nút là thư mục đang chờ thì nội dung của nó cũng được nạp.
    /// </summary>
    private void NapDenNut(TreeNode nut)
    {
        var canNap = new Stack<TreeNode>();
        if (_conChoNap.ContainsKey(nut)) canNap.Push(nut);
        for (var x = nut; x != null;)
        {
            if (_choCuaNut.TryGetValue(x, out var cho)) { canNap.Push(cho); x = cho; }
            else x = x.Parent;
        }
        while (canNap.Count > 0)
        {
            var cha = canNap.Pop();
            if (!_conChoNap.Remove(cha, out var con)) continue;
            cha.Nodes.Clear();
            cha.Nodes.AddRange(con.ToArray());
            foreach (var c in con) _choCuaNut.Remove(c);
        }
    }

    /// <summary>Bỏ mọi nút chờ (cây được dựng lại).</summary>
    private void BoChoNap()
    {
        _conChoNap.Clear();
        _choCuaNut.Clear();
    }

    /// <summary>Thư mục có nội dung: nút con trong cây hoặc đang chờ nạp.</summary>
    private bool aqg(TreeNode nut) => nut.Nodes.Count > 0 || _conChoNap.TryGetValue(nut, out var con) && con.Count > 0;
}

/// <summary>Trang của cửa sổ làm việc.</summary>
internal static class PageKind
{
    internal const int Hex = 0;
}
