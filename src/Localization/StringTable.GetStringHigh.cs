/*
 * Looks up table strings by number through static accessors GetString5921 to GetString6329. Each
 * accessor tests Cache at its own number and, when that slot is null, returns what DecodeAndCache
 * gives back for that number plus a start and a length. The accessors hold no other logic, so
 * reading a range and filling Cache are left entirely to DecodeAndCache. In the entries traced
 * here, a range starts where the previous one ends, as 136244 + 9 = 136253 between 5921 and 5922.
 * The class is internal, so these public methods can be reached only from inside the same
 * assembly.
 */
using System.Runtime.CompilerServices;

namespace Localization;

internal partial class StringTable
{
    /// <summary>
    /// Entry 5921 opens this run. A non-null Cache[5921] is returned at once, and only a null slot
    /// leads to DecodeAndCache(5921, 136244, 9). The number 5921 appears in both places and must
    /// stay the same in both. If the slot index and the passed index drifted apart, a filled slot
    /// for one entry would decide whether another entry's range gets decoded.
    /// </summary>
    public static string GetString5921() => Cache[5921] ?? DecodeAndCache(5921, 136244, 9);
    /// <summary>
    /// Start 136253 is the previous start plus its length, 136244 + 9, and this entry's own 136253
    /// + 8 = 136261 is where 5923 starts. If a length here changed without every later start
    /// shifting by the same amount, neighbouring ranges would overlap or leave a gap between them.
    /// </summary>
    public static string GetString5922() => Cache[5922] ?? DecodeAndCache(5922, 136253, 8);
    /// <summary>
    /// The expression reads Cache[5923] once and does not read it again. When the slot is null, the
    /// returned value is whatever DecodeAndCache(5923, 136261, 11) returns, not a second look at
    /// the slot. Nothing here assigns to Cache, so whether the next call finds the slot filled
    /// depends only on DecodeAndCache.
    /// </summary>
    public static string GetString5923() => Cache[5923] ?? DecodeAndCache(5923, 136261, 11);
    public static string GetString5924() => Cache[5924] ?? DecodeAndCache(5924, 136272, 9);
    public static string GetString5925() => Cache[5925] ?? DecodeAndCache(5925, 136281, 13);
    /// <summary>
    /// The ?? operator checks only for null. A slot holding an empty string therefore counts as
    /// filled and is returned without calling DecodeAndCache(5926, 136294, 20). Only a slot that is
    /// still null sends the call on to the 20-long range at 136294.
    /// </summary>
    public static string GetString5926() => Cache[5926] ?? DecodeAndCache(5926, 136294, 20);
    public static string GetString5927() => Cache[5927] ?? DecodeAndCache(5927, 136314, 49);
    public static string GetString5928() => Cache[5928] ?? DecodeAndCache(5928, 136363, 13);
    public static string GetString5929() => Cache[5929] ?? DecodeAndCache(5929, 136376, 24);
    /// <summary>
    /// Length 114 is the largest here. Its start 136400 comes from 5929 as 136376 + 24, and 136400
    /// + 114 = 136514 gives the start of 5931. The size of the range matters only when the slot is
    /// null, because a non-null Cache[5930] is returned before DecodeAndCache is reached.
    /// </summary>
    public static string GetString5930() => Cache[5930] ?? DecodeAndCache(5930, 136400, 114);
    public static string GetString5931() => Cache[5931] ?? DecodeAndCache(5931, 136514, 20);
    public static string GetString5932() => Cache[5932] ?? DecodeAndCache(5932, 136534, 18);
    public static string GetString5933() => Cache[5933] ?? DecodeAndCache(5933, 136552, 29);
    /// <summary>
    /// The right side of ?? is returned exactly as DecodeAndCache gives it, with no check of its
    /// own. If DecodeAndCache(5934, 136581, 46) yielded null, this method would hand that null to
    /// its caller despite its string return type.
    /// </summary>
    public static string GetString5934() => Cache[5934] ?? DecodeAndCache(5934, 136581, 46);
    public static string GetString5935() => Cache[5935] ?? DecodeAndCache(5935, 136627, 11);
    public static string GetString5936() => Cache[5936] ?? DecodeAndCache(5936, 136638, 20);
    public static string GetString5937() => Cache[5937] ?? DecodeAndCache(5937, 136658, 26);
    public static string GetString5938() => Cache[5938] ?? DecodeAndCache(5938, 136684, 14);
    public static string GetString5939() => Cache[5939] ?? DecodeAndCache(5939, 136698, 26);
    public static string GetString5940() => Cache[5940] ?? DecodeAndCache(5940, 136724, 11);
    /// <summary>
    /// Entry 5941 has a short length of 5. It starts at 136735, which is 136724 + 11 from 5940, and
    /// 136735 + 5 = 136740 is where the 61-long range of 5942 begins.
    /// </summary>
    public static string GetString5941() => Cache[5941] ?? DecodeAndCache(5941, 136735, 5);
    public static string GetString5942() => Cache[5942] ?? DecodeAndCache(5942, 136740, 61);
    public static string GetString5943() => Cache[5943] ?? DecodeAndCache(5943, 136801, 23);
    public static string GetString5944() => Cache[5944] ?? DecodeAndCache(5944, 136824, 21);
    /// <summary>
    /// This entry has length 4 at 136845, which is 136824 + 21 from 5944, and the next start 136849
    /// is 136845 + 4. Length 4 also returns at 5948 and 5978, each with its own start, so equal
    /// lengths do not make entries interchangeable.
    /// </summary>
    public static string GetString5945() => Cache[5945] ?? DecodeAndCache(5945, 136845, 4);
    public static string GetString5946() => Cache[5946] ?? DecodeAndCache(5946, 136849, 39);
    public static string GetString5947() => Cache[5947] ?? DecodeAndCache(5947, 136888, 41);
    public static string GetString5948() => Cache[5948] ?? DecodeAndCache(5948, 136929, 4);
    public static string GetString5949() => Cache[5949] ?? DecodeAndCache(5949, 136933, 28);
    public static string GetString5950() => Cache[5950] ?? DecodeAndCache(5950, 136961, 83);
    public static string GetString5951() => Cache[5951] ?? DecodeAndCache(5951, 137044, 17);
    /// <summary>
    /// Entries 5951 and 5952 both have length 17, at 137044 and 137061, the second start being
    /// 137044 + 17. Each tests its own Cache slot and passes its own index and start to
    /// DecodeAndCache, so a filled slot for one says nothing about the other.
    /// </summary>
    public static string GetString5952() => Cache[5952] ?? DecodeAndCache(5952, 137061, 17);
    public static string GetString5953() => Cache[5953] ?? DecodeAndCache(5953, 137078, 43);
    public static string GetString5954() => Cache[5954] ?? DecodeAndCache(5954, 137121, 26);
    public static string GetString5955() => Cache[5955] ?? DecodeAndCache(5955, 137147, 49);
    public static string GetString5956() => Cache[5956] ?? DecodeAndCache(5956, 137196, 19);
    public static string GetString5957() => Cache[5957] ?? DecodeAndCache(5957, 137215, 50);
    public static string GetString5958() => Cache[5958] ?? DecodeAndCache(5958, 137265, 76);
    public static string GetString5959() => Cache[5959] ?? DecodeAndCache(5959, 137341, 39);
    /// <summary>
    /// No exception handling wraps the call. Anything thrown by DecodeAndCache(5960, 137380, 63)
    /// reaches the caller of GetString5960 unchanged. A later call tests Cache[5960] again and, if
    /// it is still null, calls DecodeAndCache again.
    /// </summary>
    public static string GetString5960() => Cache[5960] ?? DecodeAndCache(5960, 137380, 63);
    public static string GetString5961() => Cache[5961] ?? DecodeAndCache(5961, 137443, 15);
    public static string GetString5962() => Cache[5962] ?? DecodeAndCache(5962, 137458, 36);
    public static string GetString5963() => Cache[5963] ?? DecodeAndCache(5963, 137494, 7);
    public static string GetString5964() => Cache[5964] ?? DecodeAndCache(5964, 137501, 45);
    /// <summary>
    /// Length 92 at 137546 comes from 5964 as 137501 + 45, and 137546 + 92 = 137638 starts 5966.
    /// The arguments are plain integer literals fixed at compile time. Moving a range therefore
    /// means editing this line by hand, along with the starts that follow it if the chain is to
    /// hold.
    /// </summary>
    public static string GetString5965() => Cache[5965] ?? DecodeAndCache(5965, 137546, 92);
    public static string GetString5966() => Cache[5966] ?? DecodeAndCache(5966, 137638, 16);
    public static string GetString5967() => Cache[5967] ?? DecodeAndCache(5967, 137654, 9);
    public static string GetString5968() => Cache[5968] ?? DecodeAndCache(5968, 137663, 36);
    public static string GetString5969() => Cache[5969] ?? DecodeAndCache(5969, 137699, 75);
    public static string GetString5970() => Cache[5970] ?? DecodeAndCache(5970, 137774, 61);
    public static string GetString5971() => Cache[5971] ?? DecodeAndCache(5971, 137835, 77);
    public static string GetString5972() => Cache[5972] ?? DecodeAndCache(5972, 137912, 35);
    public static string GetString5973() => Cache[5973] ?? DecodeAndCache(5973, 137947, 6);
    public static string GetString5974() => Cache[5974] ?? DecodeAndCache(5974, 137953, 14);
    public static string GetString5975() => Cache[5975] ?? DecodeAndCache(5975, 137967, 29);
    public static string GetString5976() => Cache[5976] ?? DecodeAndCache(5976, 137996, 23);
    public static string GetString5977() => Cache[5977] ?? DecodeAndCache(5977, 138019, 12);
    /// <summary>
    /// Slot 5978 holds a 4-long range at 138031, reached from 5977 as 138019 + 12, and 138031 + 4 =
    /// 138035 starts 5979. Lengths jump freely between neighbours, 12 then 4 then 9, so a start can
    /// only be checked by summing, not by assuming a fixed stride.
    /// </summary>
    public static string GetString5978() => Cache[5978] ?? DecodeAndCache(5978, 138031, 4);
    public static string GetString5979() => Cache[5979] ?? DecodeAndCache(5979, 138035, 9);
    public static string GetString5980() => Cache[5980] ?? DecodeAndCache(5980, 138044, 4);
    public static string GetString5981() => Cache[5981] ?? DecodeAndCache(5981, 138048, 16);
    public static string GetString5982() => Cache[5982] ?? DecodeAndCache(5982, 138064, 8);
    public static string GetString5983() => Cache[5983] ?? DecodeAndCache(5983, 138072, 17);
    public static string GetString5984() => Cache[5984] ?? DecodeAndCache(5984, 138089, 14);
    public static string GetString5985() => Cache[5985] ?? DecodeAndCache(5985, 138103, 16);
    public static string GetString5986() => Cache[5986] ?? DecodeAndCache(5986, 138119, 14);
    public static string GetString5987() => Cache[5987] ?? DecodeAndCache(5987, 138133, 10);
    /// <summary>
    /// Entry 5988 starts at 138133 + 10 from 5987, and 138143 + 7 = 138150 is where 5989 begins. In
    /// the entries traced here, the start of entry N equals the start of N - 1 plus the length of N
    /// - 1. That sum is the quick check after any edit.
    /// </summary>
    public static string GetString5988() => Cache[5988] ?? DecodeAndCache(5988, 138143, 7);
    public static string GetString5989() => Cache[5989] ?? DecodeAndCache(5989, 138150, 6);
    public static string GetString5990() => Cache[5990] ?? DecodeAndCache(5990, 138156, 13);
    public static string GetString5991() => Cache[5991] ?? DecodeAndCache(5991, 138169, 10);
    public static string GetString5992() => Cache[5992] ?? DecodeAndCache(5992, 138179, 14);
    public static string GetString5993() => Cache[5993] ?? DecodeAndCache(5993, 138193, 18);
    public static string GetString5994() => Cache[5994] ?? DecodeAndCache(5994, 138211, 31);
    public static string GetString5995() => Cache[5995] ?? DecodeAndCache(5995, 138242, 44);
    public static string GetString5996() => Cache[5996] ?? DecodeAndCache(5996, 138286, 16);
    public static string GetString5997() => Cache[5997] ?? DecodeAndCache(5997, 138302, 7);
    public static string GetString5998() => Cache[5998] ?? DecodeAndCache(5998, 138309, 7);
    public static string GetString5999() => Cache[5999] ?? DecodeAndCache(5999, 138316, 10);
    /// <summary>
    /// Entries 6000 and 6001 share length 11 and sit back to back: 138326 + 11 = 138337, and 138337
    /// + 11 = 138348 is the start of 6002. Crossing from 5999 to 6000 changes nothing in the
    /// pattern. The number only selects the Cache slot and is passed through as the first argument.
    /// </summary>
    public static string GetString6000() => Cache[6000] ?? DecodeAndCache(6000, 138326, 11);
    public static string GetString6001() => Cache[6001] ?? DecodeAndCache(6001, 138337, 11);
    public static string GetString6002() => Cache[6002] ?? DecodeAndCache(6002, 138348, 10);
    public static string GetString6003() => Cache[6003] ?? DecodeAndCache(6003, 138358, 22);
    public static string GetString6004() => Cache[6004] ?? DecodeAndCache(6004, 138380, 16);
    public static string GetString6005() => Cache[6005] ?? DecodeAndCache(6005, 138396, 4);
    public static string GetString6006() => Cache[6006] ?? DecodeAndCache(6006, 138400, 23);
    public static string GetString6007() => Cache[6007] ?? DecodeAndCache(6007, 138423, 15);
    /// <summary>
    /// Entries 6007, 6008 and 6009 all have length 15, with starts 138423, 138438 and 138453 spaced
    /// 15 apart. 138453 + 15 = 138468 then starts the 95-long range of 6010.
    /// </summary>
    public static string GetString6008() => Cache[6008] ?? DecodeAndCache(6008, 138438, 15);
    public static string GetString6009() => Cache[6009] ?? DecodeAndCache(6009, 138453, 15);
    /// <summary>
    /// Length 95 at 138468 follows 6009 as 138453 + 15. From here, 138468 + 95 = 138563 starts
    /// 6011, and 138563 + 56 = 138619 starts 6012.
    /// </summary>
    public static string GetString6010() => Cache[6010] ?? DecodeAndCache(6010, 138468, 95);
    public static string GetString6011() => Cache[6011] ?? DecodeAndCache(6011, 138563, 56);
    public static string GetString6012() => Cache[6012] ?? DecodeAndCache(6012, 138619, 9);
    public static string GetString6013() => Cache[6013] ?? DecodeAndCache(6013, 138628, 14);
    public static string GetString6014() => Cache[6014] ?? DecodeAndCache(6014, 138642, 28);
    public static string GetString6015() => Cache[6015] ?? DecodeAndCache(6015, 138670, 34);
    public static string GetString6016() => Cache[6016] ?? DecodeAndCache(6016, 138704, 41);
    public static string GetString6017() => Cache[6017] ?? DecodeAndCache(6017, 138745, 48);
    public static string GetString6018() => Cache[6018] ?? DecodeAndCache(6018, 138793, 10);
    public static string GetString6019() => Cache[6019] ?? DecodeAndCache(6019, 138803, 26);
    public static string GetString6020() => Cache[6020] ?? DecodeAndCache(6020, 138829, 91);
    public static string GetString6021() => Cache[6021] ?? DecodeAndCache(6021, 138920, 27);
    public static string GetString6022() => Cache[6022] ?? DecodeAndCache(6022, 138947, 52);
    /// <summary>
    /// Entry 6023 has length 101 at 138999, which is 138947 + 52 from 6022. Its end, 138999 + 101 =
    /// 139100, is the start of 6024, and 139100 + 83 = 139183 is the start of 6025. Two long
    /// entries in a row still join without a gap.
    /// </summary>
    public static string GetString6023() => Cache[6023] ?? DecodeAndCache(6023, 138999, 101);
    public static string GetString6024() => Cache[6024] ?? DecodeAndCache(6024, 139100, 83);
    public static string GetString6025() => Cache[6025] ?? DecodeAndCache(6025, 139183, 20);
    public static string GetString6026() => Cache[6026] ?? DecodeAndCache(6026, 139203, 34);
    public static string GetString6027() => Cache[6027] ?? DecodeAndCache(6027, 139237, 24);
    public static string GetString6028() => Cache[6028] ?? DecodeAndCache(6028, 139261, 9);
    public static string GetString6029() => Cache[6029] ?? DecodeAndCache(6029, 139270, 15);
    public static string GetString6030() => Cache[6030] ?? DecodeAndCache(6030, 139285, 39);
    public static string GetString6031() => Cache[6031] ?? DecodeAndCache(6031, 139324, 26);
    public static string GetString6032() => Cache[6032] ?? DecodeAndCache(6032, 139350, 17);
    public static string GetString6033() => Cache[6033] ?? DecodeAndCache(6033, 139367, 21);
    public static string GetString6034() => Cache[6034] ?? DecodeAndCache(6034, 139388, 63);
    public static string GetString6035() => Cache[6035] ?? DecodeAndCache(6035, 139451, 26);
    public static string GetString6036() => Cache[6036] ?? DecodeAndCache(6036, 139477, 29);
    public static string GetString6037() => Cache[6037] ?? DecodeAndCache(6037, 139506, 35);
    public static string GetString6038() => Cache[6038] ?? DecodeAndCache(6038, 139541, 50);
    public static string GetString6039() => Cache[6039] ?? DecodeAndCache(6039, 139591, 36);
    public static string GetString6040() => Cache[6040] ?? DecodeAndCache(6040, 139627, 22);
    public static string GetString6041() => Cache[6041] ?? DecodeAndCache(6041, 139649, 9);
    public static string GetString6042() => Cache[6042] ?? DecodeAndCache(6042, 139658, 8);
    public static string GetString6043() => Cache[6043] ?? DecodeAndCache(6043, 139666, 10);
    public static string GetString6044() => Cache[6044] ?? DecodeAndCache(6044, 139676, 11);
    public static string GetString6045() => Cache[6045] ?? DecodeAndCache(6045, 139687, 38);
    public static string GetString6046() => Cache[6046] ?? DecodeAndCache(6046, 139725, 14);
    public static string GetString6047() => Cache[6047] ?? DecodeAndCache(6047, 139739, 11);
    public static string GetString6048() => Cache[6048] ?? DecodeAndCache(6048, 139750, 8);
    public static string GetString6049() => Cache[6049] ?? DecodeAndCache(6049, 139758, 7);
    /// <summary>
    /// When Cache[6050] is null, DecodeAndCache receives index 6050, start 139765 (139758 + 7 from
    /// 6049) and length 32. When the slot is non-null it is returned at once, and DecodeAndCache is
    /// not called, because ?? skips its right side when the left side is non-null.
    /// </summary>
    public static string GetString6050() => Cache[6050] ?? DecodeAndCache(6050, 139765, 32);
    public static string GetString6051() => Cache[6051] ?? DecodeAndCache(6051, 139797, 12);
    public static string GetString6052() => Cache[6052] ?? DecodeAndCache(6052, 139809, 59);
    public static string GetString6053() => Cache[6053] ?? DecodeAndCache(6053, 139868, 20);
    public static string GetString6054() => Cache[6054] ?? DecodeAndCache(6054, 139888, 8);
    public static string GetString6055() => Cache[6055] ?? DecodeAndCache(6055, 139896, 9);
    public static string GetString6056() => Cache[6056] ?? DecodeAndCache(6056, 139905, 8);
    public static string GetString6057() => Cache[6057] ?? DecodeAndCache(6057, 139913, 20);
    public static string GetString6058() => Cache[6058] ?? DecodeAndCache(6058, 139933, 11);
    public static string GetString6059() => Cache[6059] ?? DecodeAndCache(6059, 139944, 32);
    public static string GetString6060() => Cache[6060] ?? DecodeAndCache(6060, 139976, 37);
    public static string GetString6061() => Cache[6061] ?? DecodeAndCache(6061, 140013, 40);
    public static string GetString6062() => Cache[6062] ?? DecodeAndCache(6062, 140053, 24);
    public static string GetString6063() => Cache[6063] ?? DecodeAndCache(6063, 140077, 10);
    public static string GetString6064() => Cache[6064] ?? DecodeAndCache(6064, 140087, 40);
    public static string GetString6065() => Cache[6065] ?? DecodeAndCache(6065, 140127, 41);
    public static string GetString6066() => Cache[6066] ?? DecodeAndCache(6066, 140168, 37);
    public static string GetString6067() => Cache[6067] ?? DecodeAndCache(6067, 140205, 13);
    public static string GetString6068() => Cache[6068] ?? DecodeAndCache(6068, 140218, 40);
    public static string GetString6069() => Cache[6069] ?? DecodeAndCache(6069, 140258, 21);
    public static string GetString6070() => Cache[6070] ?? DecodeAndCache(6070, 140279, 11);
    public static string GetString6071() => Cache[6071] ?? DecodeAndCache(6071, 140290, 8);
    public static string GetString6072() => Cache[6072] ?? DecodeAndCache(6072, 140298, 7);
    public static string GetString6073() => Cache[6073] ?? DecodeAndCache(6073, 140305, 7);
    /// <summary>
    /// Length 2 at 140312 follows 6073 as 140305 + 7, and 140312 + 2 = 140314 starts 6075. The
    /// accessor passes the length through unchanged, so a short range is handled exactly like a
    /// long one.
    /// </summary>
    public static string GetString6074() => Cache[6074] ?? DecodeAndCache(6074, 140312, 2);
    /// <summary>
    /// Entries 6075 to 6078 all have length 10, starting at 140314, 140324, 140334 and 140344. The
    /// last ends at 140344 + 10 = 140354, where the 33-long range of 6079 begins. Inserting an
    /// entry into such a run would need every later start moved by its length.
    /// </summary>
    public static string GetString6075() => Cache[6075] ?? DecodeAndCache(6075, 140314, 10);
    public static string GetString6076() => Cache[6076] ?? DecodeAndCache(6076, 140324, 10);
    public static string GetString6077() => Cache[6077] ?? DecodeAndCache(6077, 140334, 10);
    public static string GetString6078() => Cache[6078] ?? DecodeAndCache(6078, 140344, 10);
    public static string GetString6079() => Cache[6079] ?? DecodeAndCache(6079, 140354, 33);
    public static string GetString6080() => Cache[6080] ?? DecodeAndCache(6080, 140387, 31);
    public static string GetString6081() => Cache[6081] ?? DecodeAndCache(6081, 140418, 6);
    public static string GetString6082() => Cache[6082] ?? DecodeAndCache(6082, 140424, 31);
    public static string GetString6083() => Cache[6083] ?? DecodeAndCache(6083, 140455, 46);
    public static string GetString6084() => Cache[6084] ?? DecodeAndCache(6084, 140501, 23);
    public static string GetString6085() => Cache[6085] ?? DecodeAndCache(6085, 140524, 25);
    public static string GetString6086() => Cache[6086] ?? DecodeAndCache(6086, 140549, 11);
    public static string GetString6087() => Cache[6087] ?? DecodeAndCache(6087, 140560, 72);
    public static string GetString6088() => Cache[6088] ?? DecodeAndCache(6088, 140632, 17);
    public static string GetString6089() => Cache[6089] ?? DecodeAndCache(6089, 140649, 16);
    public static string GetString6090() => Cache[6090] ?? DecodeAndCache(6090, 140665, 11);
    public static string GetString6091() => Cache[6091] ?? DecodeAndCache(6091, 140676, 27);
    /// <summary>
    /// Length 1 is the smallest here. The start 140703 follows 6091 as 140676 + 27, and 140703 + 1
    /// = 140704 is the start of 6093, so even a one-unit range keeps the chain of starts intact.
    /// </summary>
    public static string GetString6092() => Cache[6092] ?? DecodeAndCache(6092, 140703, 1);
    public static string GetString6093() => Cache[6093] ?? DecodeAndCache(6093, 140704, 20);
    public static string GetString6094() => Cache[6094] ?? DecodeAndCache(6094, 140724, 5);
    public static string GetString6095() => Cache[6095] ?? DecodeAndCache(6095, 140729, 15);
    public static string GetString6096() => Cache[6096] ?? DecodeAndCache(6096, 140744, 29);
    public static string GetString6097() => Cache[6097] ?? DecodeAndCache(6097, 140773, 23);
    public static string GetString6098() => Cache[6098] ?? DecodeAndCache(6098, 140796, 22);
    public static string GetString6099() => Cache[6099] ?? DecodeAndCache(6099, 140818, 35);
    /// <summary>
    /// Entry 6100 has length 40 at 140853, which is 140818 + 35 from 6099, and 140853 + 40 = 140893
    /// starts 6101. The number in the method name, the Cache index and the first argument all read
    /// 6100 and must be changed together.
    /// </summary>
    public static string GetString6100() => Cache[6100] ?? DecodeAndCache(6100, 140853, 40);
    public static string GetString6101() => Cache[6101] ?? DecodeAndCache(6101, 140893, 9);
    public static string GetString6102() => Cache[6102] ?? DecodeAndCache(6102, 140902, 16);
    public static string GetString6103() => Cache[6103] ?? DecodeAndCache(6103, 140918, 10);
    public static string GetString6104() => Cache[6104] ?? DecodeAndCache(6104, 140928, 28);
    public static string GetString6105() => Cache[6105] ?? DecodeAndCache(6105, 140956, 29);
    public static string GetString6106() => Cache[6106] ?? DecodeAndCache(6106, 140985, 16);
    public static string GetString6107() => Cache[6107] ?? DecodeAndCache(6107, 141001, 11);
    public static string GetString6108() => Cache[6108] ?? DecodeAndCache(6108, 141012, 10);
    public static string GetString6109() => Cache[6109] ?? DecodeAndCache(6109, 141022, 33);
    public static string GetString6110() => Cache[6110] ?? DecodeAndCache(6110, 141055, 36);
    /// <summary>
    /// Entries 6111, 6112 and 6113 are short, with lengths 4, 2 and 5 at 141091, 141095 and 141097.
    /// The sums 141091 + 4, 141095 + 2 and 141097 + 5 land on each next start, the last giving
    /// 141102 for 6114.
    /// </summary>
    public static string GetString6111() => Cache[6111] ?? DecodeAndCache(6111, 141091, 4);
    public static string GetString6112() => Cache[6112] ?? DecodeAndCache(6112, 141095, 2);
    public static string GetString6113() => Cache[6113] ?? DecodeAndCache(6113, 141097, 5);
    public static string GetString6114() => Cache[6114] ?? DecodeAndCache(6114, 141102, 12);
    public static string GetString6115() => Cache[6115] ?? DecodeAndCache(6115, 141114, 14);
    public static string GetString6116() => Cache[6116] ?? DecodeAndCache(6116, 141128, 21);
    public static string GetString6117() => Cache[6117] ?? DecodeAndCache(6117, 141149, 7);
    public static string GetString6118() => Cache[6118] ?? DecodeAndCache(6118, 141156, 12);
    public static string GetString6119() => Cache[6119] ?? DecodeAndCache(6119, 141168, 33);
    public static string GetString6120() => Cache[6120] ?? DecodeAndCache(6120, 141201, 13);
    public static string GetString6121() => Cache[6121] ?? DecodeAndCache(6121, 141214, 8);
    public static string GetString6122() => Cache[6122] ?? DecodeAndCache(6122, 141222, 6);
    public static string GetString6123() => Cache[6123] ?? DecodeAndCache(6123, 141228, 26);
    public static string GetString6124() => Cache[6124] ?? DecodeAndCache(6124, 141254, 23);
    public static string GetString6125() => Cache[6125] ?? DecodeAndCache(6125, 141277, 7);
    public static string GetString6126() => Cache[6126] ?? DecodeAndCache(6126, 141284, 33);
    public static string GetString6127() => Cache[6127] ?? DecodeAndCache(6127, 141317, 16);
    public static string GetString6128() => Cache[6128] ?? DecodeAndCache(6128, 141333, 16);
    public static string GetString6129() => Cache[6129] ?? DecodeAndCache(6129, 141349, 45);
    public static string GetString6130() => Cache[6130] ?? DecodeAndCache(6130, 141394, 11);
    public static string GetString6131() => Cache[6131] ?? DecodeAndCache(6131, 141405, 16);
    public static string GetString6132() => Cache[6132] ?? DecodeAndCache(6132, 141421, 10);
    public static string GetString6133() => Cache[6133] ?? DecodeAndCache(6133, 141431, 12);
    public static string GetString6134() => Cache[6134] ?? DecodeAndCache(6134, 141443, 13);
    public static string GetString6135() => Cache[6135] ?? DecodeAndCache(6135, 141456, 8);
    public static string GetString6136() => Cache[6136] ?? DecodeAndCache(6136, 141464, 21);
    public static string GetString6137() => Cache[6137] ?? DecodeAndCache(6137, 141485, 16);
    /// <summary>
    /// Length 3 at 141501 is reached from 6137 as 141485 + 16, and 141501 + 3 = 141504 starts 6139.
    /// A wrong length here would not be caught on this line, since the accessor checks no range
    /// against its neighbours.
    /// </summary>
    public static string GetString6138() => Cache[6138] ?? DecodeAndCache(6138, 141501, 3);
    public static string GetString6139() => Cache[6139] ?? DecodeAndCache(6139, 141504, 8);
    public static string GetString6140() => Cache[6140] ?? DecodeAndCache(6140, 141512, 8);
    public static string GetString6141() => Cache[6141] ?? DecodeAndCache(6141, 141520, 12);
    public static string GetString6142() => Cache[6142] ?? DecodeAndCache(6142, 141532, 30);
    public static string GetString6143() => Cache[6143] ?? DecodeAndCache(6143, 141562, 4);
    /// <summary>
    /// Entries 6144, 6145 and 6146 all have length 8, at 141566, 141574 and 141582, and 141582 + 8
    /// = 141590 starts 6147. Each of the three passes its own index, so DecodeAndCache is told
    /// which slot a given range belongs to.
    /// </summary>
    public static string GetString6144() => Cache[6144] ?? DecodeAndCache(6144, 141566, 8);
    public static string GetString6145() => Cache[6145] ?? DecodeAndCache(6145, 141574, 8);
    public static string GetString6146() => Cache[6146] ?? DecodeAndCache(6146, 141582, 8);
    public static string GetString6147() => Cache[6147] ?? DecodeAndCache(6147, 141590, 16);
    public static string GetString6148() => Cache[6148] ?? DecodeAndCache(6148, 141606, 14);
    public static string GetString6149() => Cache[6149] ?? DecodeAndCache(6149, 141620, 4);
    public static string GetString6150() => Cache[6150] ?? DecodeAndCache(6150, 141624, 8);
    public static string GetString6151() => Cache[6151] ?? DecodeAndCache(6151, 141632, 17);
    public static string GetString6152() => Cache[6152] ?? DecodeAndCache(6152, 141649, 6);
    public static string GetString6153() => Cache[6153] ?? DecodeAndCache(6153, 141655, 42);
    public static string GetString6154() => Cache[6154] ?? DecodeAndCache(6154, 141697, 24);
    public static string GetString6155() => Cache[6155] ?? DecodeAndCache(6155, 141721, 18);
    public static string GetString6156() => Cache[6156] ?? DecodeAndCache(6156, 141739, 42);
    public static string GetString6157() => Cache[6157] ?? DecodeAndCache(6157, 141781, 22);
    public static string GetString6158() => Cache[6158] ?? DecodeAndCache(6158, 141803, 45);
    public static string GetString6159() => Cache[6159] ?? DecodeAndCache(6159, 141848, 10);
    public static string GetString6160() => Cache[6160] ?? DecodeAndCache(6160, 141858, 19);
    public static string GetString6161() => Cache[6161] ?? DecodeAndCache(6161, 141877, 36);
    public static string GetString6162() => Cache[6162] ?? DecodeAndCache(6162, 141913, 9);
    public static string GetString6163() => Cache[6163] ?? DecodeAndCache(6163, 141922, 24);
    public static string GetString6164() => Cache[6164] ?? DecodeAndCache(6164, 141946, 27);
    public static string GetString6165() => Cache[6165] ?? DecodeAndCache(6165, 141973, 21);
    public static string GetString6166() => Cache[6166] ?? DecodeAndCache(6166, 141994, 32);
    public static string GetString6167() => Cache[6167] ?? DecodeAndCache(6167, 142026, 21);
    /// <summary>
    /// Length 102 at 142047 follows 6167 as 142026 + 21, and 142047 + 102 = 142149 starts 6169.
    /// With 114 at 5930 and 101 at 6023, this is one of three lengths above 100 here.
    /// </summary>
    public static string GetString6168() => Cache[6168] ?? DecodeAndCache(6168, 142047, 102);
    public static string GetString6169() => Cache[6169] ?? DecodeAndCache(6169, 142149, 23);
    public static string GetString6170() => Cache[6170] ?? DecodeAndCache(6170, 142172, 14);
    public static string GetString6171() => Cache[6171] ?? DecodeAndCache(6171, 142186, 15);
    public static string GetString6172() => Cache[6172] ?? DecodeAndCache(6172, 142201, 11);
    public static string GetString6173() => Cache[6173] ?? DecodeAndCache(6173, 142212, 33);
    public static string GetString6174() => Cache[6174] ?? DecodeAndCache(6174, 142245, 16);
    public static string GetString6175() => Cache[6175] ?? DecodeAndCache(6175, 142261, 13);
    public static string GetString6176() => Cache[6176] ?? DecodeAndCache(6176, 142274, 4);
    public static string GetString6177() => Cache[6177] ?? DecodeAndCache(6177, 142278, 22);
    public static string GetString6178() => Cache[6178] ?? DecodeAndCache(6178, 142300, 16);
    public static string GetString6179() => Cache[6179] ?? DecodeAndCache(6179, 142316, 7);
    public static string GetString6180() => Cache[6180] ?? DecodeAndCache(6180, 142323, 13);
    public static string GetString6181() => Cache[6181] ?? DecodeAndCache(6181, 142336, 50);
    public static string GetString6182() => Cache[6182] ?? DecodeAndCache(6182, 142386, 8);
    public static string GetString6183() => Cache[6183] ?? DecodeAndCache(6183, 142394, 14);
    public static string GetString6184() => Cache[6184] ?? DecodeAndCache(6184, 142408, 16);
    public static string GetString6185() => Cache[6185] ?? DecodeAndCache(6185, 142424, 17);
    public static string GetString6186() => Cache[6186] ?? DecodeAndCache(6186, 142441, 23);
    public static string GetString6187() => Cache[6187] ?? DecodeAndCache(6187, 142464, 21);
    public static string GetString6188() => Cache[6188] ?? DecodeAndCache(6188, 142485, 22);
    public static string GetString6189() => Cache[6189] ?? DecodeAndCache(6189, 142507, 23);
    /// <summary>
    /// Entry 6190 has length 48 at 142530, which is 142507 + 23 from 6189, and 142530 + 48 = 142578
    /// is where 6191 starts. The method is static and reaches Cache without an instance, so one
    /// slot, 6190, serves every caller of GetString6190.
    /// </summary>
    public static string GetString6190() => Cache[6190] ?? DecodeAndCache(6190, 142530, 48);
    public static string GetString6191() => Cache[6191] ?? DecodeAndCache(6191, 142578, 25);
    public static string GetString6192() => Cache[6192] ?? DecodeAndCache(6192, 142603, 30);
    public static string GetString6193() => Cache[6193] ?? DecodeAndCache(6193, 142633, 46);
    public static string GetString6194() => Cache[6194] ?? DecodeAndCache(6194, 142679, 39);
    public static string GetString6195() => Cache[6195] ?? DecodeAndCache(6195, 142718, 27);
    public static string GetString6196() => Cache[6196] ?? DecodeAndCache(6196, 142745, 38);
    public static string GetString6197() => Cache[6197] ?? DecodeAndCache(6197, 142783, 8);
    public static string GetString6198() => Cache[6198] ?? DecodeAndCache(6198, 142791, 59);
    public static string GetString6199() => Cache[6199] ?? DecodeAndCache(6199, 142850, 12);
    public static string GetString6200() => Cache[6200] ?? DecodeAndCache(6200, 142862, 30);
    public static string GetString6201() => Cache[6201] ?? DecodeAndCache(6201, 142892, 11);
    public static string GetString6202() => Cache[6202] ?? DecodeAndCache(6202, 142903, 14);
    public static string GetString6203() => Cache[6203] ?? DecodeAndCache(6203, 142917, 7);
    public static string GetString6204() => Cache[6204] ?? DecodeAndCache(6204, 142924, 15);
    public static string GetString6205() => Cache[6205] ?? DecodeAndCache(6205, 142939, 8);
    public static string GetString6206() => Cache[6206] ?? DecodeAndCache(6206, 142947, 16);
    /// <summary>
    /// Length 2 at 142963 follows 6206 as 142947 + 16, and 142963 + 2 = 142965 starts 6208. Lengths
    /// of 2 also appear at 6074 and 6112, each a separate entry with its own start and slot.
    /// </summary>
    public static string GetString6207() => Cache[6207] ?? DecodeAndCache(6207, 142963, 2);
    public static string GetString6208() => Cache[6208] ?? DecodeAndCache(6208, 142965, 34);
    public static string GetString6209() => Cache[6209] ?? DecodeAndCache(6209, 142999, 19);
    public static string GetString6210() => Cache[6210] ?? DecodeAndCache(6210, 143018, 9);
    public static string GetString6211() => Cache[6211] ?? DecodeAndCache(6211, 143027, 33);
    public static string GetString6212() => Cache[6212] ?? DecodeAndCache(6212, 143060, 33);
    public static string GetString6213() => Cache[6213] ?? DecodeAndCache(6213, 143093, 24);
    public static string GetString6214() => Cache[6214] ?? DecodeAndCache(6214, 143117, 47);
    public static string GetString6215() => Cache[6215] ?? DecodeAndCache(6215, 143164, 14);
    public static string GetString6216() => Cache[6216] ?? DecodeAndCache(6216, 143178, 54);
    public static string GetString6217() => Cache[6217] ?? DecodeAndCache(6217, 143232, 16);
    /// <summary>
    /// Length 59 at 143248 comes from 6217 as 143232 + 16, and 143248 + 59 = 143307 starts 6219.
    /// Length 59 also appears at 6052 and 6198 with other starts, so a length alone does not
    /// identify an entry.
    /// </summary>
    public static string GetString6218() => Cache[6218] ?? DecodeAndCache(6218, 143248, 59);
    public static string GetString6219() => Cache[6219] ?? DecodeAndCache(6219, 143307, 21);
    public static string GetString6220() => Cache[6220] ?? DecodeAndCache(6220, 143328, 25);
    public static string GetString6221() => Cache[6221] ?? DecodeAndCache(6221, 143353, 44);
    public static string GetString6222() => Cache[6222] ?? DecodeAndCache(6222, 143397, 29);
    public static string GetString6223() => Cache[6223] ?? DecodeAndCache(6223, 143426, 25);
    public static string GetString6224() => Cache[6224] ?? DecodeAndCache(6224, 143451, 23);
    public static string GetString6225() => Cache[6225] ?? DecodeAndCache(6225, 143474, 44);
    public static string GetString6226() => Cache[6226] ?? DecodeAndCache(6226, 143518, 35);
    public static string GetString6227() => Cache[6227] ?? DecodeAndCache(6227, 143553, 21);
    public static string GetString6228() => Cache[6228] ?? DecodeAndCache(6228, 143574, 5);
    /// <summary>
    /// Entries 6229, 6230 and 6231 share length 7, at 143579, 143586 and 143593. The run begins at
    /// 143574 + 5 from 6228 and ends at 143593 + 7 = 143600, the start of 6232.
    /// </summary>
    public static string GetString6229() => Cache[6229] ?? DecodeAndCache(6229, 143579, 7);
    public static string GetString6230() => Cache[6230] ?? DecodeAndCache(6230, 143586, 7);
    public static string GetString6231() => Cache[6231] ?? DecodeAndCache(6231, 143593, 7);
    public static string GetString6232() => Cache[6232] ?? DecodeAndCache(6232, 143600, 21);
    public static string GetString6233() => Cache[6233] ?? DecodeAndCache(6233, 143621, 12);
    public static string GetString6234() => Cache[6234] ?? DecodeAndCache(6234, 143633, 29);
    public static string GetString6235() => Cache[6235] ?? DecodeAndCache(6235, 143662, 19);
    public static string GetString6236() => Cache[6236] ?? DecodeAndCache(6236, 143681, 24);
    public static string GetString6237() => Cache[6237] ?? DecodeAndCache(6237, 143705, 35);
    public static string GetString6238() => Cache[6238] ?? DecodeAndCache(6238, 143740, 22);
    public static string GetString6239() => Cache[6239] ?? DecodeAndCache(6239, 143762, 20);
    public static string GetString6240() => Cache[6240] ?? DecodeAndCache(6240, 143782, 62);
    public static string GetString6241() => Cache[6241] ?? DecodeAndCache(6241, 143844, 21);
    public static string GetString6242() => Cache[6242] ?? DecodeAndCache(6242, 143865, 65);
    public static string GetString6243() => Cache[6243] ?? DecodeAndCache(6243, 143930, 20);
    public static string GetString6244() => Cache[6244] ?? DecodeAndCache(6244, 143950, 62);
    public static string GetString6245() => Cache[6245] ?? DecodeAndCache(6245, 144012, 23);
    public static string GetString6246() => Cache[6246] ?? DecodeAndCache(6246, 144035, 33);
    public static string GetString6247() => Cache[6247] ?? DecodeAndCache(6247, 144068, 22);
    public static string GetString6248() => Cache[6248] ?? DecodeAndCache(6248, 144090, 33);
    public static string GetString6249() => Cache[6249] ?? DecodeAndCache(6249, 144123, 38);
    public static string GetString6250() => Cache[6250] ?? DecodeAndCache(6250, 144161, 27);
    public static string GetString6251() => Cache[6251] ?? DecodeAndCache(6251, 144188, 44);
    public static string GetString6252() => Cache[6252] ?? DecodeAndCache(6252, 144232, 38);
    public static string GetString6253() => Cache[6253] ?? DecodeAndCache(6253, 144270, 34);
    public static string GetString6254() => Cache[6254] ?? DecodeAndCache(6254, 144304, 39);
    /// <summary>
    /// Start 144343 is 144304 + 39 from 6254, and 144343 + 52 = 144395 starts 6256, whose length of
    /// 50 in turn gives 144445 for 6257. Offsets in this region still fit easily in a 32-bit int.
    /// </summary>
    public static string GetString6255() => Cache[6255] ?? DecodeAndCache(6255, 144343, 52);
    public static string GetString6256() => Cache[6256] ?? DecodeAndCache(6256, 144395, 50);
    public static string GetString6257() => Cache[6257] ?? DecodeAndCache(6257, 144445, 25);
    public static string GetString6258() => Cache[6258] ?? DecodeAndCache(6258, 144470, 22);
    public static string GetString6259() => Cache[6259] ?? DecodeAndCache(6259, 144492, 10);
    public static string GetString6260() => Cache[6260] ?? DecodeAndCache(6260, 144502, 18);
    public static string GetString6261() => Cache[6261] ?? DecodeAndCache(6261, 144520, 49);
    public static string GetString6262() => Cache[6262] ?? DecodeAndCache(6262, 144569, 20);
    public static string GetString6263() => Cache[6263] ?? DecodeAndCache(6263, 144589, 42);
    public static string GetString6264() => Cache[6264] ?? DecodeAndCache(6264, 144631, 31);
    /// <summary>
    /// Length 77 at 144662 follows 6264 as 144631 + 31, and 144662 + 77 = 144739 starts 6266. The
    /// same length 77 occurs at 5971, so entries are told apart by index and start rather than by
    /// length.
    /// </summary>
    public static string GetString6265() => Cache[6265] ?? DecodeAndCache(6265, 144662, 77);
    public static string GetString6266() => Cache[6266] ?? DecodeAndCache(6266, 144739, 27);
    public static string GetString6267() => Cache[6267] ?? DecodeAndCache(6267, 144766, 16);
    public static string GetString6268() => Cache[6268] ?? DecodeAndCache(6268, 144782, 23);
    public static string GetString6269() => Cache[6269] ?? DecodeAndCache(6269, 144805, 20);
    public static string GetString6270() => Cache[6270] ?? DecodeAndCache(6270, 144825, 26);
    public static string GetString6271() => Cache[6271] ?? DecodeAndCache(6271, 144851, 4);
    public static string GetString6272() => Cache[6272] ?? DecodeAndCache(6272, 144855, 15);
    public static string GetString6273() => Cache[6273] ?? DecodeAndCache(6273, 144870, 16);
    public static string GetString6274() => Cache[6274] ?? DecodeAndCache(6274, 144886, 4);
    public static string GetString6275() => Cache[6275] ?? DecodeAndCache(6275, 144890, 19);
    public static string GetString6276() => Cache[6276] ?? DecodeAndCache(6276, 144909, 33);
    public static string GetString6277() => Cache[6277] ?? DecodeAndCache(6277, 144942, 8);
    public static string GetString6278() => Cache[6278] ?? DecodeAndCache(6278, 144950, 14);
    public static string GetString6279() => Cache[6279] ?? DecodeAndCache(6279, 144964, 21);
    public static string GetString6280() => Cache[6280] ?? DecodeAndCache(6280, 144985, 10);
    public static string GetString6281() => Cache[6281] ?? DecodeAndCache(6281, 144995, 20);
    /// <summary>
    /// Length 3 at 145015 is the previous start 144995 plus 20, and 145015 + 3 = 145018 begins
    /// 6283. From there, 145018 + 15 = 145033 starts 6284, so a short range sits between its
    /// neighbours with nothing in between.
    /// </summary>
    public static string GetString6282() => Cache[6282] ?? DecodeAndCache(6282, 145015, 3);
    public static string GetString6283() => Cache[6283] ?? DecodeAndCache(6283, 145018, 15);
    public static string GetString6284() => Cache[6284] ?? DecodeAndCache(6284, 145033, 14);
    public static string GetString6285() => Cache[6285] ?? DecodeAndCache(6285, 145047, 5);
    public static string GetString6286() => Cache[6286] ?? DecodeAndCache(6286, 145052, 4);
    public static string GetString6287() => Cache[6287] ?? DecodeAndCache(6287, 145056, 11);
    public static string GetString6288() => Cache[6288] ?? DecodeAndCache(6288, 145067, 22);
    public static string GetString6289() => Cache[6289] ?? DecodeAndCache(6289, 145089, 32);
    public static string GetString6290() => Cache[6290] ?? DecodeAndCache(6290, 145121, 19);
    public static string GetString6291() => Cache[6291] ?? DecodeAndCache(6291, 145140, 21);
    public static string GetString6292() => Cache[6292] ?? DecodeAndCache(6292, 145161, 27);
    public static string GetString6293() => Cache[6293] ?? DecodeAndCache(6293, 145188, 42);
    public static string GetString6294() => Cache[6294] ?? DecodeAndCache(6294, 145230, 25);
    public static string GetString6295() => Cache[6295] ?? DecodeAndCache(6295, 145255, 28);
    public static string GetString6296() => Cache[6296] ?? DecodeAndCache(6296, 145283, 31);
    public static string GetString6297() => Cache[6297] ?? DecodeAndCache(6297, 145314, 27);
    /// <summary>
    /// Entry 6298 has length 51 at 145341, which is 145314 + 27 from 6297, and 145341 + 51 = 145392
    /// starts 6299. As with every accessor traced here, the three literals have to agree with their
    /// neighbours for the chain of ranges to stay unbroken.
    /// </summary>
    public static string GetString6298() => Cache[6298] ?? DecodeAndCache(6298, 145341, 51);
    public static string GetString6299() => Cache[6299] ?? DecodeAndCache(6299, 145392, 37);
    public static string GetString6300() => Cache[6300] ?? DecodeAndCache(6300, 145429, 21);
    public static string GetString6301() => Cache[6301] ?? DecodeAndCache(6301, 145450, 11);
    public static string GetString6302() => Cache[6302] ?? DecodeAndCache(6302, 145461, 26);
    public static string GetString6303() => Cache[6303] ?? DecodeAndCache(6303, 145487, 29);
    /// <summary>
    /// Length 65 at 145516 follows 6303 as 145487 + 29, and 145516 + 65 = 145581 is the start of
    /// 6305.
    /// </summary>
    public static string GetString6304() => Cache[6304] ?? DecodeAndCache(6304, 145516, 65);
    public static string GetString6305() => Cache[6305] ?? DecodeAndCache(6305, 145581, 14);
    public static string GetString6306() => Cache[6306] ?? DecodeAndCache(6306, 145595, 21);
    public static string GetString6307() => Cache[6307] ?? DecodeAndCache(6307, 145616, 8);
    public static string GetString6308() => Cache[6308] ?? DecodeAndCache(6308, 145624, 29);
    public static string GetString6309() => Cache[6309] ?? DecodeAndCache(6309, 145653, 12);
    public static string GetString6310() => Cache[6310] ?? DecodeAndCache(6310, 145665, 7);
    public static string GetString6311() => Cache[6311] ?? DecodeAndCache(6311, 145672, 12);
    public static string GetString6312() => Cache[6312] ?? DecodeAndCache(6312, 145684, 9);
    public static string GetString6313() => Cache[6313] ?? DecodeAndCache(6313, 145693, 17);
    public static string GetString6314() => Cache[6314] ?? DecodeAndCache(6314, 145710, 9);
    public static string GetString6315() => Cache[6315] ?? DecodeAndCache(6315, 145719, 18);
    public static string GetString6316() => Cache[6316] ?? DecodeAndCache(6316, 145737, 15);
    public static string GetString6317() => Cache[6317] ?? DecodeAndCache(6317, 145752, 9);
    public static string GetString6318() => Cache[6318] ?? DecodeAndCache(6318, 145761, 41);
    public static string GetString6319() => Cache[6319] ?? DecodeAndCache(6319, 145802, 20);
    public static string GetString6320() => Cache[6320] ?? DecodeAndCache(6320, 145822, 9);
    public static string GetString6321() => Cache[6321] ?? DecodeAndCache(6321, 145831, 14);
    public static string GetString6322() => Cache[6322] ?? DecodeAndCache(6322, 145845, 28);
    public static string GetString6323() => Cache[6323] ?? DecodeAndCache(6323, 145873, 13);
    public static string GetString6324() => Cache[6324] ?? DecodeAndCache(6324, 145886, 5);
    /// <summary>
    /// Length 75 at 145891 follows 6324 as 145886 + 5, and 145891 + 75 = 145966 starts 6326. A
    /// 5-long range followed by a 75-long one shows that no size order is kept, so a start cannot
    /// be worked out from the entry number alone.
    /// </summary>
    public static string GetString6325() => Cache[6325] ?? DecodeAndCache(6325, 145891, 75);
    public static string GetString6326() => Cache[6326] ?? DecodeAndCache(6326, 145966, 12);
    public static string GetString6327() => Cache[6327] ?? DecodeAndCache(6327, 145978, 31);
    public static string GetString6328() => Cache[6328] ?? DecodeAndCache(6328, 146009, 11);
    /// <summary>
    /// This is the last entry here, number 6329, with length 13 at 146020, which is 146009 + 11
    /// from 6328. Its range ends at 146020 + 13 = 146033, and the distance from the first start,
    /// 136244, to this end is 146033 - 136244 = 9789.
    /// </summary>
    public static string GetString6329() => Cache[6329] ?? DecodeAndCache(6329, 146020, 13);
}
