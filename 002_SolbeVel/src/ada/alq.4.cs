/*
 * Supplies string accessors on the partial class alq for slots 2885 through 3058 of the shared
 * array bto. Each one returns bto at its own index when that entry is not null, and otherwise
 * returns what btp gives for the same index plus an offset and a count. The offsets chain: each
 * method's offset is the previous method's offset plus its count. So the 174 methods cover one
 * unbroken range, starting at 81745 and ending at 86540. This code needs no call order, since each
 * accessor reads bto and calls btp on its own.
 */
namespace ada
{
    internal partial class alq
    {
        /// <summary>
        /// Slot 2885 passes offset 81745 and count 16. Since 81745 + 16 = 81761, which is exactly
        /// the offset abN passes, the two spans meet with no gap and no overlap.
        /// </summary>
        public static string abm()
        {
            // The ?? operator calls btp only while bto[2885] is null. Once that entry holds a
            // string, it is returned as is and the offset and count are not used.
            return bto[2885] ?? btp(2885, 81745, 16);
        }

        /// <summary>
        /// Differs from abn below only by letter case. C# treats the two as separate members, so a
        /// rename must keep both names distinct. Count 51 moves the next offset from 81761 to
        /// 81812.
        /// </summary>
        public static string abN()
        {
            // The first argument to btp is always the same number as the bto index read on this
            // line. A new accessor in this style must keep the two equal and take the next unused
            // slot.
            return bto[2886] ?? btp(2886, 81761, 51);
        }

        /// <summary>
        /// Offset 81812 plus count 22 gives 81834, the offset abO starts at. The same sum links
        /// every neighbouring pair in this class.
        /// </summary>
        public static string abn()
        {
            return bto[2887] ?? btp(2887, 81812, 22);
        }

        public static string abO()
        {
            return bto[2888] ?? btp(2888, 81834, 23);
        }

        public static string abo()
        {
            return bto[2889] ?? btp(2889, 81857, 47);
        }

        public static string abP()
        {
            return bto[2890] ?? btp(2890, 81904, 20);
        }

        public static string abp()
        {
            return bto[2891] ?? btp(2891, 81924, 51);
        }

        public static string abQ()
        {
            return bto[2892] ?? btp(2892, 81975, 40);
        }

        public static string abq()
        {
            return bto[2893] ?? btp(2893, 82015, 42);
        }

        public static string abR()
        {
            return bto[2894] ?? btp(2894, 82057, 36);
        }

        public static string abr()
        {
            return bto[2895] ?? btp(2895, 82093, 44);
        }

        /// <summary>
        /// Count 89 is one of the larger spans here: 82137 + 89 = 82226, which is where abs begins.
        /// </summary>
        public static string abS()
        {
            return bto[2896] ?? btp(2896, 82137, 89);
        }

        /// <summary>
        /// This abs is a member of alq and takes no argument. It is not the Math method of the same
        /// name, and a call to it resolves against alq.
        /// </summary>
        public static string abs()
        {
            return bto[2897] ?? btp(2897, 82226, 21);
        }

        public static string abT()
        {
            return bto[2898] ?? btp(2898, 82247, 87);
        }

        /// <summary>
        /// Count 107 carries the offset from 82334 to 82441, the value abU passes as its start.
        /// </summary>
        public static string abt()
        {
            return bto[2899] ?? btp(2899, 82334, 107);
        }

        public static string abU()
        {
            return bto[2900] ?? btp(2900, 82441, 9);
        }

        public static string abu()
        {
            return bto[2901] ?? btp(2901, 82450, 78);
        }

        /// <summary>
        /// abV, abv, abW and abw each pass count 4. Their offsets step 82528, 82532, 82536, 82540,
        /// and abX then begins at 82544.
        /// </summary>
        public static string abV()
        {
            return bto[2902] ?? btp(2902, 82528, 4);
        }

        public static string abv()
        {
            return bto[2903] ?? btp(2903, 82532, 4);
        }

        public static string abW()
        {
            return bto[2904] ?? btp(2904, 82536, 4);
        }

        public static string abw()
        {
            return bto[2905] ?? btp(2905, 82540, 4);
        }

        public static string abX()
        {
            // Count 5 breaks the run of fours: 82544 + 5 = 82549, which abx takes as its offset.
            return bto[2906] ?? btp(2906, 82544, 5);
        }

