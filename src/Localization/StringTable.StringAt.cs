/*
 * Provides entries 3014 through 3430 of StringTable as parameterless static accessors, 417 in all.
 * Each accessor reads Cache at its own index and returns that value when it is not null. Only when
 * the slot reads null does it call DecodeAndCache with the same index, a start offset and a
 * length. The offsets form one unbroken chain: every entry starts exactly where the one before it
 * ends, from 73239 for entry 3014 up to 82367 + 72 = 82439 after entry 3430, which spans 9200
 * units. None of these accessors depends on another, so they can be called in any order, and the
 * only state this file reads directly is the shared Cache.
 */
using System.Security.Cryptography;

namespace Localization
{
    internal partial class StringTable
    {
        /// <summary>
        /// Entry 3014 opens the chain at offset 73239 with length 5, so it covers 73239 up to but
        /// not including 73244, which is where 3015 begins. The same number appears three times on
        /// each line: in the method name, as the Cache index and as the first argument. If the
        /// Cache index and the argument ever differed, the null check and the decode would refer to
        /// different slots.
        /// </summary>
        public static string StringAt3014() => Cache[3014] ?? DecodeAndCache(3014, 73239, 5);

        /// <summary>
        /// The offset is always the previous offset plus the previous length: 73239 + 5 = 73244.
        /// Length 6 then carries the chain on to 73250 for entry 3016.
        /// </summary>
        public static string StringAt3015() => Cache[3015] ?? DecodeAndCache(3015, 73244, 6);

        /// <summary>
        /// With length 11 this entry covers 73250 to 73261. Changing a length here means moving
        /// every later offset in the file by the same difference, or neighbouring entries would
        /// overlap or leave a gap.
        /// </summary>
        public static string StringAt3016() => Cache[3016] ?? DecodeAndCache(3016, 73250, 11);

        public static string StringAt3017() => Cache[3017] ?? DecodeAndCache(3017, 73261, 8);

        public static string StringAt3018() => Cache[3018] ?? DecodeAndCache(3018, 73269, 9);

        public static string StringAt3019() => Cache[3019] ?? DecodeAndCache(3019, 73278, 9);

        /// <summary>
        /// Entries 3020 and 3021 are short, with lengths 4 and 3. 73287 + 4 = 73291 and 73291 + 3 =
        /// 73294, which is where 3022 starts.
        /// </summary>
        public static string StringAt3020() => Cache[3020] ?? DecodeAndCache(3020, 73287, 4);

        public static string StringAt3021() => Cache[3021] ?? DecodeAndCache(3021, 73291, 3);

        public static string StringAt3022() => Cache[3022] ?? DecodeAndCache(3022, 73294, 6);

        public static string StringAt3023() => Cache[3023] ?? DecodeAndCache(3023, 73300, 11);

        public static string StringAt3024() => Cache[3024] ?? DecodeAndCache(3024, 73311, 7);

        public static string StringAt3025() => Cache[3025] ?? DecodeAndCache(3025, 73318, 9);

        public static string StringAt3026() => Cache[3026] ?? DecodeAndCache(3026, 73327, 9);

        public static string StringAt3027() => Cache[3027] ?? DecodeAndCache(3027, 73336, 8);

        /// <summary>
        /// The length is 12, so 73344 + 12 = 73356, the start of 3029. The ?? operator tests only
        /// for null, so any non-null value already held in Cache[3028] is returned without calling
        /// DecodeAndCache.
        /// </summary>
        public static string StringAt3028() => Cache[3028] ?? DecodeAndCache(3028, 73344, 12);

        public static string StringAt3029() => Cache[3029] ?? DecodeAndCache(3029, 73356, 8);

        public static string StringAt3030() => Cache[3030] ?? DecodeAndCache(3030, 73364, 7);

        public static string StringAt3031() => Cache[3031] ?? DecodeAndCache(3031, 73371, 4);

        public static string StringAt3032() => Cache[3032] ?? DecodeAndCache(3032, 73375, 11);

        /// <summary>
        /// Entry 3033 also has length 12: 73386 + 12 = 73398, where 3034 begins. Entries of equal
        /// length still get distinct offsets, because the offset is cumulative and does not depend
        /// on the length alone.
        /// </summary>
        public static string StringAt3033() => Cache[3033] ?? DecodeAndCache(3033, 73386, 12);

        public static string StringAt3034() => Cache[3034] ?? DecodeAndCache(3034, 73398, 9);

        public static string StringAt3035() => Cache[3035] ?? DecodeAndCache(3035, 73407, 6);

        public static string StringAt3036() => Cache[3036] ?? DecodeAndCache(3036, 73413, 5);

        public static string StringAt3037() => Cache[3037] ?? DecodeAndCache(3037, 73418, 9);

        public static string StringAt3038() => Cache[3038] ?? DecodeAndCache(3038, 73427, 3);

        public static string StringAt3039() => Cache[3039] ?? DecodeAndCache(3039, 73430, 5);

        public static string StringAt3040() => Cache[3040] ?? DecodeAndCache(3040, 73435, 5);

        public static string StringAt3041() => Cache[3041] ?? DecodeAndCache(3041, 73440, 4);

        /// <summary>
        /// 73444 + 12 = 73456, the offset passed for 3043 on the next accessor.
        /// </summary>
        public static string StringAt3042() => Cache[3042] ?? DecodeAndCache(3042, 73444, 12);

        public static string StringAt3043() => Cache[3043] ?? DecodeAndCache(3043, 73456, 6);

        public static string StringAt3044() => Cache[3044] ?? DecodeAndCache(3044, 73462, 8);

        public static string StringAt3045() => Cache[3045] ?? DecodeAndCache(3045, 73470, 7);

        public static string StringAt3046() => Cache[3046] ?? DecodeAndCache(3046, 73477, 8);

        public static string StringAt3047() => Cache[3047] ?? DecodeAndCache(3047, 73485, 5);

        public static string StringAt3048() => Cache[3048] ?? DecodeAndCache(3048, 73490, 4);

        public static string StringAt3049() => Cache[3049] ?? DecodeAndCache(3049, 73494, 5);

        public static string StringAt3050() => Cache[3050] ?? DecodeAndCache(3050, 73499, 9);

        public static string StringAt3051() => Cache[3051] ?? DecodeAndCache(3051, 73508, 8);

        public static string StringAt3052() => Cache[3052] ?? DecodeAndCache(3052, 73516, 4);

        public static string StringAt3053() => Cache[3053] ?? DecodeAndCache(3053, 73520, 8);

