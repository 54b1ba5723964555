/*
 * Gives the partial class fqz a long run of parameterless static string accessors, each tied to
 * one fixed integer index and one fixed pair of numbers. Every accessor first reads abjm at its
 * own index and returns that value when it is not null. Only when the value is null does it call
 * abjn with the same index, a start number and a length number, and return whatever abjn gives
 * back. The indices climb by one from 12307 in COr to 12634 in CRZ, 328 accessors in all. The
 * start numbers are chained so that each range begins where the one before it ends, for example
 * 359910 + 12 = 359922.
 */
namespace caa;

internal partial class fqz
{
	/// <summary>
	/// The ?? operator evaluates abjn only when abjm[12307] yields null, so the literals 359910 and
	/// 12 matter only on that path. A non-null entry at 12307 is returned unchanged, and abjn is
	/// not called at all.
	/// </summary>
	public static string COr()
	{
		return abjm[12307] ?? abjn(12307, 359910, 12);
	}

	/// <summary>
	/// Start 359922 is COr's start 359910 plus its length 12. If COr's length were changed to 13
	/// without moving this start to 359923, the two ranges would share position 359922.
	/// </summary>
	public static string COS()
	{
		return abjm[12308] ?? abjn(12308, 359922, 17);
	}

	/// <summary>
	/// C# is case-sensitive, so COs and COS above are separate members that read separate indices,
	/// 12309 and 12308. Calling one in place of the other compiles fine but returns a different
	/// entry.
	/// </summary>
	public static string COs()
	{
		return abjm[12309] ?? abjn(12309, 359939, 34);
	}

	/// <summary>
	/// The index and the start move independently. The index steps by one, from 12309 to 12310,
	/// while the start steps by the previous length, 359939 + 34 = 359973. Neither can be computed
	/// from the other without walking the length chain.
	/// </summary>
	public static string COT()
	{
		return abjm[12310] ?? abjn(12310, 359973, 72);
	}

	/// <summary>
	/// A length of 123 covers positions 360045 through 360167 inclusive, which is why COU below
	/// starts at 360168.
	/// </summary>
	public static string COt()
	{
		return abjm[12311] ?? abjn(12311, 360045, 123);
	}

	public static string COU()
	{
		return abjm[12312] ?? abjn(12312, 360168, 22);
	}

	/// <summary>
	/// If abjm[12313] is null on every call, abjn is called again on every call, because nothing
	/// here writes to abjm. Whether a repeat call finds a non-null entry depends entirely on what
	/// abjm holds at that moment.
	/// </summary>
	public static string COu()
	{
		return abjm[12313] ?? abjn(12313, 360190, 39);
	}

	public static string COV()
	{
		return abjm[12314] ?? abjn(12314, 360229, 41);
	}

	public static string COv()
	{
		return abjm[12315] ?? abjn(12315, 360270, 65);
	}

	/// <summary>
	/// This is 360270 + 65 = 360335, continuing the chain from COv. A long entry such as COv's
	/// pushes every later start forward by its full length.
	/// </summary>
	public static string COW()
	{
		return abjm[12316] ?? abjn(12316, 360335, 16);
	}

	public static string COw()
	{
		return abjm[12317] ?? abjn(12317, 360351, 14);
	}

	public static string COX()
	{
		return abjm[12318] ?? abjn(12318, 360365, 45);
	}

	/// <summary>
	/// With length 106 the range runs from 360410 to 360515. COY then starts at 360516 with the
	/// next index, 12320.
	/// </summary>
	public static string COx()
	{
		return abjm[12319] ?? abjn(12319, 360410, 106);
	}

	public static string COY()
	{
		return abjm[12320] ?? abjn(12320, 360516, 69);
	}

	public static string COy()
	{
		return abjm[12321] ?? abjn(12321, 360585, 134);
	}

	public static string COZ()
	{
		return abjm[12322] ?? abjn(12322, 360719, 63);
	}

	public static string COz()
	{
		return abjm[12323] ?? abjn(12323, 360782, 39);
	}

	/// <summary>
	/// Index 12324 follows COz's 12323. Start 360821 is COz's 360782 plus 39, so CoA picks up
	/// exactly where COz's range stops.
	/// </summary>
	public static string CoA()
	{
		return abjm[12324] ?? abjn(12324, 360821, 69);
	}

	public static string Coa()
	{
		return abjm[12325] ?? abjn(12325, 360890, 32);
	}

	public static string CoB()
	{
		return abjm[12326] ?? abjn(12326, 360922, 23);
	}

	public static string Cob()
	{
		return abjm[12327] ?? abjn(12327, 360945, 32);
	}

	public static string CoC()
	{
		return abjm[12328] ?? abjn(12328, 360977, 23);
	}

	public static string Coc()
	{
		return abjm[12329] ?? abjn(12329, 361000, 23);
	}

	public static string CoD()
	{
		return abjm[12330] ?? abjn(12330, 361023, 14);
	}

	/// <summary>
	/// Length 134 spans 361037 to 361170. CoE's start of 361171 confirms the chain with no gap.
	/// </summary>
	public static string Cod()
	{
		return abjm[12331] ?? abjn(12331, 361037, 134);
	}

	public static string CoE()
	{
		return abjm[12332] ?? abjn(12332, 361171, 15);
	}

