/*
 * Provides a run of parameterless static accessors on the partial class alq. Each accessor is tied
 * to one slot of the shared table bto, and the slots run from 1118 to 1471 in declaration order.
 * An accessor returns its slot when that slot is non-null. Otherwise it returns whatever btp
 * yields for the same index plus a start position and a length. Each start equals the previous
 * start plus the previous length, so the 354 spans tile one unbroken range from 29283 up to 38790.
 * The accessors share only bto and btp and need no call order among themselves.
 */
namespace ada {

    internal partial class alq
    {

        /// <summary>
        /// Slot 1118 opens this run. When the slot is null, btp receives the span starting at 29283
        /// with 39 positions, which stops at 29322, exactly where kn's span begins.
        /// </summary>
        public static string kN()
        {
            // The null-coalescing operator evaluates btp only when bto[1118] is null. A non-null
            // slot is returned as it stands, and the start and length arguments are then never
            // evaluated or used.
            return alq.bto[1118] ?? alq.btp(1118, 29283, 39);
        }

        /// <summary>
        /// Slot 1119 pairs with the 239 positions from 29322 through 29560, directly after kN's
        /// span. The index appears twice in the expression and has the same value in both places,
        /// which holds for every accessor here.
        /// </summary>
        public static string kn()
        {
            return alq.bto[1119] ?? alq.btp(1119, 29322, 239);
        }

        /// <summary>
        /// kO reads slot 1120 and otherwise passes a 42-position span at 29561. That start is kn's
        /// 29322 plus its length of 239.
        /// </summary>
        public static string kO()
        {
            return alq.bto[1120] ?? alq.btp(1120, 29561, 42);
        }

        /// <summary>
        /// ko and kP both hand btp a length of 15, at 29603 and 29618. Their ranges touch without
        /// overlapping because 29603 plus 15 equals 29618.
        /// </summary>
        public static string ko()
        {
            return alq.bto[1121] ?? alq.btp(1121, 29603, 15);
        }

        /// <summary>
        /// kP reads slot 1122, and its span ends at 29633. That is where kp's short span begins, so
        /// the gap-free chain continues.
        /// </summary>
        public static string kP()
        {
            return alq.bto[1122] ?? alq.btp(1122, 29618, 15);
        }

        /// <summary>
        /// kp's fallback span covers only 4 positions from 29633, ending just before kQ's start of
        /// 29637.
        /// </summary>
        public static string kp()
        {
            return alq.bto[1123] ?? alq.btp(1123, 29633, 4);
        }

        /// <summary>
        /// kQ spans 16 positions from 29637. Changing any length in this file would require
        /// shifting every later start by the same amount to keep the spans adjacent.
        /// </summary>
        public static string kQ()
        {
            return alq.bto[1124] ?? alq.btp(1124, 29637, 16);
        }

        /// <summary>
        /// kq uses 3 positions at 29653, a start derived as kQ's 29637 plus 16.
        /// </summary>
        public static string kq()
        {
            return alq.bto[1125] ?? alq.btp(1125, 29653, 3);
        }

        /// <summary>
        /// kR requests 23 positions from 29656, so kr's span begins at 29679.
        /// </summary>
        public static string kR()
        {
            return alq.bto[1126] ?? alq.btp(1126, 29656, 23);
        }

        /// <summary>
        /// kr, slot 1127, asks for 24 positions from 29679, right after kR's 23 positions from
        /// 29656.
        /// </summary>
        public static string kr()
        {
            return alq.bto[1127] ?? alq.btp(1127, 29679, 24);
        }

        /// <summary>
        /// kS, slot 1128, spans 8 positions from 29703, which is kr's start of 29679 plus its
        /// length of 24.
        /// </summary>
        public static string kS()
        {
            return alq.bto[1128] ?? alq.btp(1128, 29703, 8);
        }

        public static string ks()
        {
            return alq.bto[1129] ?? alq.btp(1129, 29711, 5);
        }

        /// <summary>
        /// kT and kt both pass a length of 1, at 29716 and 29717. One position is the smallest
        /// length any accessor in this file passes.
        /// </summary>
        public static string kT()
        {
            return alq.bto[1130] ?? alq.btp(1130, 29716, 1);
        }

        public static string kt()
        {
            return alq.bto[1131] ?? alq.btp(1131, 29717, 1);
        }

        /// <summary>
        /// kU's span of 48 positions from 29718 is followed by ku's 2-position span at 29766, which
        /// equals 29718 plus 48.
        /// </summary>
        public static string kU()
        {
            return alq.bto[1132] ?? alq.btp(1132, 29718, 48);
        }

        public static string ku()
        {
            return alq.bto[1133] ?? alq.btp(1133, 29766, 2);
        }

        /// <summary>
        /// kV covers 62 positions from 29768, and its end at 29830 is kv's start.
        /// </summary>
        public static string kV()
        {
            return alq.bto[1134] ?? alq.btp(1134, 29768, 62);
        }

        public static string kv()
        {
            return alq.bto[1135] ?? alq.btp(1135, 29830, 4);
        }

        /// <summary>
        /// From kW through kZ, seven accessors (slots 1136 to 1142) each take 2 positions. Their
        /// starts begin at 29834 and rise by 2 each time, up to 29846.
        /// </summary>
        public static string kW()
        {
            return alq.bto[1136] ?? alq.btp(1136, 29834, 2);
        }

        public static string kw()
        {
            return alq.bto[1137] ?? alq.btp(1137, 29836, 2);
        }

        public static string kX()
        {
            return alq.bto[1138] ?? alq.btp(1138, 29838, 2);
        }

        public static string kx()
        {
            return alq.bto[1139] ?? alq.btp(1139, 29840, 2);
        }

        public static string kY()
        {
            return alq.bto[1140] ?? alq.btp(1140, 29842, 2);
        }

        public static string ky()
        {
            return alq.bto[1141] ?? alq.btp(1141, 29844, 2);
        }

        public static string kZ()
        {
            return alq.bto[1142] ?? alq.btp(1142, 29846, 2);
        }

        /// <summary>
        /// kz, slot 1143, is the last k-prefixed accessor here. It takes 10 positions at 29848,
        /// which follows kZ's 29846 plus 2.
        /// </summary>
        public static string kz()
        {
            return alq.bto[1143] ?? alq.btp(1143, 29848, 10);
        }

        /// <summary>
        /// LA and La follow with lengths 10 and 11 at starts 29858 and 29868. Each start is the
        /// prior start plus the prior length.
        /// </summary>
        public static string LA()
        {
            return alq.bto[1144] ?? alq.btp(1144, 29858, 10);
        }

        public static string La()
        {
            return alq.bto[1145] ?? alq.btp(1145, 29868, 11);
        }

        public static string LB()
        {
            return alq.bto[1146] ?? alq.btp(1146, 29879, 11);
        }

