/*
 * Computes table-driven rolling hashes over the raw bytes of strings, primitives, arrays, memory
 * streams and files, in a 32-bit form and a 64-bit form. Every public entry either starts from
 * seed 0 or takes the previous hash as its seed, so calls can be chained and the result depends on
 * their order. Strings are first turned into UTF-8, while numbers are read in the machine's memory
 * byte order. All of these bytes end up in the pointer-based encode loops at the end, one byte per
 * step. The string and generic-array paths stage data in a per-thread scratch buffer that is
 * reused between calls, and a separate helper splits text at spaces and reports one 32-bit hash
 * per token.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using Evvirel;

namespace vim
{
	public static class HashV4
	{
		/// <summary>
		/// Scratch buffer for the string and generic-array paths; [ThreadStatic] gives each thread
		/// its own copy, it only grows (never below 64000 bytes), and its contents are meaningful
		/// only until the next hash call on the same thread.
		/// </summary>
		[ThreadStatic] static byte[] bytes;
		/// <summary>
		/// Null and empty strings both return the seed 0, so they hash the same as no input at all.
		/// </summary>
		public static ulong Long(string obj) { return incLong(0, obj); }
		public static uint Int(string obj) { return incInt(0U, obj); }
		public static ulong Long(double obj) { return incLong(0, obj); }
		/// <summary>
		/// With seed 0 the low 32 bits of a Long result equal the Int result for the same bytes,
		/// because both run the FPaTable step.
		/// </summary>
		public static ulong Long(byte[] obj) { return obj == null ? 0UL : encode(0UL, obj); }
		public static uint Int(byte[] obj) { return obj == null ? 0U : encode(0U, obj); }
		public static ulong Long(short[] obj) { return obj == null ? 0UL : incLong(0, obj); }
		public static uint Int(short[] obj) { return obj == null ? 0U : incInt(0U, obj); }
		public static ulong Long(int[] obj) { return obj == null ? 0UL : incLong(0, obj); }
		public static ulong Long(uint[] obj) { return obj == null ? 0UL : incLong(0, obj); }
		public static uint Int(int[] obj) { return obj == null ? 0U : incInt(0U, obj); }
		public static ulong Long(long[] obj) { return obj == null ? 0UL : incLong(0, obj); }
		public static uint Int(long[] obj) { return obj == null ? 0U : incInt(0U, obj); }
		public static ulong Long(float[] obj) { return obj == null ? 0UL : incLong(0, obj); }
		public static uint Int(float[] obj) { return obj == null ? 0U : incInt(0U, obj); }
		public static ulong Long(double[] obj) { return obj == null ? 0UL : incLong(0, obj); }
		public static uint Int(double[] obj) { return obj == null ? 0U : incInt(0U, obj); }
		public static ulong Long(MemoryStream stream) {
			if (stream == null) return 0;
			// GetBuffer returns the stream's whole backing array, which can be longer than the
			// data written, so only the first Length bytes are hashed.
			var buff = stream.GetBuffer();
			if (buff == null) return 0;
			return incLong(0, buff, (int)stream.Length);
		}

		/// <summary>
		/// Hashes the first len bytes of a file (the whole file when len is -1) onto the given
		/// seed, reading chunks the size of buff, or 16384 bytes when buff is null; passing buff
		/// lets a caller reuse one buffer across many files.
		/// </summary>
		public static ulong file(ulong hash, string fileSystemFullName, long len = -1, byte[] buff = null){
			var finfo = new FileInfo(fileSystemFullName);
			var totalLen = finfo.Length;
			// An empty file returns 0, not the incoming seed.
			if (totalLen == 0) return 0;
			if (len == -1) len = totalLen;
			// This local shadows the thread-static scratch buffer, so reading a file never
			// disturbs it.
			var bytes = buff != null ? buff : new byte[16384];
			
			// (added) try-catch
			try{
				// FileShare.ReadWrite allows the file to be opened while other handles hold it
				// open for writing.
				using (FileStream fs = new FileStream(fileSystemFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
					while (len > 0) {
						int count = bytes.Length;
						// Each pass takes the smaller of the buffer size and the bytes left; with
						// the default buffer and len 40000 the passes are 16384, 16384, then 7232.
						if(count>len) count = (int)len;
						var n = fs.Read(bytes, 0, count);
						// Each chunk continues from the running hash, so hashing in chunks gives
						// the same value as hashing all the bytes in one call.
						hash = incLong(hash, bytes, count);
						len -= count;
					}
				}
			}catch{
				// Any exception while opening or reading discards both the seed and the partial
				// hash and yields 0.
				return 0;
			}
			return hash;
		}

		// (added) ProcessHashTokens
		public static void ProcessHashTokens(string str, Action<uint> action){
			// Splits the UTF-8 bytes of str at each space (byte 32) and hands action the 32-bit
			// hash of every token; each token starts from 0 and uses the same step as the 32-bit
			// encode loop.
			if(string.IsNullOrEmpty(str)) return;
			uint token = 0;
			byte[] bytesToHash = System.Text.Encoding.UTF8.GetBytes(str);
			var length = bytesToHash.Length;
			for (int i = 0; i < length; i += 1){
				// A space emits the current token even when it is 0, so leading or repeated spaces
				// produce calls with 0.
				if (bytesToHash[i] == 32) {
					action.Invoke(token);
					token = 0;
					continue;
				}
				var temp = bytesToHash[i] & 0xff;
				uint ui = token >> 24;
				token <<= 8;
				token |= (uint)temp;
				token ^= FPaTable[ui];
			}
			// The last token is emitted only when nonzero, so a trailing space does not add a
			// second zero call.
			if (token !=0) action.Invoke(token);
		}

		// string

		public static ulong incLong(ulong f, string obj){
			if (string.IsNullOrEmpty(obj)) return f;
			var objLength = obj.Length;
			// GetMaxByteCount is an upper bound on the encoded size, so the scratch buffer is
			// large enough before encoding; the exact count returned by GetBytes is what gets
			// hashed.
			var byteCount = System.Text.Encoding.UTF8.GetMaxByteCount(objLength);
			// Reallocates only when too small and never below 64000 bytes, so short strings on one
			// thread keep reusing the same buffer.
			if(bytes == null || bytes.Length < byteCount) bytes = new byte[Math.Max(64000, byteCount)];
			var byteCount2 = System.Text.Encoding.UTF8.GetBytes(obj, 0, objLength, bytes, 0);
			return encode(f, bytes, byteCount2);}
		
		public static uint incInt(uint f, string obj){
			if (string.IsNullOrEmpty(obj)) return f;
			var objLength = obj.Length;
			var byteCount = System.Text.Encoding.UTF8.GetMaxByteCount(objLength);
			if(bytes == null || bytes.Length < byteCount) bytes = new byte[Math.Max(64000, byteCount)];
			var byteCount2 = System.Text.Encoding.UTF8.GetBytes(obj, 0, objLength, bytes, 0);
			return encode(f, bytes, byteCount2);}

		// byte

		private static unsafe ulong incLong(ulong f, byte obj) {	return encode(f, &obj, 1); }
		/// <summary>
		/// Single values are hashed through a pointer to the parameter's own bytes, so multi-byte
		/// values go in memory byte order, low byte first on little-endian hardware.
		/// </summary>
		private static unsafe uint incInt(uint f, byte obj) {	return encode(f, &obj, 1); }
		
		// short

		private static unsafe ulong incLong(ulong f, short obj) {	return encode(f, (byte*)&obj, 2); }
		private static unsafe uint incInt(uint f, short obj) { return encode(f, (byte*)&obj, 2); }

		// char
		private static unsafe ulong incLong(ulong f, char obj) {	return encode(f, (byte*)&obj, 2); }
		private static unsafe uint incInt(uint f, char obj) { return encode(f, (byte*)&obj, 2); }

		// int
		public static unsafe ulong incLong(ulong f, int obj) { return encode(f, (byte*)&obj, 4); }
		/// <summary>
		/// With seed 0 the first four bytes only shift in, because the top byte is 0 and
		/// FPaTable[0] is 0; on little-endian hardware incInt(0, 1) feeds 01 00 00 00 and returns
		/// 0x01000000.
		/// </summary>
		public static unsafe uint incInt(uint f, int obj) { return encode(f, (byte*)&obj, 4); }
		public static unsafe uint incInt(uint f, uint obj) { return encode(f, (byte*)&obj, 4); }

		// long
		private static unsafe ulong incLong(uint f, long obj) { return encode(f, (byte*)&obj, 8); }
		private static unsafe uint incInt(uint f, long obj) { return encode(f, (byte*)&obj, 8); }

		// float
		public static unsafe ulong incLong(ulong f, float obj) { return encode(f, (byte*)&obj, 4); }
		private static unsafe uint incInt(uint f, float obj) { return encode(f, (byte*)&obj, 4); }

		// double
		public static unsafe ulong incLong(ulong f, double obj) { return encode(f, (byte*)&obj, 8); }
		private static unsafe uint incInt(uint f, double obj) { return encode(f, (byte*)&obj, 8); }

		// array of bytes
		public static ulong incLong(ulong f, byte[] obj) {
			// A null array leaves the seed unchanged.
			if (obj == null) return f;
			return encode(f, obj);
		}
		/// <summary>
		/// Hashes the first len bytes of obj; a null or empty array returns the seed, and a len
		/// past the end throws from checkRange.
		/// </summary>
		private static ulong incLong(ulong f, byte[] obj, int len) {
			return checkRange(obj, len) ? encode(f, obj, len) : f;
		}
		private static uint incInt(uint f, byte[] obj) {
			if (obj == null) return f;
			return encode(f, obj);
		}

		// array of shorts
		private static unsafe ulong incLong(ulong f,short[] obj) {
			if (obj == null) return f;
			// The byte count is element count times element size, and the pinned array is hashed
			// in place rather than copied.
			var length = obj.Length * 2;
			fixed (short* p = obj) {
				return encode(f, (byte*)p, length); }}
		private static unsafe uint incInt(uint f, short[] obj) {
			if (obj == null) return f;
			var length = obj.Length * 2;
			fixed (short* p = obj) {
				return encode(f, (byte*)p, length); }}

		// array of ints
		public static unsafe ulong incLong(ulong f, int[] obj) {
			if (obj == null) return f;
			var length = obj.Length * 4;
			fixed (int* p = obj) {
				return encode(f, (byte*)p, length); }}
		public static unsafe ulong incLong(ulong f, uint[] obj) {
			if (obj == null) return f;
			var length = obj.Length * 4;
			fixed (uint* p = obj) {
				return encode(f, (byte*)p, length); }}
		private static unsafe uint incInt(uint f, int[] obj) {
			if (obj == null) return f;
			var length = obj.Length * 4;
			fixed (int* p = obj) {
				return encode(f, (byte*)p, length); }}

		// array of longs
		private static unsafe ulong incLong(ulong f, long[] obj) {
			if (obj == null) return f;
			var length = obj.Length * 8;
			fixed (long* p = obj) {
				return encode(f, (byte*)p, length); }}
		private static unsafe uint incInt(uint f, long[] obj) {
			if (obj == null) return f;
			var length = obj.Length * 8;
			fixed (long* p = obj) {
				return encode(f, (byte*)p, length); }}

		// array of floats
		public static unsafe ulong incLong(ulong f, float[] obj) {
			if (obj == null) return f;
			var length = obj.Length * 4;
			fixed (float* p = obj) {
				return encode(f, (byte*)p, length); }}
		private static unsafe uint incInt(uint f, float[] obj) {
			if (obj == null) return f;
			var length = obj.Length * 4;
			fixed (float* p = obj) {
				return encode(f, (byte*)p, length); }}

		// array of doubles
		public static unsafe ulong incLong(ulong f, double[] obj) {
			if (obj == null) return f;
			var length = obj.Length * 8;
			fixed (double* p = obj) {
				return encode(f, (byte*)p, length); }}
		// (added) overcharged length param
		public static unsafe ulong incLong(ulong f, double[] obj, int len) {
			if (obj == null) return f;
			// Here len counts doubles, not bytes, so len 3 hashes the first 24 bytes of obj.
			var length = len * 8;
			fixed (double* p = obj) {
				return encode(f, (byte*)p, length); }}
		private static unsafe uint incInt(uint f, double[] obj) {
			if (obj == null) return f;
			var length = obj.Length * 8;
			fixed (double* p = obj) {
				return encode(f, (byte*)p, length); }}

		private static bool checkRange<T>(T[] obj, int len) { return checkRange(obj, 0, len); }
		
		/// <summary>
		/// Returns false for null, throws ArgumentOutOfRangeException when ofs + len passes the end
		/// (checked before emptiness), and returns false for an empty array with len 0, so callers
		/// return the seed without hashing.
		/// </summary>
		private static bool checkRange<T>(T[] obj, int ofs, int len) {
			if (obj == null) return false;
			var n = obj.Length;
			if (ofs + len > n) throw new ArgumentOutOfRangeException();
			if (n == 0) return false;
			return true;
		}
		
		private static ulong encode<T>(ulong f, T[] obj, int length) {
			// Shares the thread scratch buffer with the string paths, under the same grow-only
			// rule.
			if(bytes == null || bytes.Length < length) bytes = new byte[Math.Max(64000, length)];
			// Copies length bytes, not elements, of a primitive array into the scratch buffer;
			// Buffer.BlockCopy rejects arrays of non-primitive element types.
			Buffer.BlockCopy(obj, 0, bytes, 0, length);
			return encode(f, bytes, length);}
		private static uint encode<T>(uint f, T[] obj, int length) {
			if(bytes == null || bytes.Length < length) bytes = new byte[Math.Max(64000, length)];
			Buffer.BlockCopy(obj, 0, bytes, 0, length);
			return encode(f, bytes, length);}
		
		private static unsafe ulong encode(ulong f0, byte[] data) {fixed (byte* ptr = data) { return encode(f0, ptr, data.Length); }}
		private static unsafe ulong encode(ulong f0, byte[] data, int length) {fixed (byte* ptr = data) { return encode(f0, ptr, length); }}
		
		// pointer
		
		private static unsafe ulong encode(ulong f0, byte* data, int len)
		{
			// The 64-bit hash runs two independent 32-bit lanes over the same bytes: the low half
			// of the seed continues in ha with FPaTable and the high half in hb with FPbTable.
			var ha = (uint)(f0 & 0xffffffff);
			var hb = (uint)((f0 >> 32) & 0xffffffff);

			for (int i=0; i<len; i++)
			{
				var temp = data[i] & 0xff;
				// Each step takes the lane's top byte as a table index, shifts the lane left by 8
				// so that byte drops out, puts the new byte in the low 8 bits, then XORs in the
				// table entry for the dropped byte.
				uint ui = ha >> 24;
				ha <<= 8;
				ha |= (uint)temp;
				ha ^= FPaTable[ui];
				ui = hb >> 24;
				hb <<= 8;
				hb |= (uint)temp;
				hb ^= FPbTable[ui];
			}
			// Puts ha in the low 32 bits and hb in the high 32 bits, the same split used on the
			// seed, so the result can be passed back in as a seed.
			var ret = (ha & 0xffffffff) | ((ulong)hb << 32);
			return ret;
		}
		
		private static unsafe uint encode(uint f0, byte[] data) {	fixed (byte* ptr = &data[0]) { return encode(f0, ptr, data.Length); }}
		/// <summary>
		/// The 32-bit path is the ha lane alone, so for the same bytes it matches the low half of
		/// the 64-bit hash whenever the seeds' low halves match.
		/// </summary>
		private static unsafe uint encode(uint f0, byte[] data, int length) {fixed (byte* ptr = &data[0]) { return encode(f0, ptr, length); }}
		
		private static unsafe uint encode(uint f0, byte* data, int len)
		{
			var ha = f0;
			for (int i = 0; i < len; ++i)
			{
				var temp = data[i] & 0xff;
				uint ui = ha >> 24;
				ha <<= 8;
				ha |= (uint)temp;
				ha ^= FPaTable[ui];
			}
			return ha;
		}

		/// <summary>
		/// Step table for the low 64-bit lane, every 32-bit hash and the space-split tokens; 256
		/// entries, one per possible dropped byte, and changing any entry changes the stored
		/// hashes.
		/// </summary>
		private static readonly uint[] FPaTable = {
			0u, 595103070u, 1190206140u, 1703516130u, 232928632u, 781891622u, 1259548612u, 1751884442u,
			951904174u, 465857264u, 2119040274u, 1563783244u, 895406806u, 371613576u, 1940899946u, 1356285236u,
			1903808348u, 1375814146u, 931714528u, 351295678u, 2090596900u, 1608742778u, 980082840u, 420638150u,
			1237657842u, 1790813612u, 255078990u, 743227152u, 1143414154u, 1734316244u, 47580982u, 565086824u,
			1660133048u, 1099633638u, 604144644u, 125438298u, 1863429056u, 1281959582u, 702591356u, 177749026u,
			1515157782u, 2033710152u, 482239402u, 1070001908u, 1470975086u, 1960165680u, 291264210u, 841276300u,
			327832036u, 821222586u, 1434143576u, 1979958790u, 510157980u, 1024518594u, 1486454304u, 2078405502u,
			725005898u, 139344660u, 1841802486u, 1321148840u, 651461426u, 95161964u, 1613076878u, 1130173648u,
			1721741358u, 1172782448u, 544123538u, 51783628u, 1803388246u, 1208289288u, 764190698u, 250876596u,
			1579374464u, 2103171806u, 416435516u, 1001046114u, 1405182712u, 1891233702u, 355498052u, 910751002u,
			400981874u, 882831916u, 1360487886u, 1919936656u, 436488714u, 964478804u, 1559580854u, 2140003816u,
			794466524u, 203560322u, 1772847712u, 1255345982u, 582528420u, 29368570u, 1682552600u, 1194408518u,
			74198678u, 655664072u, 1117598762u, 1642445172u, 160308206u, 720803504u, 1333723474u, 1812433932u,
			1020315960u, 531121254u, 2049037188u, 1499029210u, 825424960u, 306868510u, 2009327356u, 1421568930u,
			1964368330u, 1450011796u, 870644598u, 278689320u, 2029507762u, 1536121324u, 1040633358u, 494814032u,
			1302922852u, 1859226426u, 190323928u, 673223046u, 1078670108u, 1664335426u, 112863648u, 633513214u,
			1850207490u, 1295999068u, 683079614u, 198081248u, 1671813242u, 1088247076u, 626311878u, 103567256u,
			1459292844u, 1971554290u, 269094928u, 863149390u, 1528381396u, 2019668618u, 501753192u, 1049667638u,
			524165726u, 1011265280u, 1506752738u, 2058859964u, 316413734u, 832871032u, 1412238746u, 2002092228u,
			662881776u, 83511470u, 1634983756u, 1108038162u, 710996104u, 152600022u, 1821502004u, 1340696426u,
			213152698u, 801963748u, 1246062854u, 1765663832u, 22431426u, 573492124u, 1202150526u, 1692389664u,
			872977428u, 393222474u, 1928957608u, 1367409654u, 971678060u, 445787186u, 2132523984u, 1550005902u,
			2110635238u, 1588933048u, 993830490u, 407120644u, 1882163614u, 1398211776u, 920556322u, 363208316u,
			1165056840u, 1711920662u, 58737140u, 553176234u, 1217621552u, 1810621294u, 241333388u, 756742610u,
			148397356u, 731959410u, 1311328144u, 1834076878u, 87713876u, 641918218u, 1137406696u, 1622409142u,
			811907714u, 320616412u, 1989517374u, 1441607008u, 1032228858u, 519963300u, 2071434566u, 1477384216u,
			2040631920u, 1524178734u, 1062242508u, 472384914u, 1950590728u, 1463495254u, 850574772u, 298463466u,
			1092449758u, 1650849920u, 132935522u, 613737020u, 1291796646u, 1871171064u, 168712730u, 695654212u,
			1781253012u, 1230196426u, 752539944u, 262296694u, 1741289196u, 1152482226u, 557378640u, 37773582u,
			1385636922u, 1911531876u, 342244998u, 924759000u, 1601507650u, 2081266716u, 428084222u, 989628064u,
			458362056u, 942309782u, 1570969204u, 2128321322u, 380647856u, 902345966u, 1346446092u, 1933160018u,
			602860390u, 9856568u, 1696592346u, 1181187204u, 772595230u, 225727296u, 1761461410u, 1267026428u,
		};
		/// <summary>
		/// Step table for the high lane only, also 256 entries; using a separate table means the
		/// two halves of a 64-bit hash are computed differently.
		/// </summary>
		private static readonly uint[] FPbTable = {
			0u, 338958382u, 1012672626u, 677916764u, 1821133002u, 2025345252u, 1355833528u, 1155823766u,
			1294764474u, 1494782356u, 1903206856u, 1699002854u, 564183408u, 898947422u, 503113986u, 164163884u,
			442045300u, 242027354u, 637876998u, 842081064u, 1993694142u, 1658930064u, 1250522060u, 1589472226u,
			1467325134u, 1128366816u, 1797894844u, 2132650642u, 1006227972u, 802015786u, 128318070u, 328327768u,
			545668806u, 884090600u, 484054708u, 149819034u, 1275753996u, 1480486434u, 1884708478u, 1684162128u,
			1839904636u, 2040442706u, 1375117070u, 1170376480u, 19333046u, 353560472u, 1031460804u, 693030890u,
			987704754u, 787166620u, 109249984u, 313990638u, 1448306040u, 1114078550u, 1779387658u, 2117817636u,
			2012455944u, 1674034214u, 1269795962u, 1604031572u, 461368514u, 256636140u, 656655536u, 857201822u,
			1429759394u, 1091337612u, 1768181200u, 2102416894u, 968109416u, 763376966u, 99091738u, 299638068u,
			404024344u, 203486262u, 608748650u, 813489220u, 1956160722u, 1621933308u, 1220840608u, 1559270542u,
			1331787478u, 1532325624u, 1933401764u, 1728661130u, 602750492u, 936977970u, 531699310u, 193269312u,
			38666092u, 377087810u, 1041356574u, 707120944u, 1858189222u, 2062921608u, 1386061780u, 1185515514u,
			1975409508u, 1636451146u, 1239577366u, 1574333240u, 422712238u, 218499968u, 627981276u, 827991026u,
			949146334u, 749128432u, 80673452u, 284877442u, 1411291668u, 1076527674u, 1749201510u, 2088151624u,
			1877428240u, 2077446206u, 1404788834u, 1200584780u, 57344218u, 392108276u, 1060579496u, 721629318u,
			583778730u, 922737028u, 513272280u, 178516470u, 1313311072u, 1517523278u, 1914413330u, 1714403644u,
			1044697962u, 712035140u, 35191576u, 372040502u, 1388878752u, 1190953870u, 1855239122u, 2057350140u,
			1936218832u, 1734099710u, 1328837282u, 1526753932u, 535040538u, 198183476u, 599276136u, 931930694u,
			605929502u, 808048688u, 406972524u, 209055810u, 1217497300u, 1554354426u, 1959633062u, 1626978440u,
			1764837796u, 2097500554u, 1433231830u, 1096382968u, 96272750u, 294197568u, 971057436u, 768946482u,
			516091308u, 183956866u, 580830686u, 917167600u, 1917756774u, 1719319880u, 1309838612u, 1512478010u,
			1408132118u, 1205500984u, 1873955940u, 2072400970u, 1063398620u, 727069938u, 54396078u, 386538624u,
			77332184u, 279963382u, 952620714u, 754175620u, 1746384402u, 2082713148u, 1414241888u, 1082099278u,
			1236760418u, 1568894796u, 1978359568u, 1642022718u, 624639912u, 823076742u, 426186714u, 223547380u,
			1803335368u, 2135469798u, 1461755578u, 1125418644u, 133234178u, 331671084u, 1001182832u, 798543454u,
			642793330u, 845424476u, 436999936u, 238554926u, 1255962552u, 1592291222u, 1988124618u, 1655982052u,
			1898292668u, 1695661458u, 1299811790u, 1498256864u, 497675638u, 161346904u, 569754884u, 901897514u,
			1007234054u, 675099688u, 5571700u, 341908570u, 1350919372u, 1152482530u, 1826180286u, 2028819600u,
			1274710030u, 1607372832u, 2007408764u, 1670559826u, 662094020u, 860018922u, 455796918u, 253685912u,
			114688436u, 316807578u, 982133190u, 784216552u, 1784301950u, 2121158992u, 1443258636u, 1110604066u,
			1369676666u, 1167557460u, 1845474056u, 2043390758u, 1026544560u, 689687454u, 24378306u, 357032940u,
			479138496u, 146475758u, 550714034u, 887562908u, 1879267850u, 1681343012u, 1281323640u, 1483434582u,
		};
	}
}
