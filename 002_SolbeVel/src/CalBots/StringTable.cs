/*
 * Holds a block of UTF-8 bytes and hands out pieces of it as strings, decoding each piece on its
 * first request and keeping the result. Every numbered accessor pairs a cache slot number with a
 * byte offset and a byte length. It returns the string already stored in cache at that slot or,
 * when the slot is null, calls Decode, which turns the byte range into a string, stores it in the
 * same slot and returns it. The two static arrays are the only shared state, and data must be
 * assigned before the first accessor runs. The byte ranges sit end to end, so each offset equals
 * the previous offset plus the previous length.
 */
using System.Runtime.InteropServices;

namespace CalBots
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringTable
    {
        /// <summary>
        /// Single buffer holding the UTF-8 bytes of every string back to back with no separators,
        /// so the boundaries exist only in the offset and length pairs the accessors pass. The last
        /// range ends at 9533 + 16 = 9549, so the array needs at least 9549 bytes for every
        /// accessor to succeed; a shorter array makes the higher accessors throw from GetString. If
        /// this array is replaced or edited after slots are filled, those slots keep the text
        /// decoded from the old bytes.
        /// </summary>
        internal static byte[] data;
        /// <summary>
        /// One slot per accessor, indexed 0 to 375, so it needs at least 376 entries; a null slot
        /// means the string has not been decoded yet. Reading a slot beyond the array's end throws
        /// IndexOutOfRangeException before Decode is reached. Nothing in these accessors clears a
        /// slot, so each string is decoded once per slot unless two first calls overlap.
        /// </summary>
        internal static string[] cache;
        /// <summary>
        /// Reached only from the accessors, and only when their slot is null. index is the cache
        /// slot to fill, offset is the first byte in data, and length is a count of bytes, not
        /// characters.
        /// </summary>
        static string Decode(int index, int offset, int length)
        {
            // GetString throws ArgumentOutOfRangeException if offset or length is negative or if
            // offset + length passes the end of data; in that case the slot stays null, so the
            // next call tries again. Byte sequences that are not valid UTF-8 become U+FFFD
            // replacement characters instead of throwing, because Encoding.UTF8 uses a replacement
            // fallback. Since length counts bytes and a character outside ASCII takes two to four
            // of them, the returned string can be shorter than length.
            string value = System.Text.Encoding.UTF8.GetString(data, offset, length);
            // Storing before returning is what lets later calls take the fast path through the ??
            // in the accessor. Two threads reaching an empty slot together may both decode and
            // both store; each gets a string with the same content, and the later write is the one
            // that stays.
            cache[index] = value;
            // Returns the very instance just stored, so the first caller and every later caller of
            // this accessor receive the same object.
            return value;
        }
        /// <summary>
        /// Pattern shared by every accessor: read slot N, and only when it is null fall through to
        /// Decode with that same N. The slot number given to Decode must match the one read.
        /// Otherwise the string is stored where this accessor never looks and is decoded again on
        /// every call, while another accessor's slot is silently filled with the wrong text. Here
        /// the range is bytes 0 to 15, sixteen bytes in all.
        /// </summary>
        public static string String0() => cache[0] ?? Decode(0, 0, 16);

        /// <summary>
        /// Offset 16 is String0's offset 0 plus its length 16, and the same sum gives each later
        /// offset: 16 + 2 = 18 for String2, 18 + 2 = 20 for String3. Changing one length therefore
        /// means shifting every offset after it by the same amount.
        /// </summary>
        public static string String1() => cache[1] ?? Decode(1, 16, 2);

        public static string String2() => cache[2] ?? Decode(2, 18, 2);

        public static string String3() => cache[3] ?? Decode(3, 20, 2);

        public static string String4() => cache[4] ?? Decode(4, 22, 8);

        public static string String5() => cache[5] ?? Decode(5, 30, 7);

        public static string String6() => cache[6] ?? Decode(6, 37, 15);

        public static string String7() => cache[7] ?? Decode(7, 52, 6);

        public static string String8() => cache[8] ?? Decode(8, 58, 6);

        public static string String9() => cache[9] ?? Decode(9, 64, 6);

        /// <summary>
        /// A zero length makes GetString return an empty string. That is not null, so the slot
        /// counts as filled and Decode is not called again for it. Because the range takes no
        /// bytes, String11 begins at the same offset, 70.
        /// </summary>
        public static string String10() => cache[10] ?? Decode(10, 70, 0);

        /// <summary>
        /// Shares offset 70 with String10 because that range is empty. Its 34 bytes run through
        /// byte 103, and String12 starts at 70 + 34 = 104.
        /// </summary>
        public static string String11() => cache[11] ?? Decode(11, 70, 34);

        public static string String12() => cache[12] ?? Decode(12, 104, 26);

        public static string String13() => cache[13] ?? Decode(13, 130, 7);

        public static string String14() => cache[14] ?? Decode(14, 137, 4);

        public static string String15() => cache[15] ?? Decode(15, 141, 4);

        public static string String16() => cache[16] ?? Decode(16, 145, 28);

        /// <summary>
        /// A one-byte range at offset 173, with String18 following at 174. A single byte decodes to
        /// one character when it is below 0x80, and to a replacement character otherwise, since no
        /// multibyte sequence fits in one byte.
        /// </summary>
        public static string String17() => cache[17] ?? Decode(17, 173, 1);

        public static string String18() => cache[18] ?? Decode(18, 174, 2);

        public static string String19() => cache[19] ?? Decode(19, 176, 28);

        public static string String20() => cache[20] ?? Decode(20, 204, 19);

        public static string String21() => cache[21] ?? Decode(21, 223, 1);

        public static string String22() => cache[22] ?? Decode(22, 224, 8);

        public static string String23() => cache[23] ?? Decode(23, 232, 3);

        public static string String24() => cache[24] ?? Decode(24, 235, 2);

        /// <summary>
        /// Forty-one bytes from 237, ending just before 278, where String26 begins. Editing either
        /// neighbour means rechecking 237 + 41 = 278.
        /// </summary>
        public static string String25() => cache[25] ?? Decode(25, 237, 41);

        public static string String26() => cache[26] ?? Decode(26, 278, 2);

        public static string String27() => cache[27] ?? Decode(27, 280, 17);

        public static string String28() => cache[28] ?? Decode(28, 297, 5);

        public static string String29() => cache[29] ?? Decode(29, 302, 8);

        public static string String30() => cache[30] ?? Decode(30, 310, 8);

        public static string String31() => cache[31] ?? Decode(31, 318, 1);

        public static string String32() => cache[32] ?? Decode(32, 319, 1);

        public static string String33() => cache[33] ?? Decode(33, 320, 5);

        public static string String34() => cache[34] ?? Decode(34, 325, 4);

        public static string String35() => cache[35] ?? Decode(35, 329, 1);

        public static string String36() => cache[36] ?? Decode(36, 330, 12);

        public static string String37() => cache[37] ?? Decode(37, 342, 16);

        public static string String38() => cache[38] ?? Decode(38, 358, 27);

        public static string String39() => cache[39] ?? Decode(39, 385, 11);

        public static string String40() => cache[40] ?? Decode(40, 396, 2);

        public static string String41() => cache[41] ?? Decode(41, 398, 3);

        public static string String42() => cache[42] ?? Decode(42, 401, 12);

        public static string String43() => cache[43] ?? Decode(43, 413, 28);

        public static string String44() => cache[44] ?? Decode(44, 441, 18);

        /// <summary>
        /// Eighty-three bytes starting at 459, so the next range begins at 459 + 83 = 542. A longer
        /// range costs more only on the first call; later calls return the stored string without
        /// touching data.
        /// </summary>
        public static string String45() => cache[45] ?? Decode(45, 459, 83);

        public static string String46() => cache[46] ?? Decode(46, 542, 10);

        public static string String47() => cache[47] ?? Decode(47, 552, 16);

        public static string String48() => cache[48] ?? Decode(48, 568, 16);

        public static string String49() => cache[49] ?? Decode(49, 584, 20);

        public static string String50() => cache[50] ?? Decode(50, 604, 23);

        public static string String51() => cache[51] ?? Decode(51, 627, 23);

        public static string String52() => cache[52] ?? Decode(52, 650, 22);

        /// <summary>
        /// Two bytes at 672, directly after String52's 22 bytes from 650 (650 + 22 = 672).
        /// </summary>
        public static string String53() => cache[53] ?? Decode(53, 672, 2);

        public static string String54() => cache[54] ?? Decode(54, 674, 5);

        public static string String55() => cache[55] ?? Decode(55, 679, 29);

        public static string String56() => cache[56] ?? Decode(56, 708, 5);

        public static string String57() => cache[57] ?? Decode(57, 713, 7);

        public static string String58() => cache[58] ?? Decode(58, 720, 10);

        public static string String59() => cache[59] ?? Decode(59, 730, 1);

        public static string String60() => cache[60] ?? Decode(60, 731, 53);

        public static string String61() => cache[61] ?? Decode(61, 784, 9);

        public static string String62() => cache[62] ?? Decode(62, 793, 4);

        public static string String63() => cache[63] ?? Decode(63, 797, 18);

        public static string String64() => cache[64] ?? Decode(64, 815, 19);

        public static string String65() => cache[65] ?? Decode(65, 834, 8);

        public static string String66() => cache[66] ?? Decode(66, 842, 8);

        public static string String67() => cache[67] ?? Decode(67, 850, 8);

        public static string String68() => cache[68] ?? Decode(68, 858, 7);

        public static string String69() => cache[69] ?? Decode(69, 865, 44);

        public static string String70() => cache[70] ?? Decode(70, 909, 8);

        public static string String71() => cache[71] ?? Decode(71, 917, 16);

        public static string String72() => cache[72] ?? Decode(72, 933, 33);

        public static string String73() => cache[73] ?? Decode(73, 966, 40);

        public static string String74() => cache[74] ?? Decode(74, 1006, 31);

        public static string String75() => cache[75] ?? Decode(75, 1037, 4);

        public static string String76() => cache[76] ?? Decode(76, 1041, 2);

        public static string String77() => cache[77] ?? Decode(77, 1043, 11);

        public static string String78() => cache[78] ?? Decode(78, 1054, 2);

        public static string String79() => cache[79] ?? Decode(79, 1056, 37);

        public static string String80() => cache[80] ?? Decode(80, 1093, 17);

        public static string String81() => cache[81] ?? Decode(81, 1110, 22);

        public static string String82() => cache[82] ?? Decode(82, 1132, 37);

        public static string String83() => cache[83] ?? Decode(83, 1169, 29);

        /// <summary>
        /// String84 and String85 are adjacent single bytes at 1198 and 1199, each with its own
        /// slot. Equal contents would still be decoded and stored twice.
        /// </summary>
        public static string String84() => cache[84] ?? Decode(84, 1198, 1);

        public static string String85() => cache[85] ?? Decode(85, 1199, 1);

        public static string String86() => cache[86] ?? Decode(86, 1200, 21);

        public static string String87() => cache[87] ?? Decode(87, 1221, 10);

        public static string String88() => cache[88] ?? Decode(88, 1231, 49);

        public static string String89() => cache[89] ?? Decode(89, 1280, 51);

        public static string String90() => cache[90] ?? Decode(90, 1331, 10);

        public static string String91() => cache[91] ?? Decode(91, 1341, 3);

        public static string String92() => cache[92] ?? Decode(92, 1344, 36);

        public static string String93() => cache[93] ?? Decode(93, 1380, 24);

        public static string String94() => cache[94] ?? Decode(94, 1404, 29);

        public static string String95() => cache[95] ?? Decode(95, 1433, 26);

        public static string String96() => cache[96] ?? Decode(96, 1459, 38);

        public static string String97() => cache[97] ?? Decode(97, 1497, 37);

        public static string String98() => cache[98] ?? Decode(98, 1534, 7);

        public static string String99() => cache[99] ?? Decode(99, 1541, 58);

        public static string String100() => cache[100] ?? Decode(100, 1599, 47);

        public static string String101() => cache[101] ?? Decode(101, 1646, 3);

        public static string String102() => cache[102] ?? Decode(102, 1649, 15);

        public static string String103() => cache[103] ?? Decode(103, 1664, 3);

        public static string String104() => cache[104] ?? Decode(104, 1667, 19);

        public static string String105() => cache[105] ?? Decode(105, 1686, 3);

        public static string String106() => cache[106] ?? Decode(106, 1689, 7);

        public static string String107() => cache[107] ?? Decode(107, 1696, 11);

        public static string String108() => cache[108] ?? Decode(108, 1707, 12);

        public static string String109() => cache[109] ?? Decode(109, 1719, 13);

        public static string String110() => cache[110] ?? Decode(110, 1732, 10);

        public static string String111() => cache[111] ?? Decode(111, 1742, 6);

        public static string String112() => cache[112] ?? Decode(112, 1748, 4);

        public static string String113() => cache[113] ?? Decode(113, 1752, 22);

        /// <summary>
        /// One hundred sixty-three bytes, from 1774 through 1936, so String115 starts at 1937. Once
        /// decoded, the string stays referenced from cache for as long as the array is.
        /// </summary>
        public static string String114() => cache[114] ?? Decode(114, 1774, 163);

        public static string String115() => cache[115] ?? Decode(115, 1937, 21);

        public static string String116() => cache[116] ?? Decode(116, 1958, 91);

        public static string String117() => cache[117] ?? Decode(117, 2049, 59);

        public static string String118() => cache[118] ?? Decode(118, 2108, 77);

        public static string String119() => cache[119] ?? Decode(119, 2185, 81);

        public static string String120() => cache[120] ?? Decode(120, 2266, 3);

        public static string String121() => cache[121] ?? Decode(121, 2269, 4);

        public static string String122() => cache[122] ?? Decode(122, 2273, 86);

        public static string String123() => cache[123] ?? Decode(123, 2359, 19);

        public static string String124() => cache[124] ?? Decode(124, 2378, 149);

        public static string String125() => cache[125] ?? Decode(125, 2527, 117);

        public static string String126() => cache[126] ?? Decode(126, 2644, 21);

        public static string String127() => cache[127] ?? Decode(127, 2665, 100);

        public static string String128() => cache[128] ?? Decode(128, 2765, 13);

        /// <summary>
        /// One hundred forty bytes from 2778; 2778 + 140 = 2918 is String130's offset.
        /// </summary>
        public static string String129() => cache[129] ?? Decode(129, 2778, 140);

        public static string String130() => cache[130] ?? Decode(130, 2918, 12);

        public static string String131() => cache[131] ?? Decode(131, 2930, 62);

        public static string String132() => cache[132] ?? Decode(132, 2992, 2);

        public static string String133() => cache[133] ?? Decode(133, 2994, 4);

        public static string String134() => cache[134] ?? Decode(134, 2998, 4);

        public static string String135() => cache[135] ?? Decode(135, 3002, 2);

        public static string String136() => cache[136] ?? Decode(136, 3004, 38);

        public static string String137() => cache[137] ?? Decode(137, 3042, 75);

        public static string String138() => cache[138] ?? Decode(138, 3117, 8);

        public static string String139() => cache[139] ?? Decode(139, 3125, 4);

        public static string String140() => cache[140] ?? Decode(140, 3129, 8);

        public static string String141() => cache[141] ?? Decode(141, 3137, 8);

        public static string String142() => cache[142] ?? Decode(142, 3145, 4);

        public static string String143() => cache[143] ?? Decode(143, 3149, 8);

        public static string String144() => cache[144] ?? Decode(144, 3157, 5);

        public static string String145() => cache[145] ?? Decode(145, 3162, 8);

        public static string String146() => cache[146] ?? Decode(146, 3170, 4);

        public static string String147() => cache[147] ?? Decode(147, 3174, 70);

        public static string String148() => cache[148] ?? Decode(148, 3244, 72);

        public static string String149() => cache[149] ?? Decode(149, 3316, 46);

        public static string String150() => cache[150] ?? Decode(150, 3362, 84);

        public static string String151() => cache[151] ?? Decode(151, 3446, 45);

        public static string String152() => cache[152] ?? Decode(152, 3491, 67);

        public static string String153() => cache[153] ?? Decode(153, 3558, 19);

        public static string String154() => cache[154] ?? Decode(154, 3577, 84);

        public static string String155() => cache[155] ?? Decode(155, 3661, 25);

        public static string String156() => cache[156] ?? Decode(156, 3686, 79);

        public static string String157() => cache[157] ?? Decode(157, 3765, 44);

        public static string String158() => cache[158] ?? Decode(158, 3809, 43);

        public static string String159() => cache[159] ?? Decode(159, 3852, 23);

        public static string String160() => cache[160] ?? Decode(160, 3875, 44);

        public static string String161() => cache[161] ?? Decode(161, 3919, 22);

        public static string String162() => cache[162] ?? Decode(162, 3941, 16);

        public static string String163() => cache[163] ?? Decode(163, 3957, 65);

        public static string String164() => cache[164] ?? Decode(164, 4022, 15);

        public static string String165() => cache[165] ?? Decode(165, 4037, 15);

        public static string String166() => cache[166] ?? Decode(166, 4052, 8);

        public static string String167() => cache[167] ?? Decode(167, 4060, 15);

        /// <summary>
        /// One hundred thirty-three bytes from 4075, ending where String169 begins at 4208.
        /// </summary>
        public static string String168() => cache[168] ?? Decode(168, 4075, 133);

        public static string String169() => cache[169] ?? Decode(169, 4208, 51);

        public static string String170() => cache[170] ?? Decode(170, 4259, 68);

        public static string String171() => cache[171] ?? Decode(171, 4327, 69);

        public static string String172() => cache[172] ?? Decode(172, 4396, 83);

        public static string String173() => cache[173] ?? Decode(173, 4479, 24);

        public static string String174() => cache[174] ?? Decode(174, 4503, 61);

        /// <summary>
        /// String175 through String183 each take 8 bytes in a row, at 4564, 4572, 4580 and on up to
        /// 4628. The step of 8 between offsets comes only from those equal lengths.
        /// </summary>
        public static string String175() => cache[175] ?? Decode(175, 4564, 8);

        public static string String176() => cache[176] ?? Decode(176, 4572, 8);

        public static string String177() => cache[177] ?? Decode(177, 4580, 8);

        public static string String178() => cache[178] ?? Decode(178, 4588, 8);

        public static string String179() => cache[179] ?? Decode(179, 4596, 8);

        public static string String180() => cache[180] ?? Decode(180, 4604, 8);

        public static string String181() => cache[181] ?? Decode(181, 4612, 8);

        public static string String182() => cache[182] ?? Decode(182, 4620, 8);

        public static string String183() => cache[183] ?? Decode(183, 4628, 8);

        /// <summary>
        /// Eighteen bytes from 4636, following String183's 4628 + 8. String185 then starts at 4636
        /// + 18 = 4654.
        /// </summary>
        public static string String184() => cache[184] ?? Decode(184, 4636, 18);

        public static string String185() => cache[185] ?? Decode(185, 4654, 3);

        public static string String186() => cache[186] ?? Decode(186, 4657, 1);

        public static string String187() => cache[187] ?? Decode(187, 4658, 29);

        public static string String188() => cache[188] ?? Decode(188, 4687, 20);

        public static string String189() => cache[189] ?? Decode(189, 4707, 26);

        public static string String190() => cache[190] ?? Decode(190, 4733, 29);

        public static string String191() => cache[191] ?? Decode(191, 4762, 15);

        public static string String192() => cache[192] ?? Decode(192, 4777, 10);

        public static string String193() => cache[193] ?? Decode(193, 4787, 24);

        public static string String194() => cache[194] ?? Decode(194, 4811, 11);

        public static string String195() => cache[195] ?? Decode(195, 4822, 19);

        public static string String196() => cache[196] ?? Decode(196, 4841, 72);

        public static string String197() => cache[197] ?? Decode(197, 4913, 59);

        public static string String198() => cache[198] ?? Decode(198, 4972, 6);

        public static string String199() => cache[199] ?? Decode(199, 4978, 7);

        public static string String200() => cache[200] ?? Decode(200, 4985, 12);

        public static string String201() => cache[201] ?? Decode(201, 4997, 27);

        public static string String202() => cache[202] ?? Decode(202, 5024, 9);

        public static string String203() => cache[203] ?? Decode(203, 5033, 16);

        public static string String204() => cache[204] ?? Decode(204, 5049, 83);

        public static string String205() => cache[205] ?? Decode(205, 5132, 41);

        public static string String206() => cache[206] ?? Decode(206, 5173, 25);

        public static string String207() => cache[207] ?? Decode(207, 5198, 24);

        public static string String208() => cache[208] ?? Decode(208, 5222, 31);

        public static string String209() => cache[209] ?? Decode(209, 5253, 47);

        public static string String210() => cache[210] ?? Decode(210, 5300, 91);

        public static string String211() => cache[211] ?? Decode(211, 5391, 72);

        public static string String212() => cache[212] ?? Decode(212, 5463, 7);

        public static string String213() => cache[213] ?? Decode(213, 5470, 8);

        public static string String214() => cache[214] ?? Decode(214, 5478, 7);

        public static string String215() => cache[215] ?? Decode(215, 5485, 48);

        public static string String216() => cache[216] ?? Decode(216, 5533, 16);

        public static string String217() => cache[217] ?? Decode(217, 5549, 42);

        public static string String218() => cache[218] ?? Decode(218, 5591, 63);

        public static string String219() => cache[219] ?? Decode(219, 5654, 36);

        public static string String220() => cache[220] ?? Decode(220, 5690, 37);

        public static string String221() => cache[221] ?? Decode(221, 5727, 66);

        /// <summary>
        /// One hundred fifty-one bytes from 5793, so String223 starts at 5793 + 151 = 5944.
        /// </summary>
        public static string String222() => cache[222] ?? Decode(222, 5793, 151);

        public static string String223() => cache[223] ?? Decode(223, 5944, 29);

        public static string String224() => cache[224] ?? Decode(224, 5973, 11);

        public static string String225() => cache[225] ?? Decode(225, 5984, 43);

        public static string String226() => cache[226] ?? Decode(226, 6027, 4);

        public static string String227() => cache[227] ?? Decode(227, 6031, 3);

        public static string String228() => cache[228] ?? Decode(228, 6034, 29);

        public static string String229() => cache[229] ?? Decode(229, 6063, 22);

        public static string String230() => cache[230] ?? Decode(230, 6085, 5);

        public static string String231() => cache[231] ?? Decode(231, 6090, 35);

        public static string String232() => cache[232] ?? Decode(232, 6125, 34);

        public static string String233() => cache[233] ?? Decode(233, 6159, 31);

        public static string String234() => cache[234] ?? Decode(234, 6190, 3);

        public static string String235() => cache[235] ?? Decode(235, 6193, 39);

        public static string String236() => cache[236] ?? Decode(236, 6232, 37);

        public static string String237() => cache[237] ?? Decode(237, 6269, 43);

        public static string String238() => cache[238] ?? Decode(238, 6312, 38);

        public static string String239() => cache[239] ?? Decode(239, 6350, 105);

        public static string String240() => cache[240] ?? Decode(240, 6455, 61);

        public static string String241() => cache[241] ?? Decode(241, 6516, 34);

        public static string String242() => cache[242] ?? Decode(242, 6550, 13);

        public static string String243() => cache[243] ?? Decode(243, 6563, 20);

        public static string String244() => cache[244] ?? Decode(244, 6583, 1);

        public static string String245() => cache[245] ?? Decode(245, 6584, 65);

        public static string String246() => cache[246] ?? Decode(246, 6649, 2);

        public static string String247() => cache[247] ?? Decode(247, 6651, 104);

        public static string String248() => cache[248] ?? Decode(248, 6755, 31);

        public static string String249() => cache[249] ?? Decode(249, 6786, 30);

        public static string String250() => cache[250] ?? Decode(250, 6816, 16);

        public static string String251() => cache[251] ?? Decode(251, 6832, 53);

        public static string String252() => cache[252] ?? Decode(252, 6885, 46);

        public static string String253() => cache[253] ?? Decode(253, 6931, 38);

        public static string String254() => cache[254] ?? Decode(254, 6969, 1);

        public static string String255() => cache[255] ?? Decode(255, 6970, 46);

        public static string String256() => cache[256] ?? Decode(256, 7016, 71);

        public static string String257() => cache[257] ?? Decode(257, 7087, 1);

        /// <summary>
        /// One hundred sixty-six bytes from 7088. The range before it, String257, is a single byte
        /// at 7087.
        /// </summary>
        public static string String258() => cache[258] ?? Decode(258, 7088, 166);

        public static string String259() => cache[259] ?? Decode(259, 7254, 2);

        public static string String260() => cache[260] ?? Decode(260, 7256, 4);

        public static string String261() => cache[261] ?? Decode(261, 7260, 96);

        /// <summary>
        /// The longest range in the table, 201 bytes from 7356, so String263 starts at 7356 + 201 =
        /// 7557. Like every other range, it is decoded in one GetString call on first use.
        /// </summary>
        public static string String262() => cache[262] ?? Decode(262, 7356, 201);

        public static string String263() => cache[263] ?? Decode(263, 7557, 22);

        public static string String264() => cache[264] ?? Decode(264, 7579, 116);

        public static string String265() => cache[265] ?? Decode(265, 7695, 159);

        public static string String266() => cache[266] ?? Decode(266, 7854, 101);

        public static string String267() => cache[267] ?? Decode(267, 7955, 114);

        /// <summary>
        /// One hundred seventy-three bytes from 8069; 8069 + 173 = 8242 is where String269 begins.
        /// </summary>
        public static string String268() => cache[268] ?? Decode(268, 8069, 173);

        public static string String269() => cache[269] ?? Decode(269, 8242, 7);

        public static string String270() => cache[270] ?? Decode(270, 8249, 7);

        public static string String271() => cache[271] ?? Decode(271, 8256, 2);

        public static string String272() => cache[272] ?? Decode(272, 8258, 9);

        public static string String273() => cache[273] ?? Decode(273, 8267, 3);

        public static string String274() => cache[274] ?? Decode(274, 8270, 13);

        public static string String275() => cache[275] ?? Decode(275, 8283, 2);

        public static string String276() => cache[276] ?? Decode(276, 8285, 6);

        public static string String277() => cache[277] ?? Decode(277, 8291, 87);

        public static string String278() => cache[278] ?? Decode(278, 8378, 94);

        public static string String279() => cache[279] ?? Decode(279, 8472, 122);

        /// <summary>
        /// String280 and String281 are back-to-back single bytes at 8594 and 8595, followed by
        /// String282 at 8596.
        /// </summary>
        public static string String280() => cache[280] ?? Decode(280, 8594, 1);

        public static string String281() => cache[281] ?? Decode(281, 8595, 1);

        public static string String282() => cache[282] ?? Decode(282, 8596, 16);

        public static string String283() => cache[283] ?? Decode(283, 8612, 16);

        public static string String284() => cache[284] ?? Decode(284, 8628, 1);

        public static string String285() => cache[285] ?? Decode(285, 8629, 17);

        public static string String286() => cache[286] ?? Decode(286, 8646, 7);

        public static string String287() => cache[287] ?? Decode(287, 8653, 7);

        public static string String288() => cache[288] ?? Decode(288, 8660, 4);

        public static string String289() => cache[289] ?? Decode(289, 8664, 3);

        public static string String290() => cache[290] ?? Decode(290, 8667, 4);

        public static string String291() => cache[291] ?? Decode(291, 8671, 7);

        public static string String292() => cache[292] ?? Decode(292, 8678, 8);

        public static string String293() => cache[293] ?? Decode(293, 8686, 6);

        public static string String294() => cache[294] ?? Decode(294, 8692, 68);

        public static string String295() => cache[295] ?? Decode(295, 8760, 10);

        public static string String296() => cache[296] ?? Decode(296, 8770, 13);

        public static string String297() => cache[297] ?? Decode(297, 8783, 1);

        public static string String298() => cache[298] ?? Decode(298, 8784, 1);

        public static string String299() => cache[299] ?? Decode(299, 8785, 3);

        public static string String300() => cache[300] ?? Decode(300, 8788, 4);

        public static string String301() => cache[301] ?? Decode(301, 8792, 8);

        public static string String302() => cache[302] ?? Decode(302, 8800, 4);

        public static string String303() => cache[303] ?? Decode(303, 8804, 7);

        public static string String304() => cache[304] ?? Decode(304, 8811, 7);

        public static string String305() => cache[305] ?? Decode(305, 8818, 24);

        public static string String306() => cache[306] ?? Decode(306, 8842, 3);

        public static string String307() => cache[307] ?? Decode(307, 8845, 12);

        public static string String308() => cache[308] ?? Decode(308, 8857, 18);

        public static string String309() => cache[309] ?? Decode(309, 8875, 4);

        /// <summary>
        /// From here through String323, the ranges are one to four bytes long and tightly packed at
        /// 8879, 8880, 8882, 8883 and onward. An offset one too high or too low would start a
        /// string inside its neighbour's bytes, and with a length of one or two that shifts the
        /// whole result.
        /// </summary>
        public static string String310() => cache[310] ?? Decode(310, 8879, 1);

        public static string String311() => cache[311] ?? Decode(311, 8880, 2);

        public static string String312() => cache[312] ?? Decode(312, 8882, 1);

        public static string String313() => cache[313] ?? Decode(313, 8883, 2);

        public static string String314() => cache[314] ?? Decode(314, 8885, 2);

        public static string String315() => cache[315] ?? Decode(315, 8887, 3);

        public static string String316() => cache[316] ?? Decode(316, 8890, 4);

        public static string String317() => cache[317] ?? Decode(317, 8894, 3);

        public static string String318() => cache[318] ?? Decode(318, 8897, 4);

        public static string String319() => cache[319] ?? Decode(319, 8901, 3);

        public static string String320() => cache[320] ?? Decode(320, 8904, 2);

        public static string String321() => cache[321] ?? Decode(321, 8906, 1);

        public static string String322() => cache[322] ?? Decode(322, 8907, 2);

        public static string String323() => cache[323] ?? Decode(323, 8909, 4);

        public static string String324() => cache[324] ?? Decode(324, 8913, 6);

        public static string String325() => cache[325] ?? Decode(325, 8919, 10);

        public static string String326() => cache[326] ?? Decode(326, 8929, 11);

        public static string String327() => cache[327] ?? Decode(327, 8940, 7);

        public static string String328() => cache[328] ?? Decode(328, 8947, 6);

        public static string String329() => cache[329] ?? Decode(329, 8953, 8);

        public static string String330() => cache[330] ?? Decode(330, 8961, 9);

        public static string String331() => cache[331] ?? Decode(331, 8970, 15);

        public static string String332() => cache[332] ?? Decode(332, 8985, 7);

        public static string String333() => cache[333] ?? Decode(333, 8992, 4);

        public static string String334() => cache[334] ?? Decode(334, 8996, 5);

        public static string String335() => cache[335] ?? Decode(335, 9001, 7);

        public static string String336() => cache[336] ?? Decode(336, 9008, 9);

        public static string String337() => cache[337] ?? Decode(337, 9017, 9);

        /// <summary>
        /// String338 to String340 are three 13-byte ranges at 9026, 9039 and 9052. Each has its own
        /// slot and its own bytes, so equal lengths say nothing about equal text.
        /// </summary>
        public static string String338() => cache[338] ?? Decode(338, 9026, 13);

        public static string String339() => cache[339] ?? Decode(339, 9039, 13);

        public static string String340() => cache[340] ?? Decode(340, 9052, 13);

        public static string String341() => cache[341] ?? Decode(341, 9065, 14);

        public static string String342() => cache[342] ?? Decode(342, 9079, 6);

        public static string String343() => cache[343] ?? Decode(343, 9085, 16);

        public static string String344() => cache[344] ?? Decode(344, 9101, 16);

        public static string String345() => cache[345] ?? Decode(345, 9117, 18);

        public static string String346() => cache[346] ?? Decode(346, 9135, 18);

        public static string String347() => cache[347] ?? Decode(347, 9153, 21);

        public static string String348() => cache[348] ?? Decode(348, 9174, 10);

        public static string String349() => cache[349] ?? Decode(349, 9184, 12);

        public static string String350() => cache[350] ?? Decode(350, 9196, 10);

        public static string String351() => cache[351] ?? Decode(351, 9206, 12);

        public static string String352() => cache[352] ?? Decode(352, 9218, 12);

        public static string String353() => cache[353] ?? Decode(353, 9230, 11);

        public static string String354() => cache[354] ?? Decode(354, 9241, 16);

        public static string String355() => cache[355] ?? Decode(355, 9257, 17);

        public static string String356() => cache[356] ?? Decode(356, 9274, 13);

        public static string String357() => cache[357] ?? Decode(357, 9287, 15);

        public static string String358() => cache[358] ?? Decode(358, 9302, 13);

        public static string String359() => cache[359] ?? Decode(359, 9315, 16);

        public static string String360() => cache[360] ?? Decode(360, 9331, 14);

        public static string String361() => cache[361] ?? Decode(361, 9345, 13);

        public static string String362() => cache[362] ?? Decode(362, 9358, 19);

        public static string String363() => cache[363] ?? Decode(363, 9377, 15);

        /// <summary>
        /// String364 starts at 9392, which is 9174 for String348 plus 218. That is the sum of the
        /// sixteen lengths from String348 through String363.
        /// </summary>
        public static string String364() => cache[364] ?? Decode(364, 9392, 10);

        public static string String365() => cache[365] ?? Decode(365, 9402, 12);

        public static string String366() => cache[366] ?? Decode(366, 9414, 10);

        public static string String367() => cache[367] ?? Decode(367, 9424, 12);

        public static string String368() => cache[368] ?? Decode(368, 9436, 12);

        public static string String369() => cache[369] ?? Decode(369, 9448, 11);

        public static string String370() => cache[370] ?? Decode(370, 9459, 16);

        public static string String371() => cache[371] ?? Decode(371, 9475, 17);

        public static string String372() => cache[372] ?? Decode(372, 9492, 13);

        public static string String373() => cache[373] ?? Decode(373, 9505, 15);

        public static string String374() => cache[374] ?? Decode(374, 9520, 13);

        /// <summary>
        /// The last range takes 16 bytes from 9533, ending at byte 9548 inclusive. This sets the
        /// minimum size of data at 9549 bytes and of cache at 376 slots. A new string added after
        /// it would take slot 376 and offset 9549, and both arrays would have to grow to cover it.
        /// </summary>
        public static string String375() => cache[375] ?? Decode(375, 9533, 16);
    }
}