        /// <summary>
        /// Lb passes 12 positions at 29890, which is LB's 29879 plus 11. LC then starts at 29902.
        /// </summary>
        public static string Lb()
        {
            return alq.bto[1147] ?? alq.btp(1147, 29890, 12);
        }

        public static string LC()
        {
            return alq.bto[1148] ?? alq.btp(1148, 29902, 7);
        }

        public static string Lc()
        {
            return alq.bto[1149] ?? alq.btp(1149, 29909, 8);
        }

        /// <summary>
        /// LD's 18-position span at 29917 ends at 29935, the start that Ld receives.
        /// </summary>
        public static string LD()
        {
            return alq.bto[1150] ?? alq.btp(1150, 29917, 18);
        }

        public static string Ld()
        {
            return alq.bto[1151] ?? alq.btp(1151, 29935, 2);
        }

        public static string LE()
        {
            return alq.bto[1152] ?? alq.btp(1152, 29937, 7);
        }

        /// <summary>
        /// Le passes 75 positions from 29944, one of the longer early lengths, which moves LF's
        /// start to 30019.
        /// </summary>
        public static string Le()
        {
            return alq.bto[1153] ?? alq.btp(1153, 29944, 75);
        }

        /// <summary>
        /// LF spans 10 positions from 30019. Lf then gets 2 positions from 30029, and LG gets 2
        /// from 30031.
        /// </summary>
        public static string LF()
        {
            return alq.bto[1154] ?? alq.btp(1154, 30019, 10);
        }

        public static string Lf()
        {
            return alq.bto[1155] ?? alq.btp(1155, 30029, 2);
        }

        public static string LG()
        {
            return alq.bto[1156] ?? alq.btp(1156, 30031, 2);
        }

        public static string Lg()
        {
            return alq.bto[1157] ?? alq.btp(1157, 30033, 6);
        }

        /// <summary>
        /// LH takes 17 positions from 30039, and Lh takes 21 from 30056. The two spans meet at
        /// 30056.
        /// </summary>
        public static string LH()
        {
            return alq.bto[1158] ?? alq.btp(1158, 30039, 17);
        }

        public static string Lh()
        {
            return alq.bto[1159] ?? alq.btp(1159, 30056, 21);
        }

        public static string LI()
        {
            return alq.bto[1160] ?? alq.btp(1160, 30077, 2);
        }

        public static string Li()
        {
            return alq.bto[1161] ?? alq.btp(1161, 30079, 2);
        }

        public static string LJ()
        {
            return alq.bto[1162] ?? alq.btp(1162, 30081, 8);
        }

        /// <summary>
        /// Lj requests 14 positions from 30089, so LK's 6-position span starts at 30103.
        /// </summary>
        public static string Lj()
        {
            return alq.bto[1163] ?? alq.btp(1163, 30089, 14);
        }

        public static string LK()
        {
            return alq.bto[1164] ?? alq.btp(1164, 30103, 6);
        }

        /// <summary>
        /// Lk's span is 105 positions from 30109, so LL starts at 30214.
        /// </summary>
        public static string Lk()
        {
            return alq.bto[1165] ?? alq.btp(1165, 30109, 105);
        }

        public static string LL()
        {
            return alq.bto[1166] ?? alq.btp(1166, 30214, 27);
        }

        public static string Ll()
        {
            return alq.bto[1167] ?? alq.btp(1167, 30241, 23);
        }

        public static string LM()
        {
            return alq.bto[1168] ?? alq.btp(1168, 30264, 7);
        }

        /// <summary>
        /// Lm takes a single position at 30271. It sits between LM's 30264 plus 7 and LN's start of
        /// 30272.
        /// </summary>
        public static string Lm()
        {
            return alq.bto[1169] ?? alq.btp(1169, 30271, 1);
        }

        public static string LN()
        {
            return alq.bto[1170] ?? alq.btp(1170, 30272, 28);
        }

        /// <summary>
        /// Ln, slot 1171, requests 152 positions from 30300, the longest span up to this point. LO
        /// starts at 30452.
        /// </summary>
        public static string Ln()
        {
            return alq.bto[1171] ?? alq.btp(1171, 30300, 152);
        }

        public static string LO()
        {
            return alq.bto[1172] ?? alq.btp(1172, 30452, 6);
        }

        public static string Lo()
        {
            return alq.bto[1173] ?? alq.btp(1173, 30458, 8);
        }

        public static string LP()
        {
            return alq.bto[1174] ?? alq.btp(1174, 30466, 4);
        }

        public static string Lp()
        {
            return alq.bto[1175] ?? alq.btp(1175, 30470, 6);
        }

        /// <summary>
        /// LQ covers 57 positions from 30476, ending at 30533 where Lq begins.
        /// </summary>
        public static string LQ()
        {
            return alq.bto[1176] ?? alq.btp(1176, 30476, 57);
        }

        /// <summary>
        /// Lq asks for 150 positions from 30533, and LR begins at 30683, which is 30533 plus 150.
        /// </summary>
        public static string Lq()
        {
            return alq.bto[1177] ?? alq.btp(1177, 30533, 150);
        }

        public static string LR()
        {
            return alq.bto[1178] ?? alq.btp(1178, 30683, 26);
        }

        /// <summary>
        /// Lr requests 54 positions from 30709, following LR's 26. LS then starts at 30763.
        /// </summary>
        public static string Lr()
        {
            return alq.bto[1179] ?? alq.btp(1179, 30709, 54);
        }

        public static string LS()
        {
            return alq.bto[1180] ?? alq.btp(1180, 30763, 17);
        }

        /// <summary>
        /// Ls covers 62 positions from 30780, ending at 30842 where LT starts.
        /// </summary>
        public static string Ls()
        {
            return alq.bto[1181] ?? alq.btp(1181, 30780, 62);
        }

        public static string LT()
        {
            return alq.bto[1182] ?? alq.btp(1182, 30842, 6);
        }

        public static string Lt()
        {
            return alq.bto[1183] ?? alq.btp(1183, 30848, 28);
        }

        public static string LU()
        {
            return alq.bto[1184] ?? alq.btp(1184, 30876, 9);
        }

        public static string Lu()
        {
            return alq.bto[1185] ?? alq.btp(1185, 30885, 9);
        }

        public static string LV()
        {
            return alq.bto[1186] ?? alq.btp(1186, 30894, 4);
        }

        /// <summary>
        /// Lv's 41 positions from 30898 leave 30939 as LW's start.
        /// </summary>
        public static string Lv()
        {
            return alq.bto[1187] ?? alq.btp(1187, 30898, 41);
        }

        public static string LW()
        {
            return alq.bto[1188] ?? alq.btp(1188, 30939, 5);
        }

        public static string Lw()
        {
            return alq.bto[1189] ?? alq.btp(1189, 30944, 2);
        }

        public static string LX()
        {
            return alq.bto[1190] ?? alq.btp(1190, 30946, 11);
        }