        public static string abx()
        {
            return bto[2907] ?? btp(2907, 82549, 4);
        }

        /// <summary>
        /// Count 114 spans 82553 up to 82667, where aby starts.
        /// </summary>
        public static string abY()
        {
            return bto[2908] ?? btp(2908, 82553, 114);
        }

        public static string aby()
        {
            return bto[2909] ?? btp(2909, 82667, 5);
        }

        public static string abZ()
        {
            return bto[2910] ?? btp(2910, 82672, 94);
        }

        public static string abz()
        {
            return bto[2911] ?? btp(2911, 82766, 50);
        }

        public static string aCA()
        {
            return bto[2912] ?? btp(2912, 82816, 25);
        }

        public static string aCa()
        {
            return bto[2913] ?? btp(2913, 82841, 24);
        }

        public static string aCB()
        {
            return bto[2914] ?? btp(2914, 82865, 21);
        }

        /// <summary>
        /// 82886 + 25 = 82911 matches aCC's offset. It is a spot check that the chain holds in the
        /// middle of the aC names.
        /// </summary>
        public static string aCb()
        {
            return bto[2915] ?? btp(2915, 82886, 25);
        }

        public static string aCC()
        {
            return bto[2916] ?? btp(2916, 82911, 23);
        }

        public static string aCc()
        {
            return bto[2917] ?? btp(2917, 82934, 26);
        }

        public static string aCD()
        {
            return bto[2918] ?? btp(2918, 82960, 31);
        }

        public static string aCd()
        {
            return bto[2919] ?? btp(2919, 82991, 28);
        }

        public static string aCE()
        {
            return bto[2920] ?? btp(2920, 83019, 30);
        }

        public static string aCe()
        {
            return bto[2921] ?? btp(2921, 83049, 43);
        }

        public static string aCF()
        {
            return bto[2922] ?? btp(2922, 83092, 34);
        }

        public static string aCf()
        {
            return bto[2923] ?? btp(2923, 83126, 67);
        }

        public static string aCG()
        {
            return bto[2924] ?? btp(2924, 83193, 38);
        }

        public static string aCg()
        {
            return bto[2925] ?? btp(2925, 83231, 63);
        }

        public static string aCH()
        {
            return bto[2926] ?? btp(2926, 83294, 66);
        }

        public static string aCh()
        {
            return bto[2927] ?? btp(2927, 83360, 20);
        }

        public static string aCI()
        {
            return bto[2928] ?? btp(2928, 83380, 38);
        }

        public static string aCi()
        {
            return bto[2929] ?? btp(2929, 83418, 7);
        }

        /// <summary>
        /// The count here is 2, so the span ends at 83427, which is exactly aCj's offset.
        /// </summary>
        public static string aCJ()
        {
            return bto[2930] ?? btp(2930, 83425, 2);
        }

        public static string aCj()
        {
            return bto[2931] ?? btp(2931, 83427, 65);
        }

        public static string aCK()
        {
            return bto[2932] ?? btp(2932, 83492, 11);
        }

        public static string aCk()
        {
            return bto[2933] ?? btp(2933, 83503, 5);
        }

        public static string aCL()
        {
            return bto[2934] ?? btp(2934, 83508, 4);
        }

        public static string aCl()
        {
            return bto[2935] ?? btp(2935, 83512, 66);
        }

        public static string aCM()
        {
            return bto[2936] ?? btp(2936, 83578, 15);
        }

        public static string aCm()
        {
            return bto[2937] ?? btp(2937, 83593, 21);
        }

        public static string aCN()
        {
            return bto[2938] ?? btp(2938, 83614, 12);
        }

        public static string aCn()
        {
            return bto[2939] ?? btp(2939, 83626, 17);
        }

        /// <summary>
        /// Offset 83643 plus 17 gives 83660, aCo's start. Changing one count without shifting every
        /// later offset would break the contiguous chaining seen across these methods.
        /// </summary>
        public static string aCO()
        {
            return bto[2940] ?? btp(2940, 83643, 17);
        }

        public static string aCo()
        {
            return bto[2941] ?? btp(2941, 83660, 23);
        }

        public static string aCP()
        {
            return bto[2942] ?? btp(2942, 83683, 15);
        }

        public static string aCp()
        {
            return bto[2943] ?? btp(2943, 83698, 14);
        }

        public static string aCQ()
        {
            return bto[2944] ?? btp(2944, 83712, 24);
        }

