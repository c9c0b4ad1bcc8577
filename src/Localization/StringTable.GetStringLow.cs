/*
 * Maps each slot number from 5096 to 5510 to a string. Every accessor first reads
 * StringTable.Cache at its own slot and returns that entry when it is non-null. Otherwise it
 * returns whatever StringTable.DecodeAndCache gives for three values: the slot number, a start
 * position and a length. The start/length pairs tile one range from 117633 up to 126282 with no
 * gaps or overlaps, so each start is the previous start plus the previous length. Later calls for
 * a slot skip DecodeAndCache only if the first call left a non-null value in Cache at that same
 * slot.
 */
namespace Localization
{
	internal partial class StringTable
	{
		/// <summary>
		/// Slot 5096 is the lowest slot in this range. It starts at 117633 and spans 11, so it ends
		/// at 117644, which is exactly where 5097 begins. The ?? test falls through only on null.
		/// An empty string already stored in Cache[5096] is therefore returned as it is, with no
		/// call to DecodeAndCache.
		/// </summary>
		public static string GetString5096() => StringTable.Cache[5096] ?? StringTable.DecodeAndCache(5096, 117633, 11);

		/// <summary>
		/// The slot number appears twice: as the Cache key and as the first DecodeAndCache
		/// argument. Both must stay equal, or the null check would look at one slot while
		/// DecodeAndCache is handed another. Here 117644 + 46 = 117690, the start used by 5098.
		/// </summary>
		public static string GetString5097() => StringTable.Cache[5097] ?? StringTable.DecodeAndCache(5097, 117644, 46);

		/// <summary>
		/// On the null path, the caller receives DecodeAndCache's return value directly; Cache is
		/// not read a second time. If DecodeAndCache returned null, this accessor would return null
		/// too. The span 117690 + 15 ends at 117705, where 5099 starts.
		/// </summary>
		public static string GetString5098() => StringTable.Cache[5098] ?? StringTable.DecodeAndCache(5098, 117690, 15);

		public static string GetString5099() => StringTable.Cache[5099] ?? StringTable.DecodeAndCache(5099, 117705, 31);

		/// <summary>
		/// Changing any length, such as this 51, shifts every later start. Slot 5101 begins at
		/// 117736 + 51 = 117787, and each entry after it builds on that sum. Editing one length
		/// means rewriting every start that follows in this table.
		/// </summary>
		public static string GetString5100() => StringTable.Cache[5100] ?? StringTable.DecodeAndCache(5100, 117736, 51);

		public static string GetString5101() => StringTable.Cache[5101] ?? StringTable.DecodeAndCache(5101, 117787, 18);

		public static string GetString5102() => StringTable.Cache[5102] ?? StringTable.DecodeAndCache(5102, 117805, 31);

		/// <summary>
		/// This short entry spans 7 positions from 117836, which leaves 117843 for 5104. Short and
		/// long entries are packed the same way, so only the length decides where the next one
		/// begins.
		/// </summary>
		public static string GetString5103() => StringTable.Cache[5103] ?? StringTable.DecodeAndCache(5103, 117836, 7);

		public static string GetString5104() => StringTable.Cache[5104] ?? StringTable.DecodeAndCache(5104, 117843, 31);

		public static string GetString5105() => StringTable.Cache[5105] ?? StringTable.DecodeAndCache(5105, 117874, 26);

		public static string GetString5106() => StringTable.Cache[5106] ?? StringTable.DecodeAndCache(5106, 117900, 30);

		public static string GetString5107() => StringTable.Cache[5107] ?? StringTable.DecodeAndCache(5107, 117930, 25);

		/// <summary>
		/// Slot 5108 covers 117955 through 117986, 32 positions in all. The next start, 117987,
		/// belongs to 5109, which confirms the two entries do not overlap.
		/// </summary>
		public static string GetString5108() => StringTable.Cache[5108] ?? StringTable.DecodeAndCache(5108, 117955, 32);

		public static string GetString5109() => StringTable.Cache[5109] ?? StringTable.DecodeAndCache(5109, 117987, 41);

		public static string GetString5110() => StringTable.Cache[5110] ?? StringTable.DecodeAndCache(5110, 118028, 46);

		public static string GetString5111() => StringTable.Cache[5111] ?? StringTable.DecodeAndCache(5111, 118074, 27);

		public static string GetString5112() => StringTable.Cache[5112] ?? StringTable.DecodeAndCache(5112, 118101, 28);

		/// <summary>
		/// Here 118129 + 48 = 118177, the start of 5114. The slot number, start and length are
		/// fixed at compile time, so no runtime input can make this accessor ask for a different
		/// range.
		/// </summary>
		public static string GetString5113() => StringTable.Cache[5113] ?? StringTable.DecodeAndCache(5113, 118129, 48);

		public static string GetString5114() => StringTable.Cache[5114] ?? StringTable.DecodeAndCache(5114, 118177, 14);

		public static string GetString5115() => StringTable.Cache[5115] ?? StringTable.DecodeAndCache(5115, 118191, 11);

		/// <summary>
		/// A length of 6 from 118202 ends at 118208, the start of 5117. Each accessor depends on no
		/// other accessor; the only state they share is the Cache they read.
		/// </summary>
		public static string GetString5116() => StringTable.Cache[5116] ?? StringTable.DecodeAndCache(5116, 118202, 6);

		public static string GetString5117() => StringTable.Cache[5117] ?? StringTable.DecodeAndCache(5117, 118208, 12);

		public static string GetString5118() => StringTable.Cache[5118] ?? StringTable.DecodeAndCache(5118, 118220, 44);

		public static string GetString5119() => StringTable.Cache[5119] ?? StringTable.DecodeAndCache(5119, 118264, 32);

		/// <summary>
		/// Slot 5120 spans 11 positions, 118296 up to 118307. Slot 5121 begins at that boundary, so
		/// the packing rule start(n+1) = start(n) + length(n) holds here as it does throughout this
		/// table.
		/// </summary>
		public static string GetString5120() => StringTable.Cache[5120] ?? StringTable.DecodeAndCache(5120, 118296, 11);

		public static string GetString5121() => StringTable.Cache[5121] ?? StringTable.DecodeAndCache(5121, 118307, 29);

		public static string GetString5122() => StringTable.Cache[5122] ?? StringTable.DecodeAndCache(5122, 118336, 11);

		public static string GetString5123() => StringTable.Cache[5123] ?? StringTable.DecodeAndCache(5123, 118347, 19);

		public static string GetString5124() => StringTable.Cache[5124] ?? StringTable.DecodeAndCache(5124, 118366, 7);

		public static string GetString5125() => StringTable.Cache[5125] ?? StringTable.DecodeAndCache(5125, 118373, 7);

		/// <summary>
		/// The span 118380 + 8 = 118388, which is where 5127 starts; 5127 then spans 5 and hands
		/// 118393 to 5128.
		/// </summary>
		public static string GetString5126() => StringTable.Cache[5126] ?? StringTable.DecodeAndCache(5126, 118380, 8);

		public static string GetString5127() => StringTable.Cache[5127] ?? StringTable.DecodeAndCache(5127, 118388, 5);

		public static string GetString5128() => StringTable.Cache[5128] ?? StringTable.DecodeAndCache(5128, 118393, 7);

		/// <summary>
		/// Slot 5129 spans 173 positions from 118400, ending at 118573, where 5130 begins. It is
		/// the longest entry below slot 5247, so a miss here passes DecodeAndCache a far larger
		/// length than its neighbours do.
		/// </summary>
		public static string GetString5129() => StringTable.Cache[5129] ?? StringTable.DecodeAndCache(5129, 118400, 173);

		/// <summary>
		/// This start, 118573, is exactly 118400 + 173 carried over from 5129. Shrinking or growing
		/// 5129 would need this value moved by the same amount.
		/// </summary>
		public static string GetString5130() => StringTable.Cache[5130] ?? StringTable.DecodeAndCache(5130, 118573, 22);

		public static string GetString5131() => StringTable.Cache[5131] ?? StringTable.DecodeAndCache(5131, 118595, 36);

