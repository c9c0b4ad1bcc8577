/*
 * Maps each id from 1753 through 2174 to a string, with one static accessor per id and the same
 * lookup-then-decode pattern in every one. Each accessor reads the shared Cache at its own id and
 * returns that entry when it is non-null. Otherwise it calls DecodeAndCache with the id, a start
 * offset and a length, counted in whatever unit DecodeAndCache reads. The spans sit end to end:
 * each start is the previous start plus the previous length. Together the 422 entries cover one
 * unbroken range, from 47721 up to 59363 (59291 + 72), with no gaps or overlaps. No accessor
 * depends on another having run first, so callers may use them in any order.
 */
namespace Localization;

internal partial class StringTable
{
	/// <summary>
	/// Lowest id in this range. On a miss it asks for 20 units starting at 47721, which covers
	/// 47721 through 47740, so entry 1754 starts at 47741. The number 1753 appears twice, as the
	/// Cache index and as DecodeAndCache's first argument. The two must always match, or the cache
	/// check and the decode would concern different entries.
	/// </summary>
	public static string LoadString1753()
	{
		// The ?? operator evaluates its right side only when Cache[1753] is null, so a non-null
		// entry comes back with no decode call at all. Whether later calls take that fast path
		// depends on the slot becoming non-null, and DecodeAndCache decides that, not this line.
		// Whatever DecodeAndCache returns, null included, goes straight back to the caller.
		return Cache[1753] ?? DecodeAndCache(1753, 47721, 20);
	}

	/// <summary>
	/// Worked check of the layout: 47721 + 20 = 47741, so this entry starts right where 1753 ends.
	/// Adding its 39 units gives 47780, the start of entry 1755.
	/// </summary>
	public static string LoadString1754()
	{
		return Cache[1754] ?? DecodeAndCache(1754, 47741, 39);
	}

	/// <summary>
	/// Each accessor is declared public, but the class is internal, so its effective accessibility
	/// is internal and the accessors are not reachable outside the assembly except through
	/// friend-assembly access.
	/// </summary>
	public static string LoadString1755()
	{
		return Cache[1755] ?? DecodeAndCache(1755, 47780, 24);
	}

	public static string LoadString1756()
	{
		return Cache[1756] ?? DecodeAndCache(1756, 47804, 33);
	}

	public static string LoadString1757()
	{
		// A three-unit span, 47837 to 47839. Its start comes from entry 1756 (47804 + 33), and
		// 47837 + 3 = 47840 is the start of entry 1758.
		return Cache[1757] ?? DecodeAndCache(1757, 47837, 3);
	}

	public static string LoadString1758()
	{
		return Cache[1758] ?? DecodeAndCache(1758, 47840, 20);
	}

	public static string LoadString1759()
	{
		return Cache[1759] ?? DecodeAndCache(1759, 47860, 16);
	}

	public static string LoadString1760()
	{
		return Cache[1760] ?? DecodeAndCache(1760, 47876, 15);
	}

	public static string LoadString1761()
	{
		return Cache[1761] ?? DecodeAndCache(1761, 47891, 10);
	}

	public static string LoadString1762()
	{
		return Cache[1762] ?? DecodeAndCache(1762, 47901, 8);
	}

	public static string LoadString1763()
	{
		return Cache[1763] ?? DecodeAndCache(1763, 47909, 14);
	}

	public static string LoadString1764()
	{
		return Cache[1764] ?? DecodeAndCache(1764, 47923, 5);
	}

	/// <summary>
	/// Entries 1764 and 1765 are short, 5 and 4 units, so the starts step 47923, 47928, 47932.
	/// </summary>
	public static string LoadString1765()
	{
		return Cache[1765] ?? DecodeAndCache(1765, 47928, 4);
	}

	public static string LoadString1766()
	{
		return Cache[1766] ?? DecodeAndCache(1766, 47932, 20);
	}

	public static string LoadString1767()
	{
		return Cache[1767] ?? DecodeAndCache(1767, 47952, 19);
	}

	public static string LoadString1768()
	{
		return Cache[1768] ?? DecodeAndCache(1768, 47971, 69);
	}

	/// <summary>
	/// Each start is a literal rather than a value computed from the entry before. Changing a
	/// length such as this 98 therefore moves no later start. Entry 1770 would then skip units if
	/// this span shrank, or share units if it grew, unless every following start changed by the
	/// same amount.
	/// </summary>
	public static string LoadString1769()
	{
		return Cache[1769] ?? DecodeAndCache(1769, 48040, 98);
	}

	public static string LoadString1770()
	{
		// 118 units from 48138 end at 48255, so entry 1771 begins at 48256.
		return Cache[1770] ?? DecodeAndCache(1770, 48138, 118);
	}

	public static string LoadString1771()
	{
		return Cache[1771] ?? DecodeAndCache(1771, 48256, 31);
	}

	public static string LoadString1772()
	{
		return Cache[1772] ?? DecodeAndCache(1772, 48287, 9);
	}

	public static string LoadString1773()
	{
		return Cache[1773] ?? DecodeAndCache(1773, 48296, 68);
	}

	public static string LoadString1774()
	{
		// Only two units, 48364 and 48365. The preceding span, 48296 + 68, lands exactly on 48364.
		return Cache[1774] ?? DecodeAndCache(1774, 48364, 2);
	}

	public static string LoadString1775()
	{
		return Cache[1775] ?? DecodeAndCache(1775, 48366, 25);
	}

	public static string LoadString1776()
	{
		return Cache[1776] ?? DecodeAndCache(1776, 48391, 7);
	}

	/// <summary>
	/// Entries 1776 and 1777 both have length 7, so their starts are exactly 7 apart, 48391 and
	/// 48398. Entry 1778 then starts at 48405.
	/// </summary>
	public static string LoadString1777()
	{
		return Cache[1777] ?? DecodeAndCache(1777, 48398, 7);
	}

	public static string LoadString1778()
	{
		return Cache[1778] ?? DecodeAndCache(1778, 48405, 71);
	}

	public static string LoadString1779()
	{
		return Cache[1779] ?? DecodeAndCache(1779, 48476, 76);
	}

	public static string LoadString1780()
	{
		return Cache[1780] ?? DecodeAndCache(1780, 48552, 15);
	}

	public static string LoadString1781()
	{
		return Cache[1781] ?? DecodeAndCache(1781, 48567, 12);
	}

	public static string LoadString1782()
	{
		return Cache[1782] ?? DecodeAndCache(1782, 48579, 29);
	}

	public static string LoadString1783()
	{
		return Cache[1783] ?? DecodeAndCache(1783, 48608, 25);
	}

	public static string LoadString1784()
	{
		return Cache[1784] ?? DecodeAndCache(1784, 48633, 26);
	}

	public static string LoadString1785()
	{
		return Cache[1785] ?? DecodeAndCache(1785, 48659, 39);
	}

	public static string LoadString1786()
	{
		return Cache[1786] ?? DecodeAndCache(1786, 48698, 12);
	}

	public static string LoadString1787()
	{
		return Cache[1787] ?? DecodeAndCache(1787, 48710, 44);
	}

	public static string LoadString1788()
	{
		return Cache[1788] ?? DecodeAndCache(1788, 48754, 14);
	}

	public static string LoadString1789()
	{
		return Cache[1789] ?? DecodeAndCache(1789, 48768, 28);
	}

	public static string LoadString1790()
	{
		return Cache[1790] ?? DecodeAndCache(1790, 48796, 27);
	}

	/// <summary>
	/// 42 units from 48823 reach 48864, and entry 1792 picks up at 48865.
	/// </summary>
	public static string LoadString1791()
	{
		return Cache[1791] ?? DecodeAndCache(1791, 48823, 42);
	}