        public static string aCq()
        {
            return bto[2945] ?? btp(2945, 83736, 15);
        }

        public static string aCR()
        {
            return bto[2946] ?? btp(2946, 83751, 16);
        }

        public static string aCr()
        {
            return bto[2947] ?? btp(2947, 83767, 16);
        }

        public static string aCS()
        {
            return bto[2948] ?? btp(2948, 83783, 30);
        }

        public static string aCs()
        {
            return bto[2949] ?? btp(2949, 83813, 17);
        }

        public static string aCT()
        {
            return bto[2950] ?? btp(2950, 83830, 37);
        }

        public static string aCt()
        {
            return bto[2951] ?? btp(2951, 83867, 28);
        }

        public static string aCU()
        {
            return bto[2952] ?? btp(2952, 83895, 26);
        }

        public static string aCu()
        {
            return bto[2953] ?? btp(2953, 83921, 3);
        }

        /// <summary>
        /// The count here is 1, the smallest in the class together with acx. 83924 + 1 = 83925 is
        /// where aCv begins.
        /// </summary>
        public static string aCV()
        {
            return bto[2954] ?? btp(2954, 83924, 1);
        }

        public static string aCv()
        {
            return bto[2955] ?? btp(2955, 83925, 19);
        }

        public static string aCW()
        {
            return bto[2956] ?? btp(2956, 83944, 41);
        }

        public static string aCw()
        {
            return bto[2957] ?? btp(2957, 83985, 26);
        }

        public static string aCX()
        {
            return bto[2958] ?? btp(2958, 84011, 9);
        }

        public static string aCx()
        {
            return bto[2959] ?? btp(2959, 84020, 35);
        }

        public static string aCY()
        {
            return bto[2960] ?? btp(2960, 84055, 27);
        }

        public static string aCy()
        {
            return bto[2961] ?? btp(2961, 84082, 15);
        }

        public static string aCZ()
        {
            return bto[2962] ?? btp(2962, 84097, 13);
        }

        public static string aCz()
        {
            return bto[2963] ?? btp(2963, 84110, 42);
        }

        /// <summary>
        /// Names move from the aC group to the ac group here, but the slots do not jump: acA takes
        /// 2964 right after aCz's 2963. Count 70 runs 84152 to 84222, aca's start.
        /// </summary>
        public static string acA()
        {
            return bto[2964] ?? btp(2964, 84152, 70);
        }

        public static string aca()
        {
            return bto[2965] ?? btp(2965, 84222, 9);
        }

        public static string acB()
        {
            return bto[2966] ?? btp(2966, 84231, 52);
        }

        public static string acb()
        {
            return bto[2967] ?? btp(2967, 84283, 27);
        }

        public static string acC()
        {
            return bto[2968] ?? btp(2968, 84310, 57);
        }

        public static string acc()
        {
            return bto[2969] ?? btp(2969, 84367, 56);
        }

        public static string acD()
        {
            return bto[2970] ?? btp(2970, 84423, 71);
        }

        public static string acd()
        {
            return bto[2971] ?? btp(2971, 84494, 77);
        }

        public static string acE()
        {
            return bto[2972] ?? btp(2972, 84571, 30);
        }

        public static string ace()
        {
            return bto[2973] ?? btp(2973, 84601, 16);
        }

        public static string acF()
        {
            return bto[2974] ?? btp(2974, 84617, 29);
        }

        public static string acf()
        {
            return bto[2975] ?? btp(2975, 84646, 20);
        }

        public static string acG()
        {
            return bto[2976] ?? btp(2976, 84666, 9);
        }

        public static string acg()
        {
            return bto[2977] ?? btp(2977, 84675, 45);
        }

        /// <summary>
        /// 84720 + 8 = 84728, the offset ach passes. Short and long counts alternate freely and the
        /// chain still closes.
        /// </summary>
        public static string acH()
        {
            return bto[2978] ?? btp(2978, 84720, 8);
        }

        public static string ach()
        {
            return bto[2979] ?? btp(2979, 84728, 5);
        }

        public static string acI()
        {
            return bto[2980] ?? btp(2980, 84733, 22);
        }

        public static string aci()
        {
            return bto[2981] ?? btp(2981, 84755, 8);
        }

        public static string acJ()
        {
            return bto[2982] ?? btp(2982, 84763, 4);
        }