	public static string Coe()
	{
		return abjm[12333] ?? abjn(12333, 361186, 83);
	}

	/// <summary>
	/// A short length of 4 spans only 361269 to 361272, and Cof begins at 361273. Short and long
	/// entries sit side by side with no padding between them.
	/// </summary>
	public static string CoF()
	{
		return abjm[12334] ?? abjn(12334, 361269, 4);
	}

	/// <summary>
	/// Cof shares its length of 134 with Cod and COy, but each has its own start (361273, 361037,
	/// 360585) and its own index. Equal lengths never make two accessors return the same entry.
	/// </summary>
	public static string Cof()
	{
		return abjm[12335] ?? abjn(12335, 361273, 134);
	}

	public static string CoG()
	{
		return abjm[12336] ?? abjn(12336, 361407, 5);
	}

	public static string Cog()
	{
		return abjm[12337] ?? abjn(12337, 361412, 18);
	}

	public static string CoH()
	{
		return abjm[12338] ?? abjn(12338, 361430, 20);
	}

	public static string Coh()
	{
		return abjm[12339] ?? abjn(12339, 361450, 44);
	}

	public static string CoI()
	{
		return abjm[12340] ?? abjn(12340, 361494, 43);
	}

	public static string Coi()
	{
		return abjm[12341] ?? abjn(12341, 361537, 36);
	}

	public static string CoJ()
	{
		return abjm[12342] ?? abjn(12342, 361573, 25);
	}

	public static string Coj()
	{
		return abjm[12343] ?? abjn(12343, 361598, 60);
	}

	public static string CoK()
	{
		return abjm[12344] ?? abjn(12344, 361658, 58);
	}

	/// <summary>
	/// The method name Cok and the index 12345 are unrelated numbers. Only the index literal
	/// decides which abjm slot is read.
	/// </summary>
	public static string Cok()
	{
		return abjm[12345] ?? abjn(12345, 361716, 8);
	}

	public static string CoL()
	{
		return abjm[12346] ?? abjn(12346, 361724, 7);
	}

	public static string Col()
	{
		return abjm[12347] ?? abjn(12347, 361731, 46);
	}

	public static string CoM()
	{
		return abjm[12348] ?? abjn(12348, 361777, 14);
	}

	public static string Com()
	{
		return abjm[12349] ?? abjn(12349, 361791, 16);
	}

	public static string CoN()
	{
		return abjm[12350] ?? abjn(12350, 361807, 31);
	}

	public static string Con()
	{
		return abjm[12351] ?? abjn(12351, 361838, 59);
	}

	public static string CoO()
	{
		return abjm[12352] ?? abjn(12352, 361897, 18);
	}

	public static string Coo()
	{
		return abjm[12353] ?? abjn(12353, 361915, 9);
	}

	public static string CoP()
	{
		return abjm[12354] ?? abjn(12354, 361924, 6);
	}

	/// <summary>
	/// Cop at index 12355 and COP do not coexist here, but CoP (12354) and Cop (12355) do. Their
	/// names differ by one letter's case and their indices differ by one.
	/// </summary>
	public static string Cop()
	{
		return abjm[12355] ?? abjn(12355, 361930, 7);
	}

	public static string CoQ()
	{
		return abjm[12356] ?? abjn(12356, 361937, 63);
	}

	public static string Coq()
	{
		return abjm[12357] ?? abjn(12357, 362000, 81);
	}

	public static string CoR()
	{
		return abjm[12358] ?? abjn(12358, 362081, 117);
	}

	/// <summary>
	/// Cor reads 12359, while COr at the top of the class reads 12307. The two names differ only in
	/// the case of the second letter, yet they are 52 indices apart.
	/// </summary>
	public static string Cor()
	{
		return abjm[12359] ?? abjn(12359, 362198, 108);
	}

	/// <summary>
	/// CoS uses index 12360 and start 362306, unlike COS (12308, 359922). Its start comes from
	/// Cor's 362198 + 108.
	/// </summary>
	public static string CoS()
	{
		return abjm[12360] ?? abjn(12360, 362306, 67);
	}

	public static string Cos()
	{
		return abjm[12361] ?? abjn(12361, 362373, 12);
	}

	public static string CoT()
	{
		return abjm[12362] ?? abjn(12362, 362385, 14);
	}

	public static string Cot()
	{
		return abjm[12363] ?? abjn(12363, 362399, 18);
	}

	/// <summary>
	/// Length 3 spans 362417 to 362419, and Cou starts at 362420. CoU (12364) and COU (12312) are
	/// distinct accessors.
	/// </summary>
	public static string CoU()
	{
		return abjm[12364] ?? abjn(12364, 362417, 3);
	}

	/// <summary>
	/// A length of 109 ends the range at 362528, leaving CoV to start at 362529.
	/// </summary>
	public static string Cou()
	{
		return abjm[12365] ?? abjn(12365, 362420, 109);
	}

	public static string CoV()
	{
		return abjm[12366] ?? abjn(12366, 362529, 62);
	}

	public static string Cov()
	{
		return abjm[12367] ?? abjn(12367, 362591, 63);
	}

	public static string CoW()
	{
		return abjm[12368] ?? abjn(12368, 362654, 49);
	}

	public static string Cow()
	{
		return abjm[12369] ?? abjn(12369, 362703, 94);
	}