	public static string LoadString1792()
	{
		return Cache[1792] ?? DecodeAndCache(1792, 48865, 12);
	}

	public static string LoadString1793()
	{
		return Cache[1793] ?? DecodeAndCache(1793, 48877, 33);
	}

	/// <summary>
	/// Same length as entry 1793 (33): 48877 + 33 = 48910 is this start, and 48910 + 33 = 48943 is
	/// the start of entry 1795.
	/// </summary>
	public static string LoadString1794()
	{
		return Cache[1794] ?? DecodeAndCache(1794, 48910, 33);
	}

	public static string LoadString1795()
	{
		return Cache[1795] ?? DecodeAndCache(1795, 48943, 9);
	}

	public static string LoadString1796()
	{
		return Cache[1796] ?? DecodeAndCache(1796, 48952, 8);
	}

	public static string LoadString1797()
	{
		return Cache[1797] ?? DecodeAndCache(1797, 48960, 8);
	}

	public static string LoadString1798()
	{
		return Cache[1798] ?? DecodeAndCache(1798, 48968, 9);
	}

	/// <summary>
	/// Three units, 48977 through 48979. The span before it, 48968 + 9, ends right where this one
	/// begins.
	/// </summary>
	public static string LoadString1799()
	{
		return Cache[1799] ?? DecodeAndCache(1799, 48977, 3);
	}

	public static string LoadString1800()
	{
		return Cache[1800] ?? DecodeAndCache(1800, 48980, 9);
	}

	public static string LoadString1801()
	{
		return Cache[1801] ?? DecodeAndCache(1801, 48989, 6);
	}

	public static string LoadString1802()
	{
		return Cache[1802] ?? DecodeAndCache(1802, 48995, 24);
	}

	public static string LoadString1803()
	{
		return Cache[1803] ?? DecodeAndCache(1803, 49019, 9);
	}

	public static string LoadString1804()
	{
		return Cache[1804] ?? DecodeAndCache(1804, 49028, 14);
	}

	public static string LoadString1805()
	{
		return Cache[1805] ?? DecodeAndCache(1805, 49042, 9);
	}

	public static string LoadString1806()
	{
		return Cache[1806] ?? DecodeAndCache(1806, 49051, 13);
	}

	public static string LoadString1807()
	{
		return Cache[1807] ?? DecodeAndCache(1807, 49064, 10);
	}

	public static string LoadString1808()
	{
		return Cache[1808] ?? DecodeAndCache(1808, 49074, 12);
	}

	public static string LoadString1809()
	{
		return Cache[1809] ?? DecodeAndCache(1809, 49086, 13);
	}

	/// <summary>
	/// 45 units, 49099 to 49143, so entry 1811 starts at 49144.
	/// </summary>
	public static string LoadString1810()
	{
		return Cache[1810] ?? DecodeAndCache(1810, 49099, 45);
	}

	public static string LoadString1811()
	{
		return Cache[1811] ?? DecodeAndCache(1811, 49144, 6);
	}

	public static string LoadString1812()
	{
		return Cache[1812] ?? DecodeAndCache(1812, 49150, 27);
	}

	/// <summary>
	/// Entries 1812 and 1813 are both 27 units: 49150 + 27 = 49177 here, and 49177 + 27 = 49204 for
	/// entry 1814.
	/// </summary>
	public static string LoadString1813()
	{
		return Cache[1813] ?? DecodeAndCache(1813, 49177, 27);
	}

	public static string LoadString1814()
	{
		return Cache[1814] ?? DecodeAndCache(1814, 49204, 9);
	}

	public static string LoadString1815()
	{
		return Cache[1815] ?? DecodeAndCache(1815, 49213, 31);
	}

	public static string LoadString1816()
	{
		return Cache[1816] ?? DecodeAndCache(1816, 49244, 6);
	}

	public static string LoadString1817()
	{
		return Cache[1817] ?? DecodeAndCache(1817, 49250, 11);
	}

	public static string LoadString1818()
	{
		return Cache[1818] ?? DecodeAndCache(1818, 49261, 12);
	}

	public static string LoadString1819()
	{
		return Cache[1819] ?? DecodeAndCache(1819, 49273, 25);
	}

	public static string LoadString1820()
	{
		return Cache[1820] ?? DecodeAndCache(1820, 49298, 26);
	}

	public static string LoadString1821()
	{
		return Cache[1821] ?? DecodeAndCache(1821, 49324, 10);
	}

	public static string LoadString1822()
	{
		return Cache[1822] ?? DecodeAndCache(1822, 49334, 18);
	}

	public static string LoadString1823()
	{
		return Cache[1823] ?? DecodeAndCache(1823, 49352, 23);
	}

	public static string LoadString1824()
	{
		return Cache[1824] ?? DecodeAndCache(1824, 49375, 36);
	}

	/// <summary>
	/// 198 units from 49411, the second-largest span in this range. 49411 + 198 = 49609 is the
	/// start of entry 1826.
	/// </summary>
	public static string LoadString1825()
	{
		return Cache[1825] ?? DecodeAndCache(1825, 49411, 198);
	}

	public static string LoadString1826()
	{
		return Cache[1826] ?? DecodeAndCache(1826, 49609, 25);
	}

	public static string LoadString1827()
	{
		return Cache[1827] ?? DecodeAndCache(1827, 49634, 8);
	}

	public static string LoadString1828()
	{
		return Cache[1828] ?? DecodeAndCache(1828, 49642, 20);
	}

	/// <summary>
	/// Entries 1828, 1829 and 1831 all have length 20, so 49642, 49662 and (after the 10-unit entry
	/// 1830) 49712 mark their ends.
	/// </summary>
	public static string LoadString1829()
	{
		return Cache[1829] ?? DecodeAndCache(1829, 49662, 20);
	}

	public static string LoadString1830()
	{
		return Cache[1830] ?? DecodeAndCache(1830, 49682, 10);
	}

	public static string LoadString1831()
	{
		return Cache[1831] ?? DecodeAndCache(1831, 49692, 20);
	}

	public static string LoadString1832()
	{
		return Cache[1832] ?? DecodeAndCache(1832, 49712, 16);
	}

	public static string LoadString1833()
	{
		return Cache[1833] ?? DecodeAndCache(1833, 49728, 24);
	}

	public static string LoadString1834()
	{
		return Cache[1834] ?? DecodeAndCache(1834, 49752, 18);
	}

	public static string LoadString1835()
	{
		return Cache[1835] ?? DecodeAndCache(1835, 49770, 3);
	}

	/// <summary>
	/// Entries 1835 and 1836 are consecutive three-unit spans, 49770 to 49772 and 49773 to 49775.
	/// Entry 1837 starts at 49776.
	/// </summary>
	public static string LoadString1836()
	{
		return Cache[1836] ?? DecodeAndCache(1836, 49773, 3);
	}

	public static string LoadString1837()
	{
		return Cache[1837] ?? DecodeAndCache(1837, 49776, 12);
	}

	public static string LoadString1838()
	{
		return Cache[1838] ?? DecodeAndCache(1838, 49788, 26);
	}

	public static string LoadString1839()
	{
		return Cache[1839] ?? DecodeAndCache(1839, 49814, 18);
	}

	public static string LoadString1840()
	{
		return Cache[1840] ?? DecodeAndCache(1840, 49832, 38);
	}

	public static string LoadString1841()
	{
		return Cache[1841] ?? DecodeAndCache(1841, 49870, 42);
	}

	public static string LoadString1842()
	{
		return Cache[1842] ?? DecodeAndCache(1842, 49912, 39);
	}