		public static string GetString5132() => StringTable.Cache[5132] ?? StringTable.DecodeAndCache(5132, 118631, 39);

		public static string GetString5133() => StringTable.Cache[5133] ?? StringTable.DecodeAndCache(5133, 118670, 6);

		public static string GetString5134() => StringTable.Cache[5134] ?? StringTable.DecodeAndCache(5134, 118676, 32);

		public static string GetString5135() => StringTable.Cache[5135] ?? StringTable.DecodeAndCache(5135, 118708, 37);

		public static string GetString5136() => StringTable.Cache[5136] ?? StringTable.DecodeAndCache(5136, 118745, 36);

		/// <summary>
		/// Slot 5137 spans only 2, from 118781 to 118783, and 5138 starts at 118783. Because the
		/// length is passed explicitly, short entries need no terminator to be told apart from the
		/// next one.
		/// </summary>
		public static string GetString5137() => StringTable.Cache[5137] ?? StringTable.DecodeAndCache(5137, 118781, 2);

		public static string GetString5138() => StringTable.Cache[5138] ?? StringTable.DecodeAndCache(5138, 118783, 33);

		public static string GetString5139() => StringTable.Cache[5139] ?? StringTable.DecodeAndCache(5139, 118816, 24);

		public static string GetString5140() => StringTable.Cache[5140] ?? StringTable.DecodeAndCache(5140, 118840, 34);

		public static string GetString5141() => StringTable.Cache[5141] ?? StringTable.DecodeAndCache(5141, 118874, 31);

		/// <summary>
		/// A 3-long span from 118905 ends at 118908, the start of 5143.
		/// </summary>
		public static string GetString5142() => StringTable.Cache[5142] ?? StringTable.DecodeAndCache(5142, 118905, 3);

		public static string GetString5143() => StringTable.Cache[5143] ?? StringTable.DecodeAndCache(5143, 118908, 21);

		public static string GetString5144() => StringTable.Cache[5144] ?? StringTable.DecodeAndCache(5144, 118929, 5);

		public static string GetString5145() => StringTable.Cache[5145] ?? StringTable.DecodeAndCache(5145, 118934, 4);

		public static string GetString5146() => StringTable.Cache[5146] ?? StringTable.DecodeAndCache(5146, 118938, 36);

		/// <summary>
		/// Here 118974 + 66 = 119040, where 5148 begins. This is one of the longer entries in the
		/// low part of the range, behind only 5129's 173.
		/// </summary>
		public static string GetString5147() => StringTable.Cache[5147] ?? StringTable.DecodeAndCache(5147, 118974, 66);

		public static string GetString5148() => StringTable.Cache[5148] ?? StringTable.DecodeAndCache(5148, 119040, 43);

		/// <summary>
		/// Slots 5149 and 5150 each span 2, at 119083 and 119085. The next start is therefore
		/// 119087, used by 5151.
		/// </summary>
		public static string GetString5149() => StringTable.Cache[5149] ?? StringTable.DecodeAndCache(5149, 119083, 2);

		/// <summary>
		/// This slot starts where 5149 ended, 119083 + 2 = 119085, and ends at 119087. Equal
		/// lengths on neighbouring slots do not make them duplicates, because each keeps its own
		/// start.
		/// </summary>
		public static string GetString5150() => StringTable.Cache[5150] ?? StringTable.DecodeAndCache(5150, 119085, 2);

		public static string GetString5151() => StringTable.Cache[5151] ?? StringTable.DecodeAndCache(5151, 119087, 23);

		public static string GetString5152() => StringTable.Cache[5152] ?? StringTable.DecodeAndCache(5152, 119110, 24);

		/// <summary>
		/// The span 119134 + 48 = 119182 gives 5154 its start. A maintainer checking the chain only
		/// needs to add each length to its start and compare the result with the next start.
		/// </summary>
		public static string GetString5153() => StringTable.Cache[5153] ?? StringTable.DecodeAndCache(5153, 119134, 48);

		public static string GetString5154() => StringTable.Cache[5154] ?? StringTable.DecodeAndCache(5154, 119182, 22);

		public static string GetString5155() => StringTable.Cache[5155] ?? StringTable.DecodeAndCache(5155, 119204, 12);

		public static string GetString5156() => StringTable.Cache[5156] ?? StringTable.DecodeAndCache(5156, 119216, 7);

		public static string GetString5157() => StringTable.Cache[5157] ?? StringTable.DecodeAndCache(5157, 119223, 30);

		public static string GetString5158() => StringTable.Cache[5158] ?? StringTable.DecodeAndCache(5158, 119253, 6);

		public static string GetString5159() => StringTable.Cache[5159] ?? StringTable.DecodeAndCache(5159, 119259, 37);

		public static string GetString5160() => StringTable.Cache[5160] ?? StringTable.DecodeAndCache(5160, 119296, 11);

		public static string GetString5161() => StringTable.Cache[5161] ?? StringTable.DecodeAndCache(5161, 119307, 38);

		public static string GetString5162() => StringTable.Cache[5162] ?? StringTable.DecodeAndCache(5162, 119345, 5);

		public static string GetString5163() => StringTable.Cache[5163] ?? StringTable.DecodeAndCache(5163, 119350, 43);

		/// <summary>
		/// Slot 5164 spans 57, from 119393 to 119450, and 5165 starts at 119450.
		/// </summary>
		public static string GetString5164() => StringTable.Cache[5164] ?? StringTable.DecodeAndCache(5164, 119393, 57);

		public static string GetString5165() => StringTable.Cache[5165] ?? StringTable.DecodeAndCache(5165, 119450, 15);

		public static string GetString5166() => StringTable.Cache[5166] ?? StringTable.DecodeAndCache(5166, 119465, 27);

		public static string GetString5167() => StringTable.Cache[5167] ?? StringTable.DecodeAndCache(5167, 119492, 28);

		/// <summary>
		/// An 11-long span from 119520 ends at 119531, matching 5169's start.
		/// </summary>
		public static string GetString5168() => StringTable.Cache[5168] ?? StringTable.DecodeAndCache(5168, 119520, 11);

		public static string GetString5169() => StringTable.Cache[5169] ?? StringTable.DecodeAndCache(5169, 119531, 34);

		public static string GetString5170() => StringTable.Cache[5170] ?? StringTable.DecodeAndCache(5170, 119565, 44);

		public static string GetString5171() => StringTable.Cache[5171] ?? StringTable.DecodeAndCache(5171, 119609, 38);

		public static string GetString5172() => StringTable.Cache[5172] ?? StringTable.DecodeAndCache(5172, 119647, 7);

		public static string GetString5173() => StringTable.Cache[5173] ?? StringTable.DecodeAndCache(5173, 119654, 6);

		public static string GetString5174() => StringTable.Cache[5174] ?? StringTable.DecodeAndCache(5174, 119660, 8);

		public static string GetString5175() => StringTable.Cache[5175] ?? StringTable.DecodeAndCache(5175, 119668, 20);

		public static string GetString5176() => StringTable.Cache[5176] ?? StringTable.DecodeAndCache(5176, 119688, 16);

		public static string GetString5177() => StringTable.Cache[5177] ?? StringTable.DecodeAndCache(5177, 119704, 13);

		public static string GetString5178() => StringTable.Cache[5178] ?? StringTable.DecodeAndCache(5178, 119717, 9);

		/// <summary>
		/// Slot 5179 has a length of 3: 119726 + 3 = 119729, where 5180 begins.
		/// </summary>
		public static string GetString5179() => StringTable.Cache[5179] ?? StringTable.DecodeAndCache(5179, 119726, 3);

		public static string GetString5180() => StringTable.Cache[5180] ?? StringTable.DecodeAndCache(5180, 119729, 10);

		public static string GetString5181() => StringTable.Cache[5181] ?? StringTable.DecodeAndCache(5181, 119739, 8);

		public static string GetString5182() => StringTable.Cache[5182] ?? StringTable.DecodeAndCache(5182, 119747, 7);

		public static string GetString5183() => StringTable.Cache[5183] ?? StringTable.DecodeAndCache(5183, 119754, 10);

