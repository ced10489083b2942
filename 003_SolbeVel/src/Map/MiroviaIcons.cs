/*
 * Builds small pixel icons as Luoi canvases in code. Private helpers start from a 16 by 16 canvas
 * and chain Duong, Mau, Diem, O and Chu calls on it. Composite helpers such as Box, Arrow, Mark
 * and Filter take an existing canvas and add to it, so icons are layered by nesting calls. Draw
 * maps an icon name plus optional arguments to one drawing. Command picks an icon from a menu
 * label by keyword, while ConfigurationPage and ConfigurationButton map fixed labels and fall back
 * to Gear or Command. Status is the one helper that returns a 64 by 16 strip.
 */
namespace SolbeVel.Map;

internal static class MiroviaIcons
{
    /// <summary>
    /// Glyph table passed to Chu. Each entry is five row strings, top to bottom, three columns
    /// wide, where '#' is an inked cell and '.' a blank one. The '.' glyph is one column wide with
    /// only its bottom cell inked. ModeText and Property copy this table and replace some entries
    /// with taller glyphs, so edits here reach those copies only for characters they do not
    /// override.
    /// </summary>
    private static readonly Dictionary<char, string[]> Letters = new Dictionary<char, string[]>
    {
        ['0'] = ["###", "#.#", "#.#", "#.#", "###"],
        ['1'] = [".#.", "##.", ".#.", ".#.", "###"],
        ['2'] = ["###", "..#", "###", "#..", "###"],
        ['3'] = ["###", "..#", ".##", "..#", "###"],
        ['5'] = ["###", "#..", "###", "..#", "###"],
        ['6'] = ["###", "#..", "###", "#.#", "###"],
        ['8'] = ["###", "#.#", "###", "#.#", "###"],
        ['A'] = [".#.", "#.#", "###", "#.#", "#.#"],
        ['B'] = ["##.", "#.#", "##.", "#.#", "##."],
        ['C'] = ["###", "#..", "#..", "#..", "###"],
        ['E'] = ["###", "#..", "##.", "#..", "###"],
        ['F'] = ["###", "#..", "##.", "#..", "#.."],
        ['G'] = ["###", "#..", "#.#", "#.#", "###"],
        ['H'] = ["#.#", "#.#", "###", "#.#", "#.#"],
        ['I'] = ["###", ".#.", ".#.", ".#.", "###"],
        ['L'] = ["#..", "#..", "#..", "#..", "###"],
        ['N'] = ["#.#", "###", "###", "#.#", "#.#"],
        ['O'] = ["###", "#.#", "#.#", "#.#", "###"],
        ['P'] = ["###", "#.#", "###", "#..", "#.."],
        ['R'] = ["##.", "#.#", "##.", "#.#", "#.#"],
        ['S'] = ["###", "#..", "###", "..#", "###"],
        ['T'] = ["###", ".#.", ".#.", ".#.", ".#."],
        ['V'] = ["#.#", "#.#", "#.#", "#.#", ".#."],
        ['X'] = ["#.#", "#.#", ".#.", "#.#", "#.#"],
        ['Y'] = ["#.#", "#.#", ".#.", ".#.", ".#."],
        ['.'] = [".", ".", ".", ".", "#"],
    };

    /// <summary>
    /// Every icon except the Status strip starts from this 16 by 16 canvas, so the helpers below
    /// keep their coordinates between 0 and 15.
    /// </summary>
    private static Luoi New() => new(16, 16);

    /// <summary>
    /// Outlines a w by h rectangle whose top-left cell is (x, y), using four Duong calls. w and h
    /// count cells inclusively, so Box(l, 2, 2, 12, 12) spans columns 2 to 13 and rows 2 to 13. It
    /// returns the chain result, so callers can keep chaining.
    /// </summary>
    private static Luoi Box(Luoi l, int x, int y, int w, int h, char c = 'k') => l
        .Duong(x, y, x + w - 1, y, c).Duong(x, y, x, y + h - 1, c)
        .Duong(x + w - 1, y, x + w - 1, y + h - 1, c).Duong(x, y + h - 1, x + w - 1, y + h - 1, c);

    /// <summary>
    /// The diagonal from (9, 2) to (12, 5) and the two short lines meeting at (9, 5) form the
    /// folded top-right corner of the page outline.
    /// </summary>
    private static Luoi Page() => New().Duong(3, 2, 9, 2).Duong(3, 2, 3, 13).Duong(3, 13, 12, 13).Duong(12, 5, 12, 13)
        .Duong(9, 2, 12, 5).Duong(9, 2, 9, 5).Duong(9, 5, 12, 5);

    private static Luoi Folder() => New().Duong(2, 4, 6, 4).Duong(6, 4, 8, 6).Duong(8, 6, 13, 6).Duong(2, 4, 2, 12)
        .Duong(2, 12, 12, 12).Duong(12, 12, 14, 8).Duong(4, 8, 14, 8, 'N').Duong(4, 8, 2, 12, 'N');

    /// <summary>
    /// A 12 by 12 box with two 'g' lines each way at 6 and 10. These lines run only from 3 to 12,
    /// so they stay inside the border.
    /// </summary>
    private static Luoi Grid() => Box(New(), 2, 2, 12, 12).Duong(6, 3, 6, 12, 'g').Duong(10, 3, 10, 12, 'g').Duong(3, 6, 12, 6, 'g').Duong(3, 10, 12, 10, 'g');