        public static string acj()
        {
            return bto[2983] ?? btp(2983, 84767, 54);
        }

        public static string acK()
        {
            return bto[2984] ?? btp(2984, 84821, 45);
        }

        public static string ack()
        {
            return bto[2985] ?? btp(2985, 84866, 16);
        }

        public static string acL()
        {
            return bto[2986] ?? btp(2986, 84882, 5);
        }

        public static string acl()
        {
            return bto[2987] ?? btp(2987, 84887, 3);
        }

        public static string acM()
        {
            return bto[2988] ?? btp(2988, 84890, 7);
        }

        public static string acm()
        {
            return bto[2989] ?? btp(2989, 84897, 10);
        }

        public static string acN()
        {
            return bto[2990] ?? btp(2990, 84907, 12);
        }

        public static string acn()
        {
            return bto[2991] ?? btp(2991, 84919, 5);
        }

        public static string acO()
        {
            return bto[2992] ?? btp(2992, 84924, 11);
        }

        public static string aco()
        {
            return bto[2993] ?? btp(2993, 84935, 64);
        }

        public static string acP()
        {
            return bto[2994] ?? btp(2994, 84999, 20);
        }

        public static string acp()
        {
            return bto[2995] ?? btp(2995, 85019, 27);
        }

        public static string acQ()
        {
            return bto[2996] ?? btp(2996, 85046, 21);
        }

        public static string acq()
        {
            return bto[2997] ?? btp(2997, 85067, 38);
        }

        public static string acR()
        {
            return bto[2998] ?? btp(2998, 85105, 34);
        }

        /// <summary>
        /// Count 6 takes the offset from 85139 to 85145, where acS starts at slot 3000.
        /// </summary>
        public static string acr()
        {
            return bto[2999] ?? btp(2999, 85139, 6);
        }

        public static string acS()
        {
            return bto[3000] ?? btp(3000, 85145, 34);
        }

        public static string acs()
        {
            return bto[3001] ?? btp(3001, 85179, 10);
        }

        public static string acT()
        {
            return bto[3002] ?? btp(3002, 85189, 42);
        }

        public static string act()
        {
            return bto[3003] ?? btp(3003, 85231, 23);
        }

        public static string acU()
        {
            return bto[3004] ?? btp(3004, 85254, 16);
        }

        public static string acu()
        {
            return bto[3005] ?? btp(3005, 85270, 28);
        }

        public static string acV()
        {
            return bto[3006] ?? btp(3006, 85298, 12);
        }

        public static string acv()
        {
            return bto[3007] ?? btp(3007, 85310, 31);
        }

        public static string acW()
        {
            return bto[3008] ?? btp(3008, 85341, 5);
        }

        public static string acw()
        {
            return bto[3009] ?? btp(3009, 85346, 6);
        }

        /// <summary>
        /// acX passes count 2 (85352 to 85354) and acx passes count 1 (85354 to 85355), so acY
        /// begins at 85355.
        /// </summary>
        public static string acX()
        {
            return bto[3010] ?? btp(3010, 85352, 2);
        }

        public static string acx()
        {
            return bto[3011] ?? btp(3011, 85354, 1);
        }

        public static string acY()
        {
            return bto[3012] ?? btp(3012, 85355, 3);
        }

        public static string acy()
        {
            return bto[3013] ?? btp(3013, 85358, 11);
        }

        public static string acZ()
        {
            return bto[3014] ?? btp(3014, 85369, 9);
        }

        public static string acz()
        {
            return bto[3015] ?? btp(3015, 85378, 6);
        }

        /// <summary>
        /// The aD group starts at slot 3016. 85384 + 10 = 85394 matches aDa.
        /// </summary>
        public static string aDA()
        {
            return bto[3016] ?? btp(3016, 85384, 10);
        }

        public static string aDa()
        {
            return bto[3017] ?? btp(3017, 85394, 9);
        }

        public static string aDB()
        {
            return bto[3018] ?? btp(3018, 85403, 6);
        }

        public static string aDb()
        {
            return bto[3019] ?? btp(3019, 85409, 6);
        }

        public static string aDC()
        {
            return bto[3020] ?? btp(3020, 85415, 6);
        }

        public static string aDc()
        {
            return bto[3021] ?? btp(3021, 85421, 9);
        }

        public static string aDD()
        {
            return bto[3022] ?? btp(3022, 85430, 10);
        }