		public static string GetString5184() => StringTable.Cache[5184] ?? StringTable.DecodeAndCache(5184, 119764, 14);

		public static string GetString5185() => StringTable.Cache[5185] ?? StringTable.DecodeAndCache(5185, 119778, 12);

		public static string GetString5186() => StringTable.Cache[5186] ?? StringTable.DecodeAndCache(5186, 119790, 8);

		public static string GetString5187() => StringTable.Cache[5187] ?? StringTable.DecodeAndCache(5187, 119798, 9);

		/// <summary>
		/// Slots 5187 and 5188 both span 9, at 119798 and 119807. This one ends at 119816, the
		/// start of 5189.
		/// </summary>
		public static string GetString5188() => StringTable.Cache[5188] ?? StringTable.DecodeAndCache(5188, 119807, 9);

		public static string GetString5189() => StringTable.Cache[5189] ?? StringTable.DecodeAndCache(5189, 119816, 4);

		public static string GetString5190() => StringTable.Cache[5190] ?? StringTable.DecodeAndCache(5190, 119820, 13);

		public static string GetString5191() => StringTable.Cache[5191] ?? StringTable.DecodeAndCache(5191, 119833, 11);

		public static string GetString5192() => StringTable.Cache[5192] ?? StringTable.DecodeAndCache(5192, 119844, 13);

		public static string GetString5193() => StringTable.Cache[5193] ?? StringTable.DecodeAndCache(5193, 119857, 14);

		/// <summary>
		/// Here 119871 + 15 = 119886, the start of 5195, which itself spans 5 and ends at 119891.
		/// </summary>
		public static string GetString5194() => StringTable.Cache[5194] ?? StringTable.DecodeAndCache(5194, 119871, 15);

		public static string GetString5195() => StringTable.Cache[5195] ?? StringTable.DecodeAndCache(5195, 119886, 5);

		public static string GetString5196() => StringTable.Cache[5196] ?? StringTable.DecodeAndCache(5196, 119891, 8);

		public static string GetString5197() => StringTable.Cache[5197] ?? StringTable.DecodeAndCache(5197, 119899, 26);

		/// <summary>
		/// A 2-long span from 119925 ends at 119927, where 5199 and its 46 positions begin.
		/// </summary>
		public static string GetString5198() => StringTable.Cache[5198] ?? StringTable.DecodeAndCache(5198, 119925, 2);

		public static string GetString5199() => StringTable.Cache[5199] ?? StringTable.DecodeAndCache(5199, 119927, 46);

		public static string GetString5200() => StringTable.Cache[5200] ?? StringTable.DecodeAndCache(5200, 119973, 9);

		public static string GetString5201() => StringTable.Cache[5201] ?? StringTable.DecodeAndCache(5201, 119982, 4);

		/// <summary>
		/// Slot 5202 has length 1, the smallest in this table; only 5206 also has length 1. It
		/// occupies 119986 alone, and 5203 starts at 119987.
		/// </summary>
		public static string GetString5202() => StringTable.Cache[5202] ?? StringTable.DecodeAndCache(5202, 119986, 1);

		/// <summary>
		/// Slots 5203, 5204 and 5205 each span 4. Their starts are 119987, 119991 and 119995, and
		/// the run ends at 119999.
		/// </summary>
		public static string GetString5203() => StringTable.Cache[5203] ?? StringTable.DecodeAndCache(5203, 119987, 4);

		public static string GetString5204() => StringTable.Cache[5204] ?? StringTable.DecodeAndCache(5204, 119991, 4);

		public static string GetString5205() => StringTable.Cache[5205] ?? StringTable.DecodeAndCache(5205, 119995, 4);

		/// <summary>
		/// Slot 5206 is the second length-1 entry, occupying 119999 only, so 5207 starts at 120000.
		/// </summary>
		public static string GetString5206() => StringTable.Cache[5206] ?? StringTable.DecodeAndCache(5206, 119999, 1);

		/// <summary>
		/// This entry starts at 120000, as carried over from 119999 + 1, and spans 4 to 120004.
		/// </summary>
		public static string GetString5207() => StringTable.Cache[5207] ?? StringTable.DecodeAndCache(5207, 120000, 4);

		public static string GetString5208() => StringTable.Cache[5208] ?? StringTable.DecodeAndCache(5208, 120004, 7);

		public static string GetString5209() => StringTable.Cache[5209] ?? StringTable.DecodeAndCache(5209, 120011, 5);

		public static string GetString5210() => StringTable.Cache[5210] ?? StringTable.DecodeAndCache(5210, 120016, 5);

		public static string GetString5211() => StringTable.Cache[5211] ?? StringTable.DecodeAndCache(5211, 120021, 5);

		public static string GetString5212() => StringTable.Cache[5212] ?? StringTable.DecodeAndCache(5212, 120026, 8);

		public static string GetString5213() => StringTable.Cache[5213] ?? StringTable.DecodeAndCache(5213, 120034, 5);

		/// <summary>
		/// Slot 5214 spans 26 positions, from 120039 to 120065, where 5215 begins.
		/// </summary>
		public static string GetString5214() => StringTable.Cache[5214] ?? StringTable.DecodeAndCache(5214, 120039, 26);

		public static string GetString5215() => StringTable.Cache[5215] ?? StringTable.DecodeAndCache(5215, 120065, 4);

		public static string GetString5216() => StringTable.Cache[5216] ?? StringTable.DecodeAndCache(5216, 120069, 13);

		public static string GetString5217() => StringTable.Cache[5217] ?? StringTable.DecodeAndCache(5217, 120082, 33);

		public static string GetString5218() => StringTable.Cache[5218] ?? StringTable.DecodeAndCache(5218, 120115, 24);

		/// <summary>
		/// Here 120139 + 58 = 120197, the start of 5220.
		/// </summary>
		public static string GetString5219() => StringTable.Cache[5219] ?? StringTable.DecodeAndCache(5219, 120139, 58);

		public static string GetString5220() => StringTable.Cache[5220] ?? StringTable.DecodeAndCache(5220, 120197, 33);

		public static string GetString5221() => StringTable.Cache[5221] ?? StringTable.DecodeAndCache(5221, 120230, 28);

		public static string GetString5222() => StringTable.Cache[5222] ?? StringTable.DecodeAndCache(5222, 120258, 25);

		public static string GetString5223() => StringTable.Cache[5223] ?? StringTable.DecodeAndCache(5223, 120283, 46);

		public static string GetString5224() => StringTable.Cache[5224] ?? StringTable.DecodeAndCache(5224, 120329, 31);

		public static string GetString5225() => StringTable.Cache[5225] ?? StringTable.DecodeAndCache(5225, 120360, 5);

		/// <summary>
		/// Slot 5226 spans 75, from 120365 to 120440, where the 2-long 5227 begins.
		/// </summary>
		public static string GetString5226() => StringTable.Cache[5226] ?? StringTable.DecodeAndCache(5226, 120365, 75);

		/// <summary>
		/// This 2-long span starts at 120440, equal to 120365 + 75 from 5226, and ends at 120442.
		/// </summary>
		public static string GetString5227() => StringTable.Cache[5227] ?? StringTable.DecodeAndCache(5227, 120440, 2);

		public static string GetString5228() => StringTable.Cache[5228] ?? StringTable.DecodeAndCache(5228, 120442, 11);

		public static string GetString5229() => StringTable.Cache[5229] ?? StringTable.DecodeAndCache(5229, 120453, 7);

		public static string GetString5230() => StringTable.Cache[5230] ?? StringTable.DecodeAndCache(5230, 120460, 10);

		public static string GetString5231() => StringTable.Cache[5231] ?? StringTable.DecodeAndCache(5231, 120470, 12);

		public static string GetString5232() => StringTable.Cache[5232] ?? StringTable.DecodeAndCache(5232, 120482, 3);

		public static string GetString5233() => StringTable.Cache[5233] ?? StringTable.DecodeAndCache(5233, 120485, 8);

		public static string GetString5234() => StringTable.Cache[5234] ?? StringTable.DecodeAndCache(5234, 120493, 8);

		public static string GetString5235() => StringTable.Cache[5235] ?? StringTable.DecodeAndCache(5235, 120501, 3);