    private static Luoi Chart() => New().Duong(2, 2, 2, 13).Duong(2, 13, 13, 13).Duong(3, 11, 6, 7, 'N').Duong(6, 7, 9, 9, 'N').Duong(9, 9, 13, 3, 'N');

    private static Luoi Cube() => New().Duong(2, 5, 7, 2).Duong(7, 2, 13, 5).Duong(13, 5, 8, 8, 'N').Duong(8, 8, 2, 5, 'N')
        .Duong(2, 5, 2, 10).Duong(2, 10, 8, 14).Duong(8, 14, 13, 10).Duong(13, 10, 13, 5).Duong(8, 8, 8, 14, 'N');

    private static Luoi Search() => New().Mau(1, 1,
        "..kkkk..", ".kk..kk.", "kk....kk", "k......k", "k......k", "kk....kk", ".kk..kk.", "..kkkk..")
        .Duong(8, 8, 13, 13, 'N').Duong(9, 8, 14, 13, 'N');

    /// <summary>
    /// Draws a solid triangle out of vertical lines, pointing right when right is set and left
    /// otherwise. end adds one more call at the flat side.
    /// </summary>
    private static Luoi Navigation(bool right, bool end = false)
    {
        var l = New();
        // Each pass draws one vertical line. Pointing right, i = 0 gives column 4 spanning rows 2
        // to 14, and i = 6 gives column 10 covering only row 8, so the spans narrow to a tip.
        // Pointing left, the columns run from 11 down to 5, mirroring this.
        for (var i = 0; i < 7; i++)
        {
            l.Duong(right ? 4 + i : 11 - i, 2 + i, right ? 4 + i : 11 - i, 14 - i, 'u');
        }
        // With end set, one O call is made at column 13 when pointing right or column 1 otherwise,
        // with size arguments 2 and 13. Without end, the canvas is returned unchanged.
        return end ? l.O(right ? 13 : 1, 2, 2, 13, 'u') : l;
    }

    private static Luoi Checksum() => New().Mau(1, 2,
        "uuuuuuuuu", "uu.....uu", ".uu......", "..uu.....", "...uu....", "..uu.....", ".uu......", "uu.....uu", "uuuuuuuuu")
        .Duong(8, 12, 10, 14, 'v').Duong(10, 14, 14, 9, 'v').Duong(8, 11, 10, 13, 'v').Duong(10, 13, 14, 8, 'v');

    private static Luoi Gear() => New().Mau(2, 2,
        "....kk......", ".k..kk..k...", "..kkkkkk....", "..k....k....", "kkk.NN.kkk..", "kkk.NN.kkk..", "..k....k....", "..kkkkkk....", ".k..kk..k...", "....kk......");

    private static Luoi Flag() => New().Duong(3, 2, 3, 13).Duong(3, 2, 12, 2, 'N').Duong(12, 2, 10, 5, 'N').Duong(10, 5, 12, 8, 'N').Duong(12, 8, 3, 8, 'N');

    private static Luoi Note() => Box(New(), 2, 3, 12, 9)
        .Duong(5, 12, 3, 14).Duong(4, 6, 11, 6, 'N').Duong(4, 9, 9, 9, 'N');

    /// <summary>
    /// Draws a horizontal arrow on row y. The shaft runs from s to the tip t, and two strokes run
    /// to the tip from column h, three rows above and three rows below y. Pointing right gives a
    /// shaft from 4 to 13 with the head starting at column 10; pointing left gives 11 to 2 with the
    /// head at column 5. Callers pass y from 4 to 12, which keeps y - 3 and y + 3 on the canvas.
    /// </summary>
    private static Luoi Arrow(Luoi l, bool right, int y = 8, char c = 'N')
    {
        var t = right ? 13 : 2;
        var s = right ? 4 : 11;
        var h = right ? 10 : 5;
        return l.Duong(s, y, t, y, c).Duong(h, y - 3, t, y, c).Duong(t, y, h, y + 3, c);
    }

    /// <summary>
    /// Adds a small badge over an existing icon. Every badge below stays within columns 9 to 15 and
    /// rows 8 to 14. An unknown mark string throws ArgumentOutOfRangeException, so each new badge
    /// needs its own case here.
    /// </summary>
    private static Luoi Mark(Luoi l, string mark)
    {
        // Runs with '\0' over the 7 by 8 block starting at (9, 8), which is the area the badges
        // use. It comes before the badge strokes so that they are issued after it.
        l.O(9, 8, 7, 8, '\0');
        return mark switch
        {
            "+" => l.Duong(10, 11, 14, 11, 'N').Duong(12, 9, 12, 13, 'N'),
            "-" => l.Duong(10, 11, 14, 11, 'N'),
            "x" => l.Duong(10, 9, 14, 13, 'r').Duong(14, 9, 10, 13, 'r'),
            "check" => l.Duong(9, 11, 11, 13, 'N').Duong(11, 13, 15, 8, 'N'),
            "search" => l.Mau(9, 8, ".NNN.", "N...N", "N...N", ".NNN.").Duong(13, 12, 15, 14, 'N'),
            "next" => l.Duong(10, 11, 15, 11, 'N').Duong(12, 8, 15, 11, 'N').Duong(15, 11, 12, 14, 'N'),
            "prev" => l.Duong(9, 11, 14, 11, 'N').Duong(12, 8, 9, 11, 'N').Duong(9, 11, 12, 14, 'N'),
            "edit" => l.Duong(10, 13, 14, 9, 'N').Duong(11, 14, 15, 10, 'N').Diem(9, 14, 'N'),
            "flag" => l.Duong(10, 9, 10, 14, 'N').Duong(10, 9, 14, 9, 'N').Duong(14, 9, 14, 11, 'N').Duong(14, 11, 10, 11, 'N'),
            _ => throw new ArgumentOutOfRangeException(nameof(mark), mark, "Unknown icon badge"),
        };
    }