	public static string LoadString1843()
	{
		return Cache[1843] ?? DecodeAndCache(1843, 49951, 12);
	}

	public static string LoadString1844()
	{
		return Cache[1844] ?? DecodeAndCache(1844, 49963, 34);
	}

	public static string LoadString1845()
	{
		return Cache[1845] ?? DecodeAndCache(1845, 49997, 19);
	}

	/// <summary>
	/// 50016 + 42 = 50058, the start of entry 1847.
	/// </summary>
	public static string LoadString1846()
	{
		return Cache[1846] ?? DecodeAndCache(1846, 50016, 42);
	}

	public static string LoadString1847()
	{
		return Cache[1847] ?? DecodeAndCache(1847, 50058, 25);
	}

	public static string LoadString1848()
	{
		return Cache[1848] ?? DecodeAndCache(1848, 50083, 23);
	}

	public static string LoadString1849()
	{
		return Cache[1849] ?? DecodeAndCache(1849, 50106, 19);
	}

	public static string LoadString1850()
	{
		return Cache[1850] ?? DecodeAndCache(1850, 50125, 28);
	}

	public static string LoadString1851()
	{
		return Cache[1851] ?? DecodeAndCache(1851, 50153, 14);
	}

	public static string LoadString1852()
	{
		return Cache[1852] ?? DecodeAndCache(1852, 50167, 9);
	}

	public static string LoadString1853()
	{
		return Cache[1853] ?? DecodeAndCache(1853, 50176, 45);
	}

	public static string LoadString1854()
	{
		return Cache[1854] ?? DecodeAndCache(1854, 50221, 17);
	}

	/// <summary>
	/// 62 units from 50238 end at 50299, so the next start is 50300.
	/// </summary>
	public static string LoadString1855()
	{
		return Cache[1855] ?? DecodeAndCache(1855, 50238, 62);
	}

	public static string LoadString1856()
	{
		return Cache[1856] ?? DecodeAndCache(1856, 50300, 17);
	}

	public static string LoadString1857()
	{
		return Cache[1857] ?? DecodeAndCache(1857, 50317, 15);
	}

	public static string LoadString1858()
	{
		return Cache[1858] ?? DecodeAndCache(1858, 50332, 15);
	}

	public static string LoadString1859()
	{
		return Cache[1859] ?? DecodeAndCache(1859, 50347, 52);
	}

	public static string LoadString1860()
	{
		return Cache[1860] ?? DecodeAndCache(1860, 50399, 12);
	}

	public static string LoadString1861()
	{
		return Cache[1861] ?? DecodeAndCache(1861, 50411, 44);
	}

	public static string LoadString1862()
	{
		return Cache[1862] ?? DecodeAndCache(1862, 50455, 22);
	}

	/// <summary>
	/// The longest span in the range, 219 units from 50477. 50477 + 219 = 50696 is where entry 1864
	/// begins.
	/// </summary>
	public static string LoadString1863()
	{
		return Cache[1863] ?? DecodeAndCache(1863, 50477, 219);
	}

	public static string LoadString1864()
	{
		return Cache[1864] ?? DecodeAndCache(1864, 50696, 13);
	}

	public static string LoadString1865()
	{
		return Cache[1865] ?? DecodeAndCache(1865, 50709, 36);
	}

	/// <summary>
	/// 168 units from 50745 end at 50912, and entry 1867 picks up at 50913.
	/// </summary>
	public static string LoadString1866()
	{
		return Cache[1866] ?? DecodeAndCache(1866, 50745, 168);
	}

	public static string LoadString1867()
	{
		return Cache[1867] ?? DecodeAndCache(1867, 50913, 15);
	}

	public static string LoadString1868()
	{
		return Cache[1868] ?? DecodeAndCache(1868, 50928, 13);
	}

	public static string LoadString1869()
	{
		return Cache[1869] ?? DecodeAndCache(1869, 50941, 36);
	}

	/// <summary>
	/// Neighbouring lengths vary widely: 36 units for 1869, then 165 here from 50977, then 6 for
	/// 1871 at 51142 (50977 + 165).
	/// </summary>
	public static string LoadString1870()
	{
		return Cache[1870] ?? DecodeAndCache(1870, 50977, 165);
	}

	public static string LoadString1871()
	{
		return Cache[1871] ?? DecodeAndCache(1871, 51142, 6);
	}

	public static string LoadString1872()
	{
		return Cache[1872] ?? DecodeAndCache(1872, 51148, 13);
	}

	public static string LoadString1873()
	{
		return Cache[1873] ?? DecodeAndCache(1873, 51161, 10);
	}

	public static string LoadString1874()
	{
		return Cache[1874] ?? DecodeAndCache(1874, 51171, 15);
	}

	public static string LoadString1875()
	{
		return Cache[1875] ?? DecodeAndCache(1875, 51186, 17);
	}

	public static string LoadString1876()
	{
		return Cache[1876] ?? DecodeAndCache(1876, 51203, 12);
	}

	/// <summary>
	/// Three units, 51215 to 51217. Entry 1878 therefore starts at 51218.
	/// </summary>
	public static string LoadString1877()
	{
		return Cache[1877] ?? DecodeAndCache(1877, 51215, 3);
	}

	public static string LoadString1878()
	{
		return Cache[1878] ?? DecodeAndCache(1878, 51218, 31);
	}

	/// <summary>
	/// 51249 + 58 = 51307, the start of entry 1880.
	/// </summary>
	public static string LoadString1879()
	{
		return Cache[1879] ?? DecodeAndCache(1879, 51249, 58);
	}

	public static string LoadString1880()
	{
		return Cache[1880] ?? DecodeAndCache(1880, 51307, 8);
	}

	public static string LoadString1881()
	{
		return Cache[1881] ?? DecodeAndCache(1881, 51315, 15);
	}

	public static string LoadString1882()
	{
		return Cache[1882] ?? DecodeAndCache(1882, 51330, 17);
	}

	public static string LoadString1883()
	{
		return Cache[1883] ?? DecodeAndCache(1883, 51347, 20);
	}

	public static string LoadString1884()
	{
		return Cache[1884] ?? DecodeAndCache(1884, 51367, 26);
	}

	public static string LoadString1885()
	{
		return Cache[1885] ?? DecodeAndCache(1885, 51393, 8);
	}

	public static string LoadString1886()
	{
		return Cache[1886] ?? DecodeAndCache(1886, 51401, 27);
	}

	public static string LoadString1887()
	{
		return Cache[1887] ?? DecodeAndCache(1887, 51428, 7);
	}

	public static string LoadString1888()
	{
		return Cache[1888] ?? DecodeAndCache(1888, 51435, 13);
	}

	public static string LoadString1889()
	{
		return Cache[1889] ?? DecodeAndCache(1889, 51448, 8);
	}

	public static string LoadString1890()
	{
		return Cache[1890] ?? DecodeAndCache(1890, 51456, 8);
	}

	public static string LoadString1891()
	{
		return Cache[1891] ?? DecodeAndCache(1891, 51464, 17);
	}

	public static string LoadString1892()
	{
		return Cache[1892] ?? DecodeAndCache(1892, 51481, 23);
	}

	public static string LoadString1893()
	{
		return Cache[1893] ?? DecodeAndCache(1893, 51504, 23);
	}

	public static string LoadString1894()
	{
		return Cache[1894] ?? DecodeAndCache(1894, 51527, 65);
	}

	/// <summary>
	/// Entries 1894 and 1895 differ by one unit in length, 65 and 66: 51527 + 65 = 51592 is this
	/// start, and 51592 + 66 = 51658 is the next.
	/// </summary>
	public static string LoadString1895()
	{
		return Cache[1895] ?? DecodeAndCache(1895, 51592, 66);
	}