        /// <summary>
        /// Lx passes 11 positions from 30957, the same length LX uses at 30946. The spans are
        /// adjacent but disjoint.
        /// </summary>
        public static string Lx()
        {
            return alq.bto[1191] ?? alq.btp(1191, 30957, 11);
        }

        public static string LY()
        {
            return alq.bto[1192] ?? alq.btp(1192, 30968, 14);
        }

        public static string Ly()
        {
            return alq.bto[1193] ?? alq.btp(1193, 30982, 14);
        }

        public static string LZ()
        {
            return alq.bto[1194] ?? alq.btp(1194, 30996, 10);
        }

        /// <summary>
        /// Lz, slot 1195, is the last L-prefixed accessor. It takes 8 positions from 31006, ending
        /// where lA starts at 31014.
        /// </summary>
        public static string Lz()
        {
            return alq.bto[1195] ?? alq.btp(1195, 31006, 8);
        }

        public static string lA()
        {
            return alq.bto[1196] ?? alq.btp(1196, 31014, 8);
        }

        /// <summary>
        /// la asks for 17 positions from 31022, after lA's 8. lB follows at 31039.
        /// </summary>
        public static string la()
        {
            return alq.bto[1197] ?? alq.btp(1197, 31022, 17);
        }

        public static string lB()
        {
            return alq.bto[1198] ?? alq.btp(1198, 31039, 4);
        }

        public static string lb()
        {
            return alq.bto[1199] ?? alq.btp(1199, 31043, 13);
        }

        /// <summary>
        /// lC passes a length of 1 at 31056. If its slot is non-null, the fallback is skipped
        /// regardless of that length.
        /// </summary>
        public static string lC()
        {
            return alq.bto[1200] ?? alq.btp(1200, 31056, 1);
        }

        public static string lc()
        {
            return alq.bto[1201] ?? alq.btp(1201, 31057, 10);
        }

        public static string lD()
        {
            return alq.bto[1202] ?? alq.btp(1202, 31067, 19);
        }

        public static string ld()
        {
            return alq.bto[1203] ?? alq.btp(1203, 31086, 2);
        }

        /// <summary>
        /// lE reads slot 1204 and otherwise passes 29 positions from 31088, which is ld's 31086
        /// plus 2.
        /// </summary>
        public static string lE()
        {
            return alq.bto[1204] ?? alq.btp(1204, 31088, 29);
        }

        public static string le()
        {
            return alq.bto[1205] ?? alq.btp(1205, 31117, 10);
        }

        /// <summary>
        /// lF requests 48 positions at 31127, and lf then starts at 31175.
        /// </summary>
        public static string lF()
        {
            return alq.bto[1206] ?? alq.btp(1206, 31127, 48);
        }

        public static string lf()
        {
            return alq.bto[1207] ?? alq.btp(1207, 31175, 18);
        }

        public static string lG()
        {
            return alq.bto[1208] ?? alq.btp(1208, 31193, 9);
        }

        public static string lg()
        {
            return alq.bto[1209] ?? alq.btp(1209, 31202, 26);
        }

        /// <summary>
        /// lH takes 9 positions from 31228 and lh takes 8 from 31237. lI continues at 31245.
        /// </summary>
        public static string lH()
        {
            return alq.bto[1210] ?? alq.btp(1210, 31228, 9);
        }

        public static string lh()
        {
            return alq.bto[1211] ?? alq.btp(1211, 31237, 8);
        }

        public static string lI()
        {
            return alq.bto[1212] ?? alq.btp(1212, 31245, 10);
        }

        public static string li()
        {
            return alq.bto[1213] ?? alq.btp(1213, 31255, 6);
        }

        public static string lJ()
        {
            return alq.bto[1214] ?? alq.btp(1214, 31261, 10);
        }

        public static string lj()
        {
            return alq.bto[1215] ?? alq.btp(1215, 31271, 8);
        }

        public static string lK()
        {
            return alq.bto[1216] ?? alq.btp(1216, 31279, 5);
        }

        public static string lk()
        {
            return alq.bto[1217] ?? alq.btp(1217, 31284, 8);
        }

        public static string lL()
        {
            return alq.bto[1218] ?? alq.btp(1218, 31292, 18);
        }

        /// <summary>
        /// ll covers 25 positions from 31310, so lM begins at 31335.
        /// </summary>
        public static string ll()
        {
            return alq.bto[1219] ?? alq.btp(1219, 31310, 25);
        }

        public static string lM()
        {
            return alq.bto[1220] ?? alq.btp(1220, 31335, 8);
        }

        public static string lm()
        {
            return alq.bto[1221] ?? alq.btp(1221, 31343, 11);
        }

        /// <summary>
        /// lN passes 22 positions from 31354, and ln's 7-position span starts at 31376.
        /// </summary>
        public static string lN()
        {
            return alq.bto[1222] ?? alq.btp(1222, 31354, 22);
        }

        public static string ln()
        {
            return alq.bto[1223] ?? alq.btp(1223, 31376, 7);
        }

        public static string lO()
        {
            return alq.bto[1224] ?? alq.btp(1224, 31383, 23);
        }

        /// <summary>
        /// lo, lP and lp (slots 1225 to 1227) each take 12 positions, starting at 31406, 31418 and
        /// 31430.
        /// </summary>
        public static string lo()
        {
            return alq.bto[1225] ?? alq.btp(1225, 31406, 12);
        }

        public static string lP()
        {
            return alq.bto[1226] ?? alq.btp(1226, 31418, 12);
        }

        public static string lp()
        {
            return alq.bto[1227] ?? alq.btp(1227, 31430, 12);
        }

        /// <summary>
        /// lQ's single position at 31442 sits between the end of lp's span and lq's start at 31443.
        /// </summary>
        public static string lQ()
        {
            return alq.bto[1228] ?? alq.btp(1228, 31442, 1);
        }

        public static string lq()
        {
            return alq.bto[1229] ?? alq.btp(1229, 31443, 22);
        }

        public static string lR()
        {
            return alq.bto[1230] ?? alq.btp(1230, 31465, 11);
        }

        public static string lr()
        {
            return alq.bto[1231] ?? alq.btp(1231, 31476, 4);
        }

        public static string lS()
        {
            return alq.bto[1232] ?? alq.btp(1232, 31480, 5);
        }

        public static string ls()
        {
            return alq.bto[1233] ?? alq.btp(1233, 31485, 9);
        }

        public static string lT()
        {
            return alq.bto[1234] ?? alq.btp(1234, 31494, 5);
        }

        public static string lt()
        {
            return alq.bto[1235] ?? alq.btp(1235, 31499, 17);
        }

        /// <summary>
        /// lU's span of 36 positions from 31516 ends at 31552, which is lu's start.
        /// </summary>
        public static string lU()
        {
            return alq.bto[1236] ?? alq.btp(1236, 31516, 36);
        }

