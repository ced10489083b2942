namespace ada {
    internal partial class alq {
        /// <summary>
        /// One slot per accessor, indexes 0 to 3058; null means the slot has not been filled.
        /// </summary>
        internal static readonly string?[] bto = new string?[3059];

        /// <summary>
        /// Fills slot i and returns it. The table's text is not in this source, so the slot gets a
        /// placeholder that names it, not the text; a slot of length 0 holds no text and gets the
        /// empty string.
        /// </summary>
        internal static string btp(int i, int start, int length) {
            // The assignment expression both stores and returns the text, so the caller's `??`
            // sees a non-null value on every later call and never reaches this method again for
            // that slot. For i = 37 the text is "[alq.37]". For i = 10 with length 0 it is "". The
            // empty string is not null, so it is cached the same way. The start argument does not
            // enter the returned text. Only i and whether length is zero change it. Each i must
            // lie in 0 to 3058, or the array store throws IndexOutOfRangeException before anything
            // is returned.
            return bto[i] = length == 0 ? "" : "[alq." + i + "]";
        }

        /// <summary>
        /// For the slots whose place in the blob no part of this source records.
        /// </summary>
        internal static string btp(int i) {
            // This overload has no length check, so the text is never empty. For i = 1517 it is
            // "[alq.1517]". If two threads call an accessor at once, both may fill the slot. Both
            // compute equal text from the same i, so callers see the same characters either way,
            // though the stored string instance may differ.
            return bto[i] = "[alq." + i + "]";
        }

        public static string a()
        {
            // Every accessor follows the same pattern. It reads its own fixed slot, and only when
            // that slot is still null does it fill it through btp. Each accessor must keep a
            // distinct index, because two accessors sharing a slot would return whichever text
            // filled it first. Slot 1 here gives "[alq.1]".
            return bto[1] ?? btp(1, 16, 2);
        }

        public static string F()
        {
            // Length 0 makes this accessor return "" rather than a bracketed name. Because "" is
            // non-null, the first call caches it and later calls return it directly.
            return bto[10] ?? btp(10, 70, 0);
        }

        public static string H()
        {
            return bto[14] ?? btp(14, 137, 4);
        }

        public static string J()
        {
            return bto[18] ?? btp(18, 174, 2);
        }

        public static string k()
        {
            return bto[21] ?? btp(21, 223, 1);
        }

        public static string N()
        {
            return bto[26] ?? btp(26, 278, 2);
        }

        public static string Q()
        {
            // Slot 32 starts at 319 and slot 34 at 325. Slot 33 has no accessor in this file,
            // which accounts for the gap of 6 after this slot's single character.
            return bto[32] ?? btp(32, 319, 1);
        }

        public static string R()
        {
            return bto[34] ?? btp(34, 325, 4);
        }

        public static string r()
        {
            return bto[35] ?? btp(35, 329, 1);
        }

        public static string S()
        {
            // Where the slot indexes run on without a gap, each start equals the previous start
            // plus its length. Slot 35 starts at 329 with length 1, so slot 36 starts at 330. Slot
            // 36 has length 12, so slot 37 starts at 342. Slot 37 has length 16, so slot 38 starts
            // at 358. Changing one length here without moving the starts that follow breaks this
            // chain.
            return bto[36] ?? btp(36, 330, 12);
        }

        public static string s()
        {
            return bto[37] ?? btp(37, 342, 16);
        }

        public static string T()
        {
            return bto[38] ?? btp(38, 358, 27);
        }

        public static string t()
        {
            return bto[39] ?? btp(39, 385, 11);
        }

        public static string U()
        {
            return bto[40] ?? btp(40, 396, 2);
        }

        public static string u()
        {
            return bto[41] ?? btp(41, 398, 3);
        }

        public static string V()
        {
            return bto[42] ?? btp(42, 401, 12);
        }

        public static string v()
        {
            return bto[43] ?? btp(43, 413, 28);
        }

        public static string W()
        {
            // Slot 43 starts at 413 with length 28, and 413 + 28 = 441 is where slot 44 starts.
            // Slot 44's length of 18 then gives 459 for slot 45.
            return bto[44] ?? btp(44, 441, 18);
        }

        public static string w()
        {
            // Slot 45 has the longest length in this file, 83. The next start, 459 + 83 = 542, is
            // slot 46's.
            return bto[45] ?? btp(45, 459, 83);
        }

        public static string X()
        {
            return bto[46] ?? btp(46, 542, 10);
        }

        public static string x()
        {
            return bto[47] ?? btp(47, 552, 16);
        }

        public static string Y()
        {
            return bto[48] ?? btp(48, 568, 16);
        }

        public static string y()
        {
            return bto[49] ?? btp(49, 584, 20);
        }

        public static string Z()
        {
            return bto[50] ?? btp(50, 604, 23);
        }

        public static string z()
        {
            return bto[51] ?? btp(51, 627, 23);
        }

        public static string aA()
        {
            return bto[52] ?? btp(52, 650, 22);
        }

        public static string aa()
        {
            return bto[53] ?? btp(53, 672, 2);
        }

        public static string aB()
        {
            return bto[54] ?? btp(54, 674, 5);
        }

        public static string ab()
        {
            return bto[55] ?? btp(55, 679, 29);
        }

        public static string aC()
        {
            return bto[56] ?? btp(56, 708, 5);
        }

        public static string ac()
        {
            return bto[57] ?? btp(57, 713, 7);
        }

        public static string aD()
        {
            return bto[58] ?? btp(58, 720, 10);
        }

        public static string ad()
        {
            return bto[59] ?? btp(59, 730, 1);
        }

        public static string aE()
        {
            return bto[60] ?? btp(60, 731, 53);
        }

        public static string ae()
        {
            return bto[61] ?? btp(61, 784, 9);
        }

        public static string aF()
        {
            return bto[62] ?? btp(62, 793, 4);
        }

        public static string af()
        {
            return bto[63] ?? btp(63, 797, 18);
        }

        public static string aG()
        {
            return bto[64] ?? btp(64, 815, 19);
        }

        public static string ag()
        {
            return bto[65] ?? btp(65, 834, 8);
        }

        public static string aM()
        {
            return bto[76] ?? btp(76, 1041, 2);
        }

        public static string aQ()
        {
            return bto[84] ?? btp(84, 1198, 1);
        }

        /// <summary>
        /// Slots 84 and 85 are adjacent. 1198 + 1 = 1199 is where this slot starts.
        /// </summary>
        public static string aq()
        {
            return bto[85] ?? btp(85, 1199, 1);
        }

        public static string ay()
        {
            return bto[101] ?? btp(101, 1646, 3);
        }

        public static string BE()
        {
            return bto[112] ?? btp(112, 1748, 4);
        }

        public static string BO()
        {
            return bto[132] ?? btp(132, 2992, 2);
        }

        public static string CJ()
        {
            // Slot 226 starts at 6027 with length 4, so slot 227 follows at 6031.
            return bto[226] ?? btp(226, 6027, 4);
        }

        public static string Cj()
        {
            return bto[227] ?? btp(227, 6031, 3);
        }

        public static string CS()
        {
            return bto[244] ?? btp(244, 6583, 1);
        }

        public static string CT()
        {
            return bto[246] ?? btp(246, 6649, 2);
        }

        public static string cA()
        {
            return bto[260] ?? btp(260, 7256, 4);
        }

        public static string cf()
        {
            return bto[271] ?? btp(271, 8256, 2);
        }

        public static string ch()
        {
            return bto[275] ?? btp(275, 8283, 2);
        }

        public static string cM()
        {
            return bto[284] ?? btp(284, 8628, 1);
        }

        public static string cm()
        {
            // Slot 284 has length 1 at 8628, so slot 285 starts at 8629. Its length of 17 puts
            // slot 286 at 8646.
            return bto[285] ?? btp(285, 8629, 17);
        }

        public static string cN()
        {
            return bto[286] ?? btp(286, 8646, 7);
        }

        public static string cn()
        {
            return bto[287] ?? btp(287, 8653, 7);
        }

        public static string cO()
        {
            return bto[288] ?? btp(288, 8660, 4);
        }

        public static string co()
        {
            return bto[289] ?? btp(289, 8664, 3);
        }

        public static string cP()
        {
            return bto[290] ?? btp(290, 8667, 4);
        }

        public static string cp()
        {
            return bto[291] ?? btp(291, 8671, 7);
        }

        public static string cQ()
        {
            return bto[292] ?? btp(292, 8678, 8);
        }

        public static string cq()
        {
            return bto[293] ?? btp(293, 8686, 6);
        }

        public static string cr()
        {
            // Slot 294 has no accessor in this file. The start jumps from 8686 + 6 = 8692 for slot
            // 293 to 8760 for slot 295, so the range between them belongs to the skipped slot.
            return bto[295] ?? btp(295, 8760, 10);
        }

        public static string cs()
        {
            return bto[297] ?? btp(297, 8783, 1);
        }

        public static string cT()
        {
            return bto[298] ?? btp(298, 8784, 1);
        }

        public static string cu()
        {
            return bto[301] ?? btp(301, 8792, 8);
        }

        public static string cV()
        {
            return bto[302] ?? btp(302, 8800, 4);
        }

        public static string cZ()
        {
            return bto[310] ?? btp(310, 8879, 1);
        }

        public static string DA()
        {
            return bto[312] ?? btp(312, 8882, 1);
        }

        public static string Da()
        {
            return bto[313] ?? btp(313, 8883, 2);
        }

        public static string De()
        {
            return bto[321] ?? btp(321, 8906, 1);
        }

        public static string Df()
        {
            return bto[323] ?? btp(323, 8909, 4);
        }

        public static string Dg()
        {
            return bto[325] ?? btp(325, 8919, 10);
        }

        public static string DH()
        {
            return bto[326] ?? btp(326, 8929, 11);
        }

        public static string Dh()
        {
            return bto[327] ?? btp(327, 8940, 7);
        }

        public static string DI()
        {
            return bto[328] ?? btp(328, 8947, 6);
        }

        public static string Di()
        {
            return bto[329] ?? btp(329, 8953, 8);
        }

        public static string DJ()
        {
            return bto[330] ?? btp(330, 8961, 9);
        }

        public static string Dl()
        {
            return bto[335] ?? btp(335, 9001, 7);
        }

        public static string DM()
        {
            return bto[336] ?? btp(336, 9008, 9);
        }

        public static string Dn()
        {
            return bto[339] ?? btp(339, 9039, 13);
        }

        public static string DO()
        {
            return bto[340] ?? btp(340, 9052, 13);
        }

        public static string DP()
        {
            return bto[342] ?? btp(342, 9079, 6);
        }

        public static string Dp()
        {
            return bto[343] ?? btp(343, 9085, 16);
        }

        public static string DQ()
        {
            return bto[344] ?? btp(344, 9101, 16);
        }

        public static string Dq()
        {
            return bto[345] ?? btp(345, 9117, 18);
        }

        public static string DR()
        {
            return bto[346] ?? btp(346, 9135, 18);
        }

        public static string DS()
        {
            return bto[348] ?? btp(348, 9174, 10);
        }

        public static string DT()
        {
            return bto[350] ?? btp(350, 9196, 10);
        }

        public static string Dt()
        {
            return bto[351] ?? btp(351, 9206, 12);
        }

        public static string DU()
        {
            return bto[352] ?? btp(352, 9218, 12);
        }

        public static string DV()
        {
            return bto[354] ?? btp(354, 9241, 16);
        }

        public static string DW()
        {
            return bto[356] ?? btp(356, 9274, 13);
        }

        public static string Dw()
        {
            return bto[357] ?? btp(357, 9287, 15);
        }

        public static string DX()
        {
            return bto[358] ?? btp(358, 9302, 13);
        }

        public static string DY()
        {
            return bto[360] ?? btp(360, 9331, 14);
        }

        public static string Dy()
        {
            return bto[361] ?? btp(361, 9345, 13);
        }

        public static string Dz()
        {
            return bto[363] ?? btp(363, 9377, 15);
        }

        public static string dA()
        {
            return bto[364] ?? btp(364, 9392, 10);
        }

        public static string dB()
        {
            return bto[366] ?? btp(366, 9414, 10);
        }

        public static string db()
        {
            return bto[367] ?? btp(367, 9424, 12);
        }

        public static string dC()
        {
            return bto[368] ?? btp(368, 9436, 12);
        }

        public static string dD()
        {
            return bto[370] ?? btp(370, 9459, 16);
        }

        public static string dE()
        {
            return bto[372] ?? btp(372, 9492, 13);
        }

        public static string de()
        {
            return bto[373] ?? btp(373, 9505, 15);
        }

        public static string dF()
        {
            return bto[374] ?? btp(374, 9520, 13);
        }

        public static string he()
        {
            // From here on, accessors use the one-argument btp, which takes no start or length.
            // Every slot filled this way gets a non-empty bracketed name such as "[alq.789]",
            // never "".
            return bto[789] ?? btp(789);
        }

        public static string IN()
        {
            return bto[858] ?? btp(858);
        }

        public static string iW()
        {
            return bto[928] ?? btp(928);
        }

        public static string iw()
        {
            return bto[929] ?? btp(929);
        }

        public static string iX()
        {
            return bto[930] ?? btp(930);
        }

        public static string JD()
        {
            return bto[942] ?? btp(942);
        }

        public static string JI()
        {
            return bto[952] ?? btp(952);
        }

        public static string Jo()
        {
            return bto[965] ?? btp(965);
        }

        public static string JQ()
        {
            return bto[968] ?? btp(968);
        }

        public static string JS()
        {
            return bto[972] ?? btp(972);
        }

        public static string JT()
        {
            return bto[974] ?? btp(974);
        }

        public static string jb()
        {
            return bto[991] ?? btp(991);
        }

        public static string jC()
        {
            return bto[992] ?? btp(992);
        }

        public static string jh()
        {
            return bto[1003] ?? btp(1003);
        }

        public static string jJ()
        {
            return bto[1006] ?? btp(1006);
        }

        public static string ju()
        {
            return bto[1029] ?? btp(1029);
        }

        public static string ON()
        {
            return bto[1482] ?? btp(1482);
        }

        public static string oe()
        {
            // Slots 1517 to 1583 form an unbroken run with one accessor each, alternating upper-
            // and lower-case names. Inserting an accessor into this run needs an index not already
            // used by its neighbours.
            return bto[1517] ?? btp(1517);
        }

        public static string oF()
        {
            return bto[1518] ?? btp(1518);
        }

        public static string of()
        {
            return bto[1519] ?? btp(1519);
        }

        public static string oG()
        {
            return bto[1520] ?? btp(1520);
        }

        public static string og()
        {
            return bto[1521] ?? btp(1521);
        }

        public static string oH()
        {
            return bto[1522] ?? btp(1522);
        }

        public static string oh()
        {
            return bto[1523] ?? btp(1523);
        }

        public static string oI()
        {
            return bto[1524] ?? btp(1524);
        }

        public static string oi()
        {
            return bto[1525] ?? btp(1525);
        }

        public static string oJ()
        {
            return bto[1526] ?? btp(1526);
        }

        public static string oj()
        {
            return bto[1527] ?? btp(1527);
        }

        public static string oK()
        {
            return bto[1528] ?? btp(1528);
        }

        public static string ok()
        {
            return bto[1529] ?? btp(1529);
        }

        public static string oL()
        {
            return bto[1530] ?? btp(1530);
        }

        public static string ol()
        {
            return bto[1531] ?? btp(1531);
        }

        public static string oM()
        {
            return bto[1532] ?? btp(1532);
        }

        public static string om()
        {
            return bto[1533] ?? btp(1533);
        }

        public static string oN()
        {
            return bto[1534] ?? btp(1534);
        }

        public static string on()
        {
            return bto[1535] ?? btp(1535);
        }

        public static string oO()
        {
            return bto[1536] ?? btp(1536);
        }

        public static string oo()
        {
            return bto[1537] ?? btp(1537);
        }

        public static string oP()
        {
            return bto[1538] ?? btp(1538);
        }

        public static string op()
        {
            return bto[1539] ?? btp(1539);
        }

        public static string oQ()
        {
            return bto[1540] ?? btp(1540);
        }

        public static string oq()
        {
            return bto[1541] ?? btp(1541);
        }

        public static string oR()
        {
            return bto[1542] ?? btp(1542);
        }

        public static string or()
        {
            return bto[1543] ?? btp(1543);
        }

        public static string oS()
        {
            return bto[1544] ?? btp(1544);
        }

        public static string os()
        {
            return bto[1545] ?? btp(1545);
        }

        public static string oT()
        {
            return bto[1546] ?? btp(1546);
        }

        public static string ot()
        {
            return bto[1547] ?? btp(1547);
        }

        public static string oU()
        {
            return bto[1548] ?? btp(1548);
        }

        public static string ou()
        {
            return bto[1549] ?? btp(1549);
        }

        public static string oV()
        {
            return bto[1550] ?? btp(1550);
        }

        public static string ov()
        {
            return bto[1551] ?? btp(1551);
        }

        public static string oW()
        {
            return bto[1552] ?? btp(1552);
        }

        public static string ow()
        {
            return bto[1553] ?? btp(1553);
        }

        public static string oX()
        {
            return bto[1554] ?? btp(1554);
        }

        public static string ox()
        {
            return bto[1555] ?? btp(1555);
        }

        public static string oY()
        {
            return bto[1556] ?? btp(1556);
        }

        public static string oy()
        {
            return bto[1557] ?? btp(1557);
        }

        public static string oZ()
        {
            return bto[1558] ?? btp(1558);
        }

        public static string oz()
        {
            return bto[1559] ?? btp(1559);
        }

        public static string PA()
        {
            return bto[1560] ?? btp(1560);
        }

        public static string Pa()
        {
            return bto[1561] ?? btp(1561);
        }

        public static string PB()
        {
            return bto[1562] ?? btp(1562);
        }

        public static string Pb()
        {
            return bto[1563] ?? btp(1563);
        }

        public static string PC()
        {
            return bto[1564] ?? btp(1564);
        }

        public static string Pc()
        {
            return bto[1565] ?? btp(1565);
        }

        public static string PD()
        {
            return bto[1566] ?? btp(1566);
        }

        public static string Pd()
        {
            return bto[1567] ?? btp(1567);
        }

        public static string PE()
        {
            return bto[1568] ?? btp(1568);
        }

        public static string Pe()
        {
            return bto[1569] ?? btp(1569);
        }

        public static string PF()
        {
            return bto[1570] ?? btp(1570);
        }

        public static string Pf()
        {
            return bto[1571] ?? btp(1571);
        }

        public static string PG()
        {
            return bto[1572] ?? btp(1572);
        }

        public static string Pg()
        {
            return bto[1573] ?? btp(1573);
        }

        public static string PH()
        {
            return bto[1574] ?? btp(1574);
        }

        public static string Ph()
        {
            return bto[1575] ?? btp(1575);
        }

        public static string PI()
        {
            return bto[1576] ?? btp(1576);
        }

        public static string Pi()
        {
            return bto[1577] ?? btp(1577);
        }

        public static string PJ()
        {
            return bto[1578] ?? btp(1578);
        }

        public static string Pj()
        {
            return bto[1579] ?? btp(1579);
        }

        public static string PK()
        {
            return bto[1580] ?? btp(1580);
        }

        public static string Pk()
        {
            return bto[1581] ?? btp(1581);
        }

        public static string PL()
        {
            return bto[1582] ?? btp(1582);
        }

        public static string Pl()
        {
            return bto[1583] ?? btp(1583);
        }

        public static string PN()
        {
            // Indexes 1584 and 1585 have no accessor in this file. This one resumes at 1586.
            return bto[1586] ?? btp(1586);
        }

        public static string qH()
        {
            return bto[1730] ?? btp(1730);
        }

        public static string Rw()
        {
            return bto[1813] ?? btp(1813);
        }

        public static string Ry()
        {
            return bto[1817] ?? btp(1817);
        }

        public static string uo()
        {
            return bto[2161] ?? btp(2161);
        }

        public static string aak()
        {
            return bto[2777] ?? btp(2777);
        }

        public static string aaL()
        {
            return bto[2778] ?? btp(2778);
        }

        public static string aal()
        {
            return bto[2779] ?? btp(2779);
        }

        public static string aaM()
        {
            // The highest index used in this file is 2780, well below the table's last slot, 3058.
            // Other parts of the class may use the remaining slots, so a new accessor must not
            // reuse an index already taken there.
            return bto[2780] ?? btp(2780);
        }
    }
}