    /// <summary>
    /// Renders text in the 3 by 5 Letters glyphs, starting at column 2, row 4.
    /// </summary>
    private static Luoi Text(string text, char color = 'N') => New().Chu(2, 4, text, Letters, color);
    /// <summary>
    /// Draws text with taller glyphs. It copies Letters and swaps 1, 2, 3, 5, 6, 8, F, L and '.'
    /// for seven-row versions, four columns wide except '.'. The copy is made on every call, so the
    /// shared Letters table is never changed.
    /// </summary>
    private static Luoi ModeText(string text)
    {
        var large = new Dictionary<char, string[]>(Letters);
        large['1'] = [".#..", "##..", ".#..", ".#..", ".#..", ".#..", "###."];
        large['2'] = [".##.", "#..#", "...#", "..#.", ".#..", "#...", "####"];
        large['3'] = ["###.", "...#", "...#", ".##.", "...#", "...#", "###."];
        large['5'] = ["####", "#...", "#...", "###.", "...#", "...#", "###."];
        large['6'] = [".##.", "#...", "#...", "###.", "#..#", "#..#", ".##."];
        large['8'] = [".##.", "#..#", "#..#", ".##.", "#..#", "#..#", ".##."];
        large['F'] = ["####", "#...", "#...", "###.", "#...", "#...", "#..."];
        large['L'] = ["#...", "#...", "#...", "#...", "#...", "#...", "####"];
        large['.'] = [".", ".", ".", ".", ".", ".", "#"];
        // The start column is (16 - width) / 2, using the width RongChu reports for this table,
        // with integer division. A reported width of 9 gives column 3.
        return New().Chu((16 - Luoi.RongChu(text, large)) / 2, 4, text, large, 'u');
    }
    private static Luoi Delta() => New().Duong(7, 2, 2, 12, 'N').Duong(7, 2, 13, 12, 'N').Duong(2, 12, 13, 12, 'N');
    private static Luoi Save() => Box(New(), 2, 2, 12, 12)
        .Duong(5, 2, 5, 6, 'N').Duong(5, 6, 10, 6, 'N').Duong(10, 6, 10, 2, 'N').Duong(5, 13, 5, 9).Duong(5, 9, 11, 9).Duong(11, 9, 11, 13);
    /// <summary>
    /// Marks an icon as a filter variant by adding a 'g' line along row 13 and a point at (7, 14)
    /// to the canvas it is given.
    /// </summary>
    private static Luoi Filter(Luoi l) => l.Duong(2, 13, 12, 13, 'g').Diem(7, 14, 'N');