        public static string lu()
        {
            return alq.bto[1237] ?? alq.btp(1237, 31552, 10);
        }

        public static string lV()
        {
            return alq.bto[1238] ?? alq.btp(1238, 31562, 21);
        }

        /// <summary>
        /// lv requests 19 positions from 31583 after lV's 21. lW starts at 31602.
        /// </summary>
        public static string lv()
        {
            return alq.bto[1239] ?? alq.btp(1239, 31583, 19);
        }

        public static string lW()
        {
            return alq.bto[1240] ?? alq.btp(1240, 31602, 14);
        }

        public static string lw()
        {
            return alq.bto[1241] ?? alq.btp(1241, 31616, 13);
        }

        public static string lX()
        {
            return alq.bto[1242] ?? alq.btp(1242, 31629, 24);
        }

        public static string lx()
        {
            return alq.bto[1243] ?? alq.btp(1243, 31653, 5);
        }

        /// <summary>
        /// lY uses 30 positions from 31658, and ly starts at 31688.
        /// </summary>
        public static string lY()
        {
            return alq.bto[1244] ?? alq.btp(1244, 31658, 30);
        }

        public static string ly()
        {
            return alq.bto[1245] ?? alq.btp(1245, 31688, 8);
        }

        public static string lZ()
        {
            return alq.bto[1246] ?? alq.btp(1246, 31696, 6);
        }

        /// <summary>
        /// lz and MA both pass a length of 19, at 31702 and 31721, one directly after the other.
        /// </summary>
        public static string lz()
        {
            return alq.bto[1247] ?? alq.btp(1247, 31702, 19);
        }

        public static string MA()
        {
            return alq.bto[1248] ?? alq.btp(1248, 31721, 19);
        }

        /// <summary>
        /// Ma's 50-position span from 31740 puts MB's start at 31790.
        /// </summary>
        public static string Ma()
        {
            return alq.bto[1249] ?? alq.btp(1249, 31740, 50);
        }

        public static string MB()
        {
            return alq.bto[1250] ?? alq.btp(1250, 31790, 42);
        }

        public static string Mb()
        {
            return alq.bto[1251] ?? alq.btp(1251, 31832, 5);
        }

        public static string MC()
        {
            return alq.bto[1252] ?? alq.btp(1252, 31837, 5);
        }

        public static string Mc()
        {
            return alq.bto[1253] ?? alq.btp(1253, 31842, 24);
        }

        public static string MD()
        {
            return alq.bto[1254] ?? alq.btp(1254, 31866, 5);
        }

        public static string Md()
        {
            return alq.bto[1255] ?? alq.btp(1255, 31871, 22);
        }

        /// <summary>
        /// ME requests 45 positions from 31893, and Me's 3-position span begins at 31938.
        /// </summary>
        public static string ME()
        {
            return alq.bto[1256] ?? alq.btp(1256, 31893, 45);
        }

        public static string Me()
        {
            return alq.bto[1257] ?? alq.btp(1257, 31938, 3);
        }

        /// <summary>
        /// MF covers 35 positions from 31941, the position right after Me's three, so Mf starts at
        /// 31976.
        /// </summary>
        public static string MF()
        {
            return alq.bto[1258] ?? alq.btp(1258, 31941, 35);
        }

        public static string Mf()
        {
            return alq.bto[1259] ?? alq.btp(1259, 31976, 8);
        }

        public static string MG()
        {
            return alq.bto[1260] ?? alq.btp(1260, 31984, 10);
        }

        public static string Mg()
        {
            return alq.bto[1261] ?? alq.btp(1261, 31994, 4);
        }

        /// <summary>
        /// MH requests 66 positions from 31998, and Mh begins at 32064.
        /// </summary>
        public static string MH()
        {
            return alq.bto[1262] ?? alq.btp(1262, 31998, 66);
        }

        public static string Mh()
        {
            return alq.bto[1263] ?? alq.btp(1263, 32064, 18);
        }

        /// <summary>
        /// MI takes one position at 32082, and Mi follows at 32083.
        /// </summary>
        public static string MI()
        {
            return alq.bto[1264] ?? alq.btp(1264, 32082, 1);
        }

        public static string Mi()
        {
            return alq.bto[1265] ?? alq.btp(1265, 32083, 14);
        }

        public static string MJ()
        {
            return alq.bto[1266] ?? alq.btp(1266, 32097, 24);
        }

        public static string Mj()
        {
            return alq.bto[1267] ?? alq.btp(1267, 32121, 9);
        }

        public static string MK()
        {
            return alq.bto[1268] ?? alq.btp(1268, 32130, 18);
        }

        public static string Mk()
        {
            return alq.bto[1269] ?? alq.btp(1269, 32148, 8);
        }

        public static string ML()
        {
            return alq.bto[1270] ?? alq.btp(1270, 32156, 9);
        }

        /// <summary>
        /// Ml covers 31 positions from 32165, ending at 32196 where MM starts.
        /// </summary>
        public static string Ml()
        {
            return alq.bto[1271] ?? alq.btp(1271, 32165, 31);
        }

        public static string MM()
        {
            return alq.bto[1272] ?? alq.btp(1272, 32196, 26);
        }

        public static string Mm()
        {
            return alq.bto[1273] ?? alq.btp(1273, 32222, 9);
        }

        /// <summary>
        /// MN asks for 49 positions from 32231 and Mn asks for 40 from 32280. The spans meet
        /// because 32231 plus 49 equals 32280.
        /// </summary>
        public static string MN()
        {
            return alq.bto[1274] ?? alq.btp(1274, 32231, 49);
        }

        public static string Mn()
        {
            return alq.bto[1275] ?? alq.btp(1275, 32280, 40);
        }

        public static string MO()
        {
            return alq.bto[1276] ?? alq.btp(1276, 32320, 30);
        }

        public static string Mo()
        {
            return alq.bto[1277] ?? alq.btp(1277, 32350, 24);
        }

        public static string MP()
        {
            return alq.bto[1278] ?? alq.btp(1278, 32374, 30);
        }

        public static string Mp()
        {
            return alq.bto[1279] ?? alq.btp(1279, 32404, 11);
        }

        public static string MQ()
        {
            return alq.bto[1280] ?? alq.btp(1280, 32415, 19);
        }

        /// <summary>
        /// Mq takes 31 positions from 32434, MR takes 36 from 32465, and Mr takes 45 from 32501.
        /// Each start is the previous start plus the previous length.
        /// </summary>
        public static string Mq()
        {
            return alq.bto[1281] ?? alq.btp(1281, 32434, 31);
        }

        public static string MR()
        {
            return alq.bto[1282] ?? alq.btp(1282, 32465, 36);
        }

        public static string Mr()
        {
            return alq.bto[1283] ?? alq.btp(1283, 32501, 45);
        }