		/// <summary>
		/// Slot 5236 spans 3 and ends at 120507. Slots 5237, 5238 and 5239 then each span 10, at
		/// 120507, 120517 and 120527, ending at 120537.
		/// </summary>
		public static string GetString5236() => StringTable.Cache[5236] ?? StringTable.DecodeAndCache(5236, 120504, 3);

		public static string GetString5237() => StringTable.Cache[5237] ?? StringTable.DecodeAndCache(5237, 120507, 10);

		public static string GetString5238() => StringTable.Cache[5238] ?? StringTable.DecodeAndCache(5238, 120517, 10);

		public static string GetString5239() => StringTable.Cache[5239] ?? StringTable.DecodeAndCache(5239, 120527, 10);

		public static string GetString5240() => StringTable.Cache[5240] ?? StringTable.DecodeAndCache(5240, 120537, 4);

		public static string GetString5241() => StringTable.Cache[5241] ?? StringTable.DecodeAndCache(5241, 120541, 10);

		public static string GetString5242() => StringTable.Cache[5242] ?? StringTable.DecodeAndCache(5242, 120551, 14);

		/// <summary>
		/// A 6-long span from 120565 ends at 120571, the start of 5244.
		/// </summary>
		public static string GetString5243() => StringTable.Cache[5243] ?? StringTable.DecodeAndCache(5243, 120565, 6);

		public static string GetString5244() => StringTable.Cache[5244] ?? StringTable.DecodeAndCache(5244, 120571, 44);

		public static string GetString5245() => StringTable.Cache[5245] ?? StringTable.DecodeAndCache(5245, 120615, 38);

		/// <summary>
		/// Here 120653 + 16 = 120669, which is where the longest entry in the table, 5247, begins.
		/// </summary>
		public static string GetString5246() => StringTable.Cache[5246] ?? StringTable.DecodeAndCache(5246, 120653, 16);

		/// <summary>
		/// Slot 5247 spans 471 positions, from 120669 to 121140, the largest length in this table.
		/// A cache miss here therefore asks DecodeAndCache for more than two and a half times the
		/// span of any other slot.
		/// </summary>
		public static string GetString5247() => StringTable.Cache[5247] ?? StringTable.DecodeAndCache(5247, 120669, 471);

		/// <summary>
		/// This start, 121140, equals 120669 + 471 from 5247. Any change to 5247's length would
		/// need this start and every later one moved by the same difference.
		/// </summary>
		public static string GetString5248() => StringTable.Cache[5248] ?? StringTable.DecodeAndCache(5248, 121140, 20);

		public static string GetString5249() => StringTable.Cache[5249] ?? StringTable.DecodeAndCache(5249, 121160, 6);

		public static string GetString5250() => StringTable.Cache[5250] ?? StringTable.DecodeAndCache(5250, 121166, 18);

		public static string GetString5251() => StringTable.Cache[5251] ?? StringTable.DecodeAndCache(5251, 121184, 22);

		public static string GetString5252() => StringTable.Cache[5252] ?? StringTable.DecodeAndCache(5252, 121206, 16);

		/// <summary>
		/// Slot 5253 spans 35, from 121222 to 121257, where 5254 starts.
		/// </summary>
		public static string GetString5253() => StringTable.Cache[5253] ?? StringTable.DecodeAndCache(5253, 121222, 35);

		public static string GetString5254() => StringTable.Cache[5254] ?? StringTable.DecodeAndCache(5254, 121257, 30);

		public static string GetString5255() => StringTable.Cache[5255] ?? StringTable.DecodeAndCache(5255, 121287, 7);

		public static string GetString5256() => StringTable.Cache[5256] ?? StringTable.DecodeAndCache(5256, 121294, 8);

		public static string GetString5257() => StringTable.Cache[5257] ?? StringTable.DecodeAndCache(5257, 121302, 25);

		public static string GetString5258() => StringTable.Cache[5258] ?? StringTable.DecodeAndCache(5258, 121327, 4);

		public static string GetString5259() => StringTable.Cache[5259] ?? StringTable.DecodeAndCache(5259, 121331, 14);

		public static string GetString5260() => StringTable.Cache[5260] ?? StringTable.DecodeAndCache(5260, 121345, 31);

		public static string GetString5261() => StringTable.Cache[5261] ?? StringTable.DecodeAndCache(5261, 121376, 20);

		public static string GetString5262() => StringTable.Cache[5262] ?? StringTable.DecodeAndCache(5262, 121396, 12);

		/// <summary>
		/// Here 121408 + 40 = 121448, the start of 5264.
		/// </summary>
		public static string GetString5263() => StringTable.Cache[5263] ?? StringTable.DecodeAndCache(5263, 121408, 40);

		public static string GetString5264() => StringTable.Cache[5264] ?? StringTable.DecodeAndCache(5264, 121448, 11);

		public static string GetString5265() => StringTable.Cache[5265] ?? StringTable.DecodeAndCache(5265, 121459, 37);

		public static string GetString5266() => StringTable.Cache[5266] ?? StringTable.DecodeAndCache(5266, 121496, 40);

		public static string GetString5267() => StringTable.Cache[5267] ?? StringTable.DecodeAndCache(5267, 121536, 7);

		public static string GetString5268() => StringTable.Cache[5268] ?? StringTable.DecodeAndCache(5268, 121543, 16);

		/// <summary>
		/// Slot 5269 spans 52, from 121559 to 121611, matching the start of 5270.
		/// </summary>
		public static string GetString5269() => StringTable.Cache[5269] ?? StringTable.DecodeAndCache(5269, 121559, 52);

		public static string GetString5270() => StringTable.Cache[5270] ?? StringTable.DecodeAndCache(5270, 121611, 17);

		public static string GetString5271() => StringTable.Cache[5271] ?? StringTable.DecodeAndCache(5271, 121628, 9);

		public static string GetString5272() => StringTable.Cache[5272] ?? StringTable.DecodeAndCache(5272, 121637, 9);

		public static string GetString5273() => StringTable.Cache[5273] ?? StringTable.DecodeAndCache(5273, 121646, 21);

		public static string GetString5274() => StringTable.Cache[5274] ?? StringTable.DecodeAndCache(5274, 121667, 18);

		public static string GetString5275() => StringTable.Cache[5275] ?? StringTable.DecodeAndCache(5275, 121685, 14);

		public static string GetString5276() => StringTable.Cache[5276] ?? StringTable.DecodeAndCache(5276, 121699, 16);

		public static string GetString5277() => StringTable.Cache[5277] ?? StringTable.DecodeAndCache(5277, 121715, 17);

		/// <summary>
		/// A 29-long span from 121732 ends at 121761, where 5279 begins.
		/// </summary>
		public static string GetString5278() => StringTable.Cache[5278] ?? StringTable.DecodeAndCache(5278, 121732, 29);

		public static string GetString5279() => StringTable.Cache[5279] ?? StringTable.DecodeAndCache(5279, 121761, 16);

		public static string GetString5280() => StringTable.Cache[5280] ?? StringTable.DecodeAndCache(5280, 121777, 9);

		public static string GetString5281() => StringTable.Cache[5281] ?? StringTable.DecodeAndCache(5281, 121786, 26);

		public static string GetString5282() => StringTable.Cache[5282] ?? StringTable.DecodeAndCache(5282, 121812, 13);

		public static string GetString5283() => StringTable.Cache[5283] ?? StringTable.DecodeAndCache(5283, 121825, 17);

		public static string GetString5284() => StringTable.Cache[5284] ?? StringTable.DecodeAndCache(5284, 121842, 7);

		public static string GetString5285() => StringTable.Cache[5285] ?? StringTable.DecodeAndCache(5285, 121849, 14);

		public static string GetString5286() => StringTable.Cache[5286] ?? StringTable.DecodeAndCache(5286, 121863, 23);

		public static string GetString5287() => StringTable.Cache[5287] ?? StringTable.DecodeAndCache(5287, 121886, 12);

		/// <summary>
		/// Slot 5288 spans 53, from 121898 to 121951, the start of 5289.
		/// </summary>
		public static string GetString5288() => StringTable.Cache[5288] ?? StringTable.DecodeAndCache(5288, 121898, 53);