    /// <summary>
    /// Looks up an icon by name. args carries per-icon options, and the type each name expects
    /// differs; direct casts such as (string)args[1] or (char)args[0] throw if the argument is the
    /// wrong type or missing. A name with no case reaches the ArgumentOutOfRangeException at the
    /// end.
    /// </summary>
    internal static Luoi Draw(string name, params object[] args)
    {
        // On is true only when the first argument is the boolean true; a missing or non-bool
        // argument counts as false. Number returns the first argument when it is an int, and 0
        // otherwise.
        bool On() => args.Length != 0 && args[0] is bool on && on;
        int Number() => args.Length != 0 && args[0] is int number ? number : 0;

        switch (name)
        {
            case "Mo": return Folder();
            case "KinhLup": case "Tim": return Search();
            case "BanhRang": case "CauHinh": return Gear();
            case "ThuocTinhVersion": return Property("V");
            case "CayMapSelection": return New().Duong(3, 3, 3, 12).Duong(3, 5, 7, 5).Duong(3, 11, 7, 11)
                .O(8, 3, 5, 4, 'N').O(8, 9, 5, 4, 'N');
            case "LocBitBat":
                // 1 selects "8" and 2 selects "16". Every other value selects "32", including 0
                // when no argument is passed.
                var bits = Number() == 1 ? "8" : Number() == 2 ? "16" : "32";
                return Filter(Text(bits, 'N'));
            case "LocCoBat":
                var grid = Grid();
                // The O size arguments grow with the number: 0 or 1 gives 3 by 3, 2 gives 7 by 3,
                // and 3 or more gives 7 by 7.
                return Filter(grid.O(3, 3, Number() >= 2 ? 7 : 3, Number() >= 3 ? 7 : 3, 'N'));
            case "DoRong":
                {
                    // Needs a string in args[1]. "Fl." is changed to "FL." because the glyph
                    // tables have only upper-case letter keys.
                    var size = (string)args[1] == "Fl." ? "FL." : (string)args[1];
                    var l = ModeText(size);
                    // Four 2 by 2 O calls sit at columns 2, 5, 8 and 11 on row 1. The first
                    // Number() of them get 'N' and the rest get 'g', so a number of 2 gives two
                    // 'N' and two 'g'.
                    for (var i = 0; i < 4; i++)
                    {
                        l.O(2 + i * 3, 1, 2, 2, i < Number() ? 'N' : 'g');
                    }
                    return l;
                }
            case "ThuTuByte":
                // On changes the text from "LH" to "HL" and moves the point on row 11 from column
                // 12 to column 2.
                return Text(On() ? "HL" : "LH", 'N').Duong(2, 12, 12, 12, 'g')
                    .Diem(On() ? 2 : 12, 11, 'N');
            case "NoiDiemToMat": return On() ? Cube().Duong(3, 7, 12, 7, 'N') : Chart().Duong(4, 12, 12, 12, 'N');
            case "DuongPhu": return On() ? Cube().Duong(5, 4, 10, 12, 'g') : Chart().Duong(3, 5, 12, 5, 'g');
            case "MoVersion": return Mark(Folder(), "check");
            case "Chep": return Box(Page(), 1, 5, 8, 10, 'N');
            case "Dan": return Box(New(), 3, 3, 10, 11).O(6, 2, 4, 3, 'N').Duong(5, 8, 10, 8, 'g').Duong(5, 11, 10, 11, 'g');
            case "Cat": return New().Mau(2, 9, ".kk...kk.", "k..k.k..k", ".kk...kk.").Duong(5, 9, 12, 2, 'N').Duong(9, 9, 3, 2, 'N');
            case "Xoa": return New().Duong(4, 3, 12, 11, 'r').Duong(12, 3, 4, 11, 'r');
            case "TongKiem": return Checksum();
            case "KyHexdump": return Text("FF", 'N').Duong(2, 12, 13, 12, 'g');
            case "CoDau": return New().Duong(2, 5, 6, 5, 'N').Duong(4, 3, 4, 7, 'N').Duong(7, 12, 12, 2).Duong(10, 11, 14, 11, 'N');
            case "CoMau": return New().O(3, 2, 10, 3, 'g').O(3, 6, 10, 3, 'N').O(3, 10, 10, 3, 'k');
            case "TongQuan": return Grid().O(3, 3, 3, 3, 'N').O(11, 11, 2, 2, 'N');
            case "ChucNang": return Command((string)args[0]);
            case "PhanTram": return New().Mau(2, 2,
                "NN.........", "NN.........", "........N..", ".......N...", "......N....",
                ".....N.....", "....N......", "...N.......", "..N........", ".........NN", ".........NN");
            case "TruMot": return Mark(Page(), "-");
            case "LocDoi": return Filter(Delta());
            case "LocDau": return Filter(Flag());
            case "DauMoc": return Flag();
            case "GhiChu": return Note();
            case "LocBit": return Filter(Text("8", 'g'));
            case "TabLat": return New().Duong(2, 13, 13, 13)
                .Duong(2, 10, 6, 6, 'N').Duong(6, 6, 9, 8, 'N').Duong(9, 8, 13, 3, 'N')
                .Duong(2, 12, 6, 9, 'N').Duong(6, 9, 9, 11, 'N').Duong(9, 11, 13, 7, 'N');
            case "OrgOrg": return Text("O", 'N').Duong(6, 13, 10, 2, 'g').Chu(11, 7, "O", Letters, 'N');
            case "Delta": return Delta();
            case "CoSo": return ModeText((string)args[0]).Duong(2, 12, 13, 12, 'g');
            // A right-pointing arrow on row 4 and a left-pointing one on row 11, with a 'g' line
            // between them on row 7.
            case "HoanDuong": return Arrow(Arrow(New(), true, 4, 'N'), false, 11, 'N').Duong(3, 7, 12, 7, 'g');
            case "TimVungChon": return Mark(Grid(), "search");
            case "TaiVungChon": return Arrow(Grid(), false, 8, 'N');
            case "LuuVungChon": return Mark(Grid(), "check");
            // On selects the right edge: a vertical line at column 13 and an arrow pointing right.
            // Otherwise it uses column 2 and an arrow pointing left, both on Arrow's default row
            // 8.
            case "MocVungChon": var rec = Grid(); var col = On() ? 13 : 2; return Arrow(rec.Duong(col, 2, On() ? 13 : 2, 13, 'N'), On());
            case "Luu": return Save();
            case "TrangMoi": return Mark(Page(), "+");
            case "XemTruoc": return Mark(Page(), "search");
            case "TabText": return Grid();
            case "ThongTin": return Box(New(), 2, 2, 12, 12).Diem(7, 4, 'N').Duong(7, 7, 7, 11, 'N').Duong(6, 11, 9, 11, 'N');
            case "VePlugin": return New().Duong(5, 2, 5, 5, 'N').Duong(10, 2, 10, 5, 'N').Duong(3, 5, 12, 5).Duong(3, 5, 3, 9)
                .Duong(12, 5, 12, 9).Duong(3, 9, 7, 12).Duong(12, 9, 7, 12).Duong(7, 12, 7, 14, 'N');
            case "OSuaTaiCho": return Mark(Grid(), "edit");
            case "TroLyAI": return Box(New(), 1, 2, 14, 9).O(4, 5, 2, 2, 'N').O(7, 5, 2, 2, 'N').O(10, 5, 2, 2, 'N')
                .Duong(4, 11, 3, 13).Duong(5, 11, 4, 12);
            case "ThuocTinh": return Property("F");
            case "Tab2d": return Chart();
            case "Tab3d": return Cube();
            case "LocBitHex": return Filter(Text("FF", 'N'));
            case "LocTruong": return Filter(Text("F", 'N'));
            case "HoanTac": return Arrow(New().Duong(4, 5, 11, 5).Duong(11, 5, 13, 7).Duong(13, 7, 13, 12), On(), 5, 'N');
            // On selects the "+" badge; otherwise the "-" badge is used.
            case "PhongTo": var z = Search(); return Mark(z, On() ? "+" : "-");
            case "BongDen": return New().Mau(4, 2, ".kkkkkk.", "k......k", "k......k", "k......k", ".k....k.",
                "..k..k..", "..k..k..", "..kkkk..").Duong(6, 12, 9, 12, 'N').Duong(7, 14, 8, 14, 'N');
            case "KichBan": return Page().Duong(5, 7, 7, 9, 'N').Duong(7, 9, 5, 11, 'N').Duong(8, 11, 10, 11, 'N');
            case "Org": return Text("ORG", 'N');
            case "GuiMail": return Box(New(), 2, 4, 12, 8).Duong(2, 4, 8, 9, 'N').Duong(8, 9, 13, 4, 'N');
            case "Moc": return Grid().Duong(7, 1, 7, 14, 'N').Duong(1, 7, 14, 7, 'N');
            case "ChonClient": return New().Mau(5, 2, ".kkk.", "k...k", "k...k", ".kkk.")
                .Duong(3, 9, 5, 7, 'N').Duong(5, 7, 10, 7, 'N').Duong(10, 7, 12, 9, 'N').Duong(3, 9, 3, 13, 'N').Duong(3, 13, 12, 13, 'N').Duong(12, 13, 12, 9, 'N');
            case "NhapFile": return Arrow(Page(), false);
            case "XuatFile": return Arrow(Page(), true);
            case "TamGiac": return Navigation(On(), false);
            case "TamGiacDoi": return Navigation(On(), true);
            case "MayTinh": return Box(New(), 3, 2, 10, 12).Duong(5, 5, 10, 5, 'N').O(5, 8, 2, 2, 'N').O(9, 8, 2, 2, 'N')
                .Diem(5, 11, 'k').Diem(9, 11, 'k');
            case "ConnectCo": return Flag();
            case "ConnectCuaSo": return Box(New(), 2, 2, 12, 12).Duong(3, 5, 12, 5, 'N');
            case "KetNoiCuaSo": return Box(Box(New(), 1, 2, 7, 9), 8, 5, 7, 9).Duong(5, 8, 10, 8, 'N');
            // args[0] must be a BenPhai value, and RightSide chooses the drawing from it.
            case "BenPhaiHinh": return RightSide((BenPhai)args[0]);
            case "ConnectGiaTri": return On() ? Box(Text("11", 'N'), 1, 1, 14, 13, 'N') : Text("11", 'N');
            // With On, the stroke ends sit on row 6 and the meeting point on row 12. Without it,
            // the ends are on row 9 and the meeting point on row 3.
            case "ConnectTamGiac":
                var ao = On() ? 12 : 3;
                var ay = On() ? 6 : 9;
                var amin = New().Duong(3, ay, 8, ao, 'N').Duong(8, ao, 13, ay, 'N');
                // args[1] must be a bool. When true, a full-width line is added on the side away
                // from the meeting point: row 2 with On, row 13 without it.
                return ((bool)args[1])
                    ? amin.Duong(3, On() ? 2 : 13, 13, On() ? 2 : 13)
                    : amin;
            case "ConnectDongChu": return New().Duong(2, 3, 13, 3).Duong(2, 7, 10, 7, 'N').Duong(2, 11, 12, 11);
            case "ConnectTamDung": return New().O(4, 3, 2, 10, 'N').O(10, 3, 2, 10, 'N');
            case "ChonManHinh": return Grid().O(3, 3, 10, 10, 'N');
            case "ConnectKhoi": return On() ? Box(New().O(5, 5, 6, 5, 'N'), 1, 1, 14, 13, 'N') : New().O(3, 4, 10, 7, 'N');
            case "ChonO": return Grid().O(7, 7, 3, 3, 'N');
            // args[0] must be a char. The zero char gives the plain Grid, and any other char is
            // drawn by Property, which picks its colour argument from that letter.
            case "ConnectBang": return (char)args[0] == 0 ? Grid() : Property(((char)args[0]).ToString());
            case "ConnectMuiTen": return Arrow(New(), On());
            case "DaoChonManHinh": return Grid().O(3, 3, 3, 3, 'N').O(11, 3, 2, 3, 'N').O(3, 11, 3, 2, 'N').O(11, 11, 2, 2, 'N');
            case "XemTruocIn": return Box(New(), 2, 5, 12, 7).Duong(5, 2, 11, 2, 'N').Duong(5, 2, 5, 5, 'N')
                .Duong(11, 2, 11, 5, 'N').O(5, 9, 7, 5, 'k').Duong(6, 11, 10, 11, 'N');
            case "SachTroGiup": return Help();
            case "TroGiupDay": return Help().Duong(2, 12, 5, 9);
            case "VersionGoc": return Mark(Page(), "check");
            case "ThuocTinhDuAn": return Property("P");
            case "VersionSua": return Mark(Page(), "edit");
            case "DoiTheoSua": return Mark(Page().Duong(5, 7, 8, 7, 'N'), "+");
            case "DoiTuyetDoi": return Page().Duong(5, 8, 10, 8, 'N').Duong(5, 10, 10, 10, 'N');
            case "DoiTuongDoi": return Mark(Page().Diem(6, 7, 'N'), "edit");
            case "CongMot": return Mark(Page(), "+");
            case "LocDoiCo": return Mark(Filter(Delta()), "check");
            case "LocDauCo": return Mark(Filter(Flag()), "check");
            case "LocCo": return Filter(Grid());
            case "DauMocDi": return Mark(Flag(), On() ? "next" : "prev");
            case "NhanMot": return Text("X1", 'N');
            case "ChonHang": return Grid().O(3, 7, 10, 3, 'N');
            case "ChonCot": return Grid().O(7, 3, 3, 10, 'N');
            case "XoaChuThich": return Mark(Note(), "x");
            case "TimTrung": return Mark(Box(Page(), 1, 5, 8, 10, 'N'), "search");
            case "CapNhatDuAn": return Mark(Folder(), "next");
            case "CapNhatDangKy": return Mark(Page().Duong(5, 6, 9, 6, 'N'), "check");
            case "TimDuAnGiong": return Mark(Folder(), "search");
            case "DongBoMayKhac": return Mark(Box(New(), 2, 2, 11, 8).Duong(4, 12, 10, 12), "next");
            case "DongBoConTro": return Arrow(Arrow(New(), true, 4, 'N'), false, 12, 'N');
            case "LocNoiDung": return Filter(New().Duong(2, 3, 12, 3).Duong(2, 6, 9, 6, 'N').Duong(2, 9, 11, 9));
            case "LocTrung": return Filter(Box(Box(New(), 2, 2, 8, 8), 6, 5, 8, 8, 'N'));
            case "LocTrungAn": return Mark(Filter(Box(Box(New(), 2, 2, 8, 8), 6, 5, 8, 8, 'N')), "x");
            case "LocTrungChi": return Mark(Filter(Box(Box(New(), 2, 2, 8, 8), 6, 5, 8, 8, 'N')), "check");
            case "TimChecksumOnline": return Mark(Checksum(), "search");
            // The only case that builds the wide strip; see Status.
            case "BaTrangThaiCs": return Status();
            case "GiaiPhap": return Mark(Gear(), "check");
            case "LocDoiKhong": return Mark(Filter(Delta()), "x");
            case "LocDauKhong": return Mark(Filter(Flag()), "x");
            case "LocDauKhongGhiChu": return Mark(Filter(Note()), "x");
            case "DoMap": return Mark(Grid(), "search").Diem(4, 4, 'N');
            case "DiToi": return Arrow(Page(), true);
            case "ChuThichDi": return Mark(Note(), On() ? "next" : "prev");
            case "LocDauGhiChu": return Filter(Note());
            case "ToiUuDai": return New().Duong(2, 3, 6, 7, 'N').Duong(6, 7, 2, 11, 'N').Duong(13, 3, 9, 7, 'N').Duong(9, 7, 13, 11, 'N')
                .Duong(7, 2, 7, 13);
            case "DanhDauMap": return Mark(Grid(), "flag");
            case "NhapThayDoi": return Mark(Arrow(Page(), false), "edit");
            case "ChonRaMap": return Mark(Grid(), "next");
            case "NenBitmap": return Grid().O(3, 3, 3, 3, 'N').O(11, 11, 2, 2, 'N');
            case "Ti11": return Box(New(), 1, 3, 14, 10).Chu(3, 5, "1", Letters, 'N').Diem(7, 6, 'k').Diem(7, 8, 'k').Chu(10, 5, "1", Letters, 'N');
            case "HoTroChonMap": return Mark(Grid(), "+");
            case "ChuAb": return Text("AB", 'N');
            case "HoSoTruc": return Chart().Duong(3, 8, 12, 8, 'g');
            case "BangKhacBiet": return Box(New(), 1, 2, 14, 12).Duong(7, 3, 7, 12, 'g').O(3, 4, 3, 2, 'u').O(9, 4, 3, 2, 'u').O(3, 8, 3, 2, 'z').O(9, 8, 3, 2, 'v');
            case "ManHinhCoDien": return Box(New(), 1, 2, 14, 10).O(2, 3, 12, 8, 'k').Duong(4, 5, 6, 5, 'N').Duong(8, 5, 11, 5, 'N')
                .Duong(4, 8, 7, 8, 'N').Duong(9, 8, 11, 8, 'N').Duong(7, 12, 8, 12).Duong(5, 13, 10, 13);
        }
        throw new ArgumentOutOfRangeException(nameof(name), name, "MIROVIA icon has no artwork");
    }