        /// <summary>
        /// MS is another one-position span, at 32546, following Mr's 32501 plus 45.
        /// </summary>
        public static string MS()
        {
            return alq.bto[1284] ?? alq.btp(1284, 32546, 1);
        }

        public static string Ms()
        {
            return alq.bto[1285] ?? alq.btp(1285, 32547, 30);
        }

        public static string MT()
        {
            return alq.bto[1286] ?? alq.btp(1286, 32577, 4);
        }

        /// <summary>
        /// Mt covers 65 positions from 32581, and MU starts at 32646.
        /// </summary>
        public static string Mt()
        {
            return alq.bto[1287] ?? alq.btp(1287, 32581, 65);
        }

        public static string MU()
        {
            return alq.bto[1288] ?? alq.btp(1288, 32646, 8);
        }

        public static string Mu()
        {
            return alq.bto[1289] ?? alq.btp(1289, 32654, 5);
        }

        public static string MV()
        {
            return alq.bto[1290] ?? alq.btp(1290, 32659, 32);
        }

        /// <summary>
        /// Mv's 80-position span from 32691 ends at 32771, where MW's 54-position span starts.
        /// </summary>
        public static string Mv()
        {
            return alq.bto[1291] ?? alq.btp(1291, 32691, 80);
        }

        public static string MW()
        {
            return alq.bto[1292] ?? alq.btp(1292, 32771, 54);
        }

        public static string Mw()
        {
            return alq.bto[1293] ?? alq.btp(1293, 32825, 20);
        }

        /// <summary>
        /// MX's one-position span at 32845 lies between the end of Mw's span and Mx's start at
        /// 32846.
        /// </summary>
        public static string MX()
        {
            return alq.bto[1294] ?? alq.btp(1294, 32845, 1);
        }

        public static string Mx()
        {
            return alq.bto[1295] ?? alq.btp(1295, 32846, 31);
        }

        /// <summary>
        /// MY requests 33 positions from 32877, and My starts at 32910.
        /// </summary>
        public static string MY()
        {
            return alq.bto[1296] ?? alq.btp(1296, 32877, 33);
        }

        public static string My()
        {
            return alq.bto[1297] ?? alq.btp(1297, 32910, 16);
        }

        public static string MZ()
        {
            return alq.bto[1298] ?? alq.btp(1298, 32926, 23);
        }

        public static string Mz()
        {
            return alq.bto[1299] ?? alq.btp(1299, 32949, 10);
        }

        /// <summary>
        /// mA opens the m-prefixed group with slot 1300 and 39 positions from 32959, which follows
        /// Mz's 32949 plus 10.
        /// </summary>
        public static string mA()
        {
            return alq.bto[1300] ?? alq.btp(1300, 32959, 39);
        }

        public static string ma()
        {
            return alq.bto[1301] ?? alq.btp(1301, 32998, 46);
        }

        /// <summary>
        /// mB passes 47 positions from 33044 and mb passes 52 from 33091, so mC starts at 33143.
        /// </summary>
        public static string mB()
        {
            return alq.bto[1302] ?? alq.btp(1302, 33044, 47);
        }

        public static string mb()
        {
            return alq.bto[1303] ?? alq.btp(1303, 33091, 52);
        }

        public static string mC()
        {
            return alq.bto[1304] ?? alq.btp(1304, 33143, 14);
        }

        public static string mc()
        {
            return alq.bto[1305] ?? alq.btp(1305, 33157, 22);
        }

        /// <summary>
        /// mD covers 50 positions from 33179, ending at 33229 where md starts.
        /// </summary>
        public static string mD()
        {
            return alq.bto[1306] ?? alq.btp(1306, 33179, 50);
        }

        public static string md()
        {
            return alq.bto[1307] ?? alq.btp(1307, 33229, 40);
        }

        public static string mE()
        {
            return alq.bto[1308] ?? alq.btp(1308, 33269, 21);
        }

        public static string me()
        {
            return alq.bto[1309] ?? alq.btp(1309, 33290, 28);
        }

        public static string mF()
        {
            return alq.bto[1310] ?? alq.btp(1310, 33318, 11);
        }

        /// <summary>
        /// mf reads slot 1311 and otherwise falls back to one position at 33329.
        /// </summary>
        public static string mf()
        {
            return alq.bto[1311] ?? alq.btp(1311, 33329, 1);
        }

        public static string mG()
        {
            return alq.bto[1312] ?? alq.btp(1312, 33330, 5);
        }

        /// <summary>
        /// mg spans 70 positions from 33335, so mH starts at 33405.
        /// </summary>
        public static string mg()
        {
            return alq.bto[1313] ?? alq.btp(1313, 33335, 70);
        }

        public static string mH()
        {
            return alq.bto[1314] ?? alq.btp(1314, 33405, 43);
        }

        /// <summary>
        /// mh's 83 positions from 33448 reach 33531, which is mI's start.
        /// </summary>
        public static string mh()
        {
            return alq.bto[1315] ?? alq.btp(1315, 33448, 83);
        }

        public static string mI()
        {
            return alq.bto[1316] ?? alq.btp(1316, 33531, 9);
        }

        public static string mi()
        {
            return alq.bto[1317] ?? alq.btp(1317, 33540, 3);
        }

        public static string mJ()
        {
            return alq.bto[1318] ?? alq.btp(1318, 33543, 11);
        }

        /// <summary>
        /// mj requests 87 positions from 33554, and mK starts at 33641.
        /// </summary>
        public static string mj()
        {
            return alq.bto[1319] ?? alq.btp(1319, 33554, 87);
        }

        public static string mK()
        {
            return alq.bto[1320] ?? alq.btp(1320, 33641, 33);
        }

        /// <summary>
        /// mk requests 122 positions from 33674, putting mL's start at 33796.
        /// </summary>
        public static string mk()
        {
            return alq.bto[1321] ?? alq.btp(1321, 33674, 122);
        }

        public static string mL()
        {
            return alq.bto[1322] ?? alq.btp(1322, 33796, 48);
        }

        /// <summary>
        /// ml covers exactly 100 positions, 33844 through 33943, so mM starts at 33944.
        /// </summary>
        public static string ml()
        {
            return alq.bto[1323] ?? alq.btp(1323, 33844, 100);
        }

        public static string mM()
        {
            return alq.bto[1324] ?? alq.btp(1324, 33944, 18);
        }

        /// <summary>
        /// mm requests 159 positions from 33962, and mN starts at 34121.
        /// </summary>
        public static string mm()
        {
            return alq.bto[1325] ?? alq.btp(1325, 33962, 159);
        }

        public static string mN()
        {
            return alq.bto[1326] ?? alq.btp(1326, 34121, 43);
        }

        /// <summary>
        /// mn's 109-position span from 34164 ends at 34273, where mO begins.
        /// </summary>
        public static string mn()
        {
            return alq.bto[1327] ?? alq.btp(1327, 34164, 109);
        }