		public static string GetString5289() => StringTable.Cache[5289] ?? StringTable.DecodeAndCache(5289, 121951, 19);

		public static string GetString5290() => StringTable.Cache[5290] ?? StringTable.DecodeAndCache(5290, 121970, 28);

		/// <summary>
		/// Slot 5291 spans 67 from 121998 to 122065, and 5292 picks up at 122065.
		/// </summary>
		public static string GetString5291() => StringTable.Cache[5291] ?? StringTable.DecodeAndCache(5291, 121998, 67);

		/// <summary>
		/// This 68-long span starts where 5291 ended and runs to 122133, the start of 5293.
		/// </summary>
		public static string GetString5292() => StringTable.Cache[5292] ?? StringTable.DecodeAndCache(5292, 122065, 68);

		public static string GetString5293() => StringTable.Cache[5293] ?? StringTable.DecodeAndCache(5293, 122133, 23);

		public static string GetString5294() => StringTable.Cache[5294] ?? StringTable.DecodeAndCache(5294, 122156, 21);

		public static string GetString5295() => StringTable.Cache[5295] ?? StringTable.DecodeAndCache(5295, 122177, 5);

		public static string GetString5296() => StringTable.Cache[5296] ?? StringTable.DecodeAndCache(5296, 122182, 7);

		public static string GetString5297() => StringTable.Cache[5297] ?? StringTable.DecodeAndCache(5297, 122189, 11);

		public static string GetString5298() => StringTable.Cache[5298] ?? StringTable.DecodeAndCache(5298, 122200, 11);

		/// <summary>
		/// Here 122211 + 27 = 122238, the start of 5300.
		/// </summary>
		public static string GetString5299() => StringTable.Cache[5299] ?? StringTable.DecodeAndCache(5299, 122211, 27);

		public static string GetString5300() => StringTable.Cache[5300] ?? StringTable.DecodeAndCache(5300, 122238, 36);

		public static string GetString5301() => StringTable.Cache[5301] ?? StringTable.DecodeAndCache(5301, 122274, 7);

		public static string GetString5302() => StringTable.Cache[5302] ?? StringTable.DecodeAndCache(5302, 122281, 8);

		public static string GetString5303() => StringTable.Cache[5303] ?? StringTable.DecodeAndCache(5303, 122289, 26);

		public static string GetString5304() => StringTable.Cache[5304] ?? StringTable.DecodeAndCache(5304, 122315, 11);

		public static string GetString5305() => StringTable.Cache[5305] ?? StringTable.DecodeAndCache(5305, 122326, 16);

		public static string GetString5306() => StringTable.Cache[5306] ?? StringTable.DecodeAndCache(5306, 122342, 14);

		public static string GetString5307() => StringTable.Cache[5307] ?? StringTable.DecodeAndCache(5307, 122356, 13);

		/// <summary>
		/// Slot 5308 spans 7, from 122369 to 122376, where 5309 begins.
		/// </summary>
		public static string GetString5308() => StringTable.Cache[5308] ?? StringTable.DecodeAndCache(5308, 122369, 7);

		public static string GetString5309() => StringTable.Cache[5309] ?? StringTable.DecodeAndCache(5309, 122376, 9);

		public static string GetString5310() => StringTable.Cache[5310] ?? StringTable.DecodeAndCache(5310, 122385, 8);

		public static string GetString5311() => StringTable.Cache[5311] ?? StringTable.DecodeAndCache(5311, 122393, 10);

		public static string GetString5312() => StringTable.Cache[5312] ?? StringTable.DecodeAndCache(5312, 122403, 16);

		public static string GetString5313() => StringTable.Cache[5313] ?? StringTable.DecodeAndCache(5313, 122419, 9);

		public static string GetString5314() => StringTable.Cache[5314] ?? StringTable.DecodeAndCache(5314, 122428, 6);

		public static string GetString5315() => StringTable.Cache[5315] ?? StringTable.DecodeAndCache(5315, 122434, 10);

		public static string GetString5316() => StringTable.Cache[5316] ?? StringTable.DecodeAndCache(5316, 122444, 11);

		public static string GetString5317() => StringTable.Cache[5317] ?? StringTable.DecodeAndCache(5317, 122455, 11);

		public static string GetString5318() => StringTable.Cache[5318] ?? StringTable.DecodeAndCache(5318, 122466, 12);

		/// <summary>
		/// A 13-long span from 122478 ends at 122491, the start of 5320.
		/// </summary>
		public static string GetString5319() => StringTable.Cache[5319] ?? StringTable.DecodeAndCache(5319, 122478, 13);

		public static string GetString5320() => StringTable.Cache[5320] ?? StringTable.DecodeAndCache(5320, 122491, 11);

		public static string GetString5321() => StringTable.Cache[5321] ?? StringTable.DecodeAndCache(5321, 122502, 15);

		public static string GetString5322() => StringTable.Cache[5322] ?? StringTable.DecodeAndCache(5322, 122517, 12);

		public static string GetString5323() => StringTable.Cache[5323] ?? StringTable.DecodeAndCache(5323, 122529, 8);

		public static string GetString5324() => StringTable.Cache[5324] ?? StringTable.DecodeAndCache(5324, 122537, 8);

		public static string GetString5325() => StringTable.Cache[5325] ?? StringTable.DecodeAndCache(5325, 122545, 16);

		public static string GetString5326() => StringTable.Cache[5326] ?? StringTable.DecodeAndCache(5326, 122561, 9);

		public static string GetString5327() => StringTable.Cache[5327] ?? StringTable.DecodeAndCache(5327, 122570, 17);

		/// <summary>
		/// Slot 5328 spans 10, from 122587 to 122597, which 5329 uses as its start.
		/// </summary>
		public static string GetString5328() => StringTable.Cache[5328] ?? StringTable.DecodeAndCache(5328, 122587, 10);

		public static string GetString5329() => StringTable.Cache[5329] ?? StringTable.DecodeAndCache(5329, 122597, 13);

		public static string GetString5330() => StringTable.Cache[5330] ?? StringTable.DecodeAndCache(5330, 122610, 14);

		public static string GetString5331() => StringTable.Cache[5331] ?? StringTable.DecodeAndCache(5331, 122624, 12);

		public static string GetString5332() => StringTable.Cache[5332] ?? StringTable.DecodeAndCache(5332, 122636, 12);

		public static string GetString5333() => StringTable.Cache[5333] ?? StringTable.DecodeAndCache(5333, 122648, 14);

		public static string GetString5334() => StringTable.Cache[5334] ?? StringTable.DecodeAndCache(5334, 122662, 16);

		public static string GetString5335() => StringTable.Cache[5335] ?? StringTable.DecodeAndCache(5335, 122678, 16);

		public static string GetString5336() => StringTable.Cache[5336] ?? StringTable.DecodeAndCache(5336, 122694, 12);

		public static string GetString5337() => StringTable.Cache[5337] ?? StringTable.DecodeAndCache(5337, 122706, 15);

		/// <summary>
		/// Slots 5338 and 5339 each span 11, at 122721 and 122732. Together they end at 122743, the
		/// start of 5340.
		/// </summary>
		public static string GetString5338() => StringTable.Cache[5338] ?? StringTable.DecodeAndCache(5338, 122721, 11);

		public static string GetString5339() => StringTable.Cache[5339] ?? StringTable.DecodeAndCache(5339, 122732, 11);

		public static string GetString5340() => StringTable.Cache[5340] ?? StringTable.DecodeAndCache(5340, 122743, 13);

		public static string GetString5341() => StringTable.Cache[5341] ?? StringTable.DecodeAndCache(5341, 122756, 11);

		public static string GetString5342() => StringTable.Cache[5342] ?? StringTable.DecodeAndCache(5342, 122767, 14);

		public static string GetString5343() => StringTable.Cache[5343] ?? StringTable.DecodeAndCache(5343, 122781, 13);

		public static string GetString5344() => StringTable.Cache[5344] ?? StringTable.DecodeAndCache(5344, 122794, 15);