        public static string StringAt3054() => Cache[3054] ?? DecodeAndCache(3054, 73528, 3);

        public static string StringAt3055() => Cache[3055] ?? DecodeAndCache(3055, 73531, 6);

        public static string StringAt3056() => Cache[3056] ?? DecodeAndCache(3056, 73537, 4);

        public static string StringAt3057() => Cache[3057] ?? DecodeAndCache(3057, 73541, 5);

        public static string StringAt3058() => Cache[3058] ?? DecodeAndCache(3058, 73546, 4);

        public static string StringAt3059() => Cache[3059] ?? DecodeAndCache(3059, 73550, 8);

        public static string StringAt3060() => Cache[3060] ?? DecodeAndCache(3060, 73558, 6);

        public static string StringAt3061() => Cache[3061] ?? DecodeAndCache(3061, 73564, 10);

        public static string StringAt3062() => Cache[3062] ?? DecodeAndCache(3062, 73574, 7);

        public static string StringAt3063() => Cache[3063] ?? DecodeAndCache(3063, 73581, 6);

        public static string StringAt3064() => Cache[3064] ?? DecodeAndCache(3064, 73587, 8);

        public static string StringAt3065() => Cache[3065] ?? DecodeAndCache(3065, 73595, 12);

        public static string StringAt3066() => Cache[3066] ?? DecodeAndCache(3066, 73607, 10);

        public static string StringAt3067() => Cache[3067] ?? DecodeAndCache(3067, 73617, 4);

        /// <summary>
        /// Length 14 is the longest of the first fifty-five entries. 73621 + 14 = 73635 is where
        /// 3069 begins.
        /// </summary>
        public static string StringAt3068() => Cache[3068] ?? DecodeAndCache(3068, 73621, 14);

        public static string StringAt3069() => Cache[3069] ?? DecodeAndCache(3069, 73635, 4);

        /// <summary>
        /// Entry 3070 has length 1, the smallest in the file, and it still advances the chain by
        /// one: 73639 + 1 = 73640.
        /// </summary>
        public static string StringAt3070() => Cache[3070] ?? DecodeAndCache(3070, 73639, 1);

        public static string StringAt3071() => Cache[3071] ?? DecodeAndCache(3071, 73640, 3);

        /// <summary>
        /// Entries 3072 and 3073 both have length 1, at 73643 and 73644. Entry 3074 therefore
        /// starts at 73645.
        /// </summary>
        public static string StringAt3072() => Cache[3072] ?? DecodeAndCache(3072, 73643, 1);

        public static string StringAt3073() => Cache[3073] ?? DecodeAndCache(3073, 73644, 1);

        public static string StringAt3074() => Cache[3074] ?? DecodeAndCache(3074, 73645, 6);

        /// <summary>
        /// Length 2 takes the chain from 73651 to 73653, where 3076 starts.
        /// </summary>
        public static string StringAt3075() => Cache[3075] ?? DecodeAndCache(3075, 73651, 2);

        public static string StringAt3076() => Cache[3076] ?? DecodeAndCache(3076, 73653, 7);

        /// <summary>
        /// Length 285 is the largest in the file: 73660 + 285 = 73945, where 3078 starts. A
        /// miscount here would shift the start of all 353 later entries, from 3078 to 3430.
        /// </summary>
        public static string StringAt3077() => Cache[3077] ?? DecodeAndCache(3077, 73660, 285);

        /// <summary>
        /// The first offset after the long entry is 73945, which equals 73660 + 285. Getting this
        /// value right confirms that the long entry's length and this start agree.
        /// </summary>
        public static string StringAt3078() => Cache[3078] ?? DecodeAndCache(3078, 73945, 4);

        public static string StringAt3079() => Cache[3079] ?? DecodeAndCache(3079, 73949, 19);

        public static string StringAt3080() => Cache[3080] ?? DecodeAndCache(3080, 73968, 5);

        public static string StringAt3081() => Cache[3081] ?? DecodeAndCache(3081, 73973, 7);

        public static string StringAt3082() => Cache[3082] ?? DecodeAndCache(3082, 73980, 5);

        /// <summary>
        /// Lengths grow across 3083 to 3086, from 33 to 34 to 36 to 40. The starts follow as 73985,
        /// 74018, 74052 and 74088, and the chain reaches 74128 for 3087.
        /// </summary>
        public static string StringAt3083() => Cache[3083] ?? DecodeAndCache(3083, 73985, 33);

        public static string StringAt3084() => Cache[3084] ?? DecodeAndCache(3084, 74018, 34);

        public static string StringAt3085() => Cache[3085] ?? DecodeAndCache(3085, 74052, 36);

        public static string StringAt3086() => Cache[3086] ?? DecodeAndCache(3086, 74088, 40);

        public static string StringAt3087() => Cache[3087] ?? DecodeAndCache(3087, 74128, 24);

        public static string StringAt3088() => Cache[3088] ?? DecodeAndCache(3088, 74152, 3);

        public static string StringAt3089() => Cache[3089] ?? DecodeAndCache(3089, 74155, 13);

        /// <summary>
        /// Length 77 is the second largest so far: 74168 + 77 = 74245 for entry 3091.
        /// </summary>
        public static string StringAt3090() => Cache[3090] ?? DecodeAndCache(3090, 74168, 77);

        public static string StringAt3091() => Cache[3091] ?? DecodeAndCache(3091, 74245, 18);

        public static string StringAt3092() => Cache[3092] ?? DecodeAndCache(3092, 74263, 7);

        public static string StringAt3093() => Cache[3093] ?? DecodeAndCache(3093, 74270, 31);

        public static string StringAt3094() => Cache[3094] ?? DecodeAndCache(3094, 74301, 39);

        public static string StringAt3095() => Cache[3095] ?? DecodeAndCache(3095, 74340, 8);

        public static string StringAt3096() => Cache[3096] ?? DecodeAndCache(3096, 74348, 20);

        public static string StringAt3097() => Cache[3097] ?? DecodeAndCache(3097, 74368, 38);

        public static string StringAt3098() => Cache[3098] ?? DecodeAndCache(3098, 74406, 6);

        /// <summary>
        /// Entries 3099 and 3100 have lengths 44 and 45: 74412 + 44 = 74456, then 74456 + 45 =
        /// 74501.
        /// </summary>
        public static string StringAt3099() => Cache[3099] ?? DecodeAndCache(3099, 74412, 44);