        public static string mO()
        {
            return alq.bto[1328] ?? alq.btp(1328, 34273, 6);
        }

        /// <summary>
        /// mo asks for 54 positions from 34279 and mP asks for 63 from 34333. mp follows at 34396.
        /// </summary>
        public static string mo()
        {
            return alq.bto[1329] ?? alq.btp(1329, 34279, 54);
        }

        public static string mP()
        {
            return alq.bto[1330] ?? alq.btp(1330, 34333, 63);
        }

        public static string mp()
        {
            return alq.bto[1331] ?? alq.btp(1331, 34396, 42);
        }

        /// <summary>
        /// mQ uses 96 positions at 34438 and mq uses 56 at 34534, which equals 34438 plus 96.
        /// </summary>
        public static string mQ()
        {
            return alq.bto[1332] ?? alq.btp(1332, 34438, 96);
        }

        public static string mq()
        {
            return alq.bto[1333] ?? alq.btp(1333, 34534, 56);
        }

        /// <summary>
        /// mR, slot 1334, passes the longest length in this file, 191 positions from 34590, so mr
        /// starts at 34781.
        /// </summary>
        public static string mR()
        {
            return alq.bto[1334] ?? alq.btp(1334, 34590, 191);
        }

        public static string mr()
        {
            return alq.bto[1335] ?? alq.btp(1335, 34781, 13);
        }

        /// <summary>
        /// mS takes 87 positions from 34794, after mr's 13.
        /// </summary>
        public static string mS()
        {
            return alq.bto[1336] ?? alq.btp(1336, 34794, 87);
        }

        /// <summary>
        /// ms asks for 107 positions from 34881, ending at 34988 where mT starts.
        /// </summary>
        public static string ms()
        {
            return alq.bto[1337] ?? alq.btp(1337, 34881, 107);
        }

        public static string mT()
        {
            return alq.bto[1338] ?? alq.btp(1338, 34988, 31);
        }

        public static string mt()
        {
            return alq.bto[1339] ?? alq.btp(1339, 35019, 9);
        }

        public static string mU()
        {
            return alq.bto[1340] ?? alq.btp(1340, 35028, 22);
        }

        public static string mu()
        {
            return alq.bto[1341] ?? alq.btp(1341, 35050, 10);
        }

        public static string mV()
        {
            return alq.bto[1342] ?? alq.btp(1342, 35060, 14);
        }

        /// <summary>
        /// mv covers 37 positions from 35074, and mW starts at 35111.
        /// </summary>
        public static string mv()
        {
            return alq.bto[1343] ?? alq.btp(1343, 35074, 37);
        }

        public static string mW()
        {
            return alq.bto[1344] ?? alq.btp(1344, 35111, 15);
        }

        public static string mw()
        {
            return alq.bto[1345] ?? alq.btp(1345, 35126, 34);
        }

        public static string mX()
        {
            return alq.bto[1346] ?? alq.btp(1346, 35160, 15);
        }

        public static string mx()
        {
            return alq.bto[1347] ?? alq.btp(1347, 35175, 9);
        }

        public static string mY()
        {
            return alq.bto[1348] ?? alq.btp(1348, 35184, 8);
        }

        public static string my()
        {
            return alq.bto[1349] ?? alq.btp(1349, 35192, 29);
        }

        public static string mZ()
        {
            return alq.bto[1350] ?? alq.btp(1350, 35221, 12);
        }

        /// <summary>
        /// mz covers 33 positions from 35233. NA, the first N-prefixed accessor, starts at 35266.
        /// </summary>
        public static string mz()
        {
            return alq.bto[1351] ?? alq.btp(1351, 35233, 33);
        }

        public static string NA()
        {
            return alq.bto[1352] ?? alq.btp(1352, 35266, 6);
        }

        public static string Na()
        {
            return alq.bto[1353] ?? alq.btp(1353, 35272, 12);
        }

        public static string NB()
        {
            return alq.bto[1354] ?? alq.btp(1354, 35284, 5);
        }

        public static string Nb()
        {
            return alq.bto[1355] ?? alq.btp(1355, 35289, 26);
        }

        public static string NC()
        {
            return alq.bto[1356] ?? alq.btp(1356, 35315, 9);
        }

        public static string Nc()
        {
            return alq.bto[1357] ?? alq.btp(1357, 35324, 17);
        }

        public static string ND()
        {
            return alq.bto[1358] ?? alq.btp(1358, 35341, 19);
        }

        public static string Nd()
        {
            return alq.bto[1359] ?? alq.btp(1359, 35360, 22);
        }

        public static string NE()
        {
            return alq.bto[1360] ?? alq.btp(1360, 35382, 28);
        }

        public static string Ne()
        {
            return alq.bto[1361] ?? alq.btp(1361, 35410, 25);
        }

        public static string NF()
        {
            return alq.bto[1362] ?? alq.btp(1362, 35435, 9);
        }

        /// <summary>
        /// Nf requests 48 positions from 35444, so NG starts at 35492.
        /// </summary>
        public static string Nf()
        {
            return alq.bto[1363] ?? alq.btp(1363, 35444, 48);
        }

        public static string NG()
        {
            return alq.bto[1364] ?? alq.btp(1364, 35492, 34);
        }

        /// <summary>
        /// Ng requests 73 positions from 35526. NH starts at 35599 with a length of 3.
        /// </summary>
        public static string Ng()
        {
            return alq.bto[1365] ?? alq.btp(1365, 35526, 73);
        }

        public static string NH()
        {
            return alq.bto[1366] ?? alq.btp(1366, 35599, 3);
        }

        public static string Nh()
        {
            return alq.bto[1367] ?? alq.btp(1367, 35602, 28);
        }

        public static string NI()
        {
            return alq.bto[1368] ?? alq.btp(1368, 35630, 12);
        }

        public static string Ni()
        {
            return alq.bto[1369] ?? alq.btp(1369, 35642, 7);
        }

        /// <summary>
        /// NJ, NK, Nk and NL each pass a length of 2, with Nj's 8 in between. Their starts are
        /// 35649, 35659, 35661 and 35663.
        /// </summary>
        public static string NJ()
        {
            return alq.bto[1370] ?? alq.btp(1370, 35649, 2);
        }

        public static string Nj()
        {
            return alq.bto[1371] ?? alq.btp(1371, 35651, 8);
        }

        public static string NK()
        {
            return alq.bto[1372] ?? alq.btp(1372, 35659, 2);
        }

        public static string Nk()
        {
            return alq.bto[1373] ?? alq.btp(1373, 35661, 2);
        }

        public static string NL()
        {
            return alq.bto[1374] ?? alq.btp(1374, 35663, 2);
        }

        public static string Nl()
        {
            return alq.bto[1375] ?? alq.btp(1375, 35665, 4);
        }