		public static string GetString5345() => StringTable.Cache[5345] ?? StringTable.DecodeAndCache(5345, 122809, 19);

		public static string GetString5346() => StringTable.Cache[5346] ?? StringTable.DecodeAndCache(5346, 122828, 11);

		/// <summary>
		/// Here 122839 + 6 = 122845, where 5348 starts.
		/// </summary>
		public static string GetString5347() => StringTable.Cache[5347] ?? StringTable.DecodeAndCache(5347, 122839, 6);

		public static string GetString5348() => StringTable.Cache[5348] ?? StringTable.DecodeAndCache(5348, 122845, 15);

		public static string GetString5349() => StringTable.Cache[5349] ?? StringTable.DecodeAndCache(5349, 122860, 5);

		public static string GetString5350() => StringTable.Cache[5350] ?? StringTable.DecodeAndCache(5350, 122865, 10);

		public static string GetString5351() => StringTable.Cache[5351] ?? StringTable.DecodeAndCache(5351, 122875, 9);

		public static string GetString5352() => StringTable.Cache[5352] ?? StringTable.DecodeAndCache(5352, 122884, 12);

		public static string GetString5353() => StringTable.Cache[5353] ?? StringTable.DecodeAndCache(5353, 122896, 8);

		public static string GetString5354() => StringTable.Cache[5354] ?? StringTable.DecodeAndCache(5354, 122904, 13);

		public static string GetString5355() => StringTable.Cache[5355] ?? StringTable.DecodeAndCache(5355, 122917, 9);

		/// <summary>
		/// Slots 5356 and 5357 each span 5, at 122926 and 122931. The pair ends at 122936, the
		/// start of 5358.
		/// </summary>
		public static string GetString5356() => StringTable.Cache[5356] ?? StringTable.DecodeAndCache(5356, 122926, 5);

		public static string GetString5357() => StringTable.Cache[5357] ?? StringTable.DecodeAndCache(5357, 122931, 5);

		public static string GetString5358() => StringTable.Cache[5358] ?? StringTable.DecodeAndCache(5358, 122936, 13);

		public static string GetString5359() => StringTable.Cache[5359] ?? StringTable.DecodeAndCache(5359, 122949, 25);

		public static string GetString5360() => StringTable.Cache[5360] ?? StringTable.DecodeAndCache(5360, 122974, 29);

		/// <summary>
		/// Slot 5361 spans 48, from 123003 to 123051, where 5362 begins.
		/// </summary>
		public static string GetString5361() => StringTable.Cache[5361] ?? StringTable.DecodeAndCache(5361, 123003, 48);

		public static string GetString5362() => StringTable.Cache[5362] ?? StringTable.DecodeAndCache(5362, 123051, 16);

		public static string GetString5363() => StringTable.Cache[5363] ?? StringTable.DecodeAndCache(5363, 123067, 18);

		public static string GetString5364() => StringTable.Cache[5364] ?? StringTable.DecodeAndCache(5364, 123085, 24);

		public static string GetString5365() => StringTable.Cache[5365] ?? StringTable.DecodeAndCache(5365, 123109, 28);

		public static string GetString5366() => StringTable.Cache[5366] ?? StringTable.DecodeAndCache(5366, 123137, 11);

		public static string GetString5367() => StringTable.Cache[5367] ?? StringTable.DecodeAndCache(5367, 123148, 15);

		public static string GetString5368() => StringTable.Cache[5368] ?? StringTable.DecodeAndCache(5368, 123163, 10);

		public static string GetString5369() => StringTable.Cache[5369] ?? StringTable.DecodeAndCache(5369, 123173, 16);

		public static string GetString5370() => StringTable.Cache[5370] ?? StringTable.DecodeAndCache(5370, 123189, 8);

		public static string GetString5371() => StringTable.Cache[5371] ?? StringTable.DecodeAndCache(5371, 123197, 10);

		/// <summary>
		/// A 51-long span from 123207 ends at 123258, the start of 5373.
		/// </summary>
		public static string GetString5372() => StringTable.Cache[5372] ?? StringTable.DecodeAndCache(5372, 123207, 51);

		public static string GetString5373() => StringTable.Cache[5373] ?? StringTable.DecodeAndCache(5373, 123258, 14);

		public static string GetString5374() => StringTable.Cache[5374] ?? StringTable.DecodeAndCache(5374, 123272, 49);

		public static string GetString5375() => StringTable.Cache[5375] ?? StringTable.DecodeAndCache(5375, 123321, 10);

		/// <summary>
		/// Slot 5376 spans 52, from 123331 to 123383, which is where the 2-long 5377 begins.
		/// </summary>
		public static string GetString5376() => StringTable.Cache[5376] ?? StringTable.DecodeAndCache(5376, 123331, 52);

		/// <summary>
		/// This 2-long span runs from 123383 to 123385, where 5378 starts.
		/// </summary>
		public static string GetString5377() => StringTable.Cache[5377] ?? StringTable.DecodeAndCache(5377, 123383, 2);

		public static string GetString5378() => StringTable.Cache[5378] ?? StringTable.DecodeAndCache(5378, 123385, 24);

		public static string GetString5379() => StringTable.Cache[5379] ?? StringTable.DecodeAndCache(5379, 123409, 22);

		public static string GetString5380() => StringTable.Cache[5380] ?? StringTable.DecodeAndCache(5380, 123431, 31);

		public static string GetString5381() => StringTable.Cache[5381] ?? StringTable.DecodeAndCache(5381, 123462, 43);

		public static string GetString5382() => StringTable.Cache[5382] ?? StringTable.DecodeAndCache(5382, 123505, 20);

		public static string GetString5383() => StringTable.Cache[5383] ?? StringTable.DecodeAndCache(5383, 123525, 19);

		public static string GetString5384() => StringTable.Cache[5384] ?? StringTable.DecodeAndCache(5384, 123544, 18);

		public static string GetString5385() => StringTable.Cache[5385] ?? StringTable.DecodeAndCache(5385, 123562, 7);

		public static string GetString5386() => StringTable.Cache[5386] ?? StringTable.DecodeAndCache(5386, 123569, 33);

		public static string GetString5387() => StringTable.Cache[5387] ?? StringTable.DecodeAndCache(5387, 123602, 19);

		/// <summary>
		/// Here 123621 + 24 = 123645, the start of 5389.
		/// </summary>
		public static string GetString5388() => StringTable.Cache[5388] ?? StringTable.DecodeAndCache(5388, 123621, 24);

		public static string GetString5389() => StringTable.Cache[5389] ?? StringTable.DecodeAndCache(5389, 123645, 12);

		public static string GetString5390() => StringTable.Cache[5390] ?? StringTable.DecodeAndCache(5390, 123657, 19);

		public static string GetString5391() => StringTable.Cache[5391] ?? StringTable.DecodeAndCache(5391, 123676, 5);

		public static string GetString5392() => StringTable.Cache[5392] ?? StringTable.DecodeAndCache(5392, 123681, 24);

		public static string GetString5393() => StringTable.Cache[5393] ?? StringTable.DecodeAndCache(5393, 123705, 9);

		public static string GetString5394() => StringTable.Cache[5394] ?? StringTable.DecodeAndCache(5394, 123714, 25);

		public static string GetString5395() => StringTable.Cache[5395] ?? StringTable.DecodeAndCache(5395, 123739, 11);

		/// <summary>
		/// Slot 5396 spans 38, from 123750 to 123788, where 5397 begins.
		/// </summary>
		public static string GetString5396() => StringTable.Cache[5396] ?? StringTable.DecodeAndCache(5396, 123750, 38);

		public static string GetString5397() => StringTable.Cache[5397] ?? StringTable.DecodeAndCache(5397, 123788, 23);

		public static string GetString5398() => StringTable.Cache[5398] ?? StringTable.DecodeAndCache(5398, 123811, 15);

		public static string GetString5399() => StringTable.Cache[5399] ?? StringTable.DecodeAndCache(5399, 123826, 5);

		public static string GetString5400() => StringTable.Cache[5400] ?? StringTable.DecodeAndCache(5400, 123831, 8);