	public static string CoX()
	{
		return abjm[12370] ?? abjn(12370, 362797, 40);
	}

	public static string Cox()
	{
		return abjm[12371] ?? abjn(12371, 362837, 44);
	}

	public static string CoY()
	{
		return abjm[12372] ?? abjn(12372, 362881, 69);
	}

	public static string Coy()
	{
		return abjm[12373] ?? abjn(12373, 362950, 57);
	}

	public static string CoZ()
	{
		return abjm[12374] ?? abjn(12374, 363007, 8);
	}

	public static string Coz()
	{
		return abjm[12375] ?? abjn(12375, 363015, 8);
	}

	/// <summary>
	/// The names switch from the Co prefix to CP here, but the numbering does not restart. The
	/// index goes on from Coz's 12375 to 12376, and the start from 363015 + 8 = 363023.
	/// </summary>
	public static string CPA()
	{
		return abjm[12376] ?? abjn(12376, 363023, 10);
	}

	public static string CPa()
	{
		return abjm[12377] ?? abjn(12377, 363033, 10);
	}

	public static string CPB()
	{
		return abjm[12378] ?? abjn(12378, 363043, 11);
	}

	public static string CPb()
	{
		return abjm[12379] ?? abjn(12379, 363054, 14);
	}

	public static string CPC()
	{
		return abjm[12380] ?? abjn(12380, 363068, 8);
	}

	public static string CPc()
	{
		return abjm[12381] ?? abjn(12381, 363076, 40);
	}

	/// <summary>
	/// CPD's start 363116 is CPc's 363076 plus its length 40. Adding or removing an accessor in the
	/// middle of the run would need every later start recomputed to keep this relation.
	/// </summary>
	public static string CPD()
	{
		return abjm[12382] ?? abjn(12382, 363116, 30);
	}

	public static string CPd()
	{
		return abjm[12383] ?? abjn(12383, 363146, 35);
	}

	public static string CPE()
	{
		return abjm[12384] ?? abjn(12384, 363181, 13);
	}

	public static string CPe()
	{
		return abjm[12385] ?? abjn(12385, 363194, 11);
	}

	public static string CPF()
	{
		return abjm[12386] ?? abjn(12386, 363205, 29);
	}

	public static string CPf()
	{
		return abjm[12387] ?? abjn(12387, 363234, 39);
	}

	public static string CPG()
	{
		return abjm[12388] ?? abjn(12388, 363273, 35);
	}

	public static string CPg()
	{
		return abjm[12389] ?? abjn(12389, 363308, 38);
	}

	public static string CPH()
	{
		return abjm[12390] ?? abjn(12390, 363346, 12);
	}

	/// <summary>
	/// Length 3 covers 363358 to 363360, and CPI continues at 363361 with index 12392.
	/// </summary>
	public static string CPh()
	{
		return abjm[12391] ?? abjn(12391, 363358, 3);
	}

	public static string CPI()
	{
		return abjm[12392] ?? abjn(12392, 363361, 37);
	}

	public static string CPi()
	{
		return abjm[12393] ?? abjn(12393, 363398, 39);
	}

	public static string CPJ()
	{
		return abjm[12394] ?? abjn(12394, 363437, 41);
	}

	public static string CPj()
	{
		return abjm[12395] ?? abjn(12395, 363478, 32);
	}

	public static string CPK()
	{
		return abjm[12396] ?? abjn(12396, 363510, 55);
	}

	public static string CPk()
	{
		return abjm[12397] ?? abjn(12397, 363565, 39);
	}

	public static string CPL()
	{
		return abjm[12398] ?? abjn(12398, 363604, 69);
	}

	public static string CPl()
	{
		return abjm[12399] ?? abjn(12399, 363673, 76);
	}

	public static string CPM()
	{
		return abjm[12400] ?? abjn(12400, 363749, 29);
	}

	public static string CPm()
	{
		return abjm[12401] ?? abjn(12401, 363778, 81);
	}

	public static string CPN()
	{
		return abjm[12402] ?? abjn(12402, 363859, 60);
	}

	public static string CPn()
	{
		return abjm[12403] ?? abjn(12403, 363919, 30);
	}

	public static string CPO()
	{
		return abjm[12404] ?? abjn(12404, 363949, 30);
	}

	public static string CPo()
	{
		return abjm[12405] ?? abjn(12405, 363979, 76);
	}

	/// <summary>
	/// CPP (12406) and CPp (12407) sit next to each other. CpP (12458) and Cpp (12459) further down
	/// read yet other indices, so all four names differ only by letter case.
	/// </summary>
	public static string CPP()
	{
		return abjm[12406] ?? abjn(12406, 364055, 34);
	}

	public static string CPp()
	{
		return abjm[12407] ?? abjn(12407, 364089, 20);
	}

	/// <summary>
	/// With length 95 the range runs from 364109 to 364203, and CPq starts at 364204.
	/// </summary>
	public static string CPQ()
	{
		return abjm[12408] ?? abjn(12408, 364109, 95);
	}

	public static string CPq()
	{
		return abjm[12409] ?? abjn(12409, 364204, 30);
	}

	public static string CPR()
	{
		return abjm[12410] ?? abjn(12410, 364234, 38);
	}

	public static string CPr()
	{
		return abjm[12411] ?? abjn(12411, 364272, 119);
	}

	public static string CPS()
	{
		return abjm[12412] ?? abjn(12412, 364391, 67);
	}