    /// <summary>
    /// Double-framed letter: a 14 by 13 box at (1, 1) with a 12 by 11 box inside it at (2, 2), then
    /// the letter centred the same way as in ModeText. The colour argument is 'v' for "P", 'z' for
    /// "V" and 'u' for anything else, and it is used for both frames and the letter. Only F, P and
    /// V are replaced by 5 by 7 bold glyphs in a per-call copy. Other letters, such as the "I" that
    /// Command asks for, keep the 3 by 5 Letters glyph.
    /// </summary>
    private static Luoi Property(string letter)
    {
        var color = letter == "P" ? 'v' : letter == "V" ? 'z' : 'u';
        var bold = new Dictionary<char, string[]>(Letters);
        bold['F'] = ["#####", "#....", "#....", "####.", "#....", "#....", "#...."];
        bold['P'] = ["####.", "#...#", "#...#", "####.", "#....", "#....", "#...."];
        bold['V'] = ["#...#", "#...#", "#...#", ".#.#.", ".#.#.", "..#..", "..#.."];
        return Box(Box(New(), 1, 1, 14, 13, color), 2, 2, 12, 11, color).Chu((16 - Luoi.RongChu(letter, bold)) / 2, 4, letter, bold, color);
    }
    private static Luoi Help() => Box(New(), 2, 2, 12, 12).Mau(5, 4,
        ".NNN.", "N...N", "....N", "..NN.", "..N..", ".....", "..N..");