        public static string StringAt3100() => Cache[3100] ?? DecodeAndCache(3100, 74456, 45);

        public static string StringAt3101() => Cache[3101] ?? DecodeAndCache(3101, 74501, 12);

        public static string StringAt3102() => Cache[3102] ?? DecodeAndCache(3102, 74513, 46);

        public static string StringAt3103() => Cache[3103] ?? DecodeAndCache(3103, 74559, 12);

        public static string StringAt3104() => Cache[3104] ?? DecodeAndCache(3104, 74571, 40);

        public static string StringAt3105() => Cache[3105] ?? DecodeAndCache(3105, 74611, 15);

        public static string StringAt3106() => Cache[3106] ?? DecodeAndCache(3106, 74626, 18);

        public static string StringAt3107() => Cache[3107] ?? DecodeAndCache(3107, 74644, 9);

        public static string StringAt3108() => Cache[3108] ?? DecodeAndCache(3108, 74653, 42);

        public static string StringAt3109() => Cache[3109] ?? DecodeAndCache(3109, 74695, 4);

        public static string StringAt3110() => Cache[3110] ?? DecodeAndCache(3110, 74699, 46);

        /// <summary>
        /// Length 70 covers 74745 to 74815, where 3112 starts.
        /// </summary>
        public static string StringAt3111() => Cache[3111] ?? DecodeAndCache(3111, 74745, 70);

        public static string StringAt3112() => Cache[3112] ?? DecodeAndCache(3112, 74815, 10);

        public static string StringAt3113() => Cache[3113] ?? DecodeAndCache(3113, 74825, 43);

        /// <summary>
        /// 74868 + 66 = 74934 for 3115. Each entry's range is fixed here, independent of whether
        /// any other accessor has run.
        /// </summary>
        public static string StringAt3114() => Cache[3114] ?? DecodeAndCache(3114, 74868, 66);

        public static string StringAt3115() => Cache[3115] ?? DecodeAndCache(3115, 74934, 15);

        public static string StringAt3116() => Cache[3116] ?? DecodeAndCache(3116, 74949, 39);

        public static string StringAt3117() => Cache[3117] ?? DecodeAndCache(3117, 74988, 47);

        public static string StringAt3118() => Cache[3118] ?? DecodeAndCache(3118, 75035, 10);

        public static string StringAt3119() => Cache[3119] ?? DecodeAndCache(3119, 75045, 35);

        public static string StringAt3120() => Cache[3120] ?? DecodeAndCache(3120, 75080, 7);

        public static string StringAt3121() => Cache[3121] ?? DecodeAndCache(3121, 75087, 44);

        public static string StringAt3122() => Cache[3122] ?? DecodeAndCache(3122, 75131, 14);

        /// <summary>
        /// Entries 3123 and 3124 both have length 3, at 75145 and 75148. 3125 follows at 75151.
        /// </summary>
        public static string StringAt3123() => Cache[3123] ?? DecodeAndCache(3123, 75145, 3);

        public static string StringAt3124() => Cache[3124] ?? DecodeAndCache(3124, 75148, 3);

        public static string StringAt3125() => Cache[3125] ?? DecodeAndCache(3125, 75151, 16);

        public static string StringAt3126() => Cache[3126] ?? DecodeAndCache(3126, 75167, 20);

        public static string StringAt3127() => Cache[3127] ?? DecodeAndCache(3127, 75187, 14);

        public static string StringAt3128() => Cache[3128] ?? DecodeAndCache(3128, 75201, 10);

        public static string StringAt3129() => Cache[3129] ?? DecodeAndCache(3129, 75211, 40);

        public static string StringAt3130() => Cache[3130] ?? DecodeAndCache(3130, 75251, 32);

        public static string StringAt3131() => Cache[3131] ?? DecodeAndCache(3131, 75283, 42);

        public static string StringAt3132() => Cache[3132] ?? DecodeAndCache(3132, 75325, 3);

        public static string StringAt3133() => Cache[3133] ?? DecodeAndCache(3133, 75328, 11);

        public static string StringAt3134() => Cache[3134] ?? DecodeAndCache(3134, 75339, 16);

        public static string StringAt3135() => Cache[3135] ?? DecodeAndCache(3135, 75355, 7);

        public static string StringAt3136() => Cache[3136] ?? DecodeAndCache(3136, 75362, 17);

        /// <summary>
        /// Length 60: 75379 + 60 = 75439, the start of 3138.
        /// </summary>
        public static string StringAt3137() => Cache[3137] ?? DecodeAndCache(3137, 75379, 60);

        public static string StringAt3138() => Cache[3138] ?? DecodeAndCache(3138, 75439, 15);

        public static string StringAt3139() => Cache[3139] ?? DecodeAndCache(3139, 75454, 22);

        public static string StringAt3140() => Cache[3140] ?? DecodeAndCache(3140, 75476, 44);

        /// <summary>
        /// Entries 3140 and 3141 both have length 44. They start at 75476 and 75520, and the chain
        /// reaches 75564 for 3142.
        /// </summary>
        public static string StringAt3141() => Cache[3141] ?? DecodeAndCache(3141, 75520, 44);

        public static string StringAt3142() => Cache[3142] ?? DecodeAndCache(3142, 75564, 15);

        public static string StringAt3143() => Cache[3143] ?? DecodeAndCache(3143, 75579, 8);

        public static string StringAt3144() => Cache[3144] ?? DecodeAndCache(3144, 75587, 59);

        public static string StringAt3145() => Cache[3145] ?? DecodeAndCache(3145, 75646, 18);

        public static string StringAt3146() => Cache[3146] ?? DecodeAndCache(3146, 75664, 31);

        public static string StringAt3147() => Cache[3147] ?? DecodeAndCache(3147, 75695, 6);

        public static string StringAt3148() => Cache[3148] ?? DecodeAndCache(3148, 75701, 42);

        public static string StringAt3149() => Cache[3149] ?? DecodeAndCache(3149, 75743, 34);

        public static string StringAt3150() => Cache[3150] ?? DecodeAndCache(3150, 75777, 8);

        public static string StringAt3151() => Cache[3151] ?? DecodeAndCache(3151, 75785, 19);

        public static string StringAt3152() => Cache[3152] ?? DecodeAndCache(3152, 75804, 43);

        public static string StringAt3153() => Cache[3153] ?? DecodeAndCache(3153, 75847, 35);

        public static string StringAt3154() => Cache[3154] ?? DecodeAndCache(3154, 75882, 11);