		public static string GetString5401() => StringTable.Cache[5401] ?? StringTable.DecodeAndCache(5401, 123839, 25);

		public static string GetString5402() => StringTable.Cache[5402] ?? StringTable.DecodeAndCache(5402, 123864, 9);

		public static string GetString5403() => StringTable.Cache[5403] ?? StringTable.DecodeAndCache(5403, 123873, 25);

		public static string GetString5404() => StringTable.Cache[5404] ?? StringTable.DecodeAndCache(5404, 123898, 8);

		/// <summary>
		/// A 37-long span from 123906 ends at 123943, the start of 5406.
		/// </summary>
		public static string GetString5405() => StringTable.Cache[5405] ?? StringTable.DecodeAndCache(5405, 123906, 37);

		public static string GetString5406() => StringTable.Cache[5406] ?? StringTable.DecodeAndCache(5406, 123943, 19);

		public static string GetString5407() => StringTable.Cache[5407] ?? StringTable.DecodeAndCache(5407, 123962, 30);

		public static string GetString5408() => StringTable.Cache[5408] ?? StringTable.DecodeAndCache(5408, 123992, 19);

		public static string GetString5409() => StringTable.Cache[5409] ?? StringTable.DecodeAndCache(5409, 124011, 23);

		public static string GetString5410() => StringTable.Cache[5410] ?? StringTable.DecodeAndCache(5410, 124034, 7);

		public static string GetString5411() => StringTable.Cache[5411] ?? StringTable.DecodeAndCache(5411, 124041, 21);

		public static string GetString5412() => StringTable.Cache[5412] ?? StringTable.DecodeAndCache(5412, 124062, 5);

		/// <summary>
		/// Slot 5413 spans 34, from 124067 to 124101, where the 4-long 5414 begins.
		/// </summary>
		public static string GetString5413() => StringTable.Cache[5413] ?? StringTable.DecodeAndCache(5413, 124067, 34);

		public static string GetString5414() => StringTable.Cache[5414] ?? StringTable.DecodeAndCache(5414, 124101, 4);

		public static string GetString5415() => StringTable.Cache[5415] ?? StringTable.DecodeAndCache(5415, 124105, 29);

		public static string GetString5416() => StringTable.Cache[5416] ?? StringTable.DecodeAndCache(5416, 124134, 16);

		public static string GetString5417() => StringTable.Cache[5417] ?? StringTable.DecodeAndCache(5417, 124150, 30);

		public static string GetString5418() => StringTable.Cache[5418] ?? StringTable.DecodeAndCache(5418, 124180, 21);

		public static string GetString5419() => StringTable.Cache[5419] ?? StringTable.DecodeAndCache(5419, 124201, 19);

		public static string GetString5420() => StringTable.Cache[5420] ?? StringTable.DecodeAndCache(5420, 124220, 24);

		public static string GetString5421() => StringTable.Cache[5421] ?? StringTable.DecodeAndCache(5421, 124244, 32);

		public static string GetString5422() => StringTable.Cache[5422] ?? StringTable.DecodeAndCache(5422, 124276, 20);

		public static string GetString5423() => StringTable.Cache[5423] ?? StringTable.DecodeAndCache(5423, 124296, 31);

		/// <summary>
		/// Slot 5424 spans 113, from 124327 to 124440. This is the third largest length in the
		/// table, after 471 and 173.
		/// </summary>
		public static string GetString5424() => StringTable.Cache[5424] ?? StringTable.DecodeAndCache(5424, 124327, 113);

		/// <summary>
		/// This start, 124440, equals 124327 + 113 carried over from 5424.
		/// </summary>
		public static string GetString5425() => StringTable.Cache[5425] ?? StringTable.DecodeAndCache(5425, 124440, 24);

		public static string GetString5426() => StringTable.Cache[5426] ?? StringTable.DecodeAndCache(5426, 124464, 13);

		public static string GetString5427() => StringTable.Cache[5427] ?? StringTable.DecodeAndCache(5427, 124477, 16);

		public static string GetString5428() => StringTable.Cache[5428] ?? StringTable.DecodeAndCache(5428, 124493, 17);

		public static string GetString5429() => StringTable.Cache[5429] ?? StringTable.DecodeAndCache(5429, 124510, 17);

		public static string GetString5430() => StringTable.Cache[5430] ?? StringTable.DecodeAndCache(5430, 124527, 22);

		public static string GetString5431() => StringTable.Cache[5431] ?? StringTable.DecodeAndCache(5431, 124549, 25);

		public static string GetString5432() => StringTable.Cache[5432] ?? StringTable.DecodeAndCache(5432, 124574, 19);

		public static string GetString5433() => StringTable.Cache[5433] ?? StringTable.DecodeAndCache(5433, 124593, 22);

		public static string GetString5434() => StringTable.Cache[5434] ?? StringTable.DecodeAndCache(5434, 124615, 19);

		/// <summary>
		/// Here 124634 + 40 = 124674, the start of 5436.
		/// </summary>
		public static string GetString5435() => StringTable.Cache[5435] ?? StringTable.DecodeAndCache(5435, 124634, 40);

		public static string GetString5436() => StringTable.Cache[5436] ?? StringTable.DecodeAndCache(5436, 124674, 19);

		public static string GetString5437() => StringTable.Cache[5437] ?? StringTable.DecodeAndCache(5437, 124693, 13);

		public static string GetString5438() => StringTable.Cache[5438] ?? StringTable.DecodeAndCache(5438, 124706, 23);

		public static string GetString5439() => StringTable.Cache[5439] ?? StringTable.DecodeAndCache(5439, 124729, 19);

		public static string GetString5440() => StringTable.Cache[5440] ?? StringTable.DecodeAndCache(5440, 124748, 17);

		public static string GetString5441() => StringTable.Cache[5441] ?? StringTable.DecodeAndCache(5441, 124765, 26);

		public static string GetString5442() => StringTable.Cache[5442] ?? StringTable.DecodeAndCache(5442, 124791, 24);

		/// <summary>
		/// Slot 5443 spans 21, from 124815 to 124836, where 5444 begins.
		/// </summary>
		public static string GetString5443() => StringTable.Cache[5443] ?? StringTable.DecodeAndCache(5443, 124815, 21);

		public static string GetString5444() => StringTable.Cache[5444] ?? StringTable.DecodeAndCache(5444, 124836, 17);

		public static string GetString5445() => StringTable.Cache[5445] ?? StringTable.DecodeAndCache(5445, 124853, 11);

		public static string GetString5446() => StringTable.Cache[5446] ?? StringTable.DecodeAndCache(5446, 124864, 9);

		public static string GetString5447() => StringTable.Cache[5447] ?? StringTable.DecodeAndCache(5447, 124873, 13);

		public static string GetString5448() => StringTable.Cache[5448] ?? StringTable.DecodeAndCache(5448, 124886, 3);

		public static string GetString5449() => StringTable.Cache[5449] ?? StringTable.DecodeAndCache(5449, 124889, 22);

		public static string GetString5450() => StringTable.Cache[5450] ?? StringTable.DecodeAndCache(5450, 124911, 22);

		public static string GetString5451() => StringTable.Cache[5451] ?? StringTable.DecodeAndCache(5451, 124933, 23);

		/// <summary>
		/// A 39-long span from 124956 ends at 124995, the start of 5453.
		/// </summary>
		public static string GetString5452() => StringTable.Cache[5452] ?? StringTable.DecodeAndCache(5452, 124956, 39);

		public static string GetString5453() => StringTable.Cache[5453] ?? StringTable.DecodeAndCache(5453, 124995, 30);

		public static string GetString5454() => StringTable.Cache[5454] ?? StringTable.DecodeAndCache(5454, 125025, 11);

		public static string GetString5455() => StringTable.Cache[5455] ?? StringTable.DecodeAndCache(5455, 125036, 9);

		public static string GetString5456() => StringTable.Cache[5456] ?? StringTable.DecodeAndCache(5456, 125045, 11);

		public static string GetString5457() => StringTable.Cache[5457] ?? StringTable.DecodeAndCache(5457, 125056, 8);