    /// <summary>
    /// A box split by a 'g' divider at column 7. None leaves it bare, Bar adds three lines of
    /// different lengths, and Ascii adds an "A". Any other value adds both a line on row 5 and an
    /// "A" on row 8.
    /// </summary>
    private static Luoi RightSide(BenPhai mode)
    {
        var l = Box(New(), 1, 2, 14, 12).Duong(7, 3, 7, 12, 'g');
        return mode switch
        {
            BenPhai.None => l,
            BenPhai.Bar => l.Duong(9, 5, 12, 5, 'N').Duong(9, 8, 13, 8, 'N').Duong(9, 11, 11, 11, 'N'),
            BenPhai.Ascii => l.Chu(9, 6, "A", Letters, 'N'),
            _ => l.Duong(9, 5, 12, 5, 'N').Chu(9, 8, "A", Letters, 'N')
        };
    }

    /// <summary>
    /// Puts three 16 by 16 icons side by side on a 64 by 16 canvas at x offsets 0, 22 and 44 (i *
    /// 22), leaving six empty columns between them. Each nonzero cell of a source icon becomes one
    /// Diem in 'q', so the strip uses a single code whatever the sources used. The last icon ends
    /// at column 59.
    /// </summary>
    private static Luoi Status()
    {
        var l = new Luoi(64, 16);
        // Neither Draw call here leads back to Status, so the call through Draw does not recurse.
        var parts = new[] { Draw("TongKiem"), Gear(), Draw("DongBoConTro") };
        for (var i = 0; i < parts.Length; i++)
        {
            for (var y = 0; y < 16; y++)
            {
                for (var x = 0; x < 16; x++)
                {
                    if (parts[i][x, y] != 0)
                    {
                        l.Diem(i * 22 + x, y, 'q');
                    }
                }
            }
        }
        return l;
    }