        public static string aDd()
        {
            return bto[3023] ?? btp(3023, 85440, 13);
        }

        public static string aDE()
        {
            return bto[3024] ?? btp(3024, 85453, 4);
        }

        public static string aDe()
        {
            return bto[3025] ?? btp(3025, 85457, 79);
        }

        /// <summary>
        /// Count 102 moves the offset from 85536 to 85638, the start of aDf.
        /// </summary>
        public static string aDF()
        {
            return bto[3026] ?? btp(3026, 85536, 102);
        }

        public static string aDf()
        {
            return bto[3027] ?? btp(3027, 85638, 12);
        }

        public static string aDG()
        {
            return bto[3028] ?? btp(3028, 85650, 90);
        }

        public static string aDg()
        {
            return bto[3029] ?? btp(3029, 85740, 11);
        }

        public static string aDH()
        {
            return bto[3030] ?? btp(3030, 85751, 13);
        }

        public static string aDh()
        {
            return bto[3031] ?? btp(3031, 85764, 10);
        }

        public static string aDI()
        {
            return bto[3032] ?? btp(3032, 85774, 10);
        }

        public static string aDi()
        {
            return bto[3033] ?? btp(3033, 85784, 7);
        }

        public static string aDJ()
        {
            return bto[3034] ?? btp(3034, 85791, 3);
        }

        public static string aDj()
        {
            return bto[3035] ?? btp(3035, 85794, 3);
        }

        public static string aDK()
        {
            return bto[3036] ?? btp(3036, 85797, 8);
        }

        public static string aDk()
        {
            return bto[3037] ?? btp(3037, 85805, 7);
        }

        public static string aDL()
        {
            return bto[3038] ?? btp(3038, 85812, 22);
        }

        public static string aDl()
        {
            return bto[3039] ?? btp(3039, 85834, 99);
        }

        public static string aDM()
        {
            return bto[3040] ?? btp(3040, 85933, 5);
        }

        public static string aDm()
        {
            return bto[3041] ?? btp(3041, 85938, 6);
        }

        public static string aDN()
        {
            return bto[3042] ?? btp(3042, 85944, 4);
        }

        /// <summary>
        /// Count 186 is the largest span in the class: 85948 + 186 = 86134, which is aDO's offset.
        /// </summary>
        public static string aDn()
        {
            return bto[3043] ?? btp(3043, 85948, 186);
        }

        public static string aDO()
        {
            return bto[3044] ?? btp(3044, 86134, 5);
        }

        public static string aDo()
        {
            return bto[3045] ?? btp(3045, 86139, 7);
        }

        public static string aDP()
        {
            return bto[3046] ?? btp(3046, 86146, 17);
        }

        public static string aDp()
        {
            return bto[3047] ?? btp(3047, 86163, 6);
        }

        public static string aDQ()
        {
            return bto[3048] ?? btp(3048, 86169, 14);
        }

        public static string aDq()
        {
            return bto[3049] ?? btp(3049, 86183, 21);
        }

        /// <summary>
        /// Count 158 runs from 86204 to 86362, where aDr begins.
        /// </summary>
        public static string aDR()
        {
            return bto[3050] ?? btp(3050, 86204, 158);
        }

        public static string aDr()
        {
            return bto[3051] ?? btp(3051, 86362, 5);
        }

        public static string aDS()
        {
            return bto[3052] ?? btp(3052, 86367, 35);
        }

        public static string aDs()
        {
            return bto[3053] ?? btp(3053, 86402, 35);
        }

        public static string aDT()
        {
            return bto[3054] ?? btp(3054, 86437, 31);
        }

        public static string aDt()
        {
            return bto[3055] ?? btp(3055, 86468, 43);
        }

        public static string aDU()
        {
            return bto[3056] ?? btp(3056, 86511, 12);
        }

        public static string aDu()
        {
            return bto[3057] ?? btp(3057, 86523, 6);
        }

        /// <summary>
        /// The last accessor uses slot 3058. Offset 86529 plus count 11 ends the chain at 86540, so
        /// an accessor added after it in this pattern would start at that offset with slot 3059.
        /// </summary>
        public static string aDV()
        {
            // Like every method above, this returns whatever btp gives when the slot is null.
            // Nothing in this class checks that result or writes to bto.
            return bto[3058] ?? btp(3058, 86529, 11);
        }
    }
}
