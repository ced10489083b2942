namespace SolbeVel.Map;

/// <summary>Lưới ký tự để vẽ bitmap nhỏ: mỗi ô giữ một ký hiệu, vẽ bằng điểm, hình chữ nhật, đường thẳng,
/// mẫu chữ và font bitmap, rồi so sánh được hai lưới với nhau.</summary>
internal sealed class Luoi
{
    public readonly int W;
    public readonly int H;
    private readonly char[,] _o;

    public Luoi(int w, int h)
    {
        W = w; H = h;
        _o = new char[w, h];
    }

    public char this[int x, int y] => _o[x, y];

    /// <summary>Điểm đặt ngoài lưới cứ bỏ qua — nét chạy sát mép ảnh thì không được tràn sang pixel khác.</summary>
    public Luoi Diem(int x, int y, char m)
    {
        if (x >= 0 && y >= 0 && x < W && y < H) _o[x, y] = m;
        return this;
    }

    /// <summary>Tô đầy hình chữ nhật rộng w, cao h bắt đầu từ (x, y).</summary>
    public Luoi O(int x, int y, int w, int h, char m)
    {
        for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) Diem(x + i, y + j, m);
        return this;
    }

    /// <summary>Vẽ đường thẳng theo Bresenham, gồm cả hai đầu mút.</summary>
    public Luoi Duong(int x1, int y1, int x2, int y2, char m = 'k')
    {
        // dy is kept negative so a single error term e covers both axes; e.g. from (0,0) to (3,1)
        // e starts at 2.
        int dx = Math.Abs(x2 - x1), sx = x1 < x2 ? 1 : -1;
        int dy = -Math.Abs(y2 - y1), sy = y1 < y2 ? 1 : -1;
        int e = dx + dy;
        for (;;)
        {
            Diem(x1, y1, m);
            if (x1 == x2 && y1 == y2) break;
            int e2 = 2 * e;
            // Both ifs can fire on the same step, which produces a diagonal move.
            if (e2 >= dy) { e += dy; x1 += sx; }
            if (e2 <= dx) { e += dx; y1 += sy; }
        }
        return this;
    }

    /// <summary>Ảnh nối bằng chữ: mỗi chuỗi là một dòng, '.' là khoảng trống, ký hiệu bất kỳ vẽ bằng chính ký hiệu đó.</summary>
    public Luoi Mau(int x, int y, params string[] dong)
    {
        for (int j = 0; j < dong.Length; j++)
            for (int i = 0; i < dong[j].Length; i++)
                if (dong[j][i] != '.') Diem(x + i, y + j, dong[j][i]);
        return this;
    }

    /// <summary>Vẽ chuỗi bằng font bitmap <paramref name="bo"/> ('#' là điểm vẽ): chỉ lấy tối đa soHang hàng bắt đầu
    /// từ hàng tuHang, các ký tự cách nhau cach cột.</summary>
    public Luoi Chu(int x, int y, string s, IReadOnlyDictionary<char, string[]> bo, char m, int cach = 1, int tuHang = 0, int soHang = int.MaxValue)
    {
        foreach (char c in s)
        {
            string[] g = bo[c];
            // The end row is capped by both soHang and the glyph height, e.g. a glyph of 7 rows
            // with tuHang 2 and soHang 3 draws rows 2 to 4; soHang of int.MaxValue is first
            // clamped to g.Length, so adding tuHang cannot overflow.
            for (int j = Math.Min(g.Length, tuHang + Math.Min(soHang, g.Length)), k = tuHang; k < j; k++)
                for (int i = 0; i < g[k].Length; i++)
                    if (g[k][i] == '#') Diem(x + i, y + k - tuHang, m);
            // The advance uses the width of the glyph's first row only, so every row of a glyph is
            // taken to be equally wide; a character not in bo throws on lookup.
            x += g[0].Length + cach;
        }
        return this;
    }

    /// <summary>Hai lưới giống nhau khi cùng kích thước và mọi ô trùng nhau.</summary>
    public bool Giong(Luoi? o)
    {
        if (o == null || o.W != W || o.H != H) return false;
        // Cells that were never set hold '\0' in both grids, so blank areas compare equal.
        for (int j = 0; j < H; j++) for (int i = 0; i < W; i++) if (_o[i, j] != o._o[i, j]) return false;
        return true;
    }

    /// <summary>Bề rộng chuỗi khi vẽ bằng <see cref="Chu"/>, không tính khoảng cách sau ký tự cuối; không âm.</summary>
    public static int RongChu(string s, IReadOnlyDictionary<char, string[]> bo, int cach = 1)
    {
        int r = 0;
        foreach (char c in s) r += bo[c][0].Length + cach;
        // For an empty string r is 0, and 0 minus cach would be negative without the clamp.
        return Math.Max(0, r - cach);
    }
}