	public static string LoadString1896()
	{
		return Cache[1896] ?? DecodeAndCache(1896, 51658, 19);
	}

	public static string LoadString1897()
	{
		return Cache[1897] ?? DecodeAndCache(1897, 51677, 14);
	}

	public static string LoadString1898()
	{
		return Cache[1898] ?? DecodeAndCache(1898, 51691, 20);
	}

	public static string LoadString1899()
	{
		return Cache[1899] ?? DecodeAndCache(1899, 51711, 21);
	}

	/// <summary>
	/// Three units at 51732 through 51734, then entry 1901 at 51735.
	/// </summary>
	public static string LoadString1900()
	{
		return Cache[1900] ?? DecodeAndCache(1900, 51732, 3);
	}

	public static string LoadString1901()
	{
		return Cache[1901] ?? DecodeAndCache(1901, 51735, 6);
	}

	public static string LoadString1902()
	{
		return Cache[1902] ?? DecodeAndCache(1902, 51741, 5);
	}

	public static string LoadString1903()
	{
		return Cache[1903] ?? DecodeAndCache(1903, 51746, 29);
	}

	/// <summary>
	/// 65 units, like entry 1894, here starting at 51775 and ending at 51839. Entry 1905 begins at
	/// 51840.
	/// </summary>
	public static string LoadString1904()
	{
		return Cache[1904] ?? DecodeAndCache(1904, 51775, 65);
	}

	public static string LoadString1905()
	{
		return Cache[1905] ?? DecodeAndCache(1905, 51840, 25);
	}

	public static string LoadString1906()
	{
		return Cache[1906] ?? DecodeAndCache(1906, 51865, 12);
	}

	public static string LoadString1907()
	{
		return Cache[1907] ?? DecodeAndCache(1907, 51877, 39);
	}

	public static string LoadString1908()
	{
		return Cache[1908] ?? DecodeAndCache(1908, 51916, 36);
	}

	public static string LoadString1909()
	{
		return Cache[1909] ?? DecodeAndCache(1909, 51952, 21);
	}

	public static string LoadString1910()
	{
		return Cache[1910] ?? DecodeAndCache(1910, 51973, 6);
	}

	public static string LoadString1911()
	{
		return Cache[1911] ?? DecodeAndCache(1911, 51979, 7);
	}

	public static string LoadString1912()
	{
		return Cache[1912] ?? DecodeAndCache(1912, 51986, 11);
	}

	public static string LoadString1913()
	{
		return Cache[1913] ?? DecodeAndCache(1913, 51997, 4);
	}

	/// <summary>
	/// Entries 1913 and 1914 are 4 and 3 units, so the starts step 51997, 52001, 52004.
	/// </summary>
	public static string LoadString1914()
	{
		return Cache[1914] ?? DecodeAndCache(1914, 52001, 3);
	}

	public static string LoadString1915()
	{
		return Cache[1915] ?? DecodeAndCache(1915, 52004, 11);
	}

	public static string LoadString1916()
	{
		return Cache[1916] ?? DecodeAndCache(1916, 52015, 16);
	}

	public static string LoadString1917()
	{
		return Cache[1917] ?? DecodeAndCache(1917, 52031, 9);
	}

	public static string LoadString1918()
	{
		return Cache[1918] ?? DecodeAndCache(1918, 52040, 5);
	}

	public static string LoadString1919()
	{
		return Cache[1919] ?? DecodeAndCache(1919, 52045, 13);
	}

	public static string LoadString1920()
	{
		return Cache[1920] ?? DecodeAndCache(1920, 52058, 40);
	}

	public static string LoadString1921()
	{
		return Cache[1921] ?? DecodeAndCache(1921, 52098, 12);
	}

	public static string LoadString1922()
	{
		return Cache[1922] ?? DecodeAndCache(1922, 52110, 38);
	}

	public static string LoadString1923()
	{
		return Cache[1923] ?? DecodeAndCache(1923, 52148, 9);
	}

	public static string LoadString1924()
	{
		return Cache[1924] ?? DecodeAndCache(1924, 52157, 5);
	}

	public static string LoadString1925()
	{
		return Cache[1925] ?? DecodeAndCache(1925, 52162, 45);
	}

	public static string LoadString1926()
	{
		return Cache[1926] ?? DecodeAndCache(1926, 52207, 13);
	}

	/// <summary>
	/// 52220 + 50 = 52270, the start of entry 1928.
	/// </summary>
	public static string LoadString1927()
	{
		return Cache[1927] ?? DecodeAndCache(1927, 52220, 50);
	}

	public static string LoadString1928()
	{
		return Cache[1928] ?? DecodeAndCache(1928, 52270, 42);
	}

	public static string LoadString1929()
	{
		return Cache[1929] ?? DecodeAndCache(1929, 52312, 4);
	}

	public static string LoadString1930()
	{
		return Cache[1930] ?? DecodeAndCache(1930, 52316, 34);
	}

	public static string LoadString1931()
	{
		return Cache[1931] ?? DecodeAndCache(1931, 52350, 4);
	}

	public static string LoadString1932()
	{
		return Cache[1932] ?? DecodeAndCache(1932, 52354, 40);
	}

	public static string LoadString1933()
	{
		return Cache[1933] ?? DecodeAndCache(1933, 52394, 7);
	}

	/// <summary>
	/// 75 units from 52401, so entry 1935 starts at 52476.
	/// </summary>
	public static string LoadString1934()
	{
		return Cache[1934] ?? DecodeAndCache(1934, 52401, 75);
	}

	public static string LoadString1935()
	{
		return Cache[1935] ?? DecodeAndCache(1935, 52476, 11);
	}

	public static string LoadString1936()
	{
		return Cache[1936] ?? DecodeAndCache(1936, 52487, 10);
	}

	public static string LoadString1937()
	{
		return Cache[1937] ?? DecodeAndCache(1937, 52497, 9);
	}

	public static string LoadString1938()
	{
		return Cache[1938] ?? DecodeAndCache(1938, 52506, 4);
	}

	public static string LoadString1939()
	{
		return Cache[1939] ?? DecodeAndCache(1939, 52510, 13);
	}

	public static string LoadString1940()
	{
		return Cache[1940] ?? DecodeAndCache(1940, 52523, 14);
	}

	public static string LoadString1941()
	{
		return Cache[1941] ?? DecodeAndCache(1941, 52537, 6);
	}

	public static string LoadString1942()
	{
		return Cache[1942] ?? DecodeAndCache(1942, 52543, 16);
	}

	public static string LoadString1943()
	{
		return Cache[1943] ?? DecodeAndCache(1943, 52559, 27);
	}

	public static string LoadString1944()
	{
		return Cache[1944] ?? DecodeAndCache(1944, 52586, 15);
	}

	public static string LoadString1945()
	{
		return Cache[1945] ?? DecodeAndCache(1945, 52601, 37);
	}

	public static string LoadString1946()
	{
		return Cache[1946] ?? DecodeAndCache(1946, 52638, 18);
	}

	public static string LoadString1947()
	{
		return Cache[1947] ?? DecodeAndCache(1947, 52656, 49);
	}

	/// <summary>
	/// 120 units from 52705 reach 52824. Entry 1949 begins at 52825.
	/// </summary>
	public static string LoadString1948()
	{
		return Cache[1948] ?? DecodeAndCache(1948, 52705, 120);
	}

	public static string LoadString1949()
	{
		return Cache[1949] ?? DecodeAndCache(1949, 52825, 7);
	}