	public static string CPs()
	{
		return abjm[12413] ?? abjn(12413, 364458, 14);
	}

	public static string CPT()
	{
		return abjm[12414] ?? abjn(12414, 364472, 11);
	}

	public static string CPt()
	{
		return abjm[12415] ?? abjn(12415, 364483, 23);
	}

	public static string CPU()
	{
		return abjm[12416] ?? abjn(12416, 364506, 48);
	}

	public static string CPu()
	{
		return abjm[12417] ?? abjn(12417, 364554, 6);
	}

	public static string CPV()
	{
		return abjm[12418] ?? abjn(12418, 364560, 29);
	}

	public static string CPv()
	{
		return abjm[12419] ?? abjn(12419, 364589, 70);
	}

	public static string CPW()
	{
		return abjm[12420] ?? abjn(12420, 364659, 35);
	}

	public static string CPw()
	{
		return abjm[12421] ?? abjn(12421, 364694, 30);
	}

	public static string CPX()
	{
		return abjm[12422] ?? abjn(12422, 364724, 8);
	}

	/// <summary>
	/// Length 99 takes the chain from 364732 to 364831, which is exactly CPY's start.
	/// </summary>
	public static string CPx()
	{
		return abjm[12423] ?? abjn(12423, 364732, 99);
	}

	public static string CPY()
	{
		return abjm[12424] ?? abjn(12424, 364831, 5);
	}

	public static string CPy()
	{
		return abjm[12425] ?? abjn(12425, 364836, 41);
	}

	public static string CPZ()
	{
		return abjm[12426] ?? abjn(12426, 364877, 33);
	}

	public static string CPz()
	{
		return abjm[12427] ?? abjn(12427, 364910, 51);
	}

	/// <summary>
	/// The prefix moves on to Cp. Index 12428 follows CPz's 12427, and start 364961 equals CPz's
	/// 364910 + 51.
	/// </summary>
	public static string CpA()
	{
		return abjm[12428] ?? abjn(12428, 364961, 53);
	}

	public static string Cpa()
	{
		return abjm[12429] ?? abjn(12429, 365014, 23);
	}

	public static string CpB()
	{
		return abjm[12430] ?? abjn(12430, 365037, 30);
	}

	public static string Cpb()
	{
		return abjm[12431] ?? abjn(12431, 365067, 24);
	}

	public static string CpC()
	{
		return abjm[12432] ?? abjn(12432, 365091, 14);
	}

	/// <summary>
	/// Length 289 is large compared with its neighbours. It carries the chain from 365105 to
	/// 365394, which is CpD's start.
	/// </summary>
	public static string Cpc()
	{
		return abjm[12433] ?? abjn(12433, 365105, 289);
	}

	public static string CpD()
	{
		return abjm[12434] ?? abjn(12434, 365394, 96);
	}

	public static string Cpd()
	{
		return abjm[12435] ?? abjn(12435, 365490, 80);
	}

	public static string CpE()
	{
		return abjm[12436] ?? abjn(12436, 365570, 100);
	}

	public static string Cpe()
	{
		return abjm[12437] ?? abjn(12437, 365670, 68);
	}

	public static string CpF()
	{
		return abjm[12438] ?? abjn(12438, 365738, 40);
	}

	public static string Cpf()
	{
		return abjm[12439] ?? abjn(12439, 365778, 40);
	}

	public static string CpG()
	{
		return abjm[12440] ?? abjn(12440, 365818, 69);
	}

	public static string Cpg()
	{
		return abjm[12441] ?? abjn(12441, 365887, 81);
	}

	public static string CpH()
	{
		return abjm[12442] ?? abjn(12442, 365968, 42);
	}

	public static string Cph()
	{
		return abjm[12443] ?? abjn(12443, 366010, 25);
	}

	public static string CpI()
	{
		return abjm[12444] ?? abjn(12444, 366035, 90);
	}

	public static string Cpi()
	{
		return abjm[12445] ?? abjn(12445, 366125, 23);
	}

	public static string CpJ()
	{
		return abjm[12446] ?? abjn(12446, 366148, 31);
	}

	public static string Cpj()
	{
		return abjm[12447] ?? abjn(12447, 366179, 57);
	}

	public static string CpK()
	{
		return abjm[12448] ?? abjn(12448, 366236, 18);
	}

	public static string Cpk()
	{
		return abjm[12449] ?? abjn(12449, 366254, 12);
	}

	public static string CpL()
	{
		return abjm[12450] ?? abjn(12450, 366266, 57);
	}

	public static string Cpl()
	{
		return abjm[12451] ?? abjn(12451, 366323, 9);
	}

	public static string CpM()
	{
		return abjm[12452] ?? abjn(12452, 366332, 16);
	}

	public static string Cpm()
	{
		return abjm[12453] ?? abjn(12453, 366348, 86);
	}

	public static string CpN()
	{
		return abjm[12454] ?? abjn(12454, 366434, 54);
	}

	public static string Cpn()
	{
		return abjm[12455] ?? abjn(12455, 366488, 18);
	}

	public static string CpO()
	{
		return abjm[12456] ?? abjn(12456, 366506, 20);
	}

	public static string Cpo()
	{
		return abjm[12457] ?? abjn(12457, 366526, 14);
	}