        /// <summary>
        /// Whenever Cache[3155] still reads null, each call reaches DecodeAndCache again. Nothing
        /// in this accessor records that an earlier call was already made.
        /// </summary>
        public static string StringAt3155() => Cache[3155] ?? DecodeAndCache(3155, 75893, 26);

        public static string StringAt3156() => Cache[3156] ?? DecodeAndCache(3156, 75919, 6);

        public static string StringAt3157() => Cache[3157] ?? DecodeAndCache(3157, 75925, 48);

        public static string StringAt3158() => Cache[3158] ?? DecodeAndCache(3158, 75973, 10);

        public static string StringAt3159() => Cache[3159] ?? DecodeAndCache(3159, 75983, 26);

        public static string StringAt3160() => Cache[3160] ?? DecodeAndCache(3160, 76009, 8);

        public static string StringAt3161() => Cache[3161] ?? DecodeAndCache(3161, 76017, 46);

        public static string StringAt3162() => Cache[3162] ?? DecodeAndCache(3162, 76063, 4);

        public static string StringAt3163() => Cache[3163] ?? DecodeAndCache(3163, 76067, 34);

        public static string StringAt3164() => Cache[3164] ?? DecodeAndCache(3164, 76101, 31);

        public static string StringAt3165() => Cache[3165] ?? DecodeAndCache(3165, 76132, 40);

        public static string StringAt3166() => Cache[3166] ?? DecodeAndCache(3166, 76172, 4);

        public static string StringAt3167() => Cache[3167] ?? DecodeAndCache(3167, 76176, 30);

        public static string StringAt3168() => Cache[3168] ?? DecodeAndCache(3168, 76206, 5);

        /// <summary>
        /// Length 58: 76211 + 58 = 76269, where 3170 starts.
        /// </summary>
        public static string StringAt3169() => Cache[3169] ?? DecodeAndCache(3169, 76211, 58);

        public static string StringAt3170() => Cache[3170] ?? DecodeAndCache(3170, 76269, 5);

        public static string StringAt3171() => Cache[3171] ?? DecodeAndCache(3171, 76274, 37);

        public static string StringAt3172() => Cache[3172] ?? DecodeAndCache(3172, 76311, 4);

        public static string StringAt3173() => Cache[3173] ?? DecodeAndCache(3173, 76315, 40);

        /// <summary>
        /// Length 64 covers 76355 to 76419.
        /// </summary>
        public static string StringAt3174() => Cache[3174] ?? DecodeAndCache(3174, 76355, 64);

        public static string StringAt3175() => Cache[3175] ?? DecodeAndCache(3175, 76419, 7);

        public static string StringAt3176() => Cache[3176] ?? DecodeAndCache(3176, 76426, 53);

        /// <summary>
        /// Length 62: 76479 + 62 = 76541. The same length appears again for 3188 and 3191, at
        /// different offsets.
        /// </summary>
        public static string StringAt3177() => Cache[3177] ?? DecodeAndCache(3177, 76479, 62);

        public static string StringAt3178() => Cache[3178] ?? DecodeAndCache(3178, 76541, 6);

        public static string StringAt3179() => Cache[3179] ?? DecodeAndCache(3179, 76547, 31);

        public static string StringAt3180() => Cache[3180] ?? DecodeAndCache(3180, 76578, 23);

        public static string StringAt3181() => Cache[3181] ?? DecodeAndCache(3181, 76601, 7);

        public static string StringAt3182() => Cache[3182] ?? DecodeAndCache(3182, 76608, 23);

        public static string StringAt3183() => Cache[3183] ?? DecodeAndCache(3183, 76631, 18);

        public static string StringAt3184() => Cache[3184] ?? DecodeAndCache(3184, 76649, 13);

        public static string StringAt3185() => Cache[3185] ?? DecodeAndCache(3185, 76662, 24);

        public static string StringAt3186() => Cache[3186] ?? DecodeAndCache(3186, 76686, 19);

        public static string StringAt3187() => Cache[3187] ?? DecodeAndCache(3187, 76705, 10);

        public static string StringAt3188() => Cache[3188] ?? DecodeAndCache(3188, 76715, 62);

        public static string StringAt3189() => Cache[3189] ?? DecodeAndCache(3189, 76777, 26);

        public static string StringAt3190() => Cache[3190] ?? DecodeAndCache(3190, 76803, 12);

        public static string StringAt3191() => Cache[3191] ?? DecodeAndCache(3191, 76815, 62);

        public static string StringAt3192() => Cache[3192] ?? DecodeAndCache(3192, 76877, 12);

        public static string StringAt3193() => Cache[3193] ?? DecodeAndCache(3193, 76889, 34);

        public static string StringAt3194() => Cache[3194] ?? DecodeAndCache(3194, 76923, 53);

        public static string StringAt3195() => Cache[3195] ?? DecodeAndCache(3195, 76976, 7);

        public static string StringAt3196() => Cache[3196] ?? DecodeAndCache(3196, 76983, 48);

        public static string StringAt3197() => Cache[3197] ?? DecodeAndCache(3197, 77031, 4);

        /// <summary>
        /// Length 98: 77035 + 98 = 77133, where 3199 starts.
        /// </summary>
        public static string StringAt3198() => Cache[3198] ?? DecodeAndCache(3198, 77035, 98);

        /// <summary>
        /// Length 104 is the second largest in the file after 285. 77133 + 104 = 77237 for 3200.
        /// </summary>
        public static string StringAt3199() => Cache[3199] ?? DecodeAndCache(3199, 77133, 104);

        public static string StringAt3200() => Cache[3200] ?? DecodeAndCache(3200, 77237, 13);

        public static string StringAt3201() => Cache[3201] ?? DecodeAndCache(3201, 77250, 27);

        public static string StringAt3202() => Cache[3202] ?? DecodeAndCache(3202, 77277, 3);

        public static string StringAt3203() => Cache[3203] ?? DecodeAndCache(3203, 77280, 13);

        /// <summary>
        /// Length 84: 77293 + 84 = 77377, the start of 3205.
        /// </summary>
        public static string StringAt3204() => Cache[3204] ?? DecodeAndCache(3204, 77293, 84);

        public static string StringAt3205() => Cache[3205] ?? DecodeAndCache(3205, 77377, 39);

        public static string StringAt3206() => Cache[3206] ?? DecodeAndCache(3206, 77416, 4);

        public static string StringAt3207() => Cache[3207] ?? DecodeAndCache(3207, 77420, 43);