	/// <summary>
	/// 52832 + 81 = 52913, the start of entry 1951.
	/// </summary>
	public static string LoadString1950()
	{
		return Cache[1950] ?? DecodeAndCache(1950, 52832, 81);
	}

	public static string LoadString1951()
	{
		return Cache[1951] ?? DecodeAndCache(1951, 52913, 32);
	}

	public static string LoadString1952()
	{
		return Cache[1952] ?? DecodeAndCache(1952, 52945, 42);
	}

	/// <summary>
	/// Three units at 52987 through 52989. The following 4-unit entry 1954 starts at 52990.
	/// </summary>
	public static string LoadString1953()
	{
		return Cache[1953] ?? DecodeAndCache(1953, 52987, 3);
	}

	public static string LoadString1954()
	{
		return Cache[1954] ?? DecodeAndCache(1954, 52990, 4);
	}

	public static string LoadString1955()
	{
		return Cache[1955] ?? DecodeAndCache(1955, 52994, 26);
	}

	public static string LoadString1956()
	{
		return Cache[1956] ?? DecodeAndCache(1956, 53020, 23);
	}

	public static string LoadString1957()
	{
		return Cache[1957] ?? DecodeAndCache(1957, 53043, 11);
	}

	public static string LoadString1958()
	{
		return Cache[1958] ?? DecodeAndCache(1958, 53054, 3);
	}

	public static string LoadString1959()
	{
		return Cache[1959] ?? DecodeAndCache(1959, 53057, 11);
	}

	public static string LoadString1960()
	{
		return Cache[1960] ?? DecodeAndCache(1960, 53068, 35);
	}

	public static string LoadString1961()
	{
		return Cache[1961] ?? DecodeAndCache(1961, 53103, 29);
	}

	public static string LoadString1962()
	{
		return Cache[1962] ?? DecodeAndCache(1962, 53132, 21);
	}

	public static string LoadString1963()
	{
		return Cache[1963] ?? DecodeAndCache(1963, 53153, 15);
	}

	public static string LoadString1964()
	{
		return Cache[1964] ?? DecodeAndCache(1964, 53168, 12);
	}

	public static string LoadString1965()
	{
		return Cache[1965] ?? DecodeAndCache(1965, 53180, 27);
	}

	/// <summary>
	/// 62 units from 53207 end at 53268, so entry 1967 starts at 53269.
	/// </summary>
	public static string LoadString1966()
	{
		return Cache[1966] ?? DecodeAndCache(1966, 53207, 62);
	}

	public static string LoadString1967()
	{
		return Cache[1967] ?? DecodeAndCache(1967, 53269, 23);
	}

	public static string LoadString1968()
	{
		return Cache[1968] ?? DecodeAndCache(1968, 53292, 4);
	}

	public static string LoadString1969()
	{
		return Cache[1969] ?? DecodeAndCache(1969, 53296, 6);
	}

	public static string LoadString1970()
	{
		return Cache[1970] ?? DecodeAndCache(1970, 53302, 17);
	}

	public static string LoadString1971()
	{
		return Cache[1971] ?? DecodeAndCache(1971, 53319, 3);
	}

	/// <summary>
	/// Two units, 53322 and 53323. Entry 1973 begins at 53324.
	/// </summary>
	public static string LoadString1972()
	{
		return Cache[1972] ?? DecodeAndCache(1972, 53322, 2);
	}

	public static string LoadString1973()
	{
		return Cache[1973] ?? DecodeAndCache(1973, 53324, 69);
	}

	public static string LoadString1974()
	{
		return Cache[1974] ?? DecodeAndCache(1974, 53393, 11);
	}

	public static string LoadString1975()
	{
		return Cache[1975] ?? DecodeAndCache(1975, 53404, 15);
	}

	public static string LoadString1976()
	{
		return Cache[1976] ?? DecodeAndCache(1976, 53419, 13);
	}

	public static string LoadString1977()
	{
		return Cache[1977] ?? DecodeAndCache(1977, 53432, 47);
	}

	public static string LoadString1978()
	{
		return Cache[1978] ?? DecodeAndCache(1978, 53479, 26);
	}

	public static string LoadString1979()
	{
		return Cache[1979] ?? DecodeAndCache(1979, 53505, 14);
	}

	public static string LoadString1980()
	{
		return Cache[1980] ?? DecodeAndCache(1980, 53519, 42);
	}

	public static string LoadString1981()
	{
		return Cache[1981] ?? DecodeAndCache(1981, 53561, 15);
	}

	public static string LoadString1982()
	{
		return Cache[1982] ?? DecodeAndCache(1982, 53576, 7);
	}

	/// <summary>
	/// 125 units from 53583, so entry 1984 starts at 53708.
	/// </summary>
	public static string LoadString1983()
	{
		return Cache[1983] ?? DecodeAndCache(1983, 53583, 125);
	}

	public static string LoadString1984()
	{
		return Cache[1984] ?? DecodeAndCache(1984, 53708, 17);
	}

	public static string LoadString1985()
	{
		return Cache[1985] ?? DecodeAndCache(1985, 53725, 28);
	}

	/// <summary>
	/// A single-unit entry at 53753. The entry before ends exactly there (53725 + 28), and the next
	/// begins at 53754.
	/// </summary>
	public static string LoadString1986()
	{
		return Cache[1986] ?? DecodeAndCache(1986, 53753, 1);
	}

	public static string LoadString1987()
	{
		return Cache[1987] ?? DecodeAndCache(1987, 53754, 2);
	}

	public static string LoadString1988()
	{
		return Cache[1988] ?? DecodeAndCache(1988, 53756, 50);
	}

	/// <summary>
	/// 53806 + 116 = 53922, the start of entry 1990.
	/// </summary>
	public static string LoadString1989()
	{
		return Cache[1989] ?? DecodeAndCache(1989, 53806, 116);
	}

	public static string LoadString1990()
	{
		return Cache[1990] ?? DecodeAndCache(1990, 53922, 53);
	}

	public static string LoadString1991()
	{
		return Cache[1991] ?? DecodeAndCache(1991, 53975, 27);
	}

	public static string LoadString1992()
	{
		return Cache[1992] ?? DecodeAndCache(1992, 54002, 19);
	}

	public static string LoadString1993()
	{
		return Cache[1993] ?? DecodeAndCache(1993, 54021, 68);
	}

	public static string LoadString1994()
	{
		return Cache[1994] ?? DecodeAndCache(1994, 54089, 21);
	}

	public static string LoadString1995()
	{
		return Cache[1995] ?? DecodeAndCache(1995, 54110, 36);
	}

	public static string LoadString1996()
	{
		return Cache[1996] ?? DecodeAndCache(1996, 54146, 28);
	}

	public static string LoadString1997()
	{
		return Cache[1997] ?? DecodeAndCache(1997, 54174, 47);
	}

	public static string LoadString1998()
	{
		return Cache[1998] ?? DecodeAndCache(1998, 54221, 43);
	}

	/// <summary>
	/// 122 units from 54264 end at 54385. Entry 2000 starts at 54386 and covers six units, up to
	/// 54391.
	/// </summary>
	public static string LoadString1999()
	{
		return Cache[1999] ?? DecodeAndCache(1999, 54264, 122);
	}

	public static string LoadString2000()
	{
		return Cache[2000] ?? DecodeAndCache(2000, 54386, 6);
	}

	public static string LoadString2001()
	{
		return Cache[2001] ?? DecodeAndCache(2001, 54392, 39);
	}

	public static string LoadString2002()
	{
		return Cache[2002] ?? DecodeAndCache(2002, 54431, 26);
	}