        /// <summary>
        /// NM's one-position span at 35669 separates Nl's 4 positions from Nm's 5.
        /// </summary>
        public static string NM()
        {
            return alq.bto[1376] ?? alq.btp(1376, 35669, 1);
        }

        public static string Nm()
        {
            return alq.bto[1377] ?? alq.btp(1377, 35670, 5);
        }

        public static string NN()
        {
            return alq.bto[1378] ?? alq.btp(1378, 35675, 4);
        }

        public static string Nn()
        {
            return alq.bto[1379] ?? alq.btp(1379, 35679, 4);
        }

        public static string NO()
        {
            return alq.bto[1380] ?? alq.btp(1380, 35683, 6);
        }

        public static string No()
        {
            return alq.bto[1381] ?? alq.btp(1381, 35689, 5);
        }

        /// <summary>
        /// NP and Np use 5 positions each, at 35694 and 35699. NQ then starts at 35704 with a
        /// length of 60.
        /// </summary>
        public static string NP()
        {
            return alq.bto[1382] ?? alq.btp(1382, 35694, 5);
        }

        public static string Np()
        {
            return alq.bto[1383] ?? alq.btp(1383, 35699, 5);
        }

        public static string NQ()
        {
            return alq.bto[1384] ?? alq.btp(1384, 35704, 60);
        }

        /// <summary>
        /// Nq covers 51 positions from 35764, which is NQ's 35704 plus 60.
        /// </summary>
        public static string Nq()
        {
            return alq.bto[1385] ?? alq.btp(1385, 35764, 51);
        }

        public static string NR()
        {
            return alq.bto[1386] ?? alq.btp(1386, 35815, 24);
        }

        public static string Nr()
        {
            return alq.bto[1387] ?? alq.btp(1387, 35839, 12);
        }

        public static string NS()
        {
            return alq.bto[1388] ?? alq.btp(1388, 35851, 36);
        }

        public static string Ns()
        {
            return alq.bto[1389] ?? alq.btp(1389, 35887, 14);
        }

        /// <summary>
        /// NT covers 66 positions from 35901, and Nt covers 45 from 35967.
        /// </summary>
        public static string NT()
        {
            return alq.bto[1390] ?? alq.btp(1390, 35901, 66);
        }

        public static string Nt()
        {
            return alq.bto[1391] ?? alq.btp(1391, 35967, 45);
        }

        public static string NU()
        {
            return alq.bto[1392] ?? alq.btp(1392, 36012, 43);
        }

        public static string Nu()
        {
            return alq.bto[1393] ?? alq.btp(1393, 36055, 29);
        }

        /// <summary>
        /// NV's 71-position span from 36084 ends at 36155, which is Nv's start.
        /// </summary>
        public static string NV()
        {
            return alq.bto[1394] ?? alq.btp(1394, 36084, 71);
        }

        public static string Nv()
        {
            return alq.bto[1395] ?? alq.btp(1395, 36155, 30);
        }

        public static string NW()
        {
            return alq.bto[1396] ?? alq.btp(1396, 36185, 52);
        }

        /// <summary>
        /// Nw asks for 57 positions from 36237, and NX starts at 36294.
        /// </summary>
        public static string Nw()
        {
            return alq.bto[1397] ?? alq.btp(1397, 36237, 57);
        }

        public static string NX()
        {
            return alq.bto[1398] ?? alq.btp(1398, 36294, 39);
        }

        public static string Nx()
        {
            return alq.bto[1399] ?? alq.btp(1399, 36333, 5);
        }

        /// <summary>
        /// NY asks for 65 positions from 36338, and Ny starts at 36403.
        /// </summary>
        public static string NY()
        {
            return alq.bto[1400] ?? alq.btp(1400, 36338, 65);
        }

        public static string Ny()
        {
            return alq.bto[1401] ?? alq.btp(1401, 36403, 50);
        }

        public static string NZ()
        {
            return alq.bto[1402] ?? alq.btp(1402, 36453, 37);
        }

        public static string Nz()
        {
            return alq.bto[1403] ?? alq.btp(1403, 36490, 12);
        }

        /// <summary>
        /// nA begins the n-prefixed group at slot 1404 with 15 positions from 36502, which follows
        /// Nz's 36490 plus 12.
        /// </summary>
        public static string nA()
        {
            return alq.bto[1404] ?? alq.btp(1404, 36502, 15);
        }

        /// <summary>
        /// na requests 48 positions from 36517, and nB starts at 36565.
        /// </summary>
        public static string na()
        {
            return alq.bto[1405] ?? alq.btp(1405, 36517, 48);
        }

        public static string nB()
        {
            return alq.bto[1406] ?? alq.btp(1406, 36565, 5);
        }

        public static string nb()
        {
            return alq.bto[1407] ?? alq.btp(1407, 36570, 7);
        }

        public static string nC()
        {
            return alq.bto[1408] ?? alq.btp(1408, 36577, 19);
        }

        public static string nc()
        {
            return alq.bto[1409] ?? alq.btp(1409, 36596, 12);
        }

        public static string nD()
        {
            return alq.bto[1410] ?? alq.btp(1410, 36608, 30);
        }

        public static string nd()
        {
            return alq.bto[1411] ?? alq.btp(1411, 36638, 17);
        }

        public static string nE()
        {
            return alq.bto[1412] ?? alq.btp(1412, 36655, 41);
        }

        public static string ne()
        {
            return alq.bto[1413] ?? alq.btp(1413, 36696, 4);
        }

        public static string nF()
        {
            return alq.bto[1414] ?? alq.btp(1414, 36700, 4);
        }

        public static string nf()
        {
            return alq.bto[1415] ?? alq.btp(1415, 36704, 6);
        }

        public static string nG()
        {
            return alq.bto[1416] ?? alq.btp(1416, 36710, 7);
        }

        public static string ng()
        {
            return alq.bto[1417] ?? alq.btp(1417, 36717, 3);
        }

        public static string nH()
        {
            return alq.bto[1418] ?? alq.btp(1418, 36720, 15);
        }

        public static string nh()
        {
            return alq.bto[1419] ?? alq.btp(1419, 36735, 3);
        }

        /// <summary>
        /// nh and nI both use 3 positions, at 36735 and 36738. ni follows at 36741.
        /// </summary>
        public static string nI()
        {
            return alq.bto[1420] ?? alq.btp(1420, 36738, 3);
        }

        public static string ni()
        {
            return alq.bto[1421] ?? alq.btp(1421, 36741, 13);
        }

        /// <summary>
        /// nJ and nj take 2 positions each, at 36754 and 36756.
        /// </summary>
        public static string nJ()
        {
            return alq.bto[1422] ?? alq.btp(1422, 36754, 2);
        }

        public static string nj()
        {
            return alq.bto[1423] ?? alq.btp(1423, 36756, 2);
        }

        public static string nK()
        {
            return alq.bto[1424] ?? alq.btp(1424, 36758, 14);
        }