		/// <summary>
		/// Slot 5458 spans 46, from 125064 to 125110, where 5459 starts.
		/// </summary>
		public static string GetString5458() => StringTable.Cache[5458] ?? StringTable.DecodeAndCache(5458, 125064, 46);

		public static string GetString5459() => StringTable.Cache[5459] ?? StringTable.DecodeAndCache(5459, 125110, 18);

		public static string GetString5460() => StringTable.Cache[5460] ?? StringTable.DecodeAndCache(5460, 125128, 22);

		public static string GetString5461() => StringTable.Cache[5461] ?? StringTable.DecodeAndCache(5461, 125150, 14);

		public static string GetString5462() => StringTable.Cache[5462] ?? StringTable.DecodeAndCache(5462, 125164, 16);

		public static string GetString5463() => StringTable.Cache[5463] ?? StringTable.DecodeAndCache(5463, 125180, 36);

		public static string GetString5464() => StringTable.Cache[5464] ?? StringTable.DecodeAndCache(5464, 125216, 10);

		public static string GetString5465() => StringTable.Cache[5465] ?? StringTable.DecodeAndCache(5465, 125226, 18);

		public static string GetString5466() => StringTable.Cache[5466] ?? StringTable.DecodeAndCache(5466, 125244, 16);

		public static string GetString5467() => StringTable.Cache[5467] ?? StringTable.DecodeAndCache(5467, 125260, 13);

		/// <summary>
		/// Here 125273 + 10 = 125283, the start of 5469.
		/// </summary>
		public static string GetString5468() => StringTable.Cache[5468] ?? StringTable.DecodeAndCache(5468, 125273, 10);

		public static string GetString5469() => StringTable.Cache[5469] ?? StringTable.DecodeAndCache(5469, 125283, 16);

		public static string GetString5470() => StringTable.Cache[5470] ?? StringTable.DecodeAndCache(5470, 125299, 10);

		public static string GetString5471() => StringTable.Cache[5471] ?? StringTable.DecodeAndCache(5471, 125309, 31);

		public static string GetString5472() => StringTable.Cache[5472] ?? StringTable.DecodeAndCache(5472, 125340, 30);

		public static string GetString5473() => StringTable.Cache[5473] ?? StringTable.DecodeAndCache(5473, 125370, 20);

		public static string GetString5474() => StringTable.Cache[5474] ?? StringTable.DecodeAndCache(5474, 125390, 4);

		public static string GetString5475() => StringTable.Cache[5475] ?? StringTable.DecodeAndCache(5475, 125394, 11);

		public static string GetString5476() => StringTable.Cache[5476] ?? StringTable.DecodeAndCache(5476, 125405, 18);

		public static string GetString5477() => StringTable.Cache[5477] ?? StringTable.DecodeAndCache(5477, 125423, 25);

		/// <summary>
		/// Slot 5478 spans 59, from 125448 to 125507, where the 5-long 5479 begins.
		/// </summary>
		public static string GetString5478() => StringTable.Cache[5478] ?? StringTable.DecodeAndCache(5478, 125448, 59);

		public static string GetString5479() => StringTable.Cache[5479] ?? StringTable.DecodeAndCache(5479, 125507, 5);

		public static string GetString5480() => StringTable.Cache[5480] ?? StringTable.DecodeAndCache(5480, 125512, 29);

		public static string GetString5481() => StringTable.Cache[5481] ?? StringTable.DecodeAndCache(5481, 125541, 28);

		public static string GetString5482() => StringTable.Cache[5482] ?? StringTable.DecodeAndCache(5482, 125569, 45);

		public static string GetString5483() => StringTable.Cache[5483] ?? StringTable.DecodeAndCache(5483, 125614, 15);

		public static string GetString5484() => StringTable.Cache[5484] ?? StringTable.DecodeAndCache(5484, 125629, 31);

		public static string GetString5485() => StringTable.Cache[5485] ?? StringTable.DecodeAndCache(5485, 125660, 21);

		/// <summary>
		/// A 43-long span from 125681 ends at 125724, the start of 5487.
		/// </summary>
		public static string GetString5486() => StringTable.Cache[5486] ?? StringTable.DecodeAndCache(5486, 125681, 43);

		public static string GetString5487() => StringTable.Cache[5487] ?? StringTable.DecodeAndCache(5487, 125724, 11);

		public static string GetString5488() => StringTable.Cache[5488] ?? StringTable.DecodeAndCache(5488, 125735, 5);

		public static string GetString5489() => StringTable.Cache[5489] ?? StringTable.DecodeAndCache(5489, 125740, 10);

		public static string GetString5490() => StringTable.Cache[5490] ?? StringTable.DecodeAndCache(5490, 125750, 5);

		public static string GetString5491() => StringTable.Cache[5491] ?? StringTable.DecodeAndCache(5491, 125755, 14);

		/// <summary>
		/// Slot 5492 spans 49, from 125769 to 125818, which is 5493's start.
		/// </summary>
		public static string GetString5492() => StringTable.Cache[5492] ?? StringTable.DecodeAndCache(5492, 125769, 49);

		public static string GetString5493() => StringTable.Cache[5493] ?? StringTable.DecodeAndCache(5493, 125818, 19);

		public static string GetString5494() => StringTable.Cache[5494] ?? StringTable.DecodeAndCache(5494, 125837, 26);

		public static string GetString5495() => StringTable.Cache[5495] ?? StringTable.DecodeAndCache(5495, 125863, 20);

		/// <summary>
		/// Slot 5496 spans 80, from 125883 to 125963, where 5497 begins. Only 471, 173 and 113 are
		/// longer in this table.
		/// </summary>
		public static string GetString5496() => StringTable.Cache[5496] ?? StringTable.DecodeAndCache(5496, 125883, 80);

		public static string GetString5497() => StringTable.Cache[5497] ?? StringTable.DecodeAndCache(5497, 125963, 9);

		/// <summary>
		/// Here 125972 + 62 = 126034, the start of 5499.
		/// </summary>
		public static string GetString5498() => StringTable.Cache[5498] ?? StringTable.DecodeAndCache(5498, 125972, 62);

		public static string GetString5499() => StringTable.Cache[5499] ?? StringTable.DecodeAndCache(5499, 126034, 30);

		public static string GetString5500() => StringTable.Cache[5500] ?? StringTable.DecodeAndCache(5500, 126064, 9);

		public static string GetString5501() => StringTable.Cache[5501] ?? StringTable.DecodeAndCache(5501, 126073, 14);

		public static string GetString5502() => StringTable.Cache[5502] ?? StringTable.DecodeAndCache(5502, 126087, 6);

		public static string GetString5503() => StringTable.Cache[5503] ?? StringTable.DecodeAndCache(5503, 126093, 14);

		public static string GetString5504() => StringTable.Cache[5504] ?? StringTable.DecodeAndCache(5504, 126107, 15);

		/// <summary>
		/// Slot 5505 spans 30, from 126122 to 126152, where the 4-long 5506 begins.
		/// </summary>
		public static string GetString5505() => StringTable.Cache[5505] ?? StringTable.DecodeAndCache(5505, 126122, 30);

		public static string GetString5506() => StringTable.Cache[5506] ?? StringTable.DecodeAndCache(5506, 126152, 4);

		public static string GetString5507() => StringTable.Cache[5507] ?? StringTable.DecodeAndCache(5507, 126156, 20);

		public static string GetString5508() => StringTable.Cache[5508] ?? StringTable.DecodeAndCache(5508, 126176, 20);

		/// <summary>
		/// A 52-long span from 126196 ends at 126248, the start of the final slot, 5510.
		/// </summary>
		public static string GetString5509() => StringTable.Cache[5509] ?? StringTable.DecodeAndCache(5509, 126196, 52);

		/// <summary>
		/// Slot 5510 is the highest slot in this table. It spans 34 from 126248, so the whole range
		/// ends at 126282. Across 415 slots the lengths add up to 126282 − 117633 = 8649. A slot
		/// added after this one would take 5511 and start at 126282.
		/// </summary>
		public static string GetString5510() => StringTable.Cache[5510] ?? StringTable.DecodeAndCache(5510, 126248, 34);
	}
}