        public static string StringAt3208() => Cache[3208] ?? DecodeAndCache(3208, 77463, 4);

        public static string StringAt3209() => Cache[3209] ?? DecodeAndCache(3209, 77467, 31);

        public static string StringAt3210() => Cache[3210] ?? DecodeAndCache(3210, 77498, 4);

        public static string StringAt3211() => Cache[3211] ?? DecodeAndCache(3211, 77502, 33);

        public static string StringAt3212() => Cache[3212] ?? DecodeAndCache(3212, 77535, 20);

        public static string StringAt3213() => Cache[3213] ?? DecodeAndCache(3213, 77555, 19);

        public static string StringAt3214() => Cache[3214] ?? DecodeAndCache(3214, 77574, 16);

        public static string StringAt3215() => Cache[3215] ?? DecodeAndCache(3215, 77590, 30);

        public static string StringAt3216() => Cache[3216] ?? DecodeAndCache(3216, 77620, 11);

        public static string StringAt3217() => Cache[3217] ?? DecodeAndCache(3217, 77631, 6);

        public static string StringAt3218() => Cache[3218] ?? DecodeAndCache(3218, 77637, 29);

        public static string StringAt3219() => Cache[3219] ?? DecodeAndCache(3219, 77666, 38);

        public static string StringAt3220() => Cache[3220] ?? DecodeAndCache(3220, 77704, 7);

        public static string StringAt3221() => Cache[3221] ?? DecodeAndCache(3221, 77711, 23);

        public static string StringAt3222() => Cache[3222] ?? DecodeAndCache(3222, 77734, 23);

        public static string StringAt3223() => Cache[3223] ?? DecodeAndCache(3223, 77757, 6);

        public static string StringAt3224() => Cache[3224] ?? DecodeAndCache(3224, 77763, 8);

        public static string StringAt3225() => Cache[3225] ?? DecodeAndCache(3225, 77771, 43);

        public static string StringAt3226() => Cache[3226] ?? DecodeAndCache(3226, 77814, 11);

        public static string StringAt3227() => Cache[3227] ?? DecodeAndCache(3227, 77825, 48);

        public static string StringAt3228() => Cache[3228] ?? DecodeAndCache(3228, 77873, 8);

        public static string StringAt3229() => Cache[3229] ?? DecodeAndCache(3229, 77881, 6);

        public static string StringAt3230() => Cache[3230] ?? DecodeAndCache(3230, 77887, 50);

        /// <summary>
        /// Length 90: 77937 + 90 = 78027. Entries 3232 to 3234 then follow with 60, 65 and 57,
        /// which brings the chain to 78209.
        /// </summary>
        public static string StringAt3231() => Cache[3231] ?? DecodeAndCache(3231, 77937, 90);

        public static string StringAt3232() => Cache[3232] ?? DecodeAndCache(3232, 78027, 60);

        public static string StringAt3233() => Cache[3233] ?? DecodeAndCache(3233, 78087, 65);

        public static string StringAt3234() => Cache[3234] ?? DecodeAndCache(3234, 78152, 57);

        public static string StringAt3235() => Cache[3235] ?? DecodeAndCache(3235, 78209, 27);

        public static string StringAt3236() => Cache[3236] ?? DecodeAndCache(3236, 78236, 4);

        /// <summary>
        /// Entries 3237 and 3238 both have length 67: 78240 to 78307, then 78307 to 78374.
        /// </summary>
        public static string StringAt3237() => Cache[3237] ?? DecodeAndCache(3237, 78240, 67);

        public static string StringAt3238() => Cache[3238] ?? DecodeAndCache(3238, 78307, 67);

        public static string StringAt3239() => Cache[3239] ?? DecodeAndCache(3239, 78374, 27);

        public static string StringAt3240() => Cache[3240] ?? DecodeAndCache(3240, 78401, 8);

        public static string StringAt3241() => Cache[3241] ?? DecodeAndCache(3241, 78409, 61);

        /// <summary>
        /// Entries 3242 to 3244 each have length 6, starting at 78470, 78476 and 78482. The chain
        /// reaches 78488 for 3245.
        /// </summary>
        public static string StringAt3242() => Cache[3242] ?? DecodeAndCache(3242, 78470, 6);

        public static string StringAt3243() => Cache[3243] ?? DecodeAndCache(3243, 78476, 6);

        public static string StringAt3244() => Cache[3244] ?? DecodeAndCache(3244, 78482, 6);

        public static string StringAt3245() => Cache[3245] ?? DecodeAndCache(3245, 78488, 23);

        public static string StringAt3246() => Cache[3246] ?? DecodeAndCache(3246, 78511, 6);

        public static string StringAt3247() => Cache[3247] ?? DecodeAndCache(3247, 78517, 3);

        public static string StringAt3248() => Cache[3248] ?? DecodeAndCache(3248, 78520, 24);

        public static string StringAt3249() => Cache[3249] ?? DecodeAndCache(3249, 78544, 6);

        public static string StringAt3250() => Cache[3250] ?? DecodeAndCache(3250, 78550, 9);

        public static string StringAt3251() => Cache[3251] ?? DecodeAndCache(3251, 78559, 27);

        public static string StringAt3252() => Cache[3252] ?? DecodeAndCache(3252, 78586, 30);

        public static string StringAt3253() => Cache[3253] ?? DecodeAndCache(3253, 78616, 12);

        public static string StringAt3254() => Cache[3254] ?? DecodeAndCache(3254, 78628, 12);

        public static string StringAt3255() => Cache[3255] ?? DecodeAndCache(3255, 78640, 24);

        public static string StringAt3256() => Cache[3256] ?? DecodeAndCache(3256, 78664, 28);

        public static string StringAt3257() => Cache[3257] ?? DecodeAndCache(3257, 78692, 6);

        public static string StringAt3258() => Cache[3258] ?? DecodeAndCache(3258, 78698, 9);

        public static string StringAt3259() => Cache[3259] ?? DecodeAndCache(3259, 78707, 5);

        public static string StringAt3260() => Cache[3260] ?? DecodeAndCache(3260, 78712, 34);

        public static string StringAt3261() => Cache[3261] ?? DecodeAndCache(3261, 78746, 5);

        public static string StringAt3262() => Cache[3262] ?? DecodeAndCache(3262, 78751, 14);

        public static string StringAt3263() => Cache[3263] ?? DecodeAndCache(3263, 78765, 12);

        public static string StringAt3264() => Cache[3264] ?? DecodeAndCache(3264, 78777, 46);