    /// <summary>
    /// Chooses an icon for a menu label by keyword. The label is normalised first, then the tests
    /// run in order and the first match wins, so more specific keywords must stay above broader
    /// ones. A label that matches nothing, including null, gets the three-line default at the end.
    /// </summary>
    internal static Luoi Command(string label)
    {
        // Null becomes empty, every '&' is removed, everything from the first tab on is dropped,
        // and the rest is lower-cased. For example, "&Save selection\tCtrl+S" becomes "save
        // selection".
        var text = (label ?? "").Replace("&", "").Split('\t')[0].ToLowerInvariant();
        if (text.Contains("help")) return Help();
        if (text.Contains("map language") || text == "name") return Text("AB");
        if (text == "projects" || text.Contains("folder")) return Folder();
        if (text == "columns" || text == "column") return Draw("ChonCot");
        if (text == "rows" || text == "row") return Draw("ChonHang");
        if (text == "filter") return New().Duong(2, 3, 13, 3).Duong(2, 3, 6, 8, 'N')
            .Duong(13, 3, 9, 8, 'N').Duong(6, 8, 6, 13, 'N').Duong(9, 8, 9, 11, 'N').Duong(9, 11, 6, 13, 'N');
        if (text == "address") return Draw("DiToi");
        if (text == "size") return Draw("LocCo");
        if (text == "scale of 1:1") return Draw("Ti11");
        if (text == "id") return Property("I");
        if (text == "parallel group") return Draw("KetNoiCuaSo");
        if (text == "value") return Text("8");
        if (text.Contains("edit directly")) return Draw("OSuaTaiCho");
        if (text.Contains("3d")) return Cube();
        if (text.Contains("2d") || text.Contains("profile")) return Chart();
        if (text.Contains("checksum")) return Draw("TongKiem");
        if (text.Contains("exit")) return Arrow(Box(New(), 2, 2, 8, 12), true);
        if (text.Contains("advanced")) return New().Duong(2, 4, 13, 4).Duong(2, 11, 13, 11).O(5, 2, 2, 5, 'N').O(10, 9, 2, 5, 'N');
        // This test comes before the separate "export" and "import" tests, so a label containing
        // both words gets the two-way arrow icon rather than either file arrow.
        if (text.Contains("export") && text.Contains("import")) return Draw("DongBoConTro");
        if (text.Contains("plug-in") || text.Contains("plugin")) return Draw("VePlugin");
        if (text.Contains("propert")) return Property(text.Contains("project") ? "P" : text.Contains("version") ? "V" : "F");
        if (text.Contains("undo")) return Draw("HoanTac", false);
        if (text.Contains("redo")) return Draw("HoanTac", true);
        if (text.Contains("copy")) return Draw("Chep");
        if (text.Contains("paste")) return Draw("Dan");
        if (text.Contains("cut")) return Draw("Cat");
        if (text.Contains("replace")) return Mark(Search(), "edit");
        if (text.Contains("similar")) return Draw("TimDuAnGiong");
        // This test sits above the search test, so "find duplicates" gives the duplicate icon
        // rather than the plain magnifier.
        if (text.Contains("duplicate")) return Draw("TimTrung");
        // Search labels that also mention "selection" get the grid with a search badge.
        if (text.Contains("search") || text.Contains("find")) return text.Contains("selection") ? Draw("TimVungChon") : Search();
        if (text.Contains("export")) return Draw("XuatFile");
        if (text.Contains("import")) return text.Contains("change") ? Draw("NhapThayDoi") : Draw("NhapFile");
        if (text.Contains("save")) return text.Contains("selection") ? Draw("LuuVungChon") : Save();
        // "delete comment" gives XoaChuThich because it also contains "comment". Labels with
        // close, delete or remove but no comment get the plain Xoa cross.
        if (text.Contains("close") || text.Contains("delete") || text.Contains("remove")) return text.Contains("comment") ? Draw("XoaChuThich") : Draw("Xoa");
        // "new map" gives HoTroChonMap. Other labels with new or create get a page with a "+"
        // badge.
        if (text.Contains("new") || text.Contains("create")) return text.Contains("map") ? Draw("HoTroChonMap") : Draw("TrangMoi");
        if (text.Contains("open") || text.Contains("file")) return text.Contains("version") ? Draw("MoVersion") : Folder();
        if (text.Contains("version") || text.Contains("original")) return Draw("VersionGoc");
        if (text.Contains("marker")) return Flag();
        if (text.Contains("comment") || text.Contains("note")) return Note();
        if (text.Contains("differences")) return Draw("BangKhacBiet");
        if (text.Contains("select")) return Grid().O(7, 7, 3, 3, 'N');
        if (text.Contains("axis")) return Chart();
        // This broad "map" test comes after the map-related checks above, such as "new map" and
        // "select", so those labels keep their own icons.
        if (text.Contains("map")) return Grid();
        if (text.Contains("config") || text.Contains("option") || text.Contains("hardware")) return Gear();
        if (text.Contains("help")) return Help();
        if (text.Contains("about") || text.Contains("info")) return Draw("ThongTin");
        if (text.Contains("print")) return Draw("XemTruocIn");
        if (text.Contains("preview")) return Draw("XemTruoc");
        if (text.Contains("script")) return Draw("KichBan");
        if (text.Contains("language")) return Text("AB");
        if (text.Contains("zoom")) return Search();
        if (text.Contains("tile")) return Box(Box(New(), 2, 2, 12, 6), 2, 9, 12, 5, 'N');
        if (text.Contains("cascade")) return Box(Box(New(), 2, 2, 9, 9), 5, 5, 9, 9, 'N');
        if (text.Contains("window")) return Box(New(), 2, 2, 12, 12).Duong(3, 5, 12, 5, 'N');
        // Fallback for every unmatched label, including an empty one.
        return New().Duong(3, 3, 13, 3).Duong(3, 7, 10, 7, 'N').Duong(3, 11, 12, 11);
    }