	public static string CpP()
	{
		return abjm[12458] ?? abjn(12458, 366540, 58);
	}

	/// <summary>
	/// Cpp reads 12459, while CPP reads 12406 and CpP reads 12458. Mixing up these case-only
	/// variants gives a different entry and no compiler warning.
	/// </summary>
	public static string Cpp()
	{
		return abjm[12459] ?? abjn(12459, 366598, 26);
	}

	public static string CpQ()
	{
		return abjm[12460] ?? abjn(12460, 366624, 14);
	}

	public static string Cpq()
	{
		return abjm[12461] ?? abjn(12461, 366638, 22);
	}

	public static string CpR()
	{
		return abjm[12462] ?? abjn(12462, 366660, 29);
	}

	public static string Cpr()
	{
		return abjm[12463] ?? abjn(12463, 366689, 44);
	}

	public static string CpS()
	{
		return abjm[12464] ?? abjn(12464, 366733, 43);
	}

	public static string Cps()
	{
		return abjm[12465] ?? abjn(12465, 366776, 79);
	}

	public static string CpT()
	{
		return abjm[12466] ?? abjn(12466, 366855, 17);
	}

	public static string Cpt()
	{
		return abjm[12467] ?? abjn(12467, 366872, 62);
	}

	public static string CpU()
	{
		return abjm[12468] ?? abjn(12468, 366934, 30);
	}

	public static string Cpu()
	{
		return abjm[12469] ?? abjn(12469, 366964, 10);
	}

	public static string CpV()
	{
		return abjm[12470] ?? abjn(12470, 366974, 43);
	}

	/// <summary>
	/// The ?? operator returns abjn's result as it is. If abjn gives null for 12471, Cpv returns
	/// null to its caller.
	/// </summary>
	public static string Cpv()
	{
		return abjm[12471] ?? abjn(12471, 367017, 12);
	}

	public static string CpW()
	{
		return abjm[12472] ?? abjn(12472, 367029, 12);
	}

	public static string Cpw()
	{
		return abjm[12473] ?? abjn(12473, 367041, 15);
	}

	public static string CpX()
	{
		return abjm[12474] ?? abjn(12474, 367056, 54);
	}

	public static string Cpx()
	{
		return abjm[12475] ?? abjn(12475, 367110, 58);
	}

	/// <summary>
	/// Length 135 spans 367168 to 367302, and Cpy starts at 367303.
	/// </summary>
	public static string CpY()
	{
		return abjm[12476] ?? abjn(12476, 367168, 135);
	}

	public static string Cpy()
	{
		return abjm[12477] ?? abjn(12477, 367303, 20);
	}

	public static string CpZ()
	{
		return abjm[12478] ?? abjn(12478, 367323, 50);
	}

	public static string Cpz()
	{
		return abjm[12479] ?? abjn(12479, 367373, 60);
	}

	/// <summary>
	/// The prefix changes to CQ with no break in either sequence. The index is 12479 + 1 = 12480,
	/// and the start is Cpz's 367373 + 60 = 367433.
	/// </summary>
	public static string CQA()
	{
		return abjm[12480] ?? abjn(12480, 367433, 53);
	}

	public static string CQa()
	{
		return abjm[12481] ?? abjn(12481, 367486, 65);
	}

	public static string CQB()
	{
		return abjm[12482] ?? abjn(12482, 367551, 17);
	}

	public static string CQb()
	{
		return abjm[12483] ?? abjn(12483, 367568, 13);
	}

	public static string CQC()
	{
		return abjm[12484] ?? abjn(12484, 367581, 23);
	}

	public static string CQc()
	{
		return abjm[12485] ?? abjn(12485, 367604, 33);
	}

	public static string CQD()
	{
		return abjm[12486] ?? abjn(12486, 367637, 23);
	}

	public static string CQd()
	{
		return abjm[12487] ?? abjn(12487, 367660, 29);
	}

	public static string CQE()
	{
		return abjm[12488] ?? abjn(12488, 367689, 9);
	}

	public static string CQe()
	{
		return abjm[12489] ?? abjn(12489, 367698, 31);
	}

	public static string CQF()
	{
		return abjm[12490] ?? abjn(12490, 367729, 95);
	}

	public static string CQf()
	{
		return abjm[12491] ?? abjn(12491, 367824, 24);
	}

	public static string CQG()
	{
		return abjm[12492] ?? abjn(12492, 367848, 34);
	}

	public static string CQg()
	{
		return abjm[12493] ?? abjn(12493, 367882, 29);
	}

	public static string CQH()
	{
		return abjm[12494] ?? abjn(12494, 367911, 33);
	}

	public static string CQh()
	{
		return abjm[12495] ?? abjn(12495, 367944, 30);
	}

	public static string CQI()
	{
		return abjm[12496] ?? abjn(12496, 367974, 32);
	}

	public static string CQi()
	{
		return abjm[12497] ?? abjn(12497, 368006, 9);
	}

	public static string CQJ()
	{
		return abjm[12498] ?? abjn(12498, 368015, 22);
	}

	public static string CQj()
	{
		return abjm[12499] ?? abjn(12499, 368037, 11);
	}

	public static string CQK()
	{
		return abjm[12500] ?? abjn(12500, 368048, 7);
	}

	public static string CQk()
	{
		return abjm[12501] ?? abjn(12501, 368055, 15);
	}