	public static string LoadString2003()
	{
		return Cache[2003] ?? DecodeAndCache(2003, 54457, 12);
	}

	public static string LoadString2004()
	{
		return Cache[2004] ?? DecodeAndCache(2004, 54469, 14);
	}

	public static string LoadString2005()
	{
		return Cache[2005] ?? DecodeAndCache(2005, 54483, 13);
	}

	public static string LoadString2006()
	{
		return Cache[2006] ?? DecodeAndCache(2006, 54496, 18);
	}

	public static string LoadString2007()
	{
		return Cache[2007] ?? DecodeAndCache(2007, 54514, 12);
	}

	public static string LoadString2008()
	{
		return Cache[2008] ?? DecodeAndCache(2008, 54526, 72);
	}

	public static string LoadString2009()
	{
		return Cache[2009] ?? DecodeAndCache(2009, 54598, 14);
	}

	public static string LoadString2010()
	{
		return Cache[2010] ?? DecodeAndCache(2010, 54612, 9);
	}

	public static string LoadString2011()
	{
		return Cache[2011] ?? DecodeAndCache(2011, 54621, 14);
	}

	public static string LoadString2012()
	{
		return Cache[2012] ?? DecodeAndCache(2012, 54635, 27);
	}

	public static string LoadString2013()
	{
		return Cache[2013] ?? DecodeAndCache(2013, 54662, 31);
	}

	public static string LoadString2014()
	{
		return Cache[2014] ?? DecodeAndCache(2014, 54693, 47);
	}

	public static string LoadString2015()
	{
		return Cache[2015] ?? DecodeAndCache(2015, 54740, 33);
	}

	public static string LoadString2016()
	{
		return Cache[2016] ?? DecodeAndCache(2016, 54773, 18);
	}

	public static string LoadString2017()
	{
		return Cache[2017] ?? DecodeAndCache(2017, 54791, 17);
	}

	public static string LoadString2018()
	{
		return Cache[2018] ?? DecodeAndCache(2018, 54808, 25);
	}

	public static string LoadString2019()
	{
		return Cache[2019] ?? DecodeAndCache(2019, 54833, 10);
	}

	public static string LoadString2020()
	{
		return Cache[2020] ?? DecodeAndCache(2020, 54843, 14);
	}

	public static string LoadString2021()
	{
		return Cache[2021] ?? DecodeAndCache(2021, 54857, 24);
	}

	public static string LoadString2022()
	{
		return Cache[2022] ?? DecodeAndCache(2022, 54881, 31);
	}

	public static string LoadString2023()
	{
		return Cache[2023] ?? DecodeAndCache(2023, 54912, 41);
	}

	public static string LoadString2024()
	{
		return Cache[2024] ?? DecodeAndCache(2024, 54953, 29);
	}

	public static string LoadString2025()
	{
		return Cache[2025] ?? DecodeAndCache(2025, 54982, 52);
	}

	public static string LoadString2026()
	{
		return Cache[2026] ?? DecodeAndCache(2026, 55034, 15);
	}

	public static string LoadString2027()
	{
		return Cache[2027] ?? DecodeAndCache(2027, 55049, 7);
	}

	public static string LoadString2028()
	{
		return Cache[2028] ?? DecodeAndCache(2028, 55056, 20);
	}

	public static string LoadString2029()
	{
		return Cache[2029] ?? DecodeAndCache(2029, 55076, 22);
	}

	public static string LoadString2030()
	{
		return Cache[2030] ?? DecodeAndCache(2030, 55098, 15);
	}

	public static string LoadString2031()
	{
		return Cache[2031] ?? DecodeAndCache(2031, 55113, 30);
	}

	public static string LoadString2032()
	{
		return Cache[2032] ?? DecodeAndCache(2032, 55143, 45);
	}

	/// <summary>
	/// 55188 + 110 = 55298, the start of entry 2034.
	/// </summary>
	public static string LoadString2033()
	{
		return Cache[2033] ?? DecodeAndCache(2033, 55188, 110);
	}

	public static string LoadString2034()
	{
		return Cache[2034] ?? DecodeAndCache(2034, 55298, 16);
	}

	public static string LoadString2035()
	{
		return Cache[2035] ?? DecodeAndCache(2035, 55314, 19);
	}

	public static string LoadString2036()
	{
		return Cache[2036] ?? DecodeAndCache(2036, 55333, 4);
	}

	/// <summary>
	/// 111 units from 55337, so entry 2038 starts at 55448.
	/// </summary>
	public static string LoadString2037()
	{
		return Cache[2037] ?? DecodeAndCache(2037, 55337, 111);
	}

	public static string LoadString2038()
	{
		return Cache[2038] ?? DecodeAndCache(2038, 55448, 32);
	}

	public static string LoadString2039()
	{
		return Cache[2039] ?? DecodeAndCache(2039, 55480, 22);
	}

	public static string LoadString2040()
	{
		return Cache[2040] ?? DecodeAndCache(2040, 55502, 65);
	}

	public static string LoadString2041()
	{
		return Cache[2041] ?? DecodeAndCache(2041, 55567, 17);
	}

	public static string LoadString2042()
	{
		return Cache[2042] ?? DecodeAndCache(2042, 55584, 11);
	}

	public static string LoadString2043()
	{
		return Cache[2043] ?? DecodeAndCache(2043, 55595, 28);
	}

	/// <summary>
	/// 91 units from 55623 reach 55713, and entry 2045 begins at 55714.
	/// </summary>
	public static string LoadString2044()
	{
		return Cache[2044] ?? DecodeAndCache(2044, 55623, 91);
	}

	public static string LoadString2045()
	{
		return Cache[2045] ?? DecodeAndCache(2045, 55714, 13);
	}

	/// <summary>
	/// 150 units from 55727 end at 55876, so entry 2047 starts at 55877.
	/// </summary>
	public static string LoadString2046()
	{
		return Cache[2046] ?? DecodeAndCache(2046, 55727, 150);
	}

	public static string LoadString2047()
	{
		return Cache[2047] ?? DecodeAndCache(2047, 55877, 15);
	}

	public static string LoadString2048()
	{
		return Cache[2048] ?? DecodeAndCache(2048, 55892, 13);
	}

	public static string LoadString2049()
	{
		return Cache[2049] ?? DecodeAndCache(2049, 55905, 13);
	}

	public static string LoadString2050()
	{
		return Cache[2050] ?? DecodeAndCache(2050, 55918, 25);
	}

	public static string LoadString2051()
	{
		return Cache[2051] ?? DecodeAndCache(2051, 55943, 79);
	}

	public static string LoadString2052()
	{
		return Cache[2052] ?? DecodeAndCache(2052, 56022, 45);
	}

	/// <summary>
	/// Same length as entry 2051 (79) but a different start: 56067 + 79 = 56146, the start of entry
	/// 2054.
	/// </summary>
	public static string LoadString2053()
	{
		return Cache[2053] ?? DecodeAndCache(2053, 56067, 79);
	}

	public static string LoadString2054()
	{
		return Cache[2054] ?? DecodeAndCache(2054, 56146, 9);
	}

	public static string LoadString2055()
	{
		return Cache[2055] ?? DecodeAndCache(2055, 56155, 31);
	}

	public static string LoadString2056()
	{
		return Cache[2056] ?? DecodeAndCache(2056, 56186, 19);
	}

	public static string LoadString2057()
	{
		return Cache[2057] ?? DecodeAndCache(2057, 56205, 19);
	}

	public static string LoadString2058()
	{
		return Cache[2058] ?? DecodeAndCache(2058, 56224, 30);
	}