    /// <summary>
    /// Maps a configuration page title to its icon by exact, case-sensitive match. Any other title,
    /// including null, falls to the discard arm and gets Gear.
    /// </summary>
    internal static Luoi ConfigurationPage(string name) =>
        name switch
        {
            "Search" => Search(),
            "Colours" => Draw("CoMau"),
            "View" => Draw("TongQuan"),
            "Hexdump" => Draw("KyHexdump"),
            "Text-Mode" => Draw("TabText"),
            "2d-Mode" => Chart(),
            "3d-Mode" => Cube(),
            "Messages" => Note(),
            "turned off" => Mark(Note(), "x"),
            "Paths" => Folder(),
            "Clients" => Draw("ChonClient"),
            "Automatically" => Gear().Diem(1, 1, 'N'),
            "Import" => Draw("NhapFile"),
            "Export" => Draw("XuatFile"),
            "E-Mail" => Draw("GuiMail"),
            "Map search" => Draw("DoMap"),
            "Report" => Page().Duong(5, 7, 10, 7, 'N').Duong(5, 10, 10, 10, 'N'),
            "Miscellaneous" => Gear(),
            "Edit" => Mark(Page(), "edit"),
            "Debug" => Draw("KichBan"),
            "Language" => Text("AB"),
            "Internet" => Box(New(), 2, 2, 12, 12).Duong(3, 7, 12, 7, 'N').Duong(7, 3, 7, 12, 'N').Duong(5, 3, 5, 12, 'g').Duong(10, 3, 10, 12, 'g'),
            "Reseller-Buyer" => Mark(Draw("ChonClient"), "next"),
            "Reseller" => Mark(Draw("ChonClient"), "prev"),
            "Hardware" => Chip("H"),
            "Read protection" => Box(New(), 3, 7, 10, 7).Duong(5, 7, 5, 3, 'N').Duong(5, 3, 10, 3, 'N').Duong(10, 3, 10, 7, 'N').Diem(8, 10, 'N'),
            "BDM" => Chip("B"),
            "BSL" => Chip("S"),
            "Eprom" => Chip("E"),
            "Simulator" => Chip("1"),
            "Visualizer" => Chart().Duong(3, 5, 12, 5, 'g'),
            "Third party" => Draw("VePlugin"),
            _ => Gear()
        };

    /// <summary>
    /// Draws the letter first, then a 10 by 12 box at (3, 2) and three 'g' strokes on each side, on
    /// rows 4, 8 and 12, over columns 1 to 3 and 12 to 14.
    /// </summary>
    private static Luoi Chip(string letter) => Box(Text(letter, 'N'), 3, 2, 10, 12)
        .Duong(1, 4, 3, 4, 'g').Duong(1, 8, 3, 8, 'g').Duong(1, 12, 3, 12, 'g')
        .Duong(12, 4, 14, 4, 'g').Duong(12, 8, 14, 8, 'g').Duong(12, 12, 14, 12, 'g');

    /// <summary>
    /// "..." and the single ellipsis character both give Folder. Any other caption goes through
    /// Command's keyword tests, so "Cancel" and "Help" are matched here before Command sees them.
    /// </summary>
    internal static Luoi ConfigurationButton(string text) => text switch
    {
        "OK" => Mark(Page(), "check"), "Cancel" => Draw("Xoa"), "Help" => Help(),
        "=>" => Arrow(New(), true), "..." or "…" => Folder(),
        _ => Command(text)
    };
}
