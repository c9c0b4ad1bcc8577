/*
 * Supplies 422 parameterless static text accessors, Text2175 through Text2596. Each one returns
 * the string in its own slot N of the shared Cache when that slot is non-null; otherwise it
 * returns whatever DecodeAndCache gives for slot N, a starting offset and a length. Every accessor
 * passes its own number both as the Cache index and as the first argument, so the slot it reads
 * and the slot it names always agree. The offsets form one unbroken chain from 59363 to 66524:
 * each entry starts exactly where the previous one ends. No accessor calls another, so they can be
 * used in any order.
 */
namespace Localization
{
    internal partial class StringTable
    {
        /// <summary>
        /// The ?? operator reads Cache[2175] once and returns a non-null value as it is, without
        /// calling DecodeAndCache. Only a null slot leads to DecodeAndCache(2175, 59363, 23). Read
        /// as a start and a count, that covers 59363 through 59385, so the next entry begins at
        /// 59386.
        /// </summary>
        public static string Text2175() => Cache[2175] ?? DecodeAndCache(2175, 59363, 23);
        /// <summary>
        /// Offset 59386 is 59363 + 23, the start plus the length of the entry above. The same sum
        /// links every neighbouring pair in this list, so any entry's offset can be checked from
        /// the line before it. Here 59386 + 13 gives 59399, the offset of Text2177.
        /// </summary>
        public static string Text2176() => Cache[2176] ?? DecodeAndCache(2176, 59386, 13);
        public static string Text2177() => Cache[2177] ?? DecodeAndCache(2177, 59399, 39);
        public static string Text2178() => Cache[2178] ?? DecodeAndCache(2178, 59438, 21);
        public static string Text2179() => Cache[2179] ?? DecodeAndCache(2179, 59459, 5);
        /// <summary>
        /// Text2180 asks for 67 units from 59464, and Text2181 asks for 75 from 59531. Since 59464
        /// + 67 = 59531 and 59531 + 75 = 59606, the start of Text2182, even the longer entries
        /// leave no gap and no overlap.
        /// </summary>
        public static string Text2180() => Cache[2180] ?? DecodeAndCache(2180, 59464, 67);
        public static string Text2181() => Cache[2181] ?? DecodeAndCache(2181, 59531, 75);
        public static string Text2182() => Cache[2182] ?? DecodeAndCache(2182, 59606, 10);
        public static string Text2183() => Cache[2183] ?? DecodeAndCache(2183, 59616, 8);
        public static string Text2184() => Cache[2184] ?? DecodeAndCache(2184, 59624, 11);
        public static string Text2185() => Cache[2185] ?? DecodeAndCache(2185, 59635, 7);
        public static string Text2186() => Cache[2186] ?? DecodeAndCache(2186, 59642, 5);
        /// <summary>
        /// The three arguments must stay in step with the method name. The first must equal N, so
        /// that the slot DecodeAndCache is told about is the one just read. The second is the
        /// running offset and the third is the length. For Text2187 that is slot 2187, offset 59647
        /// (59642 + 5 from Text2186) and length 16.
        /// </summary>
        public static string Text2187() => Cache[2187] ?? DecodeAndCache(2187, 59647, 16);
        public static string Text2188() => Cache[2188] ?? DecodeAndCache(2188, 59663, 24);
        public static string Text2189() => Cache[2189] ?? DecodeAndCache(2189, 59687, 33);
        public static string Text2190() => Cache[2190] ?? DecodeAndCache(2190, 59720, 13);
        public static string Text2191() => Cache[2191] ?? DecodeAndCache(2191, 59733, 36);
        public static string Text2192() => Cache[2192] ?? DecodeAndCache(2192, 59769, 19);
        /// <summary>
        /// Text2193 asks for 42 units from 59788, and 59788 + 42 = 59830, which is exactly where
        /// Text2194 starts. The next entry's offset is therefore the first unit that does not
        /// belong to this one.
        /// </summary>
        public static string Text2193() => Cache[2193] ?? DecodeAndCache(2193, 59788, 42);
        public static string Text2194() => Cache[2194] ?? DecodeAndCache(2194, 59830, 8);
        public static string Text2195() => Cache[2195] ?? DecodeAndCache(2195, 59838, 56);
        public static string Text2196() => Cache[2196] ?? DecodeAndCache(2196, 59894, 51);
        public static string Text2197() => Cache[2197] ?? DecodeAndCache(2197, 59945, 9);
        public static string Text2198() => Cache[2198] ?? DecodeAndCache(2198, 59954, 72);
        /// <summary>
        /// Across Text2198, Text2199 and Text2200 the lengths go 72, 76 and then 9, and the offsets
        /// still add up: 59954 + 72 = 60026 and 60026 + 76 = 60102. A length can be anything per
        /// entry; only the running sum ties neighbours together.
        /// </summary>
        public static string Text2199() => Cache[2199] ?? DecodeAndCache(2199, 60026, 76);
        public static string Text2200() => Cache[2200] ?? DecodeAndCache(2200, 60102, 9);
        public static string Text2201() => Cache[2201] ?? DecodeAndCache(2201, 60111, 8);
        public static string Text2202() => Cache[2202] ?? DecodeAndCache(2202, 60119, 75);
        public static string Text2203() => Cache[2203] ?? DecodeAndCache(2203, 60194, 7);
        public static string Text2204() => Cache[2204] ?? DecodeAndCache(2204, 60201, 21);
        public static string Text2205() => Cache[2205] ?? DecodeAndCache(2205, 60222, 16);
        /// <summary>
        /// Once slot 2206 is non-null, a call to Text2206 costs one Cache read and a null test. The
        /// numbers 60238 and 61 are then not used at all, so they only matter while the slot reads
        /// null.
        /// </summary>
        public static string Text2206() => Cache[2206] ?? DecodeAndCache(2206, 60238, 61);
        public static string Text2207() => Cache[2207] ?? DecodeAndCache(2207, 60299, 25);
        public static string Text2208() => Cache[2208] ?? DecodeAndCache(2208, 60324, 6);
        public static string Text2209() => Cache[2209] ?? DecodeAndCache(2209, 60330, 19);
        public static string Text2210() => Cache[2210] ?? DecodeAndCache(2210, 60349, 37);
        /// <summary>
        /// Text2211 is a 3-unit entry at 60386, and a length this small still advances the chain by
        /// exactly 3, giving 60389 for Text2212.
        /// </summary>
        public static string Text2211() => Cache[2211] ?? DecodeAndCache(2211, 60386, 3);
        public static string Text2212() => Cache[2212] ?? DecodeAndCache(2212, 60389, 17);
        public static string Text2213() => Cache[2213] ?? DecodeAndCache(2213, 60406, 15);
        public static string Text2214() => Cache[2214] ?? DecodeAndCache(2214, 60421, 18);
        public static string Text2215() => Cache[2215] ?? DecodeAndCache(2215, 60439, 13);
        /// <summary>
        /// Text2216 through Text2220 carry the lengths 4, 7, 7, 7 and 7, so their offsets climb
        /// 60452, 60456, 60463, 60470 and 60477, with 60484 next for Text2221. Equal lengths give
        /// equal steps, but each entry still spells out its own offset.
        /// </summary>
        public static string Text2216() => Cache[2216] ?? DecodeAndCache(2216, 60452, 4);
        public static string Text2217() => Cache[2217] ?? DecodeAndCache(2217, 60456, 7);
        public static string Text2218() => Cache[2218] ?? DecodeAndCache(2218, 60463, 7);
        public static string Text2219() => Cache[2219] ?? DecodeAndCache(2219, 60470, 7);
        public static string Text2220() => Cache[2220] ?? DecodeAndCache(2220, 60477, 7);
        /// <summary>
        /// Text2221 asks for 2 units at 60484. Nothing after the call replaces its result, so if
        /// DecodeAndCache returns null, Text2221 returns null as well.
        /// </summary>
        public static string Text2221() => Cache[2221] ?? DecodeAndCache(2221, 60484, 2);
        public static string Text2222() => Cache[2222] ?? DecodeAndCache(2222, 60486, 4);
        public static string Text2223() => Cache[2223] ?? DecodeAndCache(2223, 60490, 8);
        public static string Text2224() => Cache[2224] ?? DecodeAndCache(2224, 60498, 10);
        public static string Text2225() => Cache[2225] ?? DecodeAndCache(2225, 60508, 4);
        /// <summary>
        /// Together, Text2226 (26 units) and Text2227 (48 units) cover 74 units: 60512 + 26 =
        /// 60538, and 60538 + 48 = 60586, where Text2228 begins.
        /// </summary>
        public static string Text2226() => Cache[2226] ?? DecodeAndCache(2226, 60512, 26);
        public static string Text2227() => Cache[2227] ?? DecodeAndCache(2227, 60538, 48);
        public static string Text2228() => Cache[2228] ?? DecodeAndCache(2228, 60586, 10);
        public static string Text2229() => Cache[2229] ?? DecodeAndCache(2229, 60596, 15);
        public static string Text2230() => Cache[2230] ?? DecodeAndCache(2230, 60611, 12);
        public static string Text2231() => Cache[2231] ?? DecodeAndCache(2231, 60623, 8);
        public static string Text2232() => Cache[2232] ?? DecodeAndCache(2232, 60631, 12);
        public static string Text2233() => Cache[2233] ?? DecodeAndCache(2233, 60643, 9);
        public static string Text2234() => Cache[2234] ?? DecodeAndCache(2234, 60652, 4);
        public static string Text2235() => Cache[2235] ?? DecodeAndCache(2235, 60656, 7);
        public static string Text2236() => Cache[2236] ?? DecodeAndCache(2236, 60663, 10);
        /// <summary>
        /// Text2237 asks for 2 units at 60673. Text2238 therefore starts at 60675 and asks for 20,
        /// which puts Text2239 at 60695.
        /// </summary>
        public static string Text2237() => Cache[2237] ?? DecodeAndCache(2237, 60673, 2);
        public static string Text2238() => Cache[2238] ?? DecodeAndCache(2238, 60675, 20);
        public static string Text2239() => Cache[2239] ?? DecodeAndCache(2239, 60695, 17);
        public static string Text2240() => Cache[2240] ?? DecodeAndCache(2240, 60712, 37);
        /// <summary>
        /// Text2241 has the smallest length used here, 1, so it covers the single offset 60749, and
        /// Text2242 starts right after it at 60750. The same length of 1 recurs at Text2243,
        /// Text2276 and Text2374.
        /// </summary>
        public static string Text2241() => Cache[2241] ?? DecodeAndCache(2241, 60749, 1);
        public static string Text2242() => Cache[2242] ?? DecodeAndCache(2242, 60750, 5);
        public static string Text2243() => Cache[2243] ?? DecodeAndCache(2243, 60755, 1);
        public static string Text2244() => Cache[2244] ?? DecodeAndCache(2244, 60756, 4);
        public static string Text2245() => Cache[2245] ?? DecodeAndCache(2245, 60760, 6);
        public static string Text2246() => Cache[2246] ?? DecodeAndCache(2246, 60766, 7);
        public static string Text2247() => Cache[2247] ?? DecodeAndCache(2247, 60773, 13);
        public static string Text2248() => Cache[2248] ?? DecodeAndCache(2248, 60786, 3);
        /// <summary>
        /// Text2249 asks for 34 units from 60789, so 60789 + 34 = 60823 is where Text2250 starts.
        /// Text2250 then adds 20 to reach 60843.
        /// </summary>
        public static string Text2249() => Cache[2249] ?? DecodeAndCache(2249, 60789, 34);
        public static string Text2250() => Cache[2250] ?? DecodeAndCache(2250, 60823, 20);
        public static string Text2251() => Cache[2251] ?? DecodeAndCache(2251, 60843, 35);
        public static string Text2252() => Cache[2252] ?? DecodeAndCache(2252, 60878, 18);
        public static string Text2253() => Cache[2253] ?? DecodeAndCache(2253, 60896, 12);
        public static string Text2254() => Cache[2254] ?? DecodeAndCache(2254, 60908, 12);
        public static string Text2255() => Cache[2255] ?? DecodeAndCache(2255, 60920, 12);
        /// <summary>
        /// Text2253 through Text2256 each ask for 12 units, so their offsets rise in steps of 12:
        /// 60896, 60908, 60920 and 60932. Text2257 then starts at 60944.
        /// </summary>
        public static string Text2256() => Cache[2256] ?? DecodeAndCache(2256, 60932, 12);
        public static string Text2257() => Cache[2257] ?? DecodeAndCache(2257, 60944, 3);
        public static string Text2258() => Cache[2258] ?? DecodeAndCache(2258, 60947, 12);
        public static string Text2259() => Cache[2259] ?? DecodeAndCache(2259, 60959, 10);
        public static string Text2260() => Cache[2260] ?? DecodeAndCache(2260, 60969, 12);
        public static string Text2261() => Cache[2261] ?? DecodeAndCache(2261, 60981, 12);
        /// <summary>
        /// The accessors keep no state of their own; the only shared state is Cache. Each method
        /// here reads the slot numbered after it, so no two of these accessors read the same slot.
        /// </summary>
        public static string Text2262() => Cache[2262] ?? DecodeAndCache(2262, 60993, 3);
        public static string Text2263() => Cache[2263] ?? DecodeAndCache(2263, 60996, 5);
        public static string Text2264() => Cache[2264] ?? DecodeAndCache(2264, 61001, 38);
        public static string Text2265() => Cache[2265] ?? DecodeAndCache(2265, 61039, 5);
        public static string Text2266() => Cache[2266] ?? DecodeAndCache(2266, 61044, 44);
        public static string Text2267() => Cache[2267] ?? DecodeAndCache(2267, 61088, 5);
        public static string Text2268() => Cache[2268] ?? DecodeAndCache(2268, 61093, 6);
        public static string Text2269() => Cache[2269] ?? DecodeAndCache(2269, 61099, 4);
        public static string Text2270() => Cache[2270] ?? DecodeAndCache(2270, 61103, 3);
        public static string Text2271() => Cache[2271] ?? DecodeAndCache(2271, 61106, 6);
        public static string Text2272() => Cache[2272] ?? DecodeAndCache(2272, 61112, 5);
        public static string Text2273() => Cache[2273] ?? DecodeAndCache(2273, 61117, 7);
        public static string Text2274() => Cache[2274] ?? DecodeAndCache(2274, 61124, 8);
        public static string Text2275() => Cache[2275] ?? DecodeAndCache(2275, 61132, 8);
        /// <summary>
        /// Text2276 and Text2277 ask for 1 and 2 units from 60140 and 61141, which puts Text2278 at
        /// 61143. The chain does not skip a unit even for one-unit entries.
        /// </summary>
        public static string Text2276() => Cache[2276] ?? DecodeAndCache(2276, 61140, 1);
        public static string Text2277() => Cache[2277] ?? DecodeAndCache(2277, 61141, 2);
        public static string Text2278() => Cache[2278] ?? DecodeAndCache(2278, 61143, 20);
        public static string Text2279() => Cache[2279] ?? DecodeAndCache(2279, 61163, 11);
        public static string Text2280() => Cache[2280] ?? DecodeAndCache(2280, 61174, 8);
        /// <summary>
        /// Text2281 asks for 119 units from 61182, covering 61182 through 61300. Text2282 therefore
        /// starts at 61182 + 119 = 61301.
        /// </summary>
        public static string Text2281() => Cache[2281] ?? DecodeAndCache(2281, 61182, 119);
        /// <summary>
        /// Text2282 has the largest length in this list, 154 units from 61301, so Text2283 starts
        /// at 61301 + 154 = 61455. Keeping the chain after changing a length means moving every
        /// later offset by the same difference. For example, a length of 150 here would put
        /// Text2283 at 61451.
        /// </summary>
        public static string Text2282() => Cache[2282] ?? DecodeAndCache(2282, 61301, 154);
        public static string Text2283() => Cache[2283] ?? DecodeAndCache(2283, 61455, 13);
        public static string Text2284() => Cache[2284] ?? DecodeAndCache(2284, 61468, 4);
        public static string Text2285() => Cache[2285] ?? DecodeAndCache(2285, 61472, 15);
        public static string Text2286() => Cache[2286] ?? DecodeAndCache(2286, 61487, 19);
        /// <summary>
        /// Text2287 takes 77 units from 61506 and Text2288 takes 47 from 61583, because 61506 + 77
        /// = 61583. Then 61583 + 47 = 61630 gives Text2289.
        /// </summary>
        public static string Text2287() => Cache[2287] ?? DecodeAndCache(2287, 61506, 77);
        public static string Text2288() => Cache[2288] ?? DecodeAndCache(2288, 61583, 47);
        public static string Text2289() => Cache[2289] ?? DecodeAndCache(2289, 61630, 42);
        public static string Text2290() => Cache[2290] ?? DecodeAndCache(2290, 61672, 32);
        public static string Text2291() => Cache[2291] ?? DecodeAndCache(2291, 61704, 25);
        public static string Text2292() => Cache[2292] ?? DecodeAndCache(2292, 61729, 23);
        public static string Text2293() => Cache[2293] ?? DecodeAndCache(2293, 61752, 12);
        public static string Text2294() => Cache[2294] ?? DecodeAndCache(2294, 61764, 29);
        public static string Text2295() => Cache[2295] ?? DecodeAndCache(2295, 61793, 39);
        public static string Text2296() => Cache[2296] ?? DecodeAndCache(2296, 61832, 16);
        public static string Text2297() => Cache[2297] ?? DecodeAndCache(2297, 61848, 7);
        public static string Text2298() => Cache[2298] ?? DecodeAndCache(2298, 61855, 18);
        public static string Text2299() => Cache[2299] ?? DecodeAndCache(2299, 61873, 45);
        public static string Text2300() => Cache[2300] ?? DecodeAndCache(2300, 61918, 16);
        public static string Text2301() => Cache[2301] ?? DecodeAndCache(2301, 61934, 11);
        public static string Text2302() => Cache[2302] ?? DecodeAndCache(2302, 61945, 17);
        /// <summary>
        /// Text2303 is a 2-unit entry at 61962, so Text2304 begins at 61964 and its 11 units bring
        /// Text2305 to 61975.
        /// </summary>
        public static string Text2303() => Cache[2303] ?? DecodeAndCache(2303, 61962, 2);
        public static string Text2304() => Cache[2304] ?? DecodeAndCache(2304, 61964, 11);
        public static string Text2305() => Cache[2305] ?? DecodeAndCache(2305, 61975, 5);
        public static string Text2306() => Cache[2306] ?? DecodeAndCache(2306, 61980, 9);
        public static string Text2307() => Cache[2307] ?? DecodeAndCache(2307, 61989, 6);
        public static string Text2308() => Cache[2308] ?? DecodeAndCache(2308, 61995, 5);
        public static string Text2309() => Cache[2309] ?? DecodeAndCache(2309, 62000, 11);
        public static string Text2310() => Cache[2310] ?? DecodeAndCache(2310, 62011, 16);
        public static string Text2311() => Cache[2311] ?? DecodeAndCache(2311, 62027, 4);
        public static string Text2312() => Cache[2312] ?? DecodeAndCache(2312, 62031, 9);
        public static string Text2313() => Cache[2313] ?? DecodeAndCache(2313, 62040, 17);
        /// <summary>
        /// Text2314 asks for 61 units from 62057, so Text2315 starts at 62118. Text2315 and
        /// Text2316 each take 19 units, reaching 62137 and then 62156.
        /// </summary>
        public static string Text2314() => Cache[2314] ?? DecodeAndCache(2314, 62057, 61);
        public static string Text2315() => Cache[2315] ?? DecodeAndCache(2315, 62118, 19);
        public static string Text2316() => Cache[2316] ?? DecodeAndCache(2316, 62137, 19);
        public static string Text2317() => Cache[2317] ?? DecodeAndCache(2317, 62156, 69);
        public static string Text2318() => Cache[2318] ?? DecodeAndCache(2318, 62225, 6);
        public static string Text2319() => Cache[2319] ?? DecodeAndCache(2319, 62231, 4);
        public static string Text2320() => Cache[2320] ?? DecodeAndCache(2320, 62235, 17);
        /// <summary>
        /// Text2321 (59 units) and Text2323 (61 units) sit on either side of Text2322 (19 units).
        /// The chain runs 62252 + 59 = 62311, then 62311 + 19 = 62330, then 62330 + 61 = 62391.
        /// </summary>
        public static string Text2321() => Cache[2321] ?? DecodeAndCache(2321, 62252, 59);
        public static string Text2322() => Cache[2322] ?? DecodeAndCache(2322, 62311, 19);
        public static string Text2323() => Cache[2323] ?? DecodeAndCache(2323, 62330, 61);
        public static string Text2324() => Cache[2324] ?? DecodeAndCache(2324, 62391, 43);
        public static string Text2325() => Cache[2325] ?? DecodeAndCache(2325, 62434, 10);
        public static string Text2326() => Cache[2326] ?? DecodeAndCache(2326, 62444, 13);
        public static string Text2327() => Cache[2327] ?? DecodeAndCache(2327, 62457, 14);
        public static string Text2328() => Cache[2328] ?? DecodeAndCache(2328, 62471, 18);
        public static string Text2329() => Cache[2329] ?? DecodeAndCache(2329, 62489, 24);
        public static string Text2330() => Cache[2330] ?? DecodeAndCache(2330, 62513, 68);
        public static string Text2331() => Cache[2331] ?? DecodeAndCache(2331, 62581, 4);
        public static string Text2332() => Cache[2332] ?? DecodeAndCache(2332, 62585, 49);
        /// <summary>
        /// Text2333 asks for 99 units from 62634. It is one of only three lengths here above 90,
        /// along with 119 and 154, and it ends just before 62733, where Text2334 starts.
        /// </summary>
        public static string Text2333() => Cache[2333] ?? DecodeAndCache(2333, 62634, 99);
        public static string Text2334() => Cache[2334] ?? DecodeAndCache(2334, 62733, 27);
        public static string Text2335() => Cache[2335] ?? DecodeAndCache(2335, 62760, 6);
        public static string Text2336() => Cache[2336] ?? DecodeAndCache(2336, 62766, 15);
        public static string Text2337() => Cache[2337] ?? DecodeAndCache(2337, 62781, 21);
        public static string Text2338() => Cache[2338] ?? DecodeAndCache(2338, 62802, 21);
        public static string Text2339() => Cache[2339] ?? DecodeAndCache(2339, 62823, 17);
        /// <summary>
        /// Text2340 asks for 46 units from 62840, so Text2341 starts at 62886 and its 10 units lead
        /// to 62896 for Text2342.
        /// </summary>
        public static string Text2340() => Cache[2340] ?? DecodeAndCache(2340, 62840, 46);
        public static string Text2341() => Cache[2341] ?? DecodeAndCache(2341, 62886, 10);
        public static string Text2342() => Cache[2342] ?? DecodeAndCache(2342, 62896, 12);
        public static string Text2343() => Cache[2343] ?? DecodeAndCache(2343, 62908, 4);
        public static string Text2344() => Cache[2344] ?? DecodeAndCache(2344, 62912, 9);
        public static string Text2345() => Cache[2345] ?? DecodeAndCache(2345, 62921, 14);
        public static string Text2346() => Cache[2346] ?? DecodeAndCache(2346, 62935, 4);
        public static string Text2347() => Cache[2347] ?? DecodeAndCache(2347, 62939, 16);
        public static string Text2348() => Cache[2348] ?? DecodeAndCache(2348, 62955, 4);
        public static string Text2349() => Cache[2349] ?? DecodeAndCache(2349, 62959, 12);
        public static string Text2350() => Cache[2350] ?? DecodeAndCache(2350, 62971, 5);
        public static string Text2351() => Cache[2351] ?? DecodeAndCache(2351, 62976, 16);
        public static string Text2352() => Cache[2352] ?? DecodeAndCache(2352, 62992, 16);
        public static string Text2353() => Cache[2353] ?? DecodeAndCache(2353, 63008, 13);
        /// <summary>
        /// The null test and the call in the ?? expression are not one step. Two threads that both
        /// read null from slot 2354 would therefore both call DecodeAndCache(2354, 63021, 14) with
        /// the same arguments.
        /// </summary>
        public static string Text2354() => Cache[2354] ?? DecodeAndCache(2354, 63021, 14);
        public static string Text2355() => Cache[2355] ?? DecodeAndCache(2355, 63035, 17);
        public static string Text2356() => Cache[2356] ?? DecodeAndCache(2356, 63052, 25);
        public static string Text2357() => Cache[2357] ?? DecodeAndCache(2357, 63077, 16);
        public static string Text2358() => Cache[2358] ?? DecodeAndCache(2358, 63093, 13);
        public static string Text2359() => Cache[2359] ?? DecodeAndCache(2359, 63106, 19);
        public static string Text2360() => Cache[2360] ?? DecodeAndCache(2360, 63125, 11);
        public static string Text2361() => Cache[2361] ?? DecodeAndCache(2361, 63136, 14);
        public static string Text2362() => Cache[2362] ?? DecodeAndCache(2362, 63150, 20);
        public static string Text2363() => Cache[2363] ?? DecodeAndCache(2363, 63170, 26);
        public static string Text2364() => Cache[2364] ?? DecodeAndCache(2364, 63196, 21);
        public static string Text2365() => Cache[2365] ?? DecodeAndCache(2365, 63217, 15);
        public static string Text2366() => Cache[2366] ?? DecodeAndCache(2366, 63232, 3);
        public static string Text2367() => Cache[2367] ?? DecodeAndCache(2367, 63235, 15);
        public static string Text2368() => Cache[2368] ?? DecodeAndCache(2368, 63250, 11);
        public static string Text2369() => Cache[2369] ?? DecodeAndCache(2369, 63261, 19);
        public static string Text2370() => Cache[2370] ?? DecodeAndCache(2370, 63280, 20);
        public static string Text2371() => Cache[2371] ?? DecodeAndCache(2371, 63300, 2);
        public static string Text2372() => Cache[2372] ?? DecodeAndCache(2372, 63302, 20);
        public static string Text2373() => Cache[2373] ?? DecodeAndCache(2373, 63322, 24);
        /// <summary>
        /// Text2374 is the last one-unit entry in the list, at offset 63346, so Text2375 begins at
        /// 63347.
        /// </summary>
        public static string Text2374() => Cache[2374] ?? DecodeAndCache(2374, 63346, 1);
        public static string Text2375() => Cache[2375] ?? DecodeAndCache(2375, 63347, 19);
        public static string Text2376() => Cache[2376] ?? DecodeAndCache(2376, 63366, 7);
        public static string Text2377() => Cache[2377] ?? DecodeAndCache(2377, 63373, 15);
        public static string Text2378() => Cache[2378] ?? DecodeAndCache(2378, 63388, 12);
        public static string Text2379() => Cache[2379] ?? DecodeAndCache(2379, 63400, 15);
        public static string Text2380() => Cache[2380] ?? DecodeAndCache(2380, 63415, 12);
        public static string Text2381() => Cache[2381] ?? DecodeAndCache(2381, 63427, 21);
        public static string Text2382() => Cache[2382] ?? DecodeAndCache(2382, 63448, 16);
        /// <summary>
        /// Text2383 asks for 2 units at 63464, so Text2384 begins at 63466 and its 14 units bring
        /// Text2385 to 63480.
        /// </summary>
        public static string Text2383() => Cache[2383] ?? DecodeAndCache(2383, 63464, 2);
        public static string Text2384() => Cache[2384] ?? DecodeAndCache(2384, 63466, 14);
        public static string Text2385() => Cache[2385] ?? DecodeAndCache(2385, 63480, 22);
        public static string Text2386() => Cache[2386] ?? DecodeAndCache(2386, 63502, 10);
        public static string Text2387() => Cache[2387] ?? DecodeAndCache(2387, 63512, 14);
        public static string Text2388() => Cache[2388] ?? DecodeAndCache(2388, 63526, 14);
        public static string Text2389() => Cache[2389] ?? DecodeAndCache(2389, 63540, 19);
        public static string Text2390() => Cache[2390] ?? DecodeAndCache(2390, 63559, 7);
        public static string Text2391() => Cache[2391] ?? DecodeAndCache(2391, 63566, 23);
        public static string Text2392() => Cache[2392] ?? DecodeAndCache(2392, 63589, 6);
        public static string Text2393() => Cache[2393] ?? DecodeAndCache(2393, 63595, 9);
        public static string Text2394() => Cache[2394] ?? DecodeAndCache(2394, 63604, 14);
        /// <summary>
        /// Text2395 takes 3 units at 63618, so Text2396 starts at 63621 and its 23 units lead to
        /// 63644.
        /// </summary>
        public static string Text2395() => Cache[2395] ?? DecodeAndCache(2395, 63618, 3);
        public static string Text2396() => Cache[2396] ?? DecodeAndCache(2396, 63621, 23);
        public static string Text2397() => Cache[2397] ?? DecodeAndCache(2397, 63644, 11);
        public static string Text2398() => Cache[2398] ?? DecodeAndCache(2398, 63655, 9);
        public static string Text2399() => Cache[2399] ?? DecodeAndCache(2399, 63664, 10);
        public static string Text2400() => Cache[2400] ?? DecodeAndCache(2400, 63674, 9);
        public static string Text2401() => Cache[2401] ?? DecodeAndCache(2401, 63683, 12);
        public static string Text2402() => Cache[2402] ?? DecodeAndCache(2402, 63695, 6);
        public static string Text2403() => Cache[2403] ?? DecodeAndCache(2403, 63701, 25);
        public static string Text2404() => Cache[2404] ?? DecodeAndCache(2404, 63726, 24);
        public static string Text2405() => Cache[2405] ?? DecodeAndCache(2405, 63750, 13);
        public static string Text2406() => Cache[2406] ?? DecodeAndCache(2406, 63763, 13);
        public static string Text2407() => Cache[2407] ?? DecodeAndCache(2407, 63776, 19);
        public static string Text2408() => Cache[2408] ?? DecodeAndCache(2408, 63795, 7);
        public static string Text2409() => Cache[2409] ?? DecodeAndCache(2409, 63802, 18);
        public static string Text2410() => Cache[2410] ?? DecodeAndCache(2410, 63820, 18);
        public static string Text2411() => Cache[2411] ?? DecodeAndCache(2411, 63838, 23);
        public static string Text2412() => Cache[2412] ?? DecodeAndCache(2412, 63861, 19);
        public static string Text2413() => Cache[2413] ?? DecodeAndCache(2413, 63880, 22);
        public static string Text2414() => Cache[2414] ?? DecodeAndCache(2414, 63902, 17);
        public static string Text2415() => Cache[2415] ?? DecodeAndCache(2415, 63919, 14);
        /// <summary>
        /// Text2416 is another 3-unit entry, at 63933, so Text2417 starts at 63936.
        /// </summary>
        public static string Text2416() => Cache[2416] ?? DecodeAndCache(2416, 63933, 3);
        public static string Text2417() => Cache[2417] ?? DecodeAndCache(2417, 63936, 12);
        public static string Text2418() => Cache[2418] ?? DecodeAndCache(2418, 63948, 20);
        public static string Text2419() => Cache[2419] ?? DecodeAndCache(2419, 63968, 21);
        public static string Text2420() => Cache[2420] ?? DecodeAndCache(2420, 63989, 24);
        public static string Text2421() => Cache[2421] ?? DecodeAndCache(2421, 64013, 11);
        public static string Text2422() => Cache[2422] ?? DecodeAndCache(2422, 64024, 6);
        public static string Text2423() => Cache[2423] ?? DecodeAndCache(2423, 64030, 20);
        public static string Text2424() => Cache[2424] ?? DecodeAndCache(2424, 64050, 5);
        public static string Text2425() => Cache[2425] ?? DecodeAndCache(2425, 64055, 13);
        public static string Text2426() => Cache[2426] ?? DecodeAndCache(2426, 64068, 22);
        public static string Text2427() => Cache[2427] ?? DecodeAndCache(2427, 64090, 17);
        public static string Text2428() => Cache[2428] ?? DecodeAndCache(2428, 64107, 15);
        public static string Text2429() => Cache[2429] ?? DecodeAndCache(2429, 64122, 26);
        /// <summary>
        /// Text2430 takes 3 units at 64148 and Text2431 starts at 64151. For these short entries
        /// the offset steps are as small as the lengths.
        /// </summary>
        public static string Text2430() => Cache[2430] ?? DecodeAndCache(2430, 64148, 3);
        public static string Text2431() => Cache[2431] ?? DecodeAndCache(2431, 64151, 15);
        public static string Text2432() => Cache[2432] ?? DecodeAndCache(2432, 64166, 14);
        public static string Text2433() => Cache[2433] ?? DecodeAndCache(2433, 64180, 14);
        public static string Text2434() => Cache[2434] ?? DecodeAndCache(2434, 64194, 15);
        public static string Text2435() => Cache[2435] ?? DecodeAndCache(2435, 64209, 10);
        public static string Text2436() => Cache[2436] ?? DecodeAndCache(2436, 64219, 14);
        public static string Text2437() => Cache[2437] ?? DecodeAndCache(2437, 64233, 9);
        public static string Text2438() => Cache[2438] ?? DecodeAndCache(2438, 64242, 7);
        public static string Text2439() => Cache[2439] ?? DecodeAndCache(2439, 64249, 11);
        public static string Text2440() => Cache[2440] ?? DecodeAndCache(2440, 64260, 11);
        public static string Text2441() => Cache[2441] ?? DecodeAndCache(2441, 64271, 14);
        public static string Text2442() => Cache[2442] ?? DecodeAndCache(2442, 64285, 10);
        public static string Text2443() => Cache[2443] ?? DecodeAndCache(2443, 64295, 11);
        public static string Text2444() => Cache[2444] ?? DecodeAndCache(2444, 64306, 11);
        public static string Text2445() => Cache[2445] ?? DecodeAndCache(2445, 64317, 13);
        public static string Text2446() => Cache[2446] ?? DecodeAndCache(2446, 64330, 12);
        public static string Text2447() => Cache[2447] ?? DecodeAndCache(2447, 64342, 12);
        public static string Text2448() => Cache[2448] ?? DecodeAndCache(2448, 64354, 12);
        public static string Text2449() => Cache[2449] ?? DecodeAndCache(2449, 64366, 14);
        public static string Text2450() => Cache[2450] ?? DecodeAndCache(2450, 64380, 13);
        public static string Text2451() => Cache[2451] ?? DecodeAndCache(2451, 64393, 14);
        /// <summary>
        /// Text2452 asks for 20 units from 64407, giving 64427 for Text2453. Text2453 and Text2454
        /// then each take 19, reaching 64446 and 64465.
        /// </summary>
        public static string Text2452() => Cache[2452] ?? DecodeAndCache(2452, 64407, 20);
        public static string Text2453() => Cache[2453] ?? DecodeAndCache(2453, 64427, 19);
        public static string Text2454() => Cache[2454] ?? DecodeAndCache(2454, 64446, 19);
        public static string Text2455() => Cache[2455] ?? DecodeAndCache(2455, 64465, 15);
        public static string Text2456() => Cache[2456] ?? DecodeAndCache(2456, 64480, 11);
        public static string Text2457() => Cache[2457] ?? DecodeAndCache(2457, 64491, 12);
        public static string Text2458() => Cache[2458] ?? DecodeAndCache(2458, 64503, 15);
        public static string Text2459() => Cache[2459] ?? DecodeAndCache(2459, 64518, 15);
        public static string Text2460() => Cache[2460] ?? DecodeAndCache(2460, 64533, 13);
        public static string Text2461() => Cache[2461] ?? DecodeAndCache(2461, 64546, 12);
        public static string Text2462() => Cache[2462] ?? DecodeAndCache(2462, 64558, 16);
        public static string Text2463() => Cache[2463] ?? DecodeAndCache(2463, 64574, 14);
        public static string Text2464() => Cache[2464] ?? DecodeAndCache(2464, 64588, 10);
        public static string Text2465() => Cache[2465] ?? DecodeAndCache(2465, 64598, 16);
        public static string Text2466() => Cache[2466] ?? DecodeAndCache(2466, 64614, 16);
        public static string Text2467() => Cache[2467] ?? DecodeAndCache(2467, 64630, 18);
        public static string Text2468() => Cache[2468] ?? DecodeAndCache(2468, 64648, 6);
        public static string Text2469() => Cache[2469] ?? DecodeAndCache(2469, 64654, 14);
        public static string Text2470() => Cache[2470] ?? DecodeAndCache(2470, 64668, 14);
        public static string Text2471() => Cache[2471] ?? DecodeAndCache(2471, 64682, 9);
        public static string Text2472() => Cache[2472] ?? DecodeAndCache(2472, 64691, 10);
        public static string Text2473() => Cache[2473] ?? DecodeAndCache(2473, 64701, 10);
        /// <summary>
        /// Text2474 and Text2475 each ask for 6 units, from 64711 and 64717, so Text2476 starts at
        /// 64723.
        /// </summary>
        public static string Text2474() => Cache[2474] ?? DecodeAndCache(2474, 64711, 6);
        public static string Text2475() => Cache[2475] ?? DecodeAndCache(2475, 64717, 6);
        public static string Text2476() => Cache[2476] ?? DecodeAndCache(2476, 64723, 19);
        public static string Text2477() => Cache[2477] ?? DecodeAndCache(2477, 64742, 24);
        public static string Text2478() => Cache[2478] ?? DecodeAndCache(2478, 64766, 22);
        public static string Text2479() => Cache[2479] ?? DecodeAndCache(2479, 64788, 26);
        public static string Text2480() => Cache[2480] ?? DecodeAndCache(2480, 64814, 20);
        public static string Text2481() => Cache[2481] ?? DecodeAndCache(2481, 64834, 14);
        public static string Text2482() => Cache[2482] ?? DecodeAndCache(2482, 64848, 25);
        public static string Text2483() => Cache[2483] ?? DecodeAndCache(2483, 64873, 17);
        public static string Text2484() => Cache[2484] ?? DecodeAndCache(2484, 64890, 21);
        public static string Text2485() => Cache[2485] ?? DecodeAndCache(2485, 64911, 9);
        public static string Text2486() => Cache[2486] ?? DecodeAndCache(2486, 64920, 18);
        public static string Text2487() => Cache[2487] ?? DecodeAndCache(2487, 64938, 14);
        public static string Text2488() => Cache[2488] ?? DecodeAndCache(2488, 64952, 13);
        public static string Text2489() => Cache[2489] ?? DecodeAndCache(2489, 64965, 11);
        public static string Text2490() => Cache[2490] ?? DecodeAndCache(2490, 64976, 13);
        public static string Text2491() => Cache[2491] ?? DecodeAndCache(2491, 64989, 21);
        /// <summary>
        /// Text2492 asks for 22 units from 65010, so Text2493 starts at 65032. Text2493 adds 17 to
        /// reach 65049.
        /// </summary>
        public static string Text2492() => Cache[2492] ?? DecodeAndCache(2492, 65010, 22);
        public static string Text2493() => Cache[2493] ?? DecodeAndCache(2493, 65032, 17);
        public static string Text2494() => Cache[2494] ?? DecodeAndCache(2494, 65049, 18);
        public static string Text2495() => Cache[2495] ?? DecodeAndCache(2495, 65067, 15);
        public static string Text2496() => Cache[2496] ?? DecodeAndCache(2496, 65082, 12);
        public static string Text2497() => Cache[2497] ?? DecodeAndCache(2497, 65094, 15);
        public static string Text2498() => Cache[2498] ?? DecodeAndCache(2498, 65109, 10);
        public static string Text2499() => Cache[2499] ?? DecodeAndCache(2499, 65119, 7);
        public static string Text2500() => Cache[2500] ?? DecodeAndCache(2500, 65126, 14);
        public static string Text2501() => Cache[2501] ?? DecodeAndCache(2501, 65140, 16);
        public static string Text2502() => Cache[2502] ?? DecodeAndCache(2502, 65156, 14);
        public static string Text2503() => Cache[2503] ?? DecodeAndCache(2503, 65170, 7);
        public static string Text2504() => Cache[2504] ?? DecodeAndCache(2504, 65177, 10);
        public static string Text2505() => Cache[2505] ?? DecodeAndCache(2505, 65187, 15);
        public static string Text2506() => Cache[2506] ?? DecodeAndCache(2506, 65202, 15);
        public static string Text2507() => Cache[2507] ?? DecodeAndCache(2507, 65217, 14);
        public static string Text2508() => Cache[2508] ?? DecodeAndCache(2508, 65231, 20);
        public static string Text2509() => Cache[2509] ?? DecodeAndCache(2509, 65251, 20);
        public static string Text2510() => Cache[2510] ?? DecodeAndCache(2510, 65271, 21);
        public static string Text2511() => Cache[2511] ?? DecodeAndCache(2511, 65292, 19);
        public static string Text2512() => Cache[2512] ?? DecodeAndCache(2512, 65311, 21);
        /// <summary>
        /// Text2513 asks for 33 units from 65332, so Text2514 starts at 65365. Text2514 adds 15 to
        /// reach 65380.
        /// </summary>
        public static string Text2513() => Cache[2513] ?? DecodeAndCache(2513, 65332, 33);
        public static string Text2514() => Cache[2514] ?? DecodeAndCache(2514, 65365, 15);
        public static string Text2515() => Cache[2515] ?? DecodeAndCache(2515, 65380, 8);
        public static string Text2516() => Cache[2516] ?? DecodeAndCache(2516, 65388, 9);
        public static string Text2517() => Cache[2517] ?? DecodeAndCache(2517, 65397, 4);
        public static string Text2518() => Cache[2518] ?? DecodeAndCache(2518, 65401, 25);
        public static string Text2519() => Cache[2519] ?? DecodeAndCache(2519, 65426, 4);
        public static string Text2520() => Cache[2520] ?? DecodeAndCache(2520, 65430, 16);
        public static string Text2521() => Cache[2521] ?? DecodeAndCache(2521, 65446, 15);
        public static string Text2522() => Cache[2522] ?? DecodeAndCache(2522, 65461, 23);
        public static string Text2523() => Cache[2523] ?? DecodeAndCache(2523, 65484, 11);
        public static string Text2524() => Cache[2524] ?? DecodeAndCache(2524, 65495, 22);
        public static string Text2525() => Cache[2525] ?? DecodeAndCache(2525, 65517, 12);
        /// <summary>
        /// Text2526 asks for 22 units from 65529, which is 65517 + 12 from Text2525, and Text2527
        /// starts at 65551.
        /// </summary>
        public static string Text2526() => Cache[2526] ?? DecodeAndCache(2526, 65529, 22);
        public static string Text2527() => Cache[2527] ?? DecodeAndCache(2527, 65551, 19);
        public static string Text2528() => Cache[2528] ?? DecodeAndCache(2528, 65570, 23);
        public static string Text2529() => Cache[2529] ?? DecodeAndCache(2529, 65593, 16);
        public static string Text2530() => Cache[2530] ?? DecodeAndCache(2530, 65609, 25);
        public static string Text2531() => Cache[2531] ?? DecodeAndCache(2531, 65634, 9);
        public static string Text2532() => Cache[2532] ?? DecodeAndCache(2532, 65643, 21);
        public static string Text2533() => Cache[2533] ?? DecodeAndCache(2533, 65664, 22);
        public static string Text2534() => Cache[2534] ?? DecodeAndCache(2534, 65686, 11);
        public static string Text2535() => Cache[2535] ?? DecodeAndCache(2535, 65697, 16);
        public static string Text2536() => Cache[2536] ?? DecodeAndCache(2536, 65713, 7);
        public static string Text2537() => Cache[2537] ?? DecodeAndCache(2537, 65720, 4);
        public static string Text2538() => Cache[2538] ?? DecodeAndCache(2538, 65724, 9);
        public static string Text2539() => Cache[2539] ?? DecodeAndCache(2539, 65733, 12);
        public static string Text2540() => Cache[2540] ?? DecodeAndCache(2540, 65745, 12);
        public static string Text2541() => Cache[2541] ?? DecodeAndCache(2541, 65757, 13);
        /// <summary>
        /// Text2542 is a 2-unit entry at 65770, so Text2543 starts at 65772.
        /// </summary>
        public static string Text2542() => Cache[2542] ?? DecodeAndCache(2542, 65770, 2);
        public static string Text2543() => Cache[2543] ?? DecodeAndCache(2543, 65772, 9);
        public static string Text2544() => Cache[2544] ?? DecodeAndCache(2544, 65781, 14);
        public static string Text2545() => Cache[2545] ?? DecodeAndCache(2545, 65795, 14);
        public static string Text2546() => Cache[2546] ?? DecodeAndCache(2546, 65809, 8);
        public static string Text2547() => Cache[2547] ?? DecodeAndCache(2547, 65817, 24);
        public static string Text2548() => Cache[2548] ?? DecodeAndCache(2548, 65841, 16);
        public static string Text2549() => Cache[2549] ?? DecodeAndCache(2549, 65857, 15);
        public static string Text2550() => Cache[2550] ?? DecodeAndCache(2550, 65872, 16);
        public static string Text2551() => Cache[2551] ?? DecodeAndCache(2551, 65888, 20);
        public static string Text2552() => Cache[2552] ?? DecodeAndCache(2552, 65908, 12);
        public static string Text2553() => Cache[2553] ?? DecodeAndCache(2553, 65920, 13);
        public static string Text2554() => Cache[2554] ?? DecodeAndCache(2554, 65933, 13);
        public static string Text2555() => Cache[2555] ?? DecodeAndCache(2555, 65946, 9);
        public static string Text2556() => Cache[2556] ?? DecodeAndCache(2556, 65955, 15);
        public static string Text2557() => Cache[2557] ?? DecodeAndCache(2557, 65970, 12);
        public static string Text2558() => Cache[2558] ?? DecodeAndCache(2558, 65982, 14);
        public static string Text2559() => Cache[2559] ?? DecodeAndCache(2559, 65996, 13);
        public static string Text2560() => Cache[2560] ?? DecodeAndCache(2560, 66009, 13);
        /// <summary>
        /// Text2561 asks for 20 units from 66022, which is 66009 + 13 from Text2560, so Text2562
        /// starts at 66042.
        /// </summary>
        public static string Text2561() => Cache[2561] ?? DecodeAndCache(2561, 66022, 20);
        public static string Text2562() => Cache[2562] ?? DecodeAndCache(2562, 66042, 21);
        public static string Text2563() => Cache[2563] ?? DecodeAndCache(2563, 66063, 19);
        public static string Text2564() => Cache[2564] ?? DecodeAndCache(2564, 66082, 11);
        public static string Text2565() => Cache[2565] ?? DecodeAndCache(2565, 66093, 13);
        public static string Text2566() => Cache[2566] ?? DecodeAndCache(2566, 66106, 20);
        public static string Text2567() => Cache[2567] ?? DecodeAndCache(2567, 66126, 23);
        public static string Text2568() => Cache[2568] ?? DecodeAndCache(2568, 66149, 11);
        public static string Text2569() => Cache[2569] ?? DecodeAndCache(2569, 66160, 12);
        public static string Text2570() => Cache[2570] ?? DecodeAndCache(2570, 66172, 16);
        public static string Text2571() => Cache[2571] ?? DecodeAndCache(2571, 66188, 8);
        public static string Text2572() => Cache[2572] ?? DecodeAndCache(2572, 66196, 9);
        public static string Text2573() => Cache[2573] ?? DecodeAndCache(2573, 66205, 11);
        public static string Text2574() => Cache[2574] ?? DecodeAndCache(2574, 66216, 8);
        public static string Text2575() => Cache[2575] ?? DecodeAndCache(2575, 66224, 10);
        public static string Text2576() => Cache[2576] ?? DecodeAndCache(2576, 66234, 9);
        public static string Text2577() => Cache[2577] ?? DecodeAndCache(2577, 66243, 9);
        public static string Text2578() => Cache[2578] ?? DecodeAndCache(2578, 66252, 16);
        public static string Text2579() => Cache[2579] ?? DecodeAndCache(2579, 66268, 17);
        /// <summary>
        /// Text2580 asks for 15 units from 66285, so Text2581 starts at 66300 and adds 7 to reach
        /// 66307.
        /// </summary>
        public static string Text2580() => Cache[2580] ?? DecodeAndCache(2580, 66285, 15);
        public static string Text2581() => Cache[2581] ?? DecodeAndCache(2581, 66300, 7);
        public static string Text2582() => Cache[2582] ?? DecodeAndCache(2582, 66307, 9);
        public static string Text2583() => Cache[2583] ?? DecodeAndCache(2583, 66316, 16);
        public static string Text2584() => Cache[2584] ?? DecodeAndCache(2584, 66332, 19);
        public static string Text2585() => Cache[2585] ?? DecodeAndCache(2585, 66351, 10);
        public static string Text2586() => Cache[2586] ?? DecodeAndCache(2586, 66361, 15);
        public static string Text2587() => Cache[2587] ?? DecodeAndCache(2587, 66376, 12);
        public static string Text2588() => Cache[2588] ?? DecodeAndCache(2588, 66388, 17);
        public static string Text2589() => Cache[2589] ?? DecodeAndCache(2589, 66405, 9);
        public static string Text2590() => Cache[2590] ?? DecodeAndCache(2590, 66414, 21);
        public static string Text2591() => Cache[2591] ?? DecodeAndCache(2591, 66435, 20);
        public static string Text2592() => Cache[2592] ?? DecodeAndCache(2592, 66455, 14);
        public static string Text2593() => Cache[2593] ?? DecodeAndCache(2593, 66469, 13);
        public static string Text2594() => Cache[2594] ?? DecodeAndCache(2594, 66482, 13);
        public static string Text2595() => Cache[2595] ?? DecodeAndCache(2595, 66495, 15);
        /// <summary>
        /// Text2596 asks for 14 units from 66510, so its range ends before 66524. The chain
        /// therefore spans 66524 - 59363 = 7161 units, and because it has no gaps, that also equals
        /// the sum of all 422 lengths listed here.
        /// </summary>
        public static string Text2596() => Cache[2596] ?? DecodeAndCache(2596, 66510, 14);
    }
}