	public static string LoadString2059()
	{
		return Cache[2059] ?? DecodeAndCache(2059, 56254, 16);
	}

	public static string LoadString2060()
	{
		return Cache[2060] ?? DecodeAndCache(2060, 56270, 22);
	}

	public static string LoadString2061()
	{
		return Cache[2061] ?? DecodeAndCache(2061, 56292, 54);
	}

	public static string LoadString2062()
	{
		return Cache[2062] ?? DecodeAndCache(2062, 56346, 6);
	}

	public static string LoadString2063()
	{
		return Cache[2063] ?? DecodeAndCache(2063, 56352, 39);
	}

	public static string LoadString2064()
	{
		return Cache[2064] ?? DecodeAndCache(2064, 56391, 13);
	}

	public static string LoadString2065()
	{
		return Cache[2065] ?? DecodeAndCache(2065, 56404, 44);
	}

	public static string LoadString2066()
	{
		return Cache[2066] ?? DecodeAndCache(2066, 56448, 11);
	}

	public static string LoadString2067()
	{
		return Cache[2067] ?? DecodeAndCache(2067, 56459, 13);
	}

	public static string LoadString2068()
	{
		return Cache[2068] ?? DecodeAndCache(2068, 56472, 14);
	}

	public static string LoadString2069()
	{
		return Cache[2069] ?? DecodeAndCache(2069, 56486, 12);
	}

	public static string LoadString2070()
	{
		return Cache[2070] ?? DecodeAndCache(2070, 56498, 63);
	}

	public static string LoadString2071()
	{
		return Cache[2071] ?? DecodeAndCache(2071, 56561, 12);
	}

	public static string LoadString2072()
	{
		return Cache[2072] ?? DecodeAndCache(2072, 56573, 19);
	}

	public static string LoadString2073()
	{
		return Cache[2073] ?? DecodeAndCache(2073, 56592, 77);
	}

	public static string LoadString2074()
	{
		return Cache[2074] ?? DecodeAndCache(2074, 56669, 17);
	}

	public static string LoadString2075()
	{
		return Cache[2075] ?? DecodeAndCache(2075, 56686, 13);
	}

	public static string LoadString2076()
	{
		return Cache[2076] ?? DecodeAndCache(2076, 56699, 5);
	}

	public static string LoadString2077()
	{
		return Cache[2077] ?? DecodeAndCache(2077, 56704, 9);
	}

	public static string LoadString2078()
	{
		return Cache[2078] ?? DecodeAndCache(2078, 56713, 16);
	}

	public static string LoadString2079()
	{
		return Cache[2079] ?? DecodeAndCache(2079, 56729, 51);
	}

	public static string LoadString2080()
	{
		return Cache[2080] ?? DecodeAndCache(2080, 56780, 39);
	}

	public static string LoadString2081()
	{
		return Cache[2081] ?? DecodeAndCache(2081, 56819, 4);
	}

	public static string LoadString2082()
	{
		return Cache[2082] ?? DecodeAndCache(2082, 56823, 11);
	}

	public static string LoadString2083()
	{
		return Cache[2083] ?? DecodeAndCache(2083, 56834, 11);
	}

	public static string LoadString2084()
	{
		return Cache[2084] ?? DecodeAndCache(2084, 56845, 7);
	}

	public static string LoadString2085()
	{
		return Cache[2085] ?? DecodeAndCache(2085, 56852, 8);
	}

	public static string LoadString2086()
	{
		return Cache[2086] ?? DecodeAndCache(2086, 56860, 10);
	}

	public static string LoadString2087()
	{
		return Cache[2087] ?? DecodeAndCache(2087, 56870, 10);
	}

	public static string LoadString2088()
	{
		return Cache[2088] ?? DecodeAndCache(2088, 56880, 11);
	}

	/// <summary>
	/// Two units, 56891 and 56892. Entry 2090 starts at 56893.
	/// </summary>
	public static string LoadString2089()
	{
		return Cache[2089] ?? DecodeAndCache(2089, 56891, 2);
	}

	public static string LoadString2090()
	{
		return Cache[2090] ?? DecodeAndCache(2090, 56893, 67);
	}

	public static string LoadString2091()
	{
		return Cache[2091] ?? DecodeAndCache(2091, 56960, 4);
	}

	public static string LoadString2092()
	{
		return Cache[2092] ?? DecodeAndCache(2092, 56964, 16);
	}

	public static string LoadString2093()
	{
		return Cache[2093] ?? DecodeAndCache(2093, 56980, 62);
	}

	public static string LoadString2094()
	{
		return Cache[2094] ?? DecodeAndCache(2094, 57042, 6);
	}

	public static string LoadString2095()
	{
		return Cache[2095] ?? DecodeAndCache(2095, 57048, 30);
	}

	public static string LoadString2096()
	{
		return Cache[2096] ?? DecodeAndCache(2096, 57078, 42);
	}

	public static string LoadString2097()
	{
		return Cache[2097] ?? DecodeAndCache(2097, 57120, 46);
	}

	public static string LoadString2098()
	{
		return Cache[2098] ?? DecodeAndCache(2098, 57166, 17);
	}

	public static string LoadString2099()
	{
		return Cache[2099] ?? DecodeAndCache(2099, 57183, 33);
	}

	public static string LoadString2100()
	{
		return Cache[2100] ?? DecodeAndCache(2100, 57216, 14);
	}

	public static string LoadString2101()
	{
		return Cache[2101] ?? DecodeAndCache(2101, 57230, 13);
	}

	public static string LoadString2102()
	{
		return Cache[2102] ?? DecodeAndCache(2102, 57243, 71);
	}

	public static string LoadString2103()
	{
		return Cache[2103] ?? DecodeAndCache(2103, 57314, 43);
	}

	public static string LoadString2104()
	{
		return Cache[2104] ?? DecodeAndCache(2104, 57357, 4);
	}

	public static string LoadString2105()
	{
		return Cache[2105] ?? DecodeAndCache(2105, 57361, 27);
	}

	public static string LoadString2106()
	{
		return Cache[2106] ?? DecodeAndCache(2106, 57388, 7);
	}

	public static string LoadString2107()
	{
		return Cache[2107] ?? DecodeAndCache(2107, 57395, 9);
	}

	public static string LoadString2108()
	{
		return Cache[2108] ?? DecodeAndCache(2108, 57404, 24);
	}

	public static string LoadString2109()
	{
		return Cache[2109] ?? DecodeAndCache(2109, 57428, 73);
	}

	public static string LoadString2110()
	{
		return Cache[2110] ?? DecodeAndCache(2110, 57501, 57);
	}

	public static string LoadString2111()
	{
		return Cache[2111] ?? DecodeAndCache(2111, 57558, 65);
	}

	public static string LoadString2112()
	{
		return Cache[2112] ?? DecodeAndCache(2112, 57623, 33);
	}

	public static string LoadString2113()
	{
		return Cache[2113] ?? DecodeAndCache(2113, 57656, 70);
	}

	public static string LoadString2114()
	{
		return Cache[2114] ?? DecodeAndCache(2114, 57726, 15);
	}

	/// <summary>
	/// The other single-unit entry in this range, at 57741. Entry 2114 leads to it (57726 + 15),
	/// and entry 2116 starts at 57742.
	/// </summary>
	public static string LoadString2115()
	{
		return Cache[2115] ?? DecodeAndCache(2115, 57741, 1);
	}

	public static string LoadString2116()
	{
		return Cache[2116] ?? DecodeAndCache(2116, 57742, 5);
	}

	public static string LoadString2117()
	{
		return Cache[2117] ?? DecodeAndCache(2117, 57747, 13);
	}

