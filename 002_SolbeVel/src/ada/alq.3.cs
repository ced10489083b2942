namespace ada
{
    internal partial class alq
    {
        /// <summary>
        /// Every accessor in this slice has one shape. It reads a slot of bto by index, and if that
        /// slot is null it falls back to btp with the same index, a start offset and a length.
        /// Names come in pairs that differ only by letter case, such as uy and uZ, or VA and Va. C#
        /// treats these as distinct members, so a rename must keep the exact casing or two
        /// accessors will collide.
        /// </summary>
        public static string uy()
        {
            // The ?? operator tests only for null. Any non-null entry in slot 2181 is returned
            // without calling btp, and btp runs only while the slot is null. The slot number,
            // 2181, is also passed as btp's first argument, and every accessor here keeps those
            // two numbers equal.
            return bto[2181] ?? btp(2181, 58101, 24);
        }
        public static string uZ()
        {
            // Offsets are contiguous, so each entry starts where the one above it ends. Here 58101
            // + 24 = 58125, and this entry's 10 units end at 58135, which is where uz starts.
            // Changing any length means shifting every later offset by the same difference.
            return bto[2182] ?? btp(2182, 58125, 10);
        }
        public static string uz()
        {
            // Nothing in these accessors takes a lock. Two callers that both read a null slot at
            // the same moment will both reach btp.
            return bto[2183] ?? btp(2183, 58135, 9);
        }
        /// <summary>
        /// From here on, the names run through the alphabet as an upper-case and lower-case pair
        /// per letter (VA, Va, VB, Vb, and so on), with one index each in rising order. A new
        /// accessor placed between two others would need its own index, and every entry after it
        /// would need a shifted offset.
        /// </summary>
        public static string VA()
        {
            return bto[2184] ?? btp(2184, 58144, 24);
        }
        public static string Va()
        {
            return bto[2185] ?? btp(2185, 58168, 25);
        }
        public static string VB()
        {
            return bto[2186] ?? btp(2186, 58193, 12);
        }
        public static string Vb()
        {
            // A length of 62 moves the next start from 58205 to 58267 (58205 + 62 = 58267).
            return bto[2187] ?? btp(2187, 58205, 62);
        }
        public static string VC()
        {
            return bto[2188] ?? btp(2188, 58267, 5);
        }
        public static string Vc()
        {
            return bto[2189] ?? btp(2189, 58272, 3);
        }
        public static string VD()
        {
            return bto[2190] ?? btp(2190, 58275, 33);
        }
        public static string Vd()
        {
            return bto[2191] ?? btp(2191, 58308, 32);
        }
        public static string VE()
        {
            return bto[2192] ?? btp(2192, 58340, 6);
        }
        public static string Ve()
        {
            return bto[2193] ?? btp(2193, 58346, 27);
        }
        public static string VF()
        {
            return bto[2194] ?? btp(2194, 58373, 54);
        }
        public static string Vf()
        {
            return bto[2195] ?? btp(2195, 58427, 39);
        }
        public static string VG()
        {
            return bto[2196] ?? btp(2196, 58466, 24);
        }
        public static string Vg()
        {
            return bto[2197] ?? btp(2197, 58490, 25);
        }
        public static string VH()
        {
            return bto[2198] ?? btp(2198, 58515, 24);
        }
        public static string Vh()
        {
            return bto[2199] ?? btp(2199, 58539, 73);
        }
        public static string VI()
        {
            return bto[2200] ?? btp(2200, 58612, 17);
        }
        public static string Vi()
        {
            return bto[2201] ?? btp(2201, 58629, 6);
        }
        public static string VJ()
        {
            return bto[2202] ?? btp(2202, 58635, 5);
        }
        public static string Vj()
        {
            return bto[2203] ?? btp(2203, 58640, 17);
        }
        public static string VK()
        {
            return bto[2204] ?? btp(2204, 58657, 23);
        }
        public static string Vk()
        {
            return bto[2205] ?? btp(2205, 58680, 31);
        }
        public static string VL()
        {
            return bto[2206] ?? btp(2206, 58711, 20);
        }
        public static string Vl()
        {
            return bto[2207] ?? btp(2207, 58731, 59);
        }
        public static string VM()
        {
            return bto[2208] ?? btp(2208, 58790, 41);
        }
        public static string Vm()
        {
            return bto[2209] ?? btp(2209, 58831, 45);
        }
        public static string VN()
        {
            return bto[2210] ?? btp(2210, 58876, 15);
        }
        public static string Vn()
        {
            return bto[2211] ?? btp(2211, 58891, 21);
        }
        public static string VO()
        {
            return bto[2212] ?? btp(2212, 58912, 53);
        }
        public static string Vo()
        {
            return bto[2213] ?? btp(2213, 58965, 26);
        }
        public static string VP()
        {
            return bto[2214] ?? btp(2214, 58991, 21);
        }
        public static string Vp()
        {
            return bto[2215] ?? btp(2215, 59012, 30);
        }
        public static string VQ()
        {
            return bto[2216] ?? btp(2216, 59042, 23);
        }
        public static string Vq()
        {
            return bto[2217] ?? btp(2217, 59065, 17);
        }
        public static string VR()
        {
            return bto[2218] ?? btp(2218, 59082, 13);
        }
        public static string Vr()
        {
            return bto[2219] ?? btp(2219, 59095, 14);
        }
        public static string VS()
        {
            return bto[2220] ?? btp(2220, 59109, 20);
        }
        public static string Vs()
        {
            return bto[2221] ?? btp(2221, 59129, 58);
        }
        public static string VT()
        {
            return bto[2222] ?? btp(2222, 59187, 12);
        }
        public static string Vt()
        {
            return bto[2223] ?? btp(2223, 59199, 68);
        }
        public static string VU()
        {
            return bto[2224] ?? btp(2224, 59267, 9);
        }
        public static string Vu()
        {
            return bto[2225] ?? btp(2225, 59276, 59);
        }
        public static string VV()
        {
            return bto[2226] ?? btp(2226, 59335, 52);
        }
        public static string Vv()
        {
            return bto[2227] ?? btp(2227, 59387, 23);
        }
        public static string VW()
        {
            return bto[2228] ?? btp(2228, 59410, 17);
        }
        public static string Vw()
        {
            return bto[2229] ?? btp(2229, 59427, 16);
        }
        public static string VX()
        {
            return bto[2230] ?? btp(2230, 59443, 4);
        }
        public static string Vx()
        {
            return bto[2231] ?? btp(2231, 59447, 57);
        }
        public static string VY()
        {
            return bto[2232] ?? btp(2232, 59504, 20);
        }
        public static string Vy()
        {
            return bto[2233] ?? btp(2233, 59524, 22);
        }
        public static string VZ()
        {
            return bto[2234] ?? btp(2234, 59546, 43);
        }
        public static string Vz()
        {
            return bto[2235] ?? btp(2235, 59589, 19);
        }
        public static string vA()
        {
            return bto[2236] ?? btp(2236, 59608, 18);
        }
        public static string va()
        {
            return bto[2237] ?? btp(2237, 59626, 18);
        }
        public static string vB()
        {
            return bto[2238] ?? btp(2238, 59644, 3);
        }
        public static string vb()
        {
            return bto[2239] ?? btp(2239, 59647, 20);
        }
        public static string vC()
        {
            return bto[2240] ?? btp(2240, 59667, 14);
        }
        public static string vc()
        {
            return bto[2241] ?? btp(2241, 59681, 33);
        }
        public static string vD()
        {
            return bto[2242] ?? btp(2242, 59714, 29);
        }
        public static string vd()
        {
            return bto[2243] ?? btp(2243, 59743, 51);
        }
        public static string vE()
        {
            return bto[2244] ?? btp(2244, 59794, 35);
        }
        public static string ve()
        {
            return bto[2245] ?? btp(2245, 59829, 26);
        }
        public static string vF()
        {
            return bto[2246] ?? btp(2246, 59855, 21);
        }
        public static string vf()
        {
            return bto[2247] ?? btp(2247, 59876, 18);
        }
        public static string vG()
        {
            return bto[2248] ?? btp(2248, 59894, 33);
        }
        public static string vg()
        {
            return bto[2249] ?? btp(2249, 59927, 6);
        }
        public static string vH()
        {
            return bto[2250] ?? btp(2250, 59933, 30);
        }
        public static string vh()
        {
            return bto[2251] ?? btp(2251, 59963, 8);
        }
        public static string vI()
        {
            return bto[2252] ?? btp(2252, 59971, 13);
        }
        public static string vi()
        {
            return bto[2253] ?? btp(2253, 59984, 23);
        }
        public static string vJ()
        {
            return bto[2254] ?? btp(2254, 60007, 20);
        }
        public static string vj()
        {
            return bto[2255] ?? btp(2255, 60027, 18);
        }
        public static string vK()
        {
            return bto[2256] ?? btp(2256, 60045, 7);
        }
        public static string vk()
        {
            return bto[2257] ?? btp(2257, 60052, 17);
        }
        public static string vL()
        {
            return bto[2258] ?? btp(2258, 60069, 9);
        }
        public static string vl()
        {
            return bto[2259] ?? btp(2259, 60078, 17);
        }
        public static string vM()
        {
            return bto[2260] ?? btp(2260, 60095, 21);
        }
        public static string vm()
        {
            return bto[2261] ?? btp(2261, 60116, 47);
        }
        public static string vN()
        {
            return bto[2262] ?? btp(2262, 60163, 39);
        }
        public static string vn()
        {
            return bto[2263] ?? btp(2263, 60202, 76);
        }
        public static string vO()
        {
            // Length 93 runs from 60278 to 60371, which is where vo starts.
            return bto[2264] ?? btp(2264, 60278, 93);
        }
        public static string vo()
        {
            return bto[2265] ?? btp(2265, 60371, 8);
        }
        public static string vP()
        {
            return bto[2266] ?? btp(2266, 60379, 8);
        }
        public static string vp()
        {
            return bto[2267] ?? btp(2267, 60387, 5);
        }
        public static string vQ()
        {
            return bto[2268] ?? btp(2268, 60392, 14);
        }
        public static string vq()
        {
            return bto[2269] ?? btp(2269, 60406, 21);
        }
        public static string vR()
        {
            return bto[2270] ?? btp(2270, 60427, 30);
        }
        public static string vr()
        {
            return bto[2271] ?? btp(2271, 60457, 14);
        }
        public static string vS()
        {
            return bto[2272] ?? btp(2272, 60471, 10);
        }
        public static string vs()
        {
            return bto[2273] ?? btp(2273, 60481, 10);
        }
        public static string vT()
        {
            return bto[2274] ?? btp(2274, 60491, 3);
        }
        public static string vt()
        {
            return bto[2275] ?? btp(2275, 60494, 13);
        }
        public static string vU()
        {
            return bto[2276] ?? btp(2276, 60507, 5);
        }
        public static string vu()
        {
            return bto[2277] ?? btp(2277, 60512, 12);
        }
        public static string vV()
        {
            return bto[2278] ?? btp(2278, 60524, 12);
        }
        public static string vv()
        {
            return bto[2279] ?? btp(2279, 60536, 6);
        }
        public static string vW()
        {
            return bto[2280] ?? btp(2280, 60542, 6);
        }
        public static string vw()
        {
            return bto[2281] ?? btp(2281, 60548, 9);
        }
        public static string vX()
        {
            return bto[2282] ?? btp(2282, 60557, 22);
        }
        public static string vx()
        {
            return bto[2283] ?? btp(2283, 60579, 14);
        }
        public static string vY()
        {
            return bto[2284] ?? btp(2284, 60593, 11);
        }
        public static string vy()
        {
            return bto[2285] ?? btp(2285, 60604, 34);
        }
        public static string vZ()
        {
            return bto[2286] ?? btp(2286, 60638, 67);
        }
        public static string vz()
        {
            return bto[2287] ?? btp(2287, 60705, 41);
        }
        public static string WA()
        {
            return bto[2288] ?? btp(2288, 60746, 44);
        }
        public static string Wa()
        {
            return bto[2289] ?? btp(2289, 60790, 16);
        }
        public static string WB()
        {
            return bto[2290] ?? btp(2290, 60806, 26);
        }
        public static string Wb()
        {
            return bto[2291] ?? btp(2291, 60832, 15);
        }
        public static string WC()
        {
            return bto[2292] ?? btp(2292, 60847, 33);
        }
        public static string Wc()
        {
            return bto[2293] ?? btp(2293, 60880, 26);
        }
        public static string WD()
        {
            return bto[2294] ?? btp(2294, 60906, 15);
        }
        public static string Wd()
        {
            return bto[2295] ?? btp(2295, 60921, 19);
        }
        public static string WE()
        {
            return bto[2296] ?? btp(2296, 60940, 11);
        }
        public static string We()
        {
            return bto[2297] ?? btp(2297, 60951, 29);
        }
        public static string WF()
        {
            return bto[2298] ?? btp(2298, 60980, 32);
        }
        public static string Wf()
        {
            return bto[2299] ?? btp(2299, 61012, 20);
        }
        public static string WG()
        {
            return bto[2300] ?? btp(2300, 61032, 40);
        }
        public static string Wg()
        {
            return bto[2301] ?? btp(2301, 61072, 43);
        }
        public static string WH()
        {
            return bto[2302] ?? btp(2302, 61115, 60);
        }
        public static string Wh()
        {
            return bto[2303] ?? btp(2303, 61175, 13);
        }
        public static string WI()
        {
            return bto[2304] ?? btp(2304, 61188, 11);
        }
        public static string Wi()
        {
            return bto[2305] ?? btp(2305, 61199, 9);
        }
        public static string WJ()
        {
            return bto[2306] ?? btp(2306, 61208, 3);
        }
        public static string Wj()
        {
            return bto[2307] ?? btp(2307, 61211, 4);
        }
        public static string WK()
        {
            return bto[2308] ?? btp(2308, 61215, 3);
        }
        public static string Wk()
        {
            return bto[2309] ?? btp(2309, 61218, 9);
        }
        public static string WL()
        {
            return bto[2310] ?? btp(2310, 61227, 27);
        }
        public static string Wl()
        {
            // Two length-1 entries sit side by side. This one covers offset 61254 only, and WM
            // covers 61255 only, so the next start is 61256.
            return bto[2311] ?? btp(2311, 61254, 1);
        }
        public static string WM()
        {
            return bto[2312] ?? btp(2312, 61255, 1);
        }
        public static string Wm()
        {
            return bto[2313] ?? btp(2313, 61256, 37);
        }
        public static string WN()
        {
            return bto[2314] ?? btp(2314, 61293, 4);
        }
        public static string Wn()
        {
            return bto[2315] ?? btp(2315, 61297, 8);
        }
        public static string WO()
        {
            return bto[2316] ?? btp(2316, 61305, 52);
        }
        public static string Wo()
        {
            return bto[2317] ?? btp(2317, 61357, 3);
        }
        public static string WP()
        {
            return bto[2318] ?? btp(2318, 61360, 6);
        }
        public static string Wp()
        {
            return bto[2319] ?? btp(2319, 61366, 11);
        }
        public static string WQ()
        {
            return bto[2320] ?? btp(2320, 61377, 40);
        }
        public static string Wq()
        {
            return bto[2321] ?? btp(2321, 61417, 6);
        }
        public static string WR()
        {
            return bto[2322] ?? btp(2322, 61423, 16);
        }
        public static string Wr()
        {
            return bto[2323] ?? btp(2323, 61439, 6);
        }
        public static string WS()
        {
            return bto[2324] ?? btp(2324, 61445, 23);
        }
        public static string Ws()
        {
            return bto[2325] ?? btp(2325, 61468, 41);
        }
        public static string WT()
        {
            return bto[2326] ?? btp(2326, 61509, 25);
        }
        public static string Wt()
        {
            return bto[2327] ?? btp(2327, 61534, 16);
        }
        public static string WU()
        {
            // This is one of the longer entries: 61550 + 134 = 61684, which is the start of Wu.
            return bto[2328] ?? btp(2328, 61550, 134);
        }
        public static string Wu()
        {
            return bto[2329] ?? btp(2329, 61684, 50);
        }
        public static string WV()
        {
            return bto[2330] ?? btp(2330, 61734, 69);
        }
        public static string Wv()
        {
            return bto[2331] ?? btp(2331, 61803, 22);
        }
        public static string WW()
        {
            return bto[2332] ?? btp(2332, 61825, 33);
        }
        public static string Ww()
        {
            return bto[2333] ?? btp(2333, 61858, 38);
        }
        public static string WX()
        {
            return bto[2334] ?? btp(2334, 61896, 15);
        }
        public static string Wx()
        {
            return bto[2335] ?? btp(2335, 61911, 12);
        }
        public static string WY()
        {
            return bto[2336] ?? btp(2336, 61923, 26);
        }
        public static string Wy()
        {
            return bto[2337] ?? btp(2337, 61949, 20);
        }
        public static string WZ()
        {
            return bto[2338] ?? btp(2338, 61969, 76);
        }
        public static string Wz()
        {
            return bto[2339] ?? btp(2339, 62045, 17);
        }
        public static string wA()
        {
            return bto[2340] ?? btp(2340, 62062, 8);
        }
        public static string wa()
        {
            return bto[2341] ?? btp(2341, 62070, 5);
        }
        public static string wB()
        {
            return bto[2342] ?? btp(2342, 62075, 24);
        }
        public static string wb()
        {
            // Length 273 spans 62099 to 62372, which is where wC starts. A change to this length
            // would move the offsets of every accessor from wC to the end of the slice.
            return bto[2343] ?? btp(2343, 62099, 273);
        }
        public static string wC()
        {
            return bto[2344] ?? btp(2344, 62372, 18);
        }
        public static string wc()
        {
            return bto[2345] ?? btp(2345, 62390, 12);
        }
        public static string wD()
        {
            return bto[2346] ?? btp(2346, 62402, 22);
        }
        public static string wd()
        {
            return bto[2347] ?? btp(2347, 62424, 14);
        }
        public static string wE()
        {
            return bto[2348] ?? btp(2348, 62438, 54);
        }
        public static string we()
        {
            return bto[2349] ?? btp(2349, 62492, 13);
        }
        public static string wF()
        {
            return bto[2350] ?? btp(2350, 62505, 88);
        }
        public static string wf()
        {
            return bto[2351] ?? btp(2351, 62593, 37);
        }
        public static string wG()
        {
            return bto[2352] ?? btp(2352, 62630, 3);
        }
        public static string wg()
        {
            return bto[2353] ?? btp(2353, 62633, 4);
        }
        public static string wH()
        {
            // Length 114: 62637 + 114 = 62751, the start of wh.
            return bto[2354] ?? btp(2354, 62637, 114);
        }
        public static string wh()
        {
            return bto[2355] ?? btp(2355, 62751, 32);
        }
        public static string wI()
        {
            return bto[2356] ?? btp(2356, 62783, 90);
        }
        public static string wi()
        {
            return bto[2357] ?? btp(2357, 62873, 92);
        }
        public static string wJ()
        {
            return bto[2358] ?? btp(2358, 62965, 25);
        }
        public static string wj()
        {
            return bto[2359] ?? btp(2359, 62990, 40);
        }
        public static string wK()
        {
            return bto[2360] ?? btp(2360, 63030, 3);
        }
        public static string wk()
        {
            return bto[2361] ?? btp(2361, 63033, 39);
        }
        public static string wL()
        {
            return bto[2362] ?? btp(2362, 63072, 87);
        }
        public static string wl()
        {
            return bto[2363] ?? btp(2363, 63159, 10);
        }
        public static string wM()
        {
            return bto[2364] ?? btp(2364, 63169, 34);
        }
        public static string wm()
        {
            return bto[2365] ?? btp(2365, 63203, 38);
        }
        public static string wN()
        {
            return bto[2366] ?? btp(2366, 63241, 23);
        }
        public static string wn()
        {
            return bto[2367] ?? btp(2367, 63264, 52);
        }
        public static string wO()
        {
            return bto[2368] ?? btp(2368, 63316, 33);
        }
        public static string wo()
        {
            return bto[2369] ?? btp(2369, 63349, 49);
        }
        public static string wP()
        {
            return bto[2370] ?? btp(2370, 63398, 23);
        }
        public static string wp()
        {
            return bto[2371] ?? btp(2371, 63421, 49);
        }
        public static string wQ()
        {
            return bto[2372] ?? btp(2372, 63470, 62);
        }
        public static string wq()
        {
            return bto[2373] ?? btp(2373, 63532, 19);
        }
        public static string wR()
        {
            return bto[2374] ?? btp(2374, 63551, 17);
        }
        public static string wr()
        {
            return bto[2375] ?? btp(2375, 63568, 48);
        }
        public static string wS()
        {
            return bto[2376] ?? btp(2376, 63616, 43);
        }
        public static string ws()
        {
            return bto[2377] ?? btp(2377, 63659, 52);
        }
        public static string wT()
        {
            return bto[2378] ?? btp(2378, 63711, 23);
        }
        public static string wt()
        {
            return bto[2379] ?? btp(2379, 63734, 64);
        }
        public static string wU()
        {
            return bto[2380] ?? btp(2380, 63798, 31);
        }
        public static string wu()
        {
            return bto[2381] ?? btp(2381, 63829, 7);
        }
        public static string wV()
        {
            return bto[2382] ?? btp(2382, 63836, 7);
        }
        public static string wv()
        {
            return bto[2383] ?? btp(2383, 63843, 71);
        }
        public static string wW()
        {
            return bto[2384] ?? btp(2384, 63914, 69);
        }
        public static string ww()
        {
            return bto[2385] ?? btp(2385, 63983, 54);
        }
        public static string wX()
        {
            return bto[2386] ?? btp(2386, 64037, 30);
        }
        public static string wx()
        {
            return bto[2387] ?? btp(2387, 64067, 3);
        }
        public static string wY()
        {
            return bto[2388] ?? btp(2388, 64070, 29);
        }
        public static string wy()
        {
            return bto[2389] ?? btp(2389, 64099, 3);
        }
        public static string wZ()
        {
            return bto[2390] ?? btp(2390, 64102, 19);
        }
        public static string wz()
        {
            return bto[2391] ?? btp(2391, 64121, 14);
        }
        public static string XA()
        {
            return bto[2392] ?? btp(2392, 64135, 9);
        }
        public static string Xa()
        {
            return bto[2393] ?? btp(2393, 64144, 52);
        }
        public static string XB()
        {
            return bto[2394] ?? btp(2394, 64196, 18);
        }
        public static string Xb()
        {
            return bto[2395] ?? btp(2395, 64214, 43);
        }
        public static string XC()
        {
            return bto[2396] ?? btp(2396, 64257, 6);
        }
        public static string Xc()
        {
            // Length 98: 64263 + 98 = 64361, the start of XD.
            return bto[2397] ?? btp(2397, 64263, 98);
        }
        public static string XD()
        {
            return bto[2398] ?? btp(2398, 64361, 82);
        }
        public static string Xd()
        {
            return bto[2399] ?? btp(2399, 64443, 15);
        }
        public static string XE()
        {
            return bto[2400] ?? btp(2400, 64458, 106);
        }
        public static string Xe()
        {
            // Two long entries follow each other here. XE covers 64458 to 64564 (106 units), and
            // this one covers 64564 to 64677 (113 units).
            return bto[2401] ?? btp(2401, 64564, 113);
        }
        public static string XF()
        {
            return bto[2402] ?? btp(2402, 64677, 10);
        }
        public static string Xf()
        {
            return bto[2403] ?? btp(2403, 64687, 21);
        }
        public static string XG()
        {
            return bto[2404] ?? btp(2404, 64708, 5);
        }
        public static string Xg()
        {
            return bto[2405] ?? btp(2405, 64713, 39);
        }
        public static string XH()
        {
            return bto[2406] ?? btp(2406, 64752, 32);
        }
        public static string Xh()
        {
            return bto[2407] ?? btp(2407, 64784, 13);
        }
        public static string XI()
        {
            return bto[2408] ?? btp(2408, 64797, 24);
        }
        public static string Xi()
        {
            return bto[2409] ?? btp(2409, 64821, 38);
        }
        public static string XJ()
        {
            return bto[2410] ?? btp(2410, 64859, 19);
        }
        public static string Xj()
        {
            return bto[2411] ?? btp(2411, 64878, 12);
        }
        public static string XK()
        {
            return bto[2412] ?? btp(2412, 64890, 71);
        }
        public static string Xk()
        {
            return bto[2413] ?? btp(2413, 64961, 33);
        }
        public static string XL()
        {
            return bto[2414] ?? btp(2414, 64994, 6);
        }
        public static string Xl()
        {
            return bto[2415] ?? btp(2415, 65000, 19);
        }
        public static string XM()
        {
            return bto[2416] ?? btp(2416, 65019, 13);
        }
        public static string Xm()
        {
            return bto[2417] ?? btp(2417, 65032, 6);
        }
        public static string XN()
        {
            return bto[2418] ?? btp(2418, 65038, 16);
        }
        public static string Xn()
        {
            return bto[2419] ?? btp(2419, 65054, 34);
        }
        public static string XO()
        {
            return bto[2420] ?? btp(2420, 65088, 7);
        }
        public static string Xo()
        {
            return bto[2421] ?? btp(2421, 65095, 70);
        }
        public static string XP()
        {
            return bto[2422] ?? btp(2422, 65165, 52);
        }
        public static string Xp()
        {
            return bto[2423] ?? btp(2423, 65217, 26);
        }
        public static string XQ()
        {
            return bto[2424] ?? btp(2424, 65243, 7);
        }
        public static string Xq()
        {
            return bto[2425] ?? btp(2425, 65250, 20);
        }
        public static string XR()
        {
            return bto[2426] ?? btp(2426, 65270, 25);
        }
        public static string Xr()
        {
            return bto[2427] ?? btp(2427, 65295, 19);
        }
        public static string XS()
        {
            return bto[2428] ?? btp(2428, 65314, 9);
        }
        public static string Xs()
        {
            return bto[2429] ?? btp(2429, 65323, 27);
        }
        public static string XT()
        {
            return bto[2430] ?? btp(2430, 65350, 25);
        }
        public static string Xt()
        {
            return bto[2431] ?? btp(2431, 65375, 33);
        }
        public static string XU()
        {
            return bto[2432] ?? btp(2432, 65408, 65);
        }
        public static string Xu()
        {
            return bto[2433] ?? btp(2433, 65473, 6);
        }
        public static string XV()
        {
            return bto[2434] ?? btp(2434, 65479, 80);
        }
        public static string Xv()
        {
            return bto[2435] ?? btp(2435, 65559, 25);
        }
        public static string XW()
        {
            return bto[2436] ?? btp(2436, 65584, 51);
        }
        public static string Xw()
        {
            return bto[2437] ?? btp(2437, 65635, 7);
        }
        public static string XX()
        {
            return bto[2438] ?? btp(2438, 65642, 22);
        }
        public static string Xx()
        {
            return bto[2439] ?? btp(2439, 65664, 6);
        }
        public static string XY()
        {
            return bto[2440] ?? btp(2440, 65670, 7);
        }
        public static string Xy()
        {
            return bto[2441] ?? btp(2441, 65677, 20);
        }
        public static string XZ()
        {
            return bto[2442] ?? btp(2442, 65697, 20);
        }
        public static string Xz()
        {
            return bto[2443] ?? btp(2443, 65717, 9);
        }
        public static string xA()
        {
            return bto[2444] ?? btp(2444, 65726, 21);
        }
        public static string xa()
        {
            return bto[2445] ?? btp(2445, 65747, 36);
        }
        public static string xB()
        {
            return bto[2446] ?? btp(2446, 65783, 10);
        }
        public static string xb()
        {
            return bto[2447] ?? btp(2447, 65793, 16);
        }
        public static string xC()
        {
            return bto[2448] ?? btp(2448, 65809, 30);
        }
        public static string xc()
        {
            return bto[2449] ?? btp(2449, 65839, 11);
        }
        public static string xD()
        {
            return bto[2450] ?? btp(2450, 65850, 38);
        }
        public static string xd()
        {
            return bto[2451] ?? btp(2451, 65888, 11);
        }
        public static string xE()
        {
            return bto[2452] ?? btp(2452, 65899, 12);
        }
        public static string xe()
        {
            return bto[2453] ?? btp(2453, 65911, 24);
        }
        public static string xF()
        {
            return bto[2454] ?? btp(2454, 65935, 7);
        }
        public static string xf()
        {
            return bto[2455] ?? btp(2455, 65942, 31);
        }
        public static string xG()
        {
            return bto[2456] ?? btp(2456, 65973, 24);
        }
        public static string xg()
        {
            return bto[2457] ?? btp(2457, 65997, 10);
        }
        public static string xH()
        {
            return bto[2458] ?? btp(2458, 66007, 63);
        }
        public static string xh()
        {
            return bto[2459] ?? btp(2459, 66070, 11);
        }
        public static string xI()
        {
            return bto[2460] ?? btp(2460, 66081, 70);
        }
        public static string xi()
        {
            return bto[2461] ?? btp(2461, 66151, 88);
        }
        public static string xJ()
        {
            return bto[2462] ?? btp(2462, 66239, 39);
        }
        public static string xj()
        {
            return bto[2463] ?? btp(2463, 66278, 21);
        }
        public static string xK()
        {
            return bto[2464] ?? btp(2464, 66299, 52);
        }
        public static string xk()
        {
            return bto[2465] ?? btp(2465, 66351, 31);
        }
        public static string xL()
        {
            return bto[2466] ?? btp(2466, 66382, 8);
        }
        public static string xl()
        {
            return bto[2467] ?? btp(2467, 66390, 79);
        }
        public static string xM()
        {
            return bto[2468] ?? btp(2468, 66469, 60);
        }
        public static string xm()
        {
            return bto[2469] ?? btp(2469, 66529, 26);
        }
        public static string xN()
        {
            return bto[2470] ?? btp(2470, 66555, 8);
        }
        public static string xn()
        {
            return bto[2471] ?? btp(2471, 66563, 28);
        }
        public static string xO()
        {
            return bto[2472] ?? btp(2472, 66591, 15);
        }
        public static string xo()
        {
            return bto[2473] ?? btp(2473, 66606, 11);
        }
        public static string xP()
        {
            return bto[2474] ?? btp(2474, 66617, 45);
        }
        public static string xp()
        {
            return bto[2475] ?? btp(2475, 66662, 10);
        }
        public static string xQ()
        {
            return bto[2476] ?? btp(2476, 66672, 68);
        }
        public static string xq()
        {
            return bto[2477] ?? btp(2477, 66740, 52);
        }
        public static string xR()
        {
            return bto[2478] ?? btp(2478, 66792, 10);
        }
        public static string xr()
        {
            return bto[2479] ?? btp(2479, 66802, 25);
        }
        public static string xS()
        {
            return bto[2480] ?? btp(2480, 66827, 30);
        }
        public static string xs()
        {
            return bto[2481] ?? btp(2481, 66857, 46);
        }
        public static string xT()
        {
            return bto[2482] ?? btp(2482, 66903, 9);
        }
        public static string xt()
        {
            return bto[2483] ?? btp(2483, 66912, 18);
        }
        public static string xU()
        {
            return bto[2484] ?? btp(2484, 66930, 26);
        }
        public static string xu()
        {
            return bto[2485] ?? btp(2485, 66956, 13);
        }
        public static string xV()
        {
            return bto[2486] ?? btp(2486, 66969, 23);
        }
        public static string xv()
        {
            return bto[2487] ?? btp(2487, 66992, 21);
        }
        public static string xW()
        {
            return bto[2488] ?? btp(2488, 67013, 37);
        }
        public static string xw()
        {
            return bto[2489] ?? btp(2489, 67050, 31);
        }
        public static string xX()
        {
            return bto[2490] ?? btp(2490, 67081, 13);
        }
        public static string xx()
        {
            return bto[2491] ?? btp(2491, 67094, 5);
        }
        public static string xY()
        {
            return bto[2492] ?? btp(2492, 67099, 18);
        }
        public static string xy()
        {
            return bto[2493] ?? btp(2493, 67117, 50);
        }
        public static string xZ()
        {
            return bto[2494] ?? btp(2494, 67167, 16);
        }
        public static string xz()
        {
            return bto[2495] ?? btp(2495, 67183, 11);
        }
        public static string YA()
        {
            return bto[2496] ?? btp(2496, 67194, 11);
        }
        public static string Ya()
        {
            return bto[2497] ?? btp(2497, 67205, 66);
        }
        public static string YB()
        {
            return bto[2498] ?? btp(2498, 67271, 9);
        }
        public static string Yb()
        {
            return bto[2499] ?? btp(2499, 67280, 13);
        }
        public static string YC()
        {
            // Entries as short as 2 units also occur (YC, YP, Yq, YS). Here 67293 + 2 = 67295,
            // which is Yc's start.
            return bto[2500] ?? btp(2500, 67293, 2);
        }
        public static string Yc()
        {
            return bto[2501] ?? btp(2501, 67295, 61);
        }
        public static string YD()
        {
            return bto[2502] ?? btp(2502, 67356, 22);
        }
        public static string Yd()
        {
            return bto[2503] ?? btp(2503, 67378, 7);
        }
        public static string YE()
        {
            return bto[2504] ?? btp(2504, 67385, 17);
        }
        public static string Ye()
        {
            // This is the longest entry in the slice at 482 units. It spans 67402 to 67884, where
            // YF starts, so everything from YF onward sits 482 units after this entry's start.
            return bto[2505] ?? btp(2505, 67402, 482);
        }
        public static string YF()
        {
            return bto[2506] ?? btp(2506, 67884, 9);
        }
        public static string Yf()
        {
            return bto[2507] ?? btp(2507, 67893, 41);
        }
        public static string YG()
        {
            return bto[2508] ?? btp(2508, 67934, 22);
        }
        public static string Yg()
        {
            return bto[2509] ?? btp(2509, 67956, 50);
        }
        public static string YH()
        {
            return bto[2510] ?? btp(2510, 68006, 25);
        }
        public static string Yh()
        {
            return bto[2511] ?? btp(2511, 68031, 27);
        }
        public static string YI()
        {
            return bto[2512] ?? btp(2512, 68058, 13);
        }
        public static string Yi()
        {
            return bto[2513] ?? btp(2513, 68071, 43);
        }
        public static string YJ()
        {
            return bto[2514] ?? btp(2514, 68114, 11);
        }
        public static string Yj()
        {
            return bto[2515] ?? btp(2515, 68125, 53);
        }
        public static string YK()
        {
            return bto[2516] ?? btp(2516, 68178, 86);
        }
        public static string Yk()
        {
            return bto[2517] ?? btp(2517, 68264, 6);
        }
        public static string YL()
        {
            return bto[2518] ?? btp(2518, 68270, 29);
        }
        public static string Yl()
        {
            return bto[2519] ?? btp(2519, 68299, 16);
        }
        public static string YM()
        {
            return bto[2520] ?? btp(2520, 68315, 105);
        }
        public static string Ym()
        {
            // Length 138 runs from 68420 to 68558, which is YN's start. YM, just above, ends at
            // 68315 + 105 = 68420, where this entry begins.
            return bto[2521] ?? btp(2521, 68420, 138);
        }
        public static string YN()
        {
            return bto[2522] ?? btp(2522, 68558, 8);
        }
        public static string Yn()
        {
            return bto[2523] ?? btp(2523, 68566, 24);
        }
        public static string YO()
        {
            return bto[2524] ?? btp(2524, 68590, 4);
        }
        public static string Yo()
        {
            return bto[2525] ?? btp(2525, 68594, 16);
        }
        public static string YP()
        {
            return bto[2526] ?? btp(2526, 68610, 2);
        }
        public static string Yp()
        {
            return bto[2527] ?? btp(2527, 68612, 20);
        }
        public static string YQ()
        {
            return bto[2528] ?? btp(2528, 68632, 12);
        }
        public static string Yq()
        {
            // The last few entries chain tightly: 68644 + 2 = 68646, 68646 + 8 = 68654, 68654 + 10
            // = 68664, and 68664 + 2 = 68666.
            return bto[2529] ?? btp(2529, 68644, 2);
        }
        public static string YR()
        {
            return bto[2530] ?? btp(2530, 68646, 8);
        }
        public static string Yr()
        {
            return bto[2531] ?? btp(2531, 68654, 10);
        }
        public static string YS()
        {
            return bto[2532] ?? btp(2532, 68664, 2);
        }
        public static string Ys()
        {
            // This is the last entry of the slice, at index 2533, and it ends at 68666 + 70 =
            // 68736. The slice holds indices 2181 through 2533, which is 353 accessors. Together
            // they cover offsets 58101 up to 68736, a span of 10635 units. That span equals the
            // sum of all the lengths here because no entry leaves a gap or overlaps its neighbour.
            return bto[2533] ?? btp(2533, 68666, 70);
        }
    }
}