	public static string CQL()
	{
		return abjm[12502] ?? abjn(12502, 368070, 7);
	}

	public static string CQl()
	{
		return abjm[12503] ?? abjn(12503, 368077, 15);
	}

	public static string CQM()
	{
		return abjm[12504] ?? abjn(12504, 368092, 8);
	}

	public static string CQm()
	{
		return abjm[12505] ?? abjn(12505, 368100, 45);
	}

	public static string CQN()
	{
		return abjm[12506] ?? abjn(12506, 368145, 31);
	}

	public static string CQn()
	{
		return abjm[12507] ?? abjn(12507, 368176, 37);
	}

	public static string CQO()
	{
		return abjm[12508] ?? abjn(12508, 368213, 23);
	}

	public static string CQo()
	{
		return abjm[12509] ?? abjn(12509, 368236, 14);
	}

	/// <summary>
	/// Length 157 takes the chain from 368250 to 368407, the start CQp uses with index 12511.
	/// </summary>
	public static string CQP()
	{
		return abjm[12510] ?? abjn(12510, 368250, 157);
	}

	public static string CQp()
	{
		return abjm[12511] ?? abjn(12511, 368407, 18);
	}

	/// <summary>
	/// CQQ (12512) and CQq (12513) are adjacent, while CqQ (12564) and Cqq (12565) come 52 indices
	/// later. That gap matches the one between COr and Cor.
	/// </summary>
	public static string CQQ()
	{
		return abjm[12512] ?? abjn(12512, 368425, 19);
	}

	public static string CQq()
	{
		return abjm[12513] ?? abjn(12513, 368444, 61);
	}

	public static string CQR()
	{
		return abjm[12514] ?? abjn(12514, 368505, 22);
	}

	public static string CQr()
	{
		return abjm[12515] ?? abjn(12515, 368527, 31);
	}

	public static string CQS()
	{
		return abjm[12516] ?? abjn(12516, 368558, 8);
	}

	public static string CQs()
	{
		return abjm[12517] ?? abjn(12517, 368566, 24);
	}

	public static string CQT()
	{
		return abjm[12518] ?? abjn(12518, 368590, 43);
	}

	public static string CQt()
	{
		return abjm[12519] ?? abjn(12519, 368633, 67);
	}

	public static string CQU()
	{
		return abjm[12520] ?? abjn(12520, 368700, 37);
	}

	public static string CQu()
	{
		return abjm[12521] ?? abjn(12521, 368737, 59);
	}

	public static string CQV()
	{
		return abjm[12522] ?? abjn(12522, 368796, 23);
	}

	public static string CQv()
	{
		return abjm[12523] ?? abjn(12523, 368819, 106);
	}

	public static string CQW()
	{
		return abjm[12524] ?? abjn(12524, 368925, 26);
	}

	public static string CQw()
	{
		return abjm[12525] ?? abjn(12525, 368951, 31);
	}

	public static string CQX()
	{
		return abjm[12526] ?? abjn(12526, 368982, 40);
	}

	public static string CQx()
	{
		return abjm[12527] ?? abjn(12527, 369022, 9);
	}

	public static string CQY()
	{
		return abjm[12528] ?? abjn(12528, 369031, 7);
	}

	public static string CQy()
	{
		return abjm[12529] ?? abjn(12529, 369038, 14);
	}

	public static string CQZ()
	{
		return abjm[12530] ?? abjn(12530, 369052, 67);
	}

	public static string CQz()
	{
		return abjm[12531] ?? abjn(12531, 369119, 35);
	}

	/// <summary>
	/// The Cq prefix begins at index 12532. Its start 369154 is CQz's 369119 + 35.
	/// </summary>
	public static string CqA()
	{
		return abjm[12532] ?? abjn(12532, 369154, 81);
	}

	public static string Cqa()
	{
		return abjm[12533] ?? abjn(12533, 369235, 10);
	}

	public static string CqB()
	{
		return abjm[12534] ?? abjn(12534, 369245, 8);
	}

	public static string Cqb()
	{
		return abjm[12535] ?? abjn(12535, 369253, 10);
	}

	public static string CqC()
	{
		return abjm[12536] ?? abjn(12536, 369263, 12);
	}

	public static string Cqc()
	{
		return abjm[12537] ?? abjn(12537, 369275, 64);
	}

	public static string CqD()
	{
		return abjm[12538] ?? abjn(12538, 369339, 30);
	}

	public static string Cqd()
	{
		return abjm[12539] ?? abjn(12539, 369369, 30);
	}

	public static string CqE()
	{
		return abjm[12540] ?? abjn(12540, 369399, 88);
	}

	public static string Cqe()
	{
		return abjm[12541] ?? abjn(12541, 369487, 40);
	}

	public static string CqF()
	{
		return abjm[12542] ?? abjn(12542, 369527, 30);
	}

	public static string Cqf()
	{
		return abjm[12543] ?? abjn(12543, 369557, 15);
	}

	public static string CqG()
	{
		return abjm[12544] ?? abjn(12544, 369572, 58);
	}

	public static string Cqg()
	{
		return abjm[12545] ?? abjn(12545, 369630, 44);
	}

	public static string CqH()
	{
		return abjm[12546] ?? abjn(12546, 369674, 74);
	}

	public static string Cqh()
	{
		return abjm[12547] ?? abjn(12547, 369748, 38);
	}