        public static string StringAt3265() => Cache[3265] ?? DecodeAndCache(3265, 78823, 4);

        public static string StringAt3266() => Cache[3266] ?? DecodeAndCache(3266, 78827, 9);

        public static string StringAt3267() => Cache[3267] ?? DecodeAndCache(3267, 78836, 7);

        /// <summary>
        /// Entries 3268 to 3270 each have length 4, at 78843, 78847 and 78851. 3271 follows at
        /// 78855.
        /// </summary>
        public static string StringAt3268() => Cache[3268] ?? DecodeAndCache(3268, 78843, 4);

        public static string StringAt3269() => Cache[3269] ?? DecodeAndCache(3269, 78847, 4);

        public static string StringAt3270() => Cache[3270] ?? DecodeAndCache(3270, 78851, 4);

        public static string StringAt3271() => Cache[3271] ?? DecodeAndCache(3271, 78855, 5);

        public static string StringAt3272() => Cache[3272] ?? DecodeAndCache(3272, 78860, 49);

        /// <summary>
        /// Length 74: 78909 + 74 = 78983, where 3274 starts.
        /// </summary>
        public static string StringAt3273() => Cache[3273] ?? DecodeAndCache(3273, 78909, 74);

        public static string StringAt3274() => Cache[3274] ?? DecodeAndCache(3274, 78983, 8);

        public static string StringAt3275() => Cache[3275] ?? DecodeAndCache(3275, 78991, 12);

        public static string StringAt3276() => Cache[3276] ?? DecodeAndCache(3276, 79003, 22);

        public static string StringAt3277() => Cache[3277] ?? DecodeAndCache(3277, 79025, 10);

        public static string StringAt3278() => Cache[3278] ?? DecodeAndCache(3278, 79035, 30);

        public static string StringAt3279() => Cache[3279] ?? DecodeAndCache(3279, 79065, 6);

        public static string StringAt3280() => Cache[3280] ?? DecodeAndCache(3280, 79071, 7);

        public static string StringAt3281() => Cache[3281] ?? DecodeAndCache(3281, 79078, 25);

        public static string StringAt3282() => Cache[3282] ?? DecodeAndCache(3282, 79103, 40);

        public static string StringAt3283() => Cache[3283] ?? DecodeAndCache(3283, 79143, 13);

        public static string StringAt3284() => Cache[3284] ?? DecodeAndCache(3284, 79156, 49);

        public static string StringAt3285() => Cache[3285] ?? DecodeAndCache(3285, 79205, 13);

        public static string StringAt3286() => Cache[3286] ?? DecodeAndCache(3286, 79218, 48);

        public static string StringAt3287() => Cache[3287] ?? DecodeAndCache(3287, 79266, 7);

        public static string StringAt3288() => Cache[3288] ?? DecodeAndCache(3288, 79273, 35);

        /// <summary>
        /// Length 55: 79308 + 55 = 79363 for 3290.
        /// </summary>
        public static string StringAt3289() => Cache[3289] ?? DecodeAndCache(3289, 79308, 55);

        public static string StringAt3290() => Cache[3290] ?? DecodeAndCache(3290, 79363, 6);

        public static string StringAt3291() => Cache[3291] ?? DecodeAndCache(3291, 79369, 19);

        public static string StringAt3292() => Cache[3292] ?? DecodeAndCache(3292, 79388, 10);

        public static string StringAt3293() => Cache[3293] ?? DecodeAndCache(3293, 79398, 12);

        public static string StringAt3294() => Cache[3294] ?? DecodeAndCache(3294, 79410, 15);

        public static string StringAt3295() => Cache[3295] ?? DecodeAndCache(3295, 79425, 17);

        public static string StringAt3296() => Cache[3296] ?? DecodeAndCache(3296, 79442, 4);

        public static string StringAt3297() => Cache[3297] ?? DecodeAndCache(3297, 79446, 39);

        public static string StringAt3298() => Cache[3298] ?? DecodeAndCache(3298, 79485, 18);

        public static string StringAt3299() => Cache[3299] ?? DecodeAndCache(3299, 79503, 19);

        public static string StringAt3300() => Cache[3300] ?? DecodeAndCache(3300, 79522, 11);

        public static string StringAt3301() => Cache[3301] ?? DecodeAndCache(3301, 79533, 23);

        public static string StringAt3302() => Cache[3302] ?? DecodeAndCache(3302, 79556, 6);

        public static string StringAt3303() => Cache[3303] ?? DecodeAndCache(3303, 79562, 33);

        public static string StringAt3304() => Cache[3304] ?? DecodeAndCache(3304, 79595, 11);

        public static string StringAt3305() => Cache[3305] ?? DecodeAndCache(3305, 79606, 12);

        public static string StringAt3306() => Cache[3306] ?? DecodeAndCache(3306, 79618, 16);

        public static string StringAt3307() => Cache[3307] ?? DecodeAndCache(3307, 79634, 10);

        public static string StringAt3308() => Cache[3308] ?? DecodeAndCache(3308, 79644, 20);

        public static string StringAt3309() => Cache[3309] ?? DecodeAndCache(3309, 79664, 26);

        public static string StringAt3310() => Cache[3310] ?? DecodeAndCache(3310, 79690, 10);

        public static string StringAt3311() => Cache[3311] ?? DecodeAndCache(3311, 79700, 6);

        public static string StringAt3312() => Cache[3312] ?? DecodeAndCache(3312, 79706, 40);

        public static string StringAt3313() => Cache[3313] ?? DecodeAndCache(3313, 79746, 22);

        public static string StringAt3314() => Cache[3314] ?? DecodeAndCache(3314, 79768, 4);

        public static string StringAt3315() => Cache[3315] ?? DecodeAndCache(3315, 79772, 20);

        public static string StringAt3316() => Cache[3316] ?? DecodeAndCache(3316, 79792, 25);

        public static string StringAt3317() => Cache[3317] ?? DecodeAndCache(3317, 79817, 18);

        public static string StringAt3318() => Cache[3318] ?? DecodeAndCache(3318, 79835, 38);

        public static string StringAt3319() => Cache[3319] ?? DecodeAndCache(3319, 79873, 12);

        public static string StringAt3320() => Cache[3320] ?? DecodeAndCache(3320, 79885, 11);

        public static string StringAt3321() => Cache[3321] ?? DecodeAndCache(3321, 79896, 60);

        public static string StringAt3322() => Cache[3322] ?? DecodeAndCache(3322, 79956, 32);

