/*
 * Draws a vertical strip in which each pixel row stands for a slice of the image, lit by how many
 * bytes differ there, with a rectangle marking the range being viewed. SetRuns takes the diff runs
 * and the image length and rebuilds per-bucket counts through MapCompare.Buckets. Resizes rebuild
 * only after a short pause. A click maps its Y position to a bucket, moves to the nearest bucket
 * that has a difference, and raises Jump with an offset clamped to the image.
 */
namespace SolbeVel.Map;

// Dải bản đồ chênh: toàn bộ ảnh nén thành n bucket;
// bucket chênh được vẽ sáng theo mật độ. Bấm để nhảy tới offset đầu vùng
// chênh gần nhất.
internal sealed class DiffRibbon : Control {
    private static readonly Color CEdge = Color.FromArgb(20, 32, 25);
    private static readonly Color CView = Color.FromArgb(88, 216, 230);

    private List<(long ofs, int len)> _runs;
    private long _len;
    private int[] _hits;        // mỗi bucket số byte chênh
    private long[] _first;      // offset byte đầu tiên chênh mỗi bucket (-1 = không)
    private long _bucketBytes = 1;
    private long _viewFrom = -1, _viewTo = -1; // khung bản đồ đang xem
    /// <summary>
    /// Each resize restarts this timer, so a drag rebuilds the buckets once, 120 ms after the last
    /// size change.
    /// </summary>
    private readonly System.Windows.Forms.Timer _defer = new() { Interval = 120 };
    public event Action<long> Jump;

    public DiffRibbon() {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Black;
        Cursor = Cursors.Hand;
        _defer.Tick += (_, _) => { _defer.Stop(); Rebuild(); Invalidate(); };
    }

    protected override void Dispose(bool disposing) {
        if (disposing) _defer.Dispose();
        base.Dispose(disposing);
    }

    public void SetRuns(List<(long ofs, int len)> runs, long imageLen) {
        _runs = runs; _len = imageLen;
        Rebuild();
        Invalidate();
    }

    public void SetViewport(long from, long to) {
        if (_viewFrom == from && _viewTo == to) return;
        _viewFrom = from; _viewTo = to;
        Invalidate();
    }

    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        _defer.Stop(); _defer.Start();
    }

    /// <summary>
    /// The bucket count follows the height, clamped to 64..4096: a height of 30 gives 64 buckets,
    /// and a height of 900 gives 900.
    /// </summary>
    private int BucketCount => Math.Max(64, Math.Min(4096, Math.Max(1, Height)));

    private void Rebuild() {
        if (_len <= 0) { _hits = null; _first = null; return; }
        int n = BucketCount;
        (_hits, _first) = MapCompare.Buckets(_runs, _len, n);
        // This gives the rough number of bytes per bucket, which scales brightness; it is at least
        // 1 when the image is shorter than n.
        _bucketBytes = Math.Max(1, _len / n);
    }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.FillRectangle(Brushes.Black, ClientRectangle);
        using (var pen = new Pen(CEdge)) g.DrawLine(pen, 0, 0, 0, Height);
        if (_hits == null || _len <= 0 || Height < 2) return;
        int n = _hits.Length;
        for (int py = 0; py < Height; py++) {
            // When there are more buckets than rows, a row shows its densest bucket: with n=64 and
            // Height=32, row 5 covers buckets 10..11.
            int b1 = (int)((long)py * n / Height);
            int b2 = (int)((long)(py + 1) * n / Height);
            if (b2 <= b1) b2 = b1 + 1;
            int hit = 0;
            for (int k = b1; k < b2 && k < n; k++) if (_hits[k] > hit) hit = _hits[k];
            if (hit == 0) continue;
            double b = MapCompare.Brightness(hit, _bucketBytes);
            using var brush = new SolidBrush(Color.FromArgb(
                (int)(255 * b), (int)(192 * b), (int)(64 * b)));
            g.FillRectangle(brush, 2, py, Math.Max(1, Width - 3), 1);
        }
        // khung vùng đang xem
        if (_viewFrom >= 0 && _viewTo > _viewFrom) {
            // Multiplying before dividing in long keeps the position exact for large offsets.
            int ya = (int)(_viewFrom * Height / _len), yb = (int)(_viewTo * Height / _len);
            if (yb <= ya) yb = ya + 1;
            using var pen = new Pen(CView);
            g.DrawRectangle(pen, 1, ya, Width - 3, Math.Max(2, yb - ya));
        }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (_len <= 0 || Height < 1 || Jump == null) return;
        int n = _hits?.Length ?? 0;
        long ofs;
        if (n > 0) {
            int b = (int)((long)Math.Max(0, Math.Min(Height - 1, e.Y)) * n / Height);
            // bucket trống thì lân cận, rồi mới nội suy cân đối cao
            if (_first[b] < 0)
                for (int d = 1; d < n; d++) {
                    if (b - d >= 0 && _first[b - d] >= 0) { b -= d; break; }
                    if (b + d < n && _first[b + d] >= 0) { b += d; break; }
                }
            // If no bucket has a difference, the offset falls back to the click's proportional
            // position.
            ofs = _first[b] >= 0 ? _first[b] : _len * Math.Max(0, e.Y) / Math.Max(1, Height);
        } else {
            ofs = _len * Math.Max(0, e.Y) / Math.Max(1, Height);
        }
        Jump(Math.Max(0, Math.Min(_len - 1, ofs)));
    }
}