	public static string CqI()
	{
		return abjm[12548] ?? abjn(12548, 369786, 42);
	}

	public static string Cqi()
	{
		return abjm[12549] ?? abjn(12549, 369828, 15);
	}

	public static string CqJ()
	{
		return abjm[12550] ?? abjn(12550, 369843, 19);
	}

	public static string Cqj()
	{
		return abjm[12551] ?? abjn(12551, 369862, 43);
	}

	public static string CqK()
	{
		return abjm[12552] ?? abjn(12552, 369905, 8);
	}

	public static string Cqk()
	{
		return abjm[12553] ?? abjn(12553, 369913, 41);
	}

	public static string CqL()
	{
		return abjm[12554] ?? abjn(12554, 369954, 50);
	}

	public static string Cql()
	{
		return abjm[12555] ?? abjn(12555, 370004, 5);
	}

	public static string CqM()
	{
		return abjm[12556] ?? abjn(12556, 370009, 44);
	}

	public static string Cqm()
	{
		return abjm[12557] ?? abjn(12557, 370053, 48);
	}

	public static string CqN()
	{
		return abjm[12558] ?? abjn(12558, 370101, 16);
	}

	public static string Cqn()
	{
		return abjm[12559] ?? abjn(12559, 370117, 49);
	}

	public static string CqO()
	{
		return abjm[12560] ?? abjn(12560, 370166, 12);
	}

	public static string Cqo()
	{
		return abjm[12561] ?? abjn(12561, 370178, 39);
	}

	public static string CqP()
	{
		return abjm[12562] ?? abjn(12562, 370217, 11);
	}

	public static string Cqp()
	{
		return abjm[12563] ?? abjn(12563, 370228, 40);
	}

	public static string CqQ()
	{
		return abjm[12564] ?? abjn(12564, 370268, 27);
	}

	/// <summary>
	/// Cqq at 12565, with start 370295 and length 8, is not the same accessor as CQq at 12513, with
	/// start 368444 and length 61, even though the names differ only in case.
	/// </summary>
	public static string Cqq()
	{
		return abjm[12565] ?? abjn(12565, 370295, 8);
	}

	public static string CqR()
	{
		return abjm[12566] ?? abjn(12566, 370303, 28);
	}

	public static string Cqr()
	{
		return abjm[12567] ?? abjn(12567, 370331, 42);
	}

	/// <summary>
	/// Length 95 spans 370373 to 370467, and Cqs starts at 370468.
	/// </summary>
	public static string CqS()
	{
		return abjm[12568] ?? abjn(12568, 370373, 95);
	}

	public static string Cqs()
	{
		return abjm[12569] ?? abjn(12569, 370468, 18);
	}

	public static string CqT()
	{
		return abjm[12570] ?? abjn(12570, 370486, 61);
	}

	public static string Cqt()
	{
		return abjm[12571] ?? abjn(12571, 370547, 93);
	}

	public static string CqU()
	{
		return abjm[12572] ?? abjn(12572, 370640, 7);
	}

	public static string Cqu()
	{
		return abjm[12573] ?? abjn(12573, 370647, 7);
	}

	public static string CqV()
	{
		return abjm[12574] ?? abjn(12574, 370654, 9);
	}

	public static string Cqv()
	{
		return abjm[12575] ?? abjn(12575, 370663, 23);
	}

	public static string CqW()
	{
		return abjm[12576] ?? abjn(12576, 370686, 13);
	}

	public static string Cqw()
	{
		return abjm[12577] ?? abjn(12577, 370699, 13);
	}

	public static string CqX()
	{
		return abjm[12578] ?? abjn(12578, 370712, 12);
	}

	public static string Cqx()
	{
		return abjm[12579] ?? abjn(12579, 370724, 13);
	}

	public static string CqY()
	{
		return abjm[12580] ?? abjn(12580, 370737, 62);
	}

	public static string Cqy()
	{
		return abjm[12581] ?? abjn(12581, 370799, 77);
	}

	public static string CqZ()
	{
		return abjm[12582] ?? abjn(12582, 370876, 26);
	}

	public static string Cqz()
	{
		return abjm[12583] ?? abjn(12583, 370902, 42);
	}

	/// <summary>
	/// The CR prefix starts at index 12584 and start 370944, which is Cqz's 370902 + 42.
	/// </summary>
	public static string CRA()
	{
		return abjm[12584] ?? abjn(12584, 370944, 20);
	}

	public static string CRa()
	{
		return abjm[12585] ?? abjn(12585, 370964, 6);
	}

	public static string CRB()
	{
		return abjm[12586] ?? abjn(12586, 370970, 18);
	}

	public static string CRb()
	{
		return abjm[12587] ?? abjn(12587, 370988, 15);
	}

	public static string CRC()
	{
		return abjm[12588] ?? abjn(12588, 371003, 20);
	}

	public static string CRc()
	{
		return abjm[12589] ?? abjn(12589, 371023, 18);
	}

	public static string CRD()
	{
		return abjm[12590] ?? abjn(12590, 371041, 8);
	}

	public static string CRd()
	{
		return abjm[12591] ?? abjn(12591, 371049, 13);
	}

	public static string CRE()
	{
		return abjm[12592] ?? abjn(12592, 371062, 30);
	}