        /// <summary>
        /// Length 74 again: 79988 + 74 = 80062 for 3324.
        /// </summary>
        public static string StringAt3323() => Cache[3323] ?? DecodeAndCache(3323, 79988, 74);

        public static string StringAt3324() => Cache[3324] ?? DecodeAndCache(3324, 80062, 6);

        public static string StringAt3325() => Cache[3325] ?? DecodeAndCache(3325, 80068, 27);

        public static string StringAt3326() => Cache[3326] ?? DecodeAndCache(3326, 80095, 6);

        public static string StringAt3327() => Cache[3327] ?? DecodeAndCache(3327, 80101, 10);

        public static string StringAt3328() => Cache[3328] ?? DecodeAndCache(3328, 80111, 6);

        public static string StringAt3329() => Cache[3329] ?? DecodeAndCache(3329, 80117, 34);

        public static string StringAt3330() => Cache[3330] ?? DecodeAndCache(3330, 80151, 7);

        public static string StringAt3331() => Cache[3331] ?? DecodeAndCache(3331, 80158, 11);

        /// <summary>
        /// Entries 3332 to 3334 each have length 3, at 80169, 80172 and 80175. 3335 follows at
        /// 80178.
        /// </summary>
        public static string StringAt3332() => Cache[3332] ?? DecodeAndCache(3332, 80169, 3);

        public static string StringAt3333() => Cache[3333] ?? DecodeAndCache(3333, 80172, 3);

        public static string StringAt3334() => Cache[3334] ?? DecodeAndCache(3334, 80175, 3);

        public static string StringAt3335() => Cache[3335] ?? DecodeAndCache(3335, 80178, 9);

        /// <summary>
        /// Entries 3336 to 3340 all have length 4. They start at 80187, 80191, 80195, 80199 and
        /// 80203, and 3341 follows at 80207.
        /// </summary>
        public static string StringAt3336() => Cache[3336] ?? DecodeAndCache(3336, 80187, 4);

        public static string StringAt3337() => Cache[3337] ?? DecodeAndCache(3337, 80191, 4);

        public static string StringAt3338() => Cache[3338] ?? DecodeAndCache(3338, 80195, 4);

        public static string StringAt3339() => Cache[3339] ?? DecodeAndCache(3339, 80199, 4);

        public static string StringAt3340() => Cache[3340] ?? DecodeAndCache(3340, 80203, 4);

        public static string StringAt3341() => Cache[3341] ?? DecodeAndCache(3341, 80207, 21);

        public static string StringAt3342() => Cache[3342] ?? DecodeAndCache(3342, 80228, 33);

        public static string StringAt3343() => Cache[3343] ?? DecodeAndCache(3343, 80261, 16);

        public static string StringAt3344() => Cache[3344] ?? DecodeAndCache(3344, 80277, 13);

        public static string StringAt3345() => Cache[3345] ?? DecodeAndCache(3345, 80290, 22);

        /// <summary>
        /// Length 1 again: 80312 + 1 = 80313, where 3347 starts.
        /// </summary>
        public static string StringAt3346() => Cache[3346] ?? DecodeAndCache(3346, 80312, 1);

        public static string StringAt3347() => Cache[3347] ?? DecodeAndCache(3347, 80313, 3);

        public static string StringAt3348() => Cache[3348] ?? DecodeAndCache(3348, 80316, 4);

        public static string StringAt3349() => Cache[3349] ?? DecodeAndCache(3349, 80320, 5);

        public static string StringAt3350() => Cache[3350] ?? DecodeAndCache(3350, 80325, 8);

        public static string StringAt3351() => Cache[3351] ?? DecodeAndCache(3351, 80333, 4);

        public static string StringAt3352() => Cache[3352] ?? DecodeAndCache(3352, 80337, 44);

        public static string StringAt3353() => Cache[3353] ?? DecodeAndCache(3353, 80381, 11);

        public static string StringAt3354() => Cache[3354] ?? DecodeAndCache(3354, 80392, 29);

        public static string StringAt3355() => Cache[3355] ?? DecodeAndCache(3355, 80421, 43);

        public static string StringAt3356() => Cache[3356] ?? DecodeAndCache(3356, 80464, 27);

        public static string StringAt3357() => Cache[3357] ?? DecodeAndCache(3357, 80491, 42);

        public static string StringAt3358() => Cache[3358] ?? DecodeAndCache(3358, 80533, 29);

        public static string StringAt3359() => Cache[3359] ?? DecodeAndCache(3359, 80562, 3);

        public static string StringAt3360() => Cache[3360] ?? DecodeAndCache(3360, 80565, 45);

        public static string StringAt3361() => Cache[3361] ?? DecodeAndCache(3361, 80610, 5);

        public static string StringAt3362() => Cache[3362] ?? DecodeAndCache(3362, 80615, 31);

        public static string StringAt3363() => Cache[3363] ?? DecodeAndCache(3363, 80646, 8);

        public static string StringAt3364() => Cache[3364] ?? DecodeAndCache(3364, 80654, 14);

        public static string StringAt3365() => Cache[3365] ?? DecodeAndCache(3365, 80668, 50);

        public static string StringAt3366() => Cache[3366] ?? DecodeAndCache(3366, 80718, 25);

        public static string StringAt3367() => Cache[3367] ?? DecodeAndCache(3367, 80743, 16);

        public static string StringAt3368() => Cache[3368] ?? DecodeAndCache(3368, 80759, 17);

        public static string StringAt3369() => Cache[3369] ?? DecodeAndCache(3369, 80776, 9);

        public static string StringAt3370() => Cache[3370] ?? DecodeAndCache(3370, 80785, 56);

        public static string StringAt3371() => Cache[3371] ?? DecodeAndCache(3371, 80841, 10);

        public static string StringAt3372() => Cache[3372] ?? DecodeAndCache(3372, 80851, 24);

        /// <summary>
        /// Length 69: 80875 + 69 = 80944 for 3374.
        /// </summary>
        public static string StringAt3373() => Cache[3373] ?? DecodeAndCache(3373, 80875, 69);

        public static string StringAt3374() => Cache[3374] ?? DecodeAndCache(3374, 80944, 10);

        public static string StringAt3375() => Cache[3375] ?? DecodeAndCache(3375, 80954, 37);

        public static string StringAt3376() => Cache[3376] ?? DecodeAndCache(3376, 80991, 20);

        public static string StringAt3377() => Cache[3377] ?? DecodeAndCache(3377, 81011, 5);