	public static string LoadString2118()
	{
		return Cache[2118] ?? DecodeAndCache(2118, 57760, 70);
	}

	public static string LoadString2119()
	{
		return Cache[2119] ?? DecodeAndCache(2119, 57830, 10);
	}

	public static string LoadString2120()
	{
		return Cache[2120] ?? DecodeAndCache(2120, 57840, 17);
	}

	public static string LoadString2121()
	{
		return Cache[2121] ?? DecodeAndCache(2121, 57857, 19);
	}

	public static string LoadString2122()
	{
		return Cache[2122] ?? DecodeAndCache(2122, 57876, 32);
	}

	public static string LoadString2123()
	{
		return Cache[2123] ?? DecodeAndCache(2123, 57908, 18);
	}

	public static string LoadString2124()
	{
		return Cache[2124] ?? DecodeAndCache(2124, 57926, 45);
	}

	/// <summary>
	/// 57971 + 75 = 58046, the start of entry 2126.
	/// </summary>
	public static string LoadString2125()
	{
		return Cache[2125] ?? DecodeAndCache(2125, 57971, 75);
	}

	public static string LoadString2126()
	{
		return Cache[2126] ?? DecodeAndCache(2126, 58046, 67);
	}

	public static string LoadString2127()
	{
		return Cache[2127] ?? DecodeAndCache(2127, 58113, 57);
	}

	public static string LoadString2128()
	{
		return Cache[2128] ?? DecodeAndCache(2128, 58170, 68);
	}

	public static string LoadString2129()
	{
		return Cache[2129] ?? DecodeAndCache(2129, 58238, 15);
	}

	public static string LoadString2130()
	{
		return Cache[2130] ?? DecodeAndCache(2130, 58253, 16);
	}

	public static string LoadString2131()
	{
		return Cache[2131] ?? DecodeAndCache(2131, 58269, 14);
	}

	public static string LoadString2132()
	{
		return Cache[2132] ?? DecodeAndCache(2132, 58283, 75);
	}

	public static string LoadString2133()
	{
		return Cache[2133] ?? DecodeAndCache(2133, 58358, 40);
	}

	public static string LoadString2134()
	{
		return Cache[2134] ?? DecodeAndCache(2134, 58398, 9);
	}

	public static string LoadString2135()
	{
		return Cache[2135] ?? DecodeAndCache(2135, 58407, 28);
	}

	public static string LoadString2136()
	{
		return Cache[2136] ?? DecodeAndCache(2136, 58435, 18);
	}

	public static string LoadString2137()
	{
		return Cache[2137] ?? DecodeAndCache(2137, 58453, 13);
	}

	public static string LoadString2138()
	{
		return Cache[2138] ?? DecodeAndCache(2138, 58466, 17);
	}

	public static string LoadString2139()
	{
		return Cache[2139] ?? DecodeAndCache(2139, 58483, 10);
	}

	public static string LoadString2140()
	{
		return Cache[2140] ?? DecodeAndCache(2140, 58493, 22);
	}

	public static string LoadString2141()
	{
		return Cache[2141] ?? DecodeAndCache(2141, 58515, 11);
	}

	public static string LoadString2142()
	{
		return Cache[2142] ?? DecodeAndCache(2142, 58526, 10);
	}

	public static string LoadString2143()
	{
		return Cache[2143] ?? DecodeAndCache(2143, 58536, 20);
	}

	public static string LoadString2144()
	{
		return Cache[2144] ?? DecodeAndCache(2144, 58556, 22);
	}

	public static string LoadString2145()
	{
		return Cache[2145] ?? DecodeAndCache(2145, 58578, 16);
	}

	public static string LoadString2146()
	{
		return Cache[2146] ?? DecodeAndCache(2146, 58594, 64);
	}

	public static string LoadString2147()
	{
		return Cache[2147] ?? DecodeAndCache(2147, 58658, 13);
	}

	public static string LoadString2148()
	{
		return Cache[2148] ?? DecodeAndCache(2148, 58671, 34);
	}

	public static string LoadString2149()
	{
		return Cache[2149] ?? DecodeAndCache(2149, 58705, 9);
	}

	public static string LoadString2150()
	{
		return Cache[2150] ?? DecodeAndCache(2150, 58714, 33);
	}

	/// <summary>
	/// Three units, 58747 to 58749. Entry 2152 begins at 58750.
	/// </summary>
	public static string LoadString2151()
	{
		return Cache[2151] ?? DecodeAndCache(2151, 58747, 3);
	}

	public static string LoadString2152()
	{
		return Cache[2152] ?? DecodeAndCache(2152, 58750, 28);
	}

	public static string LoadString2153()
	{
		return Cache[2153] ?? DecodeAndCache(2153, 58778, 19);
	}

	public static string LoadString2154()
	{
		return Cache[2154] ?? DecodeAndCache(2154, 58797, 20);
	}

	public static string LoadString2155()
	{
		return Cache[2155] ?? DecodeAndCache(2155, 58817, 22);
	}

	public static string LoadString2156()
	{
		return Cache[2156] ?? DecodeAndCache(2156, 58839, 42);
	}

	public static string LoadString2157()
	{
		return Cache[2157] ?? DecodeAndCache(2157, 58881, 23);
	}

	public static string LoadString2158()
	{
		return Cache[2158] ?? DecodeAndCache(2158, 58904, 35);
	}

	public static string LoadString2159()
	{
		return Cache[2159] ?? DecodeAndCache(2159, 58939, 6);
	}

	public static string LoadString2160()
	{
		return Cache[2160] ?? DecodeAndCache(2160, 58945, 40);
	}

	/// <summary>
	/// 73 units from 58985 end at 59057, so entry 2162 starts at 59058.
	/// </summary>
	public static string LoadString2161()
	{
		return Cache[2161] ?? DecodeAndCache(2161, 58985, 73);
	}

	public static string LoadString2162()
	{
		return Cache[2162] ?? DecodeAndCache(2162, 59058, 16);
	}

	public static string LoadString2163()
	{
		return Cache[2163] ?? DecodeAndCache(2163, 59074, 16);
	}

	public static string LoadString2164()
	{
		return Cache[2164] ?? DecodeAndCache(2164, 59090, 18);
	}

	public static string LoadString2165()
	{
		return Cache[2165] ?? DecodeAndCache(2165, 59108, 18);
	}

	public static string LoadString2166()
	{
		return Cache[2166] ?? DecodeAndCache(2166, 59126, 9);
	}

	public static string LoadString2167()
	{
		return Cache[2167] ?? DecodeAndCache(2167, 59135, 11);
	}

	public static string LoadString2168()
	{
		return Cache[2168] ?? DecodeAndCache(2168, 59146, 13);
	}

	public static string LoadString2169()
	{
		return Cache[2169] ?? DecodeAndCache(2169, 59159, 12);
	}

	public static string LoadString2170()
	{
		return Cache[2170] ?? DecodeAndCache(2170, 59171, 8);
	}

	public static string LoadString2171()
	{
		return Cache[2171] ?? DecodeAndCache(2171, 59179, 75);
	}

	public static string LoadString2172()
	{
		return Cache[2172] ?? DecodeAndCache(2172, 59254, 18);
	}

	public static string LoadString2173()
	{
		return Cache[2173] ?? DecodeAndCache(2173, 59272, 19);
	}

	/// <summary>
	/// Highest id in this range. Its 72 units from 59291 end at 59362, so the 422 entries together
	/// span 59363 − 47721 = 11642 units.
	/// </summary>
	public static string LoadString2174()
	{
		return Cache[2174] ?? DecodeAndCache(2174, 59291, 72);
	}
}