	public static string CRe()
	{
		return abjm[12593] ?? abjn(12593, 371092, 27);
	}

	public static string CRF()
	{
		return abjm[12594] ?? abjn(12594, 371119, 35);
	}

	public static string CRf()
	{
		return abjm[12595] ?? abjn(12595, 371154, 19);
	}

	public static string CRG()
	{
		return abjm[12596] ?? abjn(12596, 371173, 16);
	}

	public static string CRg()
	{
		return abjm[12597] ?? abjn(12597, 371189, 39);
	}

	public static string CRH()
	{
		return abjm[12598] ?? abjn(12598, 371228, 41);
	}

	public static string CRh()
	{
		return abjm[12599] ?? abjn(12599, 371269, 41);
	}

	public static string CRI()
	{
		return abjm[12600] ?? abjn(12600, 371310, 55);
	}

	public static string CRi()
	{
		return abjm[12601] ?? abjn(12601, 371365, 26);
	}

	public static string CRJ()
	{
		return abjm[12602] ?? abjn(12602, 371391, 85);
	}

	public static string CRj()
	{
		return abjm[12603] ?? abjn(12603, 371476, 36);
	}

	public static string CRK()
	{
		return abjm[12604] ?? abjn(12604, 371512, 17);
	}

	public static string CRk()
	{
		return abjm[12605] ?? abjn(12605, 371529, 14);
	}

	public static string CRL()
	{
		return abjm[12606] ?? abjn(12606, 371543, 15);
	}

	/// <summary>
	/// Length 145 ends the range at 371702, so CRM starts at 371703.
	/// </summary>
	public static string CRl()
	{
		return abjm[12607] ?? abjn(12607, 371558, 145);
	}

	public static string CRM()
	{
		return abjm[12608] ?? abjn(12608, 371703, 8);
	}

	public static string CRm()
	{
		return abjm[12609] ?? abjn(12609, 371711, 8);
	}

	public static string CRN()
	{
		return abjm[12610] ?? abjn(12610, 371719, 6);
	}

	public static string CRn()
	{
		return abjm[12611] ?? abjn(12611, 371725, 13);
	}

	public static string CRO()
	{
		return abjm[12612] ?? abjn(12612, 371738, 5);
	}

	public static string CRo()
	{
		return abjm[12613] ?? abjn(12613, 371743, 14);
	}

	public static string CRP()
	{
		return abjm[12614] ?? abjn(12614, 371757, 62);
	}

	public static string CRp()
	{
		return abjm[12615] ?? abjn(12615, 371819, 20);
	}

	public static string CRQ()
	{
		return abjm[12616] ?? abjn(12616, 371839, 53);
	}

	public static string CRq()
	{
		return abjm[12617] ?? abjn(12617, 371892, 24);
	}

	public static string CRR()
	{
		return abjm[12618] ?? abjn(12618, 371916, 44);
	}

	public static string CRr()
	{
		return abjm[12619] ?? abjn(12619, 371960, 11);
	}

	public static string CRS()
	{
		return abjm[12620] ?? abjn(12620, 371971, 8);
	}

	public static string CRs()
	{
		return abjm[12621] ?? abjn(12621, 371979, 8);
	}

	public static string CRT()
	{
		return abjm[12622] ?? abjn(12622, 371987, 12);
	}

	public static string CRt()
	{
		return abjm[12623] ?? abjn(12623, 371999, 8);
	}

	public static string CRU()
	{
		return abjm[12624] ?? abjn(12624, 372007, 27);
	}

	/// <summary>
	/// Length 706 is far longer than most in this run. The chain jumps from 372034 to 372740, CRV's
	/// start.
	/// </summary>
	public static string CRu()
	{
		return abjm[12625] ?? abjn(12625, 372034, 706);
	}

	/// <summary>
	/// Length 1090 moves the chain from 372740 to 373830, where CRv begins with index 12627.
	/// </summary>
	public static string CRV()
	{
		return abjm[12626] ?? abjn(12626, 372740, 1090);
	}

	public static string CRv()
	{
		return abjm[12627] ?? abjn(12627, 373830, 61);
	}

	/// <summary>
	/// Length 740 spans 373891 to 374630, and CRw continues at 374631.
	/// </summary>
	public static string CRW()
	{
		return abjm[12628] ?? abjn(12628, 373891, 740);
	}

	public static string CRw()
	{
		return abjm[12629] ?? abjn(12629, 374631, 77);
	}

	/// <summary>
	/// Length 172 takes the start from 374708 to 374880, which is CRx's.
	/// </summary>
	public static string CRX()
	{
		return abjm[12630] ?? abjn(12630, 374708, 172);
	}

	public static string CRx()
	{
		return abjm[12631] ?? abjn(12631, 374880, 11);
	}

	/// <summary>
	/// Length 136 ends the range at 375026, so CRy starts at 375027.
	/// </summary>
	public static string CRY()
	{
		return abjm[12632] ?? abjn(12632, 374891, 136);
	}

	public static string CRy()
	{
		return abjm[12633] ?? abjn(12633, 375027, 77);
	}

	/// <summary>
	/// Index 12634 is the highest used by these accessors. Its range of 37 runs from 375104 to
	/// 375140, so the shown chain ends at 375140.
	/// </summary>
	public static string CRZ()
	{
		return abjm[12634] ?? abjn(12634, 375104, 37);
	}
}
