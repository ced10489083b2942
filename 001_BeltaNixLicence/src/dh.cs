namespace cl {
    /// <summary>
    /// The licence library's string table. Each accessor reads slot i of bto and calls btp(i)
    /// only when that slot is null; i is the accessor's name read as a number in the symbols
    /// A a B b ... Z z (E is 8, aK is 72), as in ada.alq. The table's text is not in this
    /// source: btp fills a slot with a placeholder that names the slot, not with the text.
    /// </summary>
    internal partial class dh {
        /// <summary>
        /// Slots 0..245, one per accessor index; Cs's index 245 is the last.
        /// </summary>
        internal static readonly string?[] bto = new string?[246];

        /// <summary>
        /// The result is stored in the slot and also returned: for i = 4 it is "[dh.4]". An index
        /// outside 0..245 throws IndexOutOfRangeException.
        /// </summary>
        internal static string btp(int i) {
            // Two threads may both fill one slot; each writes an equal string, so it does not
            // matter which write lands last.
            return bto[i] = "[dh." + i + "]";
        }

        /// <summary>
        /// C is symbol 4 (A 0, a 1, B 2, b 3, C 4).
        /// </summary>
        public static string C() {
            return bto[4] ?? btp(4);
        }

        public static string E() {
            return bto[8] ?? btp(8);
        }

        public static string e() {
            return bto[9] ?? btp(9);
        }

        public static string i() {
            return bto[17] ?? btp(17);
        }

        public static string j() {
            return bto[19] ?? btp(19);
        }

        public static string s() {
            return bto[37] ?? btp(37);
        }

        public static string T() {
            return bto[38] ?? btp(38);
        }

        public static string t() {
            return bto[39] ?? btp(39);
        }

        public static string U() {
            return bto[40] ?? btp(40);
        }

        public static string u() {
            return bto[41] ?? btp(41);
        }

        public static string V() {
            return bto[42] ?? btp(42);
        }

        public static string v() {
            return bto[43] ?? btp(43);
        }

        /// <summary>
        /// aK is a (1) × 52 + K (20) = 72.
        /// </summary>
        public static string aK() {
            return bto[72] ?? btp(72);
        }

        public static string aU() {
            return bto[92] ?? btp(92);
        }

        public static string aW() {
            return bto[96] ?? btp(96);
        }

        /// <summary>
        /// Bv is B (2) × 52 + v (43) = 147.
        /// </summary>
        public static string Bv() {
            return bto[147] ?? btp(147);
        }

        public static string BW() {
            return bto[148] ?? btp(148);
        }

        public static string Bw() {
            return bto[149] ?? btp(149);
        }

        public static string BX() {
            return bto[150] ?? btp(150);
        }

        public static string Bx() {
            return bto[151] ?? btp(151);
        }

        public static string BY() {
            return bto[152] ?? btp(152);
        }

        public static string By() {
            return bto[153] ?? btp(153);
        }

        public static string BZ() {
            return bto[154] ?? btp(154);
        }

        public static string Bz() {
            return bto[155] ?? btp(155);
        }

        /// <summary>
        /// bA is b (3) × 52 + A (0) = 156. The run through by is consecutive.
        /// </summary>
        public static string bA() {
            return bto[156] ?? btp(156);
        }

        public static string ba() {
            return bto[157] ?? btp(157);
        }

        public static string bB() {
            return bto[158] ?? btp(158);
        }

        public static string bb() {
            return bto[159] ?? btp(159);
        }

        public static string bC() {
            return bto[160] ?? btp(160);
        }

        public static string bc() {
            return bto[161] ?? btp(161);
        }

        public static string bF() {
            return bto[166] ?? btp(166);
        }

        public static string bf() {
            return bto[167] ?? btp(167);
        }

        public static string bG() {
            return bto[168] ?? btp(168);
        }

        public static string bg() {
            return bto[169] ?? btp(169);
        }

        public static string bH() {
            return bto[170] ?? btp(170);
        }

        public static string bh() {
            return bto[171] ?? btp(171);
        }

        public static string bI() {
            return bto[172] ?? btp(172);
        }

        public static string bi() {
            return bto[173] ?? btp(173);
        }

        public static string bJ() {
            return bto[174] ?? btp(174);
        }

        public static string bj() {
            return bto[175] ?? btp(175);
        }

        public static string bK() {
            return bto[176] ?? btp(176);
        }

        public static string bk() {
            return bto[177] ?? btp(177);
        }

        public static string bL() {
            return bto[178] ?? btp(178);
        }

        public static string bl() {
            return bto[179] ?? btp(179);
        }

        public static string bM() {
            return bto[180] ?? btp(180);
        }

        public static string bm() {
            return bto[181] ?? btp(181);
        }

        public static string bN() {
            return bto[182] ?? btp(182);
        }

        public static string bn() {
            return bto[183] ?? btp(183);
        }

        public static string bO() {
            return bto[184] ?? btp(184);
        }

        public static string bo() {
            return bto[185] ?? btp(185);
        }

        public static string bP() {
            return bto[186] ?? btp(186);
        }

        public static string bp() {
            return bto[187] ?? btp(187);
        }

        public static string bQ() {
            return bto[188] ?? btp(188);
        }

        public static string bq() {
            return bto[189] ?? btp(189);
        }

        public static string bR() {
            return bto[190] ?? btp(190);
        }

        public static string br() {
            return bto[191] ?? btp(191);
        }

        public static string bS() {
            return bto[192] ?? btp(192);
        }

        public static string bs() {
            return bto[193] ?? btp(193);
        }

        public static string bT() {
            return bto[194] ?? btp(194);
        }

        public static string bt() {
            return bto[195] ?? btp(195);
        }

        public static string bU() {
            return bto[196] ?? btp(196);
        }

        public static string bu() {
            return bto[197] ?? btp(197);
        }

        public static string bV() {
            return bto[198] ?? btp(198);
        }

        public static string bv() {
            return bto[199] ?? btp(199);
        }

        public static string bW() {
            return bto[200] ?? btp(200);
        }

        public static string bw() {
            return bto[201] ?? btp(201);
        }

        public static string bX() {
            return bto[202] ?? btp(202);
        }

        public static string bx() {
            return bto[203] ?? btp(203);
        }

        public static string bY() {
            return bto[204] ?? btp(204);
        }

        public static string by() {
            return bto[205] ?? btp(205);
        }

        /// <summary>
        /// Cs is C (4) × 52 + s (37) = 245.
        /// </summary>
        public static string Cs() {
            return bto[245] ?? btp(245);
        }
    }
}