        public static string nk()
        {
            return alq.bto[1425] ?? alq.btp(1425, 36772, 24);
        }

        public static string nL()
        {
            return alq.bto[1426] ?? alq.btp(1426, 36796, 6);
        }

        public static string nl()
        {
            return alq.bto[1427] ?? alq.btp(1427, 36802, 15);
        }

        public static string nM()
        {
            return alq.bto[1428] ?? alq.btp(1428, 36817, 9);
        }

        public static string nm()
        {
            return alq.bto[1429] ?? alq.btp(1429, 36826, 14);
        }

        public static string nN()
        {
            return alq.bto[1430] ?? alq.btp(1430, 36840, 24);
        }

        public static string nn()
        {
            return alq.bto[1431] ?? alq.btp(1431, 36864, 27);
        }

        /// <summary>
        /// nO covers 46 positions from 36891, so no starts at 36937.
        /// </summary>
        public static string nO()
        {
            return alq.bto[1432] ?? alq.btp(1432, 36891, 46);
        }

        public static string no()
        {
            return alq.bto[1433] ?? alq.btp(1433, 36937, 29);
        }

        public static string nP()
        {
            return alq.bto[1434] ?? alq.btp(1434, 36966, 28);
        }

        public static string np()
        {
            return alq.bto[1435] ?? alq.btp(1435, 36994, 10);
        }

        public static string nQ()
        {
            return alq.bto[1436] ?? alq.btp(1436, 37004, 14);
        }

        public static string nq()
        {
            return alq.bto[1437] ?? alq.btp(1437, 37018, 39);
        }

        public static string nR()
        {
            return alq.bto[1438] ?? alq.btp(1438, 37057, 11);
        }

        public static string nr()
        {
            return alq.bto[1439] ?? alq.btp(1439, 37068, 14);
        }

        public static string nS()
        {
            return alq.bto[1440] ?? alq.btp(1440, 37082, 45);
        }

        public static string ns()
        {
            return alq.bto[1441] ?? alq.btp(1441, 37127, 38);
        }

        /// <summary>
        /// nT passes 68 positions from 37165, and nt starts at 37233.
        /// </summary>
        public static string nT()
        {
            return alq.bto[1442] ?? alq.btp(1442, 37165, 68);
        }

        public static string nt()
        {
            return alq.bto[1443] ?? alq.btp(1443, 37233, 12);
        }

        public static string nU()
        {
            return alq.bto[1444] ?? alq.btp(1444, 37245, 38);
        }

        public static string nu()
        {
            return alq.bto[1445] ?? alq.btp(1445, 37283, 11);
        }

        /// <summary>
        /// nV requests 97 positions from 37294 and nv requests 94 from 37391. The spans meet
        /// because 37294 plus 97 equals 37391.
        /// </summary>
        public static string nV()
        {
            return alq.bto[1446] ?? alq.btp(1446, 37294, 97);
        }

        public static string nv()
        {
            return alq.bto[1447] ?? alq.btp(1447, 37391, 94);
        }

        /// <summary>
        /// nW passes 147 positions from 37485, so nw starts at 37632.
        /// </summary>
        public static string nW()
        {
            return alq.bto[1448] ?? alq.btp(1448, 37485, 147);
        }

        public static string nw()
        {
            return alq.bto[1449] ?? alq.btp(1449, 37632, 101);
        }

        public static string nX()
        {
            return alq.bto[1450] ?? alq.btp(1450, 37733, 39);
        }

        /// <summary>
        /// nx's 121 positions from 37772 end at 37893, which is nY's start.
        /// </summary>
        public static string nx()
        {
            return alq.bto[1451] ?? alq.btp(1451, 37772, 121);
        }

        public static string nY()
        {
            return alq.bto[1452] ?? alq.btp(1452, 37893, 15);
        }

        /// <summary>
        /// ny covers 113 positions from 37908, and nZ starts at 38021.
        /// </summary>
        public static string ny()
        {
            return alq.bto[1453] ?? alq.btp(1453, 37908, 113);
        }

        public static string nZ()
        {
            return alq.bto[1454] ?? alq.btp(1454, 38021, 81);
        }

        /// <summary>
        /// nz requests 112 positions from 38102. OA, the first O-prefixed accessor, starts at
        /// 38214.
        /// </summary>
        public static string nz()
        {
            return alq.bto[1455] ?? alq.btp(1455, 38102, 112);
        }

        public static string OA()
        {
            return alq.bto[1456] ?? alq.btp(1456, 38214, 52);
        }

        /// <summary>
        /// Oa's 87 positions from 38266 place OB's start at 38353.
        /// </summary>
        public static string Oa()
        {
            return alq.bto[1457] ?? alq.btp(1457, 38266, 87);
        }

        public static string OB()
        {
            return alq.bto[1458] ?? alq.btp(1458, 38353, 11);
        }

        /// <summary>
        /// Ob asks for 73 positions from 38364, so OC starts at 38437.
        /// </summary>
        public static string Ob()
        {
            return alq.bto[1459] ?? alq.btp(1459, 38364, 73);
        }

        public static string OC()
        {
            return alq.bto[1460] ?? alq.btp(1460, 38437, 12);
        }

        public static string Oc()
        {
            return alq.bto[1461] ?? alq.btp(1461, 38449, 17);
        }

        public static string OD()
        {
            return alq.bto[1462] ?? alq.btp(1462, 38466, 15);
        }

        public static string Od()
        {
            return alq.bto[1463] ?? alq.btp(1463, 38481, 7);
        }

        public static string OE()
        {
            return alq.bto[1464] ?? alq.btp(1464, 38488, 26);
        }

        /// <summary>
        /// Oe takes 69 positions from 38514, and OF starts at 38583.
        /// </summary>
        public static string Oe()
        {
            return alq.bto[1465] ?? alq.btp(1465, 38514, 69);
        }

        public static string OF()
        {
            return alq.bto[1466] ?? alq.btp(1466, 38583, 28);
        }

        /// <summary>
        /// Of requests 124 positions from 38611, so OG starts at 38735.
        /// </summary>
        public static string Of()
        {
            return alq.bto[1467] ?? alq.btp(1467, 38611, 124);
        }

        public static string OG()
        {
            return alq.bto[1468] ?? alq.btp(1468, 38735, 13);
        }

        public static string Og()
        {
            return alq.bto[1469] ?? alq.btp(1469, 38748, 20);
        }

        public static string OH()
        {
            return alq.bto[1470] ?? alq.btp(1470, 38768, 8);
        }

        /// <summary>
        /// Oh, slot 1471, closes the run with 14 positions from 38776. Its span ends at 38790, the
        /// top of the tiled range.
        /// </summary>
        public static string Oh()
        {
            return alq.bto[1471] ?? alq.btp(1471, 38776, 14);
        }

    }
}
