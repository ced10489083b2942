/*
 * Returns strings by fixed slot number from 376 through 749, one parameterless static accessor per
 * slot. Each accessor returns the element of the shared array bto at its slot when that element is
 * non-null, and otherwise returns whatever btp produces when given the same slot, a start position
 * and a count. The start positions are laid end to end: each one equals the previous start plus
 * the previous count, so the entries cover one unbroken run from 9549 up to 19013. The accessors
 * share only bto and btp, and they need no call order, so any of them may be called first.
 */
namespace ada {
    internal partial class alq {
        /// <summary>
        /// The ?? operator calls btp only when bto[376] is null, so btp's arguments matter only on
        /// that path. A non-null slot is returned as it is. The start 9549 is the lowest in this
        /// run, and 9549 + 14 = 9563 is the start that dg passes next.
        /// </summary>
        public static string dG() {
            return bto[376] ?? btp(376, 9549, 14);
        }
        /// <summary>
        /// dg and dG are distinct methods only because C# names are case-sensitive. Callers must
        /// match the case exactly, and renaming one to the other's spelling would be a compile-time
        /// clash. This entry covers 13 positions, 9563 through 9575, which leaves 9576 for Text378.
        /// </summary>
        public static string dg() {
            return bto[377] ?? btp(377, 9563, 13);
        }
        /// <summary>
        /// In the accessors named Text plus a number, that number equals both the bto index and the
        /// first argument to btp, which makes a mismatch easy to spot. The letter-named accessors
        /// carry no such check in their names, so their slot has to be read from the body.
        /// </summary>
        public static string Text378() {
            return bto[378] ?? btp(378, 9576, 19);
        }
        /// <summary>
        /// The first argument to btp repeats the index used on the left of ??. If the two drifted
        /// apart, the null test would look at one slot while btp was asked about another.
        /// </summary>
        public static string dh() {
            return bto[379] ?? btp(379, 9595, 15);
        }
        /// <summary>
        /// Short counts still follow the chain: 9610 + 7 = 9617, which is exactly the start Text381
        /// uses.
        /// </summary>
        public static string Text380() {
            return bto[380] ?? btp(380, 9610, 7);
        }
        public static string Text381() {
            return bto[381] ?? btp(381, 9617, 7);
        }
        public static string Text382() {
            return bto[382] ?? btp(382, 9624, 8);
        }
        public static string Text383() {
            return bto[383] ?? btp(383, 9632, 8);
        }
        /// <summary>
        /// The start plus the count of one accessor equals the start of the next, as 9640 + 9 =
        /// 9649 shows here. Changing a count without shifting every later start would make
        /// neighbouring ranges overlap or leave a gap.
        /// </summary>
        public static string Text384() {
            return bto[384] ?? btp(384, 9640, 9);
        }
        public static string Text385() {
            return bto[385] ?? btp(385, 9649, 7);
        }
        public static string Text386() {
            return bto[386] ?? btp(386, 9656, 7);
        }
        public static string Text387() {
            return bto[387] ?? btp(387, 9663, 9);
        }
        /// <summary>
        /// A count of 4 starting at 9672 ends just before 9676, the start read by Text389.
        /// </summary>
        public static string Text388() {
            return bto[388] ?? btp(388, 9672, 4);
        }
        public static string Text389() {
            return bto[389] ?? btp(389, 9676, 5);
        }
        /// <summary>
        /// With 12 positions from 9681, the next start is 9693, which Text391 uses.
        /// </summary>
        public static string Text390() {
            return bto[390] ?? btp(390, 9681, 12);
        }
        public static string Text391() {
            return bto[391] ?? btp(391, 9693, 5);
        }
        public static string Text392() {
            return bto[392] ?? btp(392, 9698, 5);
        }
        public static string Text393() {
            return bto[393] ?? btp(393, 9703, 5);
        }
        public static string Text394() {
            return bto[394] ?? btp(394, 9708, 9);
        }
        /// <summary>
        /// Text394 and Text395 both have a count of 9, so their starts step by 9: 9708, then 9717,
        /// then 9726 for Text396.
        /// </summary>
        public static string Text395() {
            return bto[395] ?? btp(395, 9717, 9);
        }
        public static string Text396() {
            return bto[396] ?? btp(396, 9726, 10);
        }
        public static string Text397() {
            return bto[397] ?? btp(397, 9736, 10);
        }
        public static string Text398() {
            return bto[398] ?? btp(398, 9746, 8);
        }
        public static string Text399() {
            return bto[399] ?? btp(399, 9754, 12);
        }
        /// <summary>
        /// The count of 4 moves the start from 9766 to 9770 for Text401. Counts here range from 1
        /// up to a few hundred and are never zero in this run.
        /// </summary>
        public static string Text400() {
            return bto[400] ?? btp(400, 9766, 4);
        }
        public static string Text401() {
            return bto[401] ?? btp(401, 9770, 7);
        }
        public static string Text402() {
            return bto[402] ?? btp(402, 9777, 7);
        }
        public static string Text403() {
            return bto[403] ?? btp(403, 9784, 8);
        }
        public static string Text404() {
            return bto[404] ?? btp(404, 9792, 13);
        }
        public static string Text405() {
            return bto[405] ?? btp(405, 9805, 13);
        }
        public static string Text406() {
            return bto[406] ?? btp(406, 9818, 14);
        }
        /// <summary>
        /// The letter-named accessors keep the same slot sequence: 407 follows Text406's 406. The
        /// count of 65 takes the start from 9832 to 9897, which dW uses.
        /// </summary>
        public static string dv() {
            return bto[407] ?? btp(407, 9832, 65);
        }
        public static string dW() {
            return bto[408] ?? btp(408, 9897, 19);
        }
        /// <summary>
        /// A count of 120 moves the next start from 9916 to 10036, where dX begins.
        /// </summary>
        public static string dw() {
            return bto[409] ?? btp(409, 9916, 120);
        }
        /// <summary>
        /// A count of 210 is the widest range in this run, spanning 10036 to 10245, so dx starts at
        /// 10246.
        /// </summary>
        public static string dX() {
            return bto[410] ?? btp(410, 10036, 210);
        }
        public static string dx() {
            return bto[411] ?? btp(411, 10246, 57);
        }
        public static string dY() {
            return bto[412] ?? btp(412, 10303, 11);
        }
        public static string dy() {
            return bto[413] ?? btp(413, 10314, 7);
        }
        public static string dZ() {
            return bto[414] ?? btp(414, 10321, 4);
        }
        /// <summary>
        /// dz, EA, Ea and EB each use a count of 12, so their starts climb in even steps: 10325,
        /// 10337, 10349, 10361.
        /// </summary>
        public static string dz() {
            return bto[415] ?? btp(415, 10325, 12);
        }
        public static string EA() {
            return bto[416] ?? btp(416, 10337, 12);
        }
        public static string Ea() {
            // EA and Ea differ only in case, like dG and dg, and each reads its own slot, 416 and
            // 417.
            return bto[417] ?? btp(417, 10349, 12);
        }
        public static string EB() {
            return bto[418] ?? btp(418, 10361, 12);
        }
        public static string Eb() {
            return bto[419] ?? btp(419, 10373, 17);
        }
        public static string EC() {
            return bto[420] ?? btp(420, 10390, 15);
        }
        public static string Ec() {
            return bto[421] ?? btp(421, 10405, 18);
        }
        /// <summary>
        /// A count of 3 from 10423 leaves 10426 for Ed.
        /// </summary>
        public static string ED() {
            return bto[422] ?? btp(422, 10423, 3);
        }
        public static string Ed() {
            return bto[423] ?? btp(423, 10426, 18);
        }
        public static string EE() {
            return bto[424] ?? btp(424, 10444, 21);
        }
        public static string Ee() {
            return bto[425] ?? btp(425, 10465, 11);
        }
        public static string EF() {
            return bto[426] ?? btp(426, 10476, 71);
        }
        public static string Ef() {
            return bto[427] ?? btp(427, 10547, 4);
        }
        public static string EG() {
            return bto[428] ?? btp(428, 10551, 103);
        }
        /// <summary>
        /// A count of 1 is a valid entry. Eg and EH each take a single position, 10654 and 10655,
        /// which leaves 10656 for Eh.
        /// </summary>
        public static string Eg() {
            return bto[429] ?? btp(429, 10654, 1);
        }
        public static string EH() {
            return bto[430] ?? btp(430, 10655, 1);
        }
        public static string Eh() {
            return bto[431] ?? btp(431, 10656, 4);
        }
        /// <summary>
        /// The Text-named accessors resume at slot 432, right after Eh's 431, so the slot numbers
        /// run without a break.
        /// </summary>
        public static string Text432() {
            return bto[432] ?? btp(432, 10660, 9);
        }
        public static string Text433() {
            return bto[433] ?? btp(433, 10669, 30);
        }
        public static string Text434() {
            return bto[434] ?? btp(434, 10699, 8);
        }
        public static string Text435() {
            return bto[435] ?? btp(435, 10707, 27);
        }
        public static string Text436() {
            return bto[436] ?? btp(436, 10734, 22);
        }
        public static string Text437() {
            return bto[437] ?? btp(437, 10756, 38);
        }
        public static string Text438() {
            return bto[438] ?? btp(438, 10794, 44);
        }
        public static string Text439() {
            return bto[439] ?? btp(439, 10838, 8);
        }
        public static string Text440() {
            return bto[440] ?? btp(440, 10846, 32);
        }
        /// <summary>
        /// A count of 74 from 10878 leads to 10952. Text442 and Text443 then each take 6 positions,
        /// reaching 10964.
        /// </summary>
        public static string Text441() {
            return bto[441] ?? btp(441, 10878, 74);
        }
        public static string Text442() {
            return bto[442] ?? btp(442, 10952, 6);
        }
        public static string Text443() {
            return bto[443] ?? btp(443, 10958, 6);
        }
        public static string Text444() {
            return bto[444] ?? btp(444, 10964, 68);
        }
        public static string Text445() {
            return bto[445] ?? btp(445, 11032, 83);
        }
        public static string Text446() {
            return bto[446] ?? btp(446, 11115, 48);
        }
        public static string Text447() {
            return bto[447] ?? btp(447, 11163, 51);
        }
        public static string Text448() {
            return bto[448] ?? btp(448, 11214, 33);
        }
        public static string Text449() {
            return bto[449] ?? btp(449, 11247, 69);
        }
        public static string Text450() {
            return bto[450] ?? btp(450, 11316, 48);
        }
        public static string Text451() {
            return bto[451] ?? btp(451, 11364, 8);
        }
        public static string Text452() {
            return bto[452] ?? btp(452, 11372, 49);
        }
        public static string Text453() {
            return bto[453] ?? btp(453, 11421, 6);
        }
        public static string Text454() {
            return bto[454] ?? btp(454, 11427, 7);
        }
        public static string Text455() {
            return bto[455] ?? btp(455, 11434, 49);
        }
        public static string Text456() {
            return bto[456] ?? btp(456, 11483, 9);
        }
        public static string Text457() {
            return bto[457] ?? btp(457, 11492, 11);
        }
        public static string Text458() {
            return bto[458] ?? btp(458, 11503, 8);
        }
        /// <summary>
        /// Ev sits between Text458 and Text460 and reads slot 459. Its count of 1 moves the start
        /// from 11511 to 11512.
        /// </summary>
        public static string Ev() {
            return bto[459] ?? btp(459, 11511, 1);
        }
        /// <summary>
        /// The chain continues across the change of naming: 11511 + 1 = 11512.
        /// </summary>
        public static string Text460() {
            return bto[460] ?? btp(460, 11512, 31);
        }
        public static string Text461() {
            return bto[461] ?? btp(461, 11543, 55);
        }
        public static string Text462() {
            return bto[462] ?? btp(462, 11598, 9);
        }
        public static string Text463() {
            return bto[463] ?? btp(463, 11607, 5);
        }
        public static string Text464() {
            return bto[464] ?? btp(464, 11612, 18);
        }
        public static string Text465() {
            return bto[465] ?? btp(465, 11630, 28);
        }
        public static string Text466() {
            return bto[466] ?? btp(466, 11658, 4);
        }
        public static string Text467() {
            return bto[467] ?? btp(467, 11662, 44);
        }
        public static string Text468() {
            return bto[468] ?? btp(468, 11706, 9);
        }
        public static string Text469() {
            return bto[469] ?? btp(469, 11715, 19);
        }
        public static string Text470() {
            return bto[470] ?? btp(470, 11734, 28);
        }
        public static string Text471() {
            return bto[471] ?? btp(471, 11762, 39);
        }
        public static string Text472() {
            return bto[472] ?? btp(472, 11801, 23);
        }
        public static string Text473() {
            return bto[473] ?? btp(473, 11824, 25);
        }
        public static string Text474() {
            return bto[474] ?? btp(474, 11849, 17);
        }
        public static string Text475() {
            return bto[475] ?? btp(475, 11866, 25);
        }
        public static string Text476() {
            return bto[476] ?? btp(476, 11891, 32);
        }
        public static string Text477() {
            return bto[477] ?? btp(477, 11923, 10);
        }
        /// <summary>
        /// A count of 6 from 11933 gives 11939 for Text479.
        /// </summary>
        public static string Text478() {
            return bto[478] ?? btp(478, 11933, 6);
        }
        public static string Text479() {
            return bto[479] ?? btp(479, 11939, 23);
        }
        public static string Text480() {
            return bto[480] ?? btp(480, 11962, 31);
        }
        public static string Text481() {
            return bto[481] ?? btp(481, 11993, 4);
        }
        public static string Text482() {
            return bto[482] ?? btp(482, 11997, 6);
        }
        public static string Text483() {
            return bto[483] ?? btp(483, 12003, 6);
        }
        public static string Text484() {
            return bto[484] ?? btp(484, 12009, 8);
        }
        public static string Text485() {
            return bto[485] ?? btp(485, 12017, 10);
        }
        /// <summary>
        /// A count of 66 takes the start from 12027 to 12093, the first start in the ej–Fz run that
        /// follows.
        /// </summary>
        public static string Text486() {
            return bto[486] ?? btp(486, 12027, 66);
        }
        /// <summary>
        /// From slot 487 on, the names pair an upper and a lower spelling of the same letters, such
        /// as eK and ek. Each spelling is a separate method reading a separate slot.
        /// </summary>
        public static string ej() {
            return bto[487] ?? btp(487, 12093, 4);
        }
        public static string eK() {
            return bto[488] ?? btp(488, 12097, 22);
        }
        /// <summary>
        /// ek covers a single position, 12119, so eL starts at 12120.
        /// </summary>
        public static string ek() {
            return bto[489] ?? btp(489, 12119, 1);
        }
        public static string eL() {
            return bto[490] ?? btp(490, 12120, 6);
        }
        public static string el() {
            return bto[491] ?? btp(491, 12126, 4);
        }
        /// <summary>
        /// Counts of 3 and 4 alternate through this stretch. For example, 12130 + 3 = 12133 for em,
        /// then 12133 + 4 = 12137 for eN.
        /// </summary>
        public static string eM() {
            return bto[492] ?? btp(492, 12130, 3);
        }
        public static string em() {
            return bto[493] ?? btp(493, 12133, 4);
        }
        public static string eN() {
            return bto[494] ?? btp(494, 12137, 4);
        }
        public static string en() {
            return bto[495] ?? btp(495, 12141, 3);
        }
        public static string eO() {
            return bto[496] ?? btp(496, 12144, 6);
        }
        public static string eo() {
            return bto[497] ?? btp(497, 12150, 4);
        }
        public static string eP() {
            return bto[498] ?? btp(498, 12154, 7);
        }
        public static string ep() {
            return bto[499] ?? btp(499, 12161, 9);
        }
        public static string eQ() {
            return bto[500] ?? btp(500, 12170, 4);
        }
        public static string eq() {
            return bto[501] ?? btp(501, 12174, 4);
        }
        public static string eR() {
            return bto[502] ?? btp(502, 12178, 4);
        }
        public static string er() {
            return bto[503] ?? btp(503, 12182, 4);
        }
        public static string eS() {
            return bto[504] ?? btp(504, 12186, 5);
        }
        /// <summary>
        /// A count of 12 from 12191 gives 12203, the start eT uses.
        /// </summary>
        public static string es() {
            return bto[505] ?? btp(505, 12191, 12);
        }
        public static string eT() {
            return bto[506] ?? btp(506, 12203, 4);
        }
        public static string et() {
            return bto[507] ?? btp(507, 12207, 4);
        }
        public static string eU() {
            return bto[508] ?? btp(508, 12211, 4);
        }
        public static string eu() {
            return bto[509] ?? btp(509, 12215, 5);
        }
        public static string eV() {
            return bto[510] ?? btp(510, 12220, 4);
        }
        public static string ev() {
            return bto[511] ?? btp(511, 12224, 4);
        }
        public static string eW() {
            return bto[512] ?? btp(512, 12228, 3);
        }
        public static string ew() {
            return bto[513] ?? btp(513, 12231, 7);
        }
        public static string eX() {
            return bto[514] ?? btp(514, 12238, 7);
        }
        public static string ex() {
            return bto[515] ?? btp(515, 12245, 6);
        }
        public static string eY() {
            return bto[516] ?? btp(516, 12251, 4);
        }
        public static string ey() {
            return bto[517] ?? btp(517, 12255, 7);
        }
        public static string eZ() {
            return bto[518] ?? btp(518, 12262, 3);
        }
        public static string ez() {
            return bto[519] ?? btp(519, 12265, 4);
        }
        /// <summary>
        /// FA and Fa follow the same rule as the earlier case pairs: FA reads slot 520 and covers
        /// 12269 to 12271, and Fa reads 521 starting at 12272.
        /// </summary>
        public static string FA() {
            return bto[520] ?? btp(520, 12269, 3);
        }
        public static string Fa() {
            return bto[521] ?? btp(521, 12272, 4);
        }
        public static string FB() {
            return bto[522] ?? btp(522, 12276, 3);
        }
        public static string Fb() {
            return bto[523] ?? btp(523, 12279, 8);
        }
        public static string FC() {
            return bto[524] ?? btp(524, 12287, 3);
        }
        public static string Fc() {
            return bto[525] ?? btp(525, 12290, 4);
        }
        public static string FD() {
            return bto[526] ?? btp(526, 12294, 3);
        }
        public static string Fd() {
            return bto[527] ?? btp(527, 12297, 4);
        }
        public static string FE() {
            return bto[528] ?? btp(528, 12301, 3);
        }
        public static string Fe() {
            return bto[529] ?? btp(529, 12304, 11);
        }
        public static string FF() {
            return bto[530] ?? btp(530, 12315, 4);
        }
        public static string Ff() {
            return bto[531] ?? btp(531, 12319, 14);
        }
        public static string FG() {
            return bto[532] ?? btp(532, 12333, 16);
        }
        public static string Fg() {
            return bto[533] ?? btp(533, 12349, 20);
        }
        public static string FH() {
            return bto[534] ?? btp(534, 12369, 4);
        }
        public static string Fh() {
            return bto[535] ?? btp(535, 12373, 37);
        }
        public static string FI() {
            return bto[536] ?? btp(536, 12410, 5);
        }
        public static string Fi() {
            return bto[537] ?? btp(537, 12415, 4);
        }
        public static string FJ() {
            return bto[538] ?? btp(538, 12419, 3);
        }
        public static string Fj() {
            return bto[539] ?? btp(539, 12422, 4);
        }
        /// <summary>
        /// A count of 2 from 12426 leaves 12428 for Fk.
        /// </summary>
        public static string FK() {
            return bto[540] ?? btp(540, 12426, 2);
        }
        public static string Fk() {
            return bto[541] ?? btp(541, 12428, 14);
        }
        /// <summary>
        /// A count of 47 from 12442 ends at 12488, so Fl starts at 12489.
        /// </summary>
        public static string FL() {
            return bto[542] ?? btp(542, 12442, 47);
        }
        public static string Fl() {
            return bto[543] ?? btp(543, 12489, 26);
        }
        public static string FM() {
            return bto[544] ?? btp(544, 12515, 2);
        }
        public static string Fm() {
            return bto[545] ?? btp(545, 12517, 3);
        }
        public static string FN() {
            return bto[546] ?? btp(546, 12520, 41);
        }
        public static string Fn() {
            return bto[547] ?? btp(547, 12561, 5);
        }
        public static string FO() {
            return bto[548] ?? btp(548, 12566, 56);
        }
        public static string Fo() {
            return bto[549] ?? btp(549, 12622, 44);
        }
        public static string FP() {
            return bto[550] ?? btp(550, 12666, 3);
        }
        /// <summary>
        /// A count of 113 from 12669 reaches 12782, the start used by FQ.
        /// </summary>
        public static string Fp() {
            return bto[551] ?? btp(551, 12669, 113);
        }
        public static string FQ() {
            return bto[552] ?? btp(552, 12782, 2);
        }
        public static string Fq() {
            return bto[553] ?? btp(553, 12784, 10);
        }
        public static string FR() {
            return bto[554] ?? btp(554, 12794, 7);
        }
        public static string Fr() {
            return bto[555] ?? btp(555, 12801, 14);
        }
        public static string FS() {
            return bto[556] ?? btp(556, 12815, 3);
        }
        public static string Fs() {
            return bto[557] ?? btp(557, 12818, 4);
        }
        public static string FT() {
            return bto[558] ?? btp(558, 12822, 10);
        }
        public static string Ft() {
            return bto[559] ?? btp(559, 12832, 18);
        }
        public static string FU() {
            return bto[560] ?? btp(560, 12850, 11);
        }
        public static string Fu() {
            return bto[561] ?? btp(561, 12861, 15);
        }
        public static string FV() {
            return bto[562] ?? btp(562, 12876, 13);
        }
        public static string Fv() {
            return bto[563] ?? btp(563, 12889, 12);
        }
        public static string FW() {
            return bto[564] ?? btp(564, 12901, 12);
        }
        public static string Fw() {
            return bto[565] ?? btp(565, 12913, 21);
        }
        public static string FX() {
            return bto[566] ?? btp(566, 12934, 16);
        }
        public static string Fx() {
            return bto[567] ?? btp(567, 12950, 10);
        }
        public static string FY() {
            return bto[568] ?? btp(568, 12960, 6);
        }
        public static string Fy() {
            return bto[569] ?? btp(569, 12966, 11);
        }
        public static string FZ() {
            return bto[570] ?? btp(570, 12977, 8);
        }
        public static string Fz() {
            return bto[571] ?? btp(571, 12985, 9);
        }
        /// <summary>
        /// fA reads slot 572, while FA reads 520. Lower-case-first and upper-case-first names map
        /// to different slots, so swapping the case at a call site returns a different entry.
        /// </summary>
        public static string fA() {
            return bto[572] ?? btp(572, 12994, 8);
        }
        public static string fa() {
            return bto[573] ?? btp(573, 13002, 18);
        }
        public static string fB() {
            return bto[574] ?? btp(574, 13020, 25);
        }
        public static string fb() {
            return bto[575] ?? btp(575, 13045, 14);
        }
        public static string fC() {
            return bto[576] ?? btp(576, 13059, 10);
        }
        public static string fc() {
            return bto[577] ?? btp(577, 13069, 10);
        }
        public static string fD() {
            return bto[578] ?? btp(578, 13079, 18);
        }
        public static string fd() {
            return bto[579] ?? btp(579, 13097, 18);
        }
        public static string fE() {
            return bto[580] ?? btp(580, 13115, 22);
        }
        public static string fe() {
            return bto[581] ?? btp(581, 13137, 15);
        }
        public static string fF() {
            return bto[582] ?? btp(582, 13152, 8);
        }
        public static string ff() {
            return bto[583] ?? btp(583, 13160, 8);
        }
        public static string fG() {
            return bto[584] ?? btp(584, 13168, 19);
        }
        public static string fg() {
            return bto[585] ?? btp(585, 13187, 15);
        }
        public static string fH() {
            return bto[586] ?? btp(586, 13202, 14);
        }
        public static string fh() {
            return bto[587] ?? btp(587, 13216, 15);
        }
        public static string fI() {
            return bto[588] ?? btp(588, 13231, 11);
        }
        /// <summary>
        /// A count of 36 from 13242 gives 13278 for fJ.
        /// </summary>
        public static string fi() {
            return bto[589] ?? btp(589, 13242, 36);
        }
        public static string fJ() {
            return bto[590] ?? btp(590, 13278, 17);
        }
        public static string fj() {
            return bto[591] ?? btp(591, 13295, 7);
        }
        public static string fK() {
            return bto[592] ?? btp(592, 13302, 33);
        }
        public static string fk() {
            return bto[593] ?? btp(593, 13335, 66);
        }
        public static string fL() {
            return bto[594] ?? btp(594, 13401, 41);
        }
        public static string fl() {
            return bto[595] ?? btp(595, 13442, 20);
        }
        public static string fM() {
            return bto[596] ?? btp(596, 13462, 5);
        }
        public static string fm() {
            return bto[597] ?? btp(597, 13467, 2);
        }
        public static string fN() {
            return bto[598] ?? btp(598, 13469, 14);
        }
        /// <summary>
        /// A count of 149 from 13483 leads to 13632, where fO begins.
        /// </summary>
        public static string fn() {
            return bto[599] ?? btp(599, 13483, 149);
        }
        public static string fO() {
            return bto[600] ?? btp(600, 13632, 83);
        }
        public static string fo() {
            return bto[601] ?? btp(601, 13715, 69);
        }
        public static string fP() {
            return bto[602] ?? btp(602, 13784, 10);
        }
        public static string fp() {
            return bto[603] ?? btp(603, 13794, 61);
        }
        public static string fQ() {
            return bto[604] ?? btp(604, 13855, 66);
        }
        public static string fq() {
            return bto[605] ?? btp(605, 13921, 15);
        }
        public static string fR() {
            return bto[606] ?? btp(606, 13936, 52);
        }
        public static string fr() {
            return bto[607] ?? btp(607, 13988, 7);
        }
        public static string fS() {
            return bto[608] ?? btp(608, 13995, 66);
        }
        /// <summary>
        /// A count of 3 from 14061 leaves 14064 for fT.
        /// </summary>
        public static string fs() {
            return bto[609] ?? btp(609, 14061, 3);
        }
        public static string fT() {
            return bto[610] ?? btp(610, 14064, 19);
        }
        public static string ft() {
            return bto[611] ?? btp(611, 14083, 65);
        }
        public static string fU() {
            return bto[612] ?? btp(612, 14148, 64);
        }
        public static string fu() {
            return bto[613] ?? btp(613, 14212, 40);
        }
        public static string fV() {
            return bto[614] ?? btp(614, 14252, 55);
        }
        public static string fv() {
            return bto[615] ?? btp(615, 14307, 59);
        }
        /// <summary>
        /// The Text-named accessors resume at slot 616, right after fv's 615. Here too, the numeric
        /// suffix equals the slot.
        /// </summary>
        public static string Text616() {
            return bto[616] ?? btp(616, 14366, 18);
        }
        /// <summary>
        /// Text617 takes one position at 14384, and Text618 takes two from 14385, which leaves
        /// 14387 for Text619.
        /// </summary>
        public static string Text617() {
            return bto[617] ?? btp(617, 14384, 1);
        }
        public static string Text618() {
            return bto[618] ?? btp(618, 14385, 2);
        }
        public static string Text619() {
            return bto[619] ?? btp(619, 14387, 5);
        }
        public static string Text620() {
            return bto[620] ?? btp(620, 14392, 23);
        }
        public static string Text621() {
            return bto[621] ?? btp(621, 14415, 52);
        }
        public static string Text622() {
            return bto[622] ?? btp(622, 14467, 25);
        }
        /// <summary>
        /// Text623 and Text624 both have a count of 104, so their starts step 14492, 14596, 14700.
        /// </summary>
        public static string Text623() {
            return bto[623] ?? btp(623, 14492, 104);
        }
        public static string Text624() {
            return bto[624] ?? btp(624, 14596, 104);
        }
        public static string Text625() {
            return bto[625] ?? btp(625, 14700, 33);
        }
        public static string Text626() {
            return bto[626] ?? btp(626, 14733, 70);
        }
        public static string Text627() {
            return bto[627] ?? btp(627, 14803, 42);
        }
        public static string Text628() {
            return bto[628] ?? btp(628, 14845, 13);
        }
        public static string Text629() {
            return bto[629] ?? btp(629, 14858, 9);
        }
        public static string Text630() {
            return bto[630] ?? btp(630, 14867, 41);
        }
        public static string Text631() {
            return bto[631] ?? btp(631, 14908, 35);
        }
        public static string Text632() {
            return bto[632] ?? btp(632, 14943, 28);
        }
        public static string Text633() {
            return bto[633] ?? btp(633, 14971, 20);
        }
        public static string Text634() {
            return bto[634] ?? btp(634, 14991, 29);
        }
        /// <summary>
        /// Gf breaks the Text-named run at slot 635. It still passes 635 to btp and continues the
        /// chain from 14991 + 29 = 15020.
        /// </summary>
        public static string Gf() {
            return bto[635] ?? btp(635, 15020, 7);
        }
        public static string Text636() {
            return bto[636] ?? btp(636, 15027, 14);
        }
        public static string Text637() {
            return bto[637] ?? btp(637, 15041, 25);
        }
        public static string Text638() {
            return bto[638] ?? btp(638, 15066, 27);
        }
        public static string Text639() {
            return bto[639] ?? btp(639, 15093, 37);
        }
        public static string Text640() {
            return bto[640] ?? btp(640, 15130, 15);
        }
        public static string Text641() {
            return bto[641] ?? btp(641, 15145, 35);
        }
        public static string Text642() {
            return bto[642] ?? btp(642, 15180, 15);
        }
        public static string Text643() {
            return bto[643] ?? btp(643, 15195, 41);
        }
        public static string Text644() {
            return bto[644] ?? btp(644, 15236, 11);
        }
        public static string Text645() {
            return bto[645] ?? btp(645, 15247, 47);
        }
        /// <summary>
        /// A count of 100 from 15294 gives 15394 for Text647.
        /// </summary>
        public static string Text646() {
            return bto[646] ?? btp(646, 15294, 100);
        }
        public static string Text647() {
            return bto[647] ?? btp(647, 15394, 45);
        }
        public static string Text648() {
            return bto[648] ?? btp(648, 15439, 16);
        }
        public static string Text649() {
            return bto[649] ?? btp(649, 15455, 39);
        }
        public static string Text650() {
            return bto[650] ?? btp(650, 15494, 22);
        }
        public static string Text651() {
            return bto[651] ?? btp(651, 15516, 36);
        }
        public static string Text652() {
            return bto[652] ?? btp(652, 15552, 41);
        }
        public static string Text653() {
            return bto[653] ?? btp(653, 15593, 51);
        }
        public static string Text654() {
            return bto[654] ?? btp(654, 15644, 16);
        }
        public static string Text655() {
            // A count of 101 from 15660 reaches 15761.
            return bto[655] ?? btp(655, 15660, 101);
        }
        public static string Text656() {
            return bto[656] ?? btp(656, 15761, 44);
        }
        public static string Text657() {
            return bto[657] ?? btp(657, 15805, 53);
        }
        public static string Text658() {
            return bto[658] ?? btp(658, 15858, 38);
        }
        public static string Text659() {
            return bto[659] ?? btp(659, 15896, 11);
        }
        public static string Text660() {
            return bto[660] ?? btp(660, 15907, 23);
        }
        public static string Text661() {
            return bto[661] ?? btp(661, 15930, 11);
        }
        public static string Text662() {
            return bto[662] ?? btp(662, 15941, 39);
        }
        public static string Text663() {
            return bto[663] ?? btp(663, 15980, 48);
        }
        public static string Text664() {
            return bto[664] ?? btp(664, 16028, 33);
        }
        public static string Text665() {
            return bto[665] ?? btp(665, 16061, 25);
        }
        public static string Text666() {
            return bto[666] ?? btp(666, 16086, 37);
        }
        public static string Text667() {
            return bto[667] ?? btp(667, 16123, 61);
        }
        public static string Text668() {
            return bto[668] ?? btp(668, 16184, 48);
        }
        public static string Text669() {
            return bto[669] ?? btp(669, 16232, 26);
        }
        /// <summary>
        /// A count of 161 from 16258 reaches 16419, the start Text671 uses.
        /// </summary>
        public static string Text670() {
            return bto[670] ?? btp(670, 16258, 161);
        }
        public static string Text671() {
            return bto[671] ?? btp(671, 16419, 12);
        }
        public static string Text672() {
            return bto[672] ?? btp(672, 16431, 24);
        }
        public static string Text673() {
            return bto[673] ?? btp(673, 16455, 16);
        }
        public static string Text674() {
            return bto[674] ?? btp(674, 16471, 23);
        }
        public static string Text675() {
            return bto[675] ?? btp(675, 16494, 35);
        }
        public static string Text676() {
            return bto[676] ?? btp(676, 16529, 14);
        }
        public static string Text677() {
            return bto[677] ?? btp(677, 16543, 50);
        }
        public static string Text678() {
            return bto[678] ?? btp(678, 16593, 24);
        }
        public static string Text679() {
            return bto[679] ?? btp(679, 16617, 22);
        }
        public static string Text680() {
            return bto[680] ?? btp(680, 16639, 13);
        }
        /// <summary>
        /// gc reads slot 681 between Text680 and Text682. Its count of 6 moves 16652 to 16658.
        /// </summary>
        public static string gc() {
            return bto[681] ?? btp(681, 16652, 6);
        }
        public static string Text682() {
            return bto[682] ?? btp(682, 16658, 27);
        }
        public static string Text683() {
            return bto[683] ?? btp(683, 16685, 37);
        }
        public static string Text684() {
            return bto[684] ?? btp(684, 16722, 27);
        }
        public static string Text685() {
            return bto[685] ?? btp(685, 16749, 19);
        }
        public static string Text686() {
            return bto[686] ?? btp(686, 16768, 32);
        }
        public static string Text687() {
            return bto[687] ?? btp(687, 16800, 43);
        }
        public static string Text688() {
            return bto[688] ?? btp(688, 16843, 40);
        }
        public static string Text689() {
            return bto[689] ?? btp(689, 16883, 35);
        }
        public static string Text690() {
            return bto[690] ?? btp(690, 16918, 54);
        }
        public static string Text691() {
            return bto[691] ?? btp(691, 16972, 17);
        }
        public static string Text692() {
            return bto[692] ?? btp(692, 16989, 8);
        }
        /// <summary>
        /// From slot 693, letter names of the gX/gx pattern take over until slot 725. Slot and
        /// start numbering carry on as before.
        /// </summary>
        public static string gi() {
            return bto[693] ?? btp(693, 16997, 27);
        }
        public static string gJ() {
            return bto[694] ?? btp(694, 17024, 35);
        }
        public static string gj() {
            return bto[695] ?? btp(695, 17059, 53);
        }
        public static string gK() {
            return bto[696] ?? btp(696, 17112, 33);
        }
        public static string gk() {
            return bto[697] ?? btp(697, 17145, 10);
        }
        public static string gL() {
            return bto[698] ?? btp(698, 17155, 31);
        }
        public static string gl() {
            return bto[699] ?? btp(699, 17186, 35);
        }
        public static string gM() {
            return bto[700] ?? btp(700, 17221, 75);
        }
        public static string gm() {
            return bto[701] ?? btp(701, 17296, 62);
        }
        public static string gN() {
            return bto[702] ?? btp(702, 17358, 51);
        }
        public static string gn() {
            return bto[703] ?? btp(703, 17409, 65);
        }
        public static string gO() {
            return bto[704] ?? btp(704, 17474, 64);
        }
        public static string go() {
            return bto[705] ?? btp(705, 17538, 58);
        }
        /// <summary>
        /// gP, gp, gQ and gq use counts of 3, 2, 8 and 3, so their starts go 17596, 17599, 17601,
        /// 17609.
        /// </summary>
        public static string gP() {
            return bto[706] ?? btp(706, 17596, 3);
        }
        public static string gp() {
            return bto[707] ?? btp(707, 17599, 2);
        }
        public static string gQ() {
            return bto[708] ?? btp(708, 17601, 8);
        }
        public static string gq() {
            return bto[709] ?? btp(709, 17609, 3);
        }
        /// <summary>
        /// A count of 119 from 17612 gives 17731 for gr.
        /// </summary>
        public static string gR() {
            return bto[710] ?? btp(710, 17612, 119);
        }
        public static string gr() {
            return bto[711] ?? btp(711, 17731, 39);
        }
        public static string gS() {
            return bto[712] ?? btp(712, 17770, 24);
        }
        public static string gs() {
            return bto[713] ?? btp(713, 17794, 36);
        }
        public static string gT() {
            return bto[714] ?? btp(714, 17830, 9);
        }
        public static string gt() {
            return bto[715] ?? btp(715, 17839, 94);
        }
        public static string gU() {
            return bto[716] ?? btp(716, 17933, 21);
        }
        public static string gu() {
            return bto[717] ?? btp(717, 17954, 104);
        }
        /// <summary>
        /// A count of 161 matches Text670's width. From 18058 it ends at 18218, so gv starts at
        /// 18219.
        /// </summary>
        public static string gV() {
            return bto[718] ?? btp(718, 18058, 161);
        }
        public static string gv() {
            return bto[719] ?? btp(719, 18219, 81);
        }
        public static string gW() {
            return bto[720] ?? btp(720, 18300, 15);
        }
        public static string gw() {
            return bto[721] ?? btp(721, 18315, 5);
        }
        public static string gX() {
            return bto[722] ?? btp(722, 18320, 25);
        }
        public static string gx() {
            return bto[723] ?? btp(723, 18345, 10);
        }
        public static string gY() {
            return bto[724] ?? btp(724, 18355, 9);
        }
        public static string gy() {
            return bto[725] ?? btp(725, 18364, 31);
        }
        /// <summary>
        /// The Text-named accessors resume at slot 726, after gy's 725, starting at 18395.
        /// </summary>
        public static string Text726() {
            return bto[726] ?? btp(726, 18395, 17);
        }
        public static string Text727() {
            return bto[727] ?? btp(727, 18412, 20);
        }
        public static string Text728() {
            return bto[728] ?? btp(728, 18432, 20);
        }
        public static string Text729() {
            return bto[729] ?? btp(729, 18452, 38);
        }
        public static string Text730() {
            return bto[730] ?? btp(730, 18490, 5);
        }
        public static string Text731() {
            return bto[731] ?? btp(731, 18495, 55);
        }
        /// <summary>
        /// Text732 covers the single position 18550, which leaves 18551 for Text733.
        /// </summary>
        public static string Text732() {
            return bto[732] ?? btp(732, 18550, 1);
        }
        public static string Text733() {
            return bto[733] ?? btp(733, 18551, 12);
        }
        public static string Text734() {
            return bto[734] ?? btp(734, 18563, 11);
        }
        public static string Text735() {
            return bto[735] ?? btp(735, 18574, 56);
        }
        public static string Text736() {
            return bto[736] ?? btp(736, 18630, 16);
        }
        public static string Text737() {
            return bto[737] ?? btp(737, 18646, 51);
        }
        public static string Text738() {
            return bto[738] ?? btp(738, 18697, 30);
        }
        public static string Text739() {
            return bto[739] ?? btp(739, 18727, 27);
        }
        public static string Text740() {
            return bto[740] ?? btp(740, 18754, 8);
        }
        public static string Text741() {
            return bto[741] ?? btp(741, 18762, 44);
        }
        public static string Text742() {
            return bto[742] ?? btp(742, 18806, 22);
        }
        public static string Text743() {
            return bto[743] ?? btp(743, 18828, 23);
        }
        /// <summary>
        /// A count of 2 from 18851 gives 18853 for Text745.
        /// </summary>
        public static string Text744() {
            return bto[744] ?? btp(744, 18851, 2);
        }
        public static string Text745() {
            return bto[745] ?? btp(745, 18853, 33);
        }
        public static string Text746() {
            return bto[746] ?? btp(746, 18886, 22);
        }
        public static string Text747() {
            return bto[747] ?? btp(747, 18908, 59);
        }
        public static string Text748() {
            return bto[748] ?? btp(748, 18967, 9);
        }
        /// <summary>
        /// This is the highest slot in the run. 18976 + 37 = 19013 is the end of the last range,
        /// and no accessor here reads a position from 19013 on.
        /// </summary>
        public static string Text749() {
            return bto[749] ?? btp(749, 18976, 37);
        }
    }
}