        public static string StringAt3378() => Cache[3378] ?? DecodeAndCache(3378, 81016, 4);

        public static string StringAt3379() => Cache[3379] ?? DecodeAndCache(3379, 81020, 17);

        public static string StringAt3380() => Cache[3380] ?? DecodeAndCache(3380, 81037, 38);

        public static string StringAt3381() => Cache[3381] ?? DecodeAndCache(3381, 81075, 36);

        public static string StringAt3382() => Cache[3382] ?? DecodeAndCache(3382, 81111, 11);

        public static string StringAt3383() => Cache[3383] ?? DecodeAndCache(3383, 81122, 20);

        public static string StringAt3384() => Cache[3384] ?? DecodeAndCache(3384, 81142, 36);

        public static string StringAt3385() => Cache[3385] ?? DecodeAndCache(3385, 81178, 13);

        public static string StringAt3386() => Cache[3386] ?? DecodeAndCache(3386, 81191, 12);

        public static string StringAt3387() => Cache[3387] ?? DecodeAndCache(3387, 81203, 10);

        public static string StringAt3388() => Cache[3388] ?? DecodeAndCache(3388, 81213, 14);

        public static string StringAt3389() => Cache[3389] ?? DecodeAndCache(3389, 81227, 15);

        public static string StringAt3390() => Cache[3390] ?? DecodeAndCache(3390, 81242, 10);

        public static string StringAt3391() => Cache[3391] ?? DecodeAndCache(3391, 81252, 9);

        public static string StringAt3392() => Cache[3392] ?? DecodeAndCache(3392, 81261, 44);

        public static string StringAt3393() => Cache[3393] ?? DecodeAndCache(3393, 81305, 13);

        public static string StringAt3394() => Cache[3394] ?? DecodeAndCache(3394, 81318, 32);

        public static string StringAt3395() => Cache[3395] ?? DecodeAndCache(3395, 81350, 9);

        /// <summary>
        /// Entry 3396 has length 1 at 81359, so 3397 starts at 81360.
        /// </summary>
        public static string StringAt3396() => Cache[3396] ?? DecodeAndCache(3396, 81359, 1);

        public static string StringAt3397() => Cache[3397] ?? DecodeAndCache(3397, 81360, 10);

        public static string StringAt3398() => Cache[3398] ?? DecodeAndCache(3398, 81370, 14);

        public static string StringAt3399() => Cache[3399] ?? DecodeAndCache(3399, 81384, 10);

        public static string StringAt3400() => Cache[3400] ?? DecodeAndCache(3400, 81394, 18);

        public static string StringAt3401() => Cache[3401] ?? DecodeAndCache(3401, 81412, 7);

        public static string StringAt3402() => Cache[3402] ?? DecodeAndCache(3402, 81419, 5);

        public static string StringAt3403() => Cache[3403] ?? DecodeAndCache(3403, 81424, 9);

        public static string StringAt3404() => Cache[3404] ?? DecodeAndCache(3404, 81433, 17);

        public static string StringAt3405() => Cache[3405] ?? DecodeAndCache(3405, 81450, 17);

        public static string StringAt3406() => Cache[3406] ?? DecodeAndCache(3406, 81467, 9);

        public static string StringAt3407() => Cache[3407] ?? DecodeAndCache(3407, 81476, 20);

        public static string StringAt3408() => Cache[3408] ?? DecodeAndCache(3408, 81496, 26);

        public static string StringAt3409() => Cache[3409] ?? DecodeAndCache(3409, 81522, 15);

        public static string StringAt3410() => Cache[3410] ?? DecodeAndCache(3410, 81537, 32);

        public static string StringAt3411() => Cache[3411] ?? DecodeAndCache(3411, 81569, 15);

        public static string StringAt3412() => Cache[3412] ?? DecodeAndCache(3412, 81584, 56);

        public static string StringAt3413() => Cache[3413] ?? DecodeAndCache(3413, 81640, 25);

        /// <summary>
        /// Length 75: 81665 + 75 = 81740, the start of 3415.
        /// </summary>
        public static string StringAt3414() => Cache[3414] ?? DecodeAndCache(3414, 81665, 75);

        public static string StringAt3415() => Cache[3415] ?? DecodeAndCache(3415, 81740, 20);

        public static string StringAt3416() => Cache[3416] ?? DecodeAndCache(3416, 81760, 56);

        public static string StringAt3417() => Cache[3417] ?? DecodeAndCache(3417, 81816, 50);

        public static string StringAt3418() => Cache[3418] ?? DecodeAndCache(3418, 81866, 61);

        /// <summary>
        /// Length 78: 81927 + 78 = 82005 for 3420.
        /// </summary>
        public static string StringAt3419() => Cache[3419] ?? DecodeAndCache(3419, 81927, 78);

        public static string StringAt3420() => Cache[3420] ?? DecodeAndCache(3420, 82005, 24);

        public static string StringAt3421() => Cache[3421] ?? DecodeAndCache(3421, 82029, 56);

        /// <summary>
        /// Length 76: 82085 + 76 = 82161, where 3423 starts.
        /// </summary>
        public static string StringAt3422() => Cache[3422] ?? DecodeAndCache(3422, 82085, 76);

        public static string StringAt3423() => Cache[3423] ?? DecodeAndCache(3423, 82161, 50);

        /// <summary>
        /// Length 2: 82211 + 2 = 82213 for 3425.
        /// </summary>
        public static string StringAt3424() => Cache[3424] ?? DecodeAndCache(3424, 82211, 2);

        public static string StringAt3425() => Cache[3425] ?? DecodeAndCache(3425, 82213, 6);

        public static string StringAt3426() => Cache[3426] ?? DecodeAndCache(3426, 82219, 36);

        public static string StringAt3427() => Cache[3427] ?? DecodeAndCache(3427, 82255, 29);

        public static string StringAt3428() => Cache[3428] ?? DecodeAndCache(3428, 82284, 8);

        /// <summary>
        /// Length 75: 82292 + 75 = 82367, which is the start of the last entry.
        /// </summary>
        public static string StringAt3429() => Cache[3429] ?? DecodeAndCache(3429, 82292, 75);

        /// <summary>
        /// Entry 3430 closes the chain in this file. 82367 + 72 = 82439, and 82439 − 73239 = 9200
        /// units, which equals the sum of all the lengths passed here.
        /// </summary>
        public static string StringAt3430() => Cache[3430] ?? DecodeAndCache(3430, 82367, 72);
    }
}
