/*
 * Returns strings by slot number from the shared array abjm, and calls abjn only when that slot
 * holds null. The methods here cover slots 5395 to 5722 in ascending order, one method per slot,
 * 328 in all. Each method passes its own slot number as abjn's first argument. The second and
 * third arguments form a chain with no gaps or overlaps: each method's second argument plus its
 * third equals the next method's second argument, running from 142919 up to 150357. These methods
 * only read abjm and never store into it.
 */
using System.Diagnostics.CodeAnalysis;

namespace caa
{
    internal partial class fqz
    {
        /// <summary>
        /// azt holds the lowest slot in this part. It reads abjm[5395] and, only if that entry is
        /// null, calls abjn with 5395, 142919 and 23. The ?? operator evaluates its right side
        /// lazily, so a non-null entry is returned directly and abjn is never called.
        /// </summary>
        public static string azt()
        {
            // abjm is indexed directly with no bounds check. It must therefore hold at least 5723
            // elements for every accessor down to slot 5722 to run. With a shorter array, this
            // read throws IndexOutOfRangeException before abjn is reached.
            return abjm[5395] ?? abjn(5395, 142919, 23);
        }

        /// <summary>
        /// azU starts at 142942, which is azt's 142919 plus 23. It covers 22 more positions and
        /// ends at 142964, which is exactly where azu begins.
        /// </summary>
        public static string azU()
        {
            return abjm[5396] ?? abjn(5396, 142942, 22);
        }

        public static string azu()
        {
            // The slot number appears twice on purpose: the array read and the abjn call both use
            // 5397. If an edit changed one and not the other, the null test would examine one slot
            // while abjn received a different one.
            return abjm[5397] ?? abjn(5397, 142964, 15);
        }

        public static string azV()
        {
            return abjm[5398] ?? abjn(5398, 142979, 27);
        }

        public static string azv()
        {
            return abjm[5399] ?? abjn(5399, 143006, 28);
        }

        public static string azW()
        {
            return abjm[5400] ?? abjn(5400, 143034, 27);
        }

        public static string azw()
        {
            return abjm[5401] ?? abjn(5401, 143061, 29);
        }

        /// <summary>
        /// azX and azx pass two of the shortest spans in the early run, 4 and 3. Traced: 143090 + 4
        /// = 143094, then 143094 + 3 = 143097, which is where azY's 31-long span starts.
        /// </summary>
        public static string azX()
        {
            return abjm[5402] ?? abjn(5402, 143090, 4);
        }

        public static string azx()
        {
            return abjm[5403] ?? abjn(5403, 143094, 3);
        }

        public static string azY()
        {
            return abjm[5404] ?? abjn(5404, 143097, 31);
        }

        public static string azy()
        {
            return abjm[5405] ?? abjn(5405, 143128, 22);
        }

        public static string azZ()
        {
            return abjm[5406] ?? abjn(5406, 143150, 31);
        }

        public static string azz()
        {
            return abjm[5407] ?? abjn(5407, 143181, 30);
        }

        /// <summary>
        /// BAA takes slot 5408, thirteen past azt's 5395, which matches its place as the fourteenth
        /// accessor. Slot numbers rise by one per method, with no gaps or repeats anywhere in this
        /// part.
        /// </summary>
        public static string BAA()
        {
            return abjm[5408] ?? abjn(5408, 143211, 34);
        }

        /// <summary>
        /// At 48, BAa passes the longest span among the first fifty accessors. Its range runs from
        /// 143245 to 143245 + 48 = 143293, and 143293 is the start BAB passes.
        /// </summary>
        public static string BAa()
        {
            return abjm[5409] ?? abjn(5409, 143245, 48);
        }

        public static string BAB()
        {
            return abjm[5410] ?? abjn(5410, 143293, 24);
        }

        public static string BAb()
        {
            return abjm[5411] ?? abjn(5411, 143317, 26);
        }

        public static string BAC()
        {
            return abjm[5412] ?? abjn(5412, 143343, 25);
        }

        public static string BAc()
        {
            return abjm[5413] ?? abjn(5413, 143368, 34);
        }

        public static string BAD()
        {
            return abjm[5414] ?? abjn(5414, 143402, 33);
        }

        public static string BAd()
        {
            return abjm[5415] ?? abjn(5415, 143435, 28);
        }

        public static string BAE()
        {
            return abjm[5416] ?? abjn(5416, 143463, 33);
        }

        /// <summary>
        /// BAe's span of 9 follows a 33-long one. BAE ends at 143463 + 33 = 143496, which is BAe's
        /// start, and BAe's own end at 143505 is the start BAF passes.
        /// </summary>
        public static string BAe()
        {
            return abjm[5417] ?? abjn(5417, 143496, 9);
        }

        public static string BAF()
        {
            return abjm[5418] ?? abjn(5418, 143505, 20);
        }

        public static string BAf()
        {
            return abjm[5419] ?? abjn(5419, 143525, 21);
        }

        public static string BAG()
        {
            return abjm[5420] ?? abjn(5420, 143546, 20);
        }

        public static string BAg()
        {
            return abjm[5421] ?? abjn(5421, 143566, 23);
        }

        public static string BAH()
        {
            return abjm[5422] ?? abjn(5422, 143589, 22);
        }

        public static string BAh()
        {
            return abjm[5423] ?? abjn(5423, 143611, 28);
        }

        /// <summary>
        /// BAI passes 11, covering 143639 up to 143650. BAi then continues from 143650 with 15,
        /// reaching 143665.
        /// </summary>
        public static string BAI()
        {
            return abjm[5424] ?? abjn(5424, 143639, 11);
        }

        public static string BAi()
        {
            return abjm[5425] ?? abjn(5425, 143650, 15);
        }

        public static string BAJ()
        {
            return abjm[5426] ?? abjn(5426, 143665, 11);
        }

        public static string BAj()
        {
            return abjm[5427] ?? abjn(5427, 143676, 16);
        }

        public static string BAK()
        {
            return abjm[5428] ?? abjn(5428, 143692, 14);
        }

        public static string BAk()
        {
            return abjm[5429] ?? abjn(5429, 143706, 12);
        }

        public static string BAL()
        {
            return abjm[5430] ?? abjn(5430, 143718, 10);
        }

        public static string BAl()
        {
            return abjm[5431] ?? abjn(5431, 143728, 13);
        }

        public static string BAM()
        {
            return abjm[5432] ?? abjn(5432, 143741, 19);
        }

        public static string BAm()
        {
            return abjm[5433] ?? abjn(5433, 143760, 13);
        }

        public static string BAN()
        {
            return abjm[5434] ?? abjn(5434, 143773, 14);
        }

        /// <summary>
        /// BAn passes 8, one of the shorter spans in this stretch. It begins at 143787 and ends at
        /// 143795, the start BAO uses for its span of 9.
        /// </summary>
        public static string BAn()
        {
            return abjm[5435] ?? abjn(5435, 143787, 8);
        }

        public static string BAO()
        {
            return abjm[5436] ?? abjn(5436, 143795, 9);
        }

        public static string BAo()
        {
            return abjm[5437] ?? abjn(5437, 143804, 12);
        }

        public static string BAP()
        {
            return abjm[5438] ?? abjn(5438, 143816, 14);
        }

        public static string BAp()
        {
            return abjm[5439] ?? abjn(5439, 143830, 8);
        }

        public static string BAQ()
        {
            return abjm[5440] ?? abjn(5440, 143838, 11);
        }

        public static string BAq()
        {
            return abjm[5441] ?? abjn(5441, 143849, 12);
        }

        public static string BAR()
        {
            return abjm[5442] ?? abjn(5442, 143861, 14);
        }

        public static string BAr()
        {
            return abjm[5443] ?? abjn(5443, 143875, 15);
        }

        public static string BAS()
        {
            return abjm[5444] ?? abjn(5444, 143890, 20);
        }

        public static string BAs()
        {
            return abjm[5445] ?? abjn(5445, 143910, 13);
        }

        public static string BAT()
        {
            return abjm[5446] ?? abjn(5446, 143923, 13);
        }

        public static string BAt()
        {
            return abjm[5447] ?? abjn(5447, 143936, 16);
        }

        public static string BAU()
        {
            return abjm[5448] ?? abjn(5448, 143952, 20);
        }

        /// <summary>
        /// BAu's span is only 5, running from 143972 to 143977. It sits between BAU's 20 and BAV's
        /// 26, and the chain still lines up on both sides.
        /// </summary>
        public static string BAu()
        {
            return abjm[5449] ?? abjn(5449, 143972, 5);
        }

        public static string BAV()
        {
            return abjm[5450] ?? abjn(5450, 143977, 26);
        }

        public static string BAv()
        {
            return abjm[5451] ?? abjn(5451, 144003, 11);
        }

        public static string BAW()
        {
            return abjm[5452] ?? abjn(5452, 144014, 15);
        }

        public static string BAw()
        {
            return abjm[5453] ?? abjn(5453, 144029, 8);
        }

        public static string BAX()
        {
            return abjm[5454] ?? abjn(5454, 144037, 21);
        }

        /// <summary>
        /// BAx, BAY and BAy pass 3, 4 and 6, starting at 144058, 144061 and 144065. Together they
        /// end at 144071, where BAZ starts its span of 31.
        /// </summary>
        public static string BAx()
        {
            return abjm[5455] ?? abjn(5455, 144058, 3);
        }

        public static string BAY()
        {
            return abjm[5456] ?? abjn(5456, 144061, 4);
        }

        public static string BAy()
        {
            return abjm[5457] ?? abjn(5457, 144065, 6);
        }

        public static string BAZ()
        {
            return abjm[5458] ?? abjn(5458, 144071, 31);
        }

        public static string BAz()
        {
            return abjm[5459] ?? abjn(5459, 144102, 27);
        }

        public static string BaA()
        {
            return abjm[5460] ?? abjn(5460, 144129, 17);
        }

        /// <summary>
        /// Baa passes 47, from 144146 to 144193, close to BAa's 48 earlier in the file. Bab then
        /// picks up at 144193 with 28.
        /// </summary>
        public static string Baa()
        {
            return abjm[5461] ?? abjn(5461, 144146, 47);
        }

        public static string BaB()
        {
            return abjm[5462] ?? abjn(5462, 144193, 28);
        }

        public static string Bab()
        {
            return abjm[5463] ?? abjn(5463, 144221, 22);
        }

        public static string BaC()
        {
            return abjm[5464] ?? abjn(5464, 144243, 22);
        }

        public static string Bac()
        {
            return abjm[5465] ?? abjn(5465, 144265, 16);
        }

        public static string BaD()
        {
            return abjm[5466] ?? abjn(5466, 144281, 30);
        }

        public static string Bad()
        {
            return abjm[5467] ?? abjn(5467, 144311, 25);
        }

        public static string BaE()
        {
            return abjm[5468] ?? abjn(5468, 144336, 17);
        }

        public static string Bae()
        {
            return abjm[5469] ?? abjn(5469, 144353, 25);
        }

        public static string BaF()
        {
            return abjm[5470] ?? abjn(5470, 144378, 19);
        }

        public static string Baf()
        {
            return abjm[5471] ?? abjn(5471, 144397, 22);
        }

        public static string BaG()
        {
            return abjm[5472] ?? abjn(5472, 144419, 20);
        }

        public static string Bag()
        {
            return abjm[5473] ?? abjn(5473, 144439, 24);
        }

        public static string BaH()
        {
            return abjm[5474] ?? abjn(5474, 144463, 20);
        }

        public static string Bah()
        {
            return abjm[5475] ?? abjn(5475, 144483, 13);
        }

        public static string BaI()
        {
            return abjm[5476] ?? abjn(5476, 144496, 19);
        }

        public static string Bai()
        {
            return abjm[5477] ?? abjn(5477, 144515, 18);
        }

        public static string BaJ()
        {
            return abjm[5478] ?? abjn(5478, 144533, 27);
        }

        public static string Baj()
        {
            return abjm[5479] ?? abjn(5479, 144560, 26);
        }

        public static string BaK()
        {
            return abjm[5480] ?? abjn(5480, 144586, 27);
        }

        public static string Bak()
        {
            return abjm[5481] ?? abjn(5481, 144613, 28);
        }

        public static string BaL()
        {
            return abjm[5482] ?? abjn(5482, 144641, 16);
        }

        public static string Bal()
        {
            return abjm[5483] ?? abjn(5483, 144657, 22);
        }

        public static string BaM()
        {
            return abjm[5484] ?? abjn(5484, 144679, 29);
        }

        public static string Bam()
        {
            return abjm[5485] ?? abjn(5485, 144708, 30);
        }

        /// <summary>
        /// BaN through BaR form a run of long spans: 42, 40, 36, 33, 39, 32, 28, 33 and 37. These
        /// nine spans sum to 320, so starting at 144738 they reach 145058, the start Bar passes.
        /// </summary>
        public static string BaN()
        {
            return abjm[5486] ?? abjn(5486, 144738, 42);
        }

        public static string Ban()
        {
            return abjm[5487] ?? abjn(5487, 144780, 40);
        }

        public static string BaO()
        {
            return abjm[5488] ?? abjn(5488, 144820, 36);
        }

        public static string Bao()
        {
            return abjm[5489] ?? abjn(5489, 144856, 33);
        }

        public static string BaP()
        {
            return abjm[5490] ?? abjn(5490, 144889, 39);
        }

        public static string Bap()
        {
            return abjm[5491] ?? abjn(5491, 144928, 32);
        }

        public static string BaQ()
        {
            return abjm[5492] ?? abjn(5492, 144960, 28);
        }

        public static string Baq()
        {
            return abjm[5493] ?? abjn(5493, 144988, 33);
        }

        public static string BaR()
        {
            return abjm[5494] ?? abjn(5494, 145021, 37);
        }

        public static string Bar()
        {
            return abjm[5495] ?? abjn(5495, 145058, 32);
        }

        public static string BaS()
        {
            return abjm[5496] ?? abjn(5496, 145090, 34);
        }

        public static string Bas()
        {
            return abjm[5497] ?? abjn(5497, 145124, 26);
        }

        /// <summary>
        /// Changing a single length without moving every later start breaks the chain. For example,
        /// if BaT's 16 changed, BaT's span would end short of or past Bat's start of 145166, so the
        /// neighbouring spans would leave a gap or overlap.
        /// </summary>
        public static string BaT()
        {
            return abjm[5498] ?? abjn(5498, 145150, 16);
        }

        public static string Bat()
        {
            return abjm[5499] ?? abjn(5499, 145166, 29);
        }

        /// <summary>
        /// BaU holds slot 5500, which is 105 slots past azt. Its start of 145195 lies 2276
        /// positions after azt's 142919.
        /// </summary>
        public static string BaU()
        {
            return abjm[5500] ?? abjn(5500, 145195, 31);
        }

        public static string Bau()
        {
            return abjm[5501] ?? abjn(5501, 145226, 31);
        }

        /// <summary>
        /// BaU and Bau both pass 31, moving the position from 145195 to 145226 and then to 145257.
        /// BaV then covers only 6, from 145257 to 145263.
        /// </summary>
        public static string BaV()
        {
            return abjm[5502] ?? abjn(5502, 145257, 6);
        }

        public static string Bav()
        {
            return abjm[5503] ?? abjn(5503, 145263, 15);
        }

        public static string BaW()
        {
            return abjm[5504] ?? abjn(5504, 145278, 17);
        }

        public static string Baw()
        {
            return abjm[5505] ?? abjn(5505, 145295, 17);
        }

        public static string BaX()
        {
            return abjm[5506] ?? abjn(5506, 145312, 9);
        }

        public static string Bax()
        {
            return abjm[5507] ?? abjn(5507, 145321, 12);
        }

        public static string BaY()
        {
            return abjm[5508] ?? abjn(5508, 145333, 19);
        }

        public static string Bay()
        {
            return abjm[5509] ?? abjn(5509, 145352, 14);
        }

        public static string BaZ()
        {
            return abjm[5510] ?? abjn(5510, 145366, 15);
        }

        public static string Baz()
        {
            return abjm[5511] ?? abjn(5511, 145381, 13);
        }

        public static string BBA()
        {
            return abjm[5512] ?? abjn(5512, 145394, 13);
        }

        public static string BBa()
        {
            return abjm[5513] ?? abjn(5513, 145407, 23);
        }

        public static string BBB()
        {
            return abjm[5514] ?? abjn(5514, 145430, 31);
        }

        public static string BBb()
        {
            return abjm[5515] ?? abjn(5515, 145461, 20);
        }

        public static string BBC()
        {
            return abjm[5516] ?? abjn(5516, 145481, 16);
        }

        public static string BBc()
        {
            return abjm[5517] ?? abjn(5517, 145497, 16);
        }

        public static string BBD()
        {
            return abjm[5518] ?? abjn(5518, 145513, 25);
        }

        /// <summary>
        /// BBd passes 41, from 145538 to 145579. That is noticeably longer than the 25 before it
        /// and the 15 after it.
        /// </summary>
        public static string BBd()
        {
            return abjm[5519] ?? abjn(5519, 145538, 41);
        }

        public static string BBE()
        {
            return abjm[5520] ?? abjn(5520, 145579, 15);
        }

        public static string BBe()
        {
            return abjm[5521] ?? abjn(5521, 145594, 26);
        }

        public static string BBF()
        {
            return abjm[5522] ?? abjn(5522, 145620, 36);
        }

        public static string BBf()
        {
            return abjm[5523] ?? abjn(5523, 145656, 17);
        }

        public static string BBG()
        {
            return abjm[5524] ?? abjn(5524, 145673, 17);
        }

        public static string BBg()
        {
            return abjm[5525] ?? abjn(5525, 145690, 15);
        }

        public static string BBH()
        {
            return abjm[5526] ?? abjn(5526, 145705, 26);
        }

        public static string BBh()
        {
            return abjm[5527] ?? abjn(5527, 145731, 31);
        }

        public static string BBI()
        {
            return abjm[5528] ?? abjn(5528, 145762, 29);
        }

        public static string BBi()
        {
            return abjm[5529] ?? abjn(5529, 145791, 36);
        }

        public static string BBJ()
        {
            return abjm[5530] ?? abjn(5530, 145827, 27);
        }

        public static string BBj()
        {
            return abjm[5531] ?? abjn(5531, 145854, 24);
        }

        public static string BBK()
        {
            return abjm[5532] ?? abjn(5532, 145878, 35);
        }

        public static string BBk()
        {
            return abjm[5533] ?? abjn(5533, 145913, 35);
        }

        public static string BBL()
        {
            return abjm[5534] ?? abjn(5534, 145948, 26);
        }

        public static string BBl()
        {
            return abjm[5535] ?? abjn(5535, 145974, 30);
        }

        public static string BBM()
        {
            return abjm[5536] ?? abjn(5536, 146004, 32);
        }

        public static string BBm()
        {
            return abjm[5537] ?? abjn(5537, 146036, 39);
        }

        public static string BBN()
        {
            return abjm[5538] ?? abjn(5538, 146075, 32);
        }

        /// <summary>
        /// BBn passes 43, from 146107 to 146150, which is longer than the 39, 32, 40 and 31 around
        /// it. BBO then continues from 146150.
        /// </summary>
        public static string BBn()
        {
            return abjm[5539] ?? abjn(5539, 146107, 43);
        }

        public static string BBO()
        {
            return abjm[5540] ?? abjn(5540, 146150, 40);
        }

        public static string BBo()
        {
            return abjm[5541] ?? abjn(5541, 146190, 31);
        }

        public static string BBP()
        {
            return abjm[5542] ?? abjn(5542, 146221, 30);
        }

        public static string BBp()
        {
            return abjm[5543] ?? abjn(5543, 146251, 28);
        }

        public static string BBQ()
        {
            return abjm[5544] ?? abjn(5544, 146279, 24);
        }

        public static string BBq()
        {
            return abjm[5545] ?? abjn(5545, 146303, 16);
        }

        public static string BBR()
        {
            return abjm[5546] ?? abjn(5546, 146319, 30);
        }

        public static string BBr()
        {
            return abjm[5547] ?? abjn(5547, 146349, 22);
        }

        public static string BBS()
        {
            return abjm[5548] ?? abjn(5548, 146371, 12);
        }

        public static string BBs()
        {
            return abjm[5549] ?? abjn(5549, 146383, 18);
        }

        public static string BBT()
        {
            return abjm[5550] ?? abjn(5550, 146401, 22);
        }

        public static string BBt()
        {
            return abjm[5551] ?? abjn(5551, 146423, 17);
        }

        public static string BBU()
        {
            return abjm[5552] ?? abjn(5552, 146440, 26);
        }

        public static string BBu()
        {
            return abjm[5553] ?? abjn(5553, 146466, 17);
        }

        public static string BBV()
        {
            return abjm[5554] ?? abjn(5554, 146483, 28);
        }

        public static string BBv()
        {
            return abjm[5555] ?? abjn(5555, 146511, 22);
        }

        public static string BBW()
        {
            return abjm[5556] ?? abjn(5556, 146533, 18);
        }

        public static string BBw()
        {
            return abjm[5557] ?? abjn(5557, 146551, 19);
        }

        public static string BBX()
        {
            return abjm[5558] ?? abjn(5558, 146570, 22);
        }

        /// <summary>
        /// BBx's 3 sits between BBX's 22 and BBY's 11. The arithmetic still holds: 146592 + 3 =
        /// 146595, which is BBY's start.
        /// </summary>
        public static string BBx()
        {
            return abjm[5559] ?? abjn(5559, 146592, 3);
        }

        public static string BBY()
        {
            return abjm[5560] ?? abjn(5560, 146595, 11);
        }

        public static string BBy()
        {
            return abjm[5561] ?? abjn(5561, 146606, 31);
        }

        public static string BBZ()
        {
            return abjm[5562] ?? abjn(5562, 146637, 25);
        }

        public static string BBz()
        {
            return abjm[5563] ?? abjn(5563, 146662, 29);
        }

        public static string BbA()
        {
            return abjm[5564] ?? abjn(5564, 146691, 32);
        }

        public static string Bba()
        {
            return abjm[5565] ?? abjn(5565, 146723, 28);
        }

        public static string BbB()
        {
            return abjm[5566] ?? abjn(5566, 146751, 24);
        }

        public static string Bbb()
        {
            return abjm[5567] ?? abjn(5567, 146775, 16);
        }

        public static string BbC()
        {
            return abjm[5568] ?? abjn(5568, 146791, 20);
        }

        public static string Bbc()
        {
            return abjm[5569] ?? abjn(5569, 146811, 19);
        }

        public static string BbD()
        {
            return abjm[5570] ?? abjn(5570, 146830, 13);
        }

        public static string Bbd()
        {
            return abjm[5571] ?? abjn(5571, 146843, 18);
        }

        public static string BbE()
        {
            return abjm[5572] ?? abjn(5572, 146861, 12);
        }

        public static string Bbe()
        {
            return abjm[5573] ?? abjn(5573, 146873, 10);
        }

        public static string BbF()
        {
            return abjm[5574] ?? abjn(5574, 146883, 11);
        }

        public static string Bbf()
        {
            return abjm[5575] ?? abjn(5575, 146894, 9);
        }

        public static string BbG()
        {
            return abjm[5576] ?? abjn(5576, 146903, 19);
        }

        public static string Bbg()
        {
            return abjm[5577] ?? abjn(5577, 146922, 10);
        }

        public static string BbH()
        {
            return abjm[5578] ?? abjn(5578, 146932, 14);
        }

        public static string Bbh()
        {
            return abjm[5579] ?? abjn(5579, 146946, 15);
        }

        public static string BbI()
        {
            return abjm[5580] ?? abjn(5580, 146961, 15);
        }

        public static string Bbi()
        {
            return abjm[5581] ?? abjn(5581, 146976, 9);
        }

        public static string BbJ()
        {
            return abjm[5582] ?? abjn(5582, 146985, 15);
        }

        public static string Bbj()
        {
            return abjm[5583] ?? abjn(5583, 147000, 17);
        }

        public static string BbK()
        {
            return abjm[5584] ?? abjn(5584, 147017, 25);
        }

        /// <summary>
        /// Bbk jumps to 73 after a stretch of spans between 9 and 25. Traced: 147042 + 73 = 147115.
        /// BbL then adds 59 to reach 147174, the start Bbl passes.
        /// </summary>
        public static string Bbk()
        {
            return abjm[5585] ?? abjn(5585, 147042, 73);
        }

        public static string BbL()
        {
            return abjm[5586] ?? abjn(5586, 147115, 59);
        }

        public static string Bbl()
        {
            return abjm[5587] ?? abjn(5587, 147174, 10);
        }

        public static string BbM()
        {
            return abjm[5588] ?? abjn(5588, 147184, 7);
        }

        public static string Bbm()
        {
            return abjm[5589] ?? abjn(5589, 147191, 13);
        }

        public static string BbN()
        {
            return abjm[5590] ?? abjn(5590, 147204, 8);
        }

        public static string Bbn()
        {
            return abjm[5591] ?? abjn(5591, 147212, 5);
        }

        /// <summary>
        /// BbO's 46 is followed by Bbo's 6, and they chain as 147217, then 147263, then 147269. BbP
        /// continues from 147269.
        /// </summary>
        public static string BbO()
        {
            return abjm[5592] ?? abjn(5592, 147217, 46);
        }

        public static string Bbo()
        {
            return abjm[5593] ?? abjn(5593, 147263, 6);
        }

        /// <summary>
        /// BbP passes 75, covering 147269 to 147344. Bbp's start of 147344 confirms the chain
        /// continues unbroken.
        /// </summary>
        public static string BbP()
        {
            return abjm[5594] ?? abjn(5594, 147269, 75);
        }

        public static string Bbp()
        {
            return abjm[5595] ?? abjn(5595, 147344, 12);
        }

        public static string BbQ()
        {
            return abjm[5596] ?? abjn(5596, 147356, 24);
        }

        public static string Bbq()
        {
            return abjm[5597] ?? abjn(5597, 147380, 53);
        }

        public static string BbR()
        {
            return abjm[5598] ?? abjn(5598, 147433, 9);
        }

        public static string Bbr()
        {
            return abjm[5599] ?? abjn(5599, 147442, 6);
        }

        /// <summary>
        /// BbS holds slot 5600, which is 205 slots past the first. Its start of 147448 is 4529
        /// positions past azt's 142919.
        /// </summary>
        public static string BbS()
        {
            return abjm[5600] ?? abjn(5600, 147448, 32);
        }

        public static string Bbs()
        {
            return abjm[5601] ?? abjn(5601, 147480, 16);
        }

        public static string BbT()
        {
            return abjm[5602] ?? abjn(5602, 147496, 20);
        }

        public static string Bbt()
        {
            return abjm[5603] ?? abjn(5603, 147516, 22);
        }

        public static string BbU()
        {
            return abjm[5604] ?? abjn(5604, 147538, 17);
        }

        public static string Bbu()
        {
            return abjm[5605] ?? abjn(5605, 147555, 20);
        }

        public static string BbV()
        {
            return abjm[5606] ?? abjn(5606, 147575, 17);
        }

        /// <summary>
        /// Bbv passes 3, between Bbv's neighbours of 17 and 12. Traced: 147592 + 3 = 147595, which
        /// is BbW's start.
        /// </summary>
        public static string Bbv()
        {
            return abjm[5607] ?? abjn(5607, 147592, 3);
        }

        public static string BbW()
        {
            return abjm[5608] ?? abjn(5608, 147595, 12);
        }

        public static string Bbw()
        {
            return abjm[5609] ?? abjn(5609, 147607, 5);
        }

        public static string BbX()
        {
            return abjm[5610] ?? abjn(5610, 147612, 38);
        }

        /// <summary>
        /// Bbx passes 57, from 147650 to 147707. A run of 41, 42, 38 and 37 follows, ending at
        /// 147865, the start BCA passes.
        /// </summary>
        public static string Bbx()
        {
            return abjm[5611] ?? abjn(5611, 147650, 57);
        }

        public static string BbY()
        {
            return abjm[5612] ?? abjn(5612, 147707, 41);
        }

        public static string Bby()
        {
            return abjm[5613] ?? abjn(5613, 147748, 42);
        }

        public static string BbZ()
        {
            return abjm[5614] ?? abjn(5614, 147790, 38);
        }

        public static string Bbz()
        {
            return abjm[5615] ?? abjn(5615, 147828, 37);
        }

        public static string BCA()
        {
            return abjm[5616] ?? abjn(5616, 147865, 8);
        }

        public static string BCa()
        {
            return abjm[5617] ?? abjn(5617, 147873, 66);
        }

        public static string BCB()
        {
            return abjm[5618] ?? abjn(5618, 147939, 54);
        }

        /// <summary>
        /// BCb passes 86, from 147993 to 148079. BCC then adds 81 to reach 148160, which makes
        /// these two of the longest adjacent spans here.
        /// </summary>
        public static string BCb()
        {
            return abjm[5619] ?? abjn(5619, 147993, 86);
        }

        public static string BCC()
        {
            return abjm[5620] ?? abjn(5620, 148079, 81);
        }

        public static string BCc()
        {
            return abjm[5621] ?? abjn(5621, 148160, 59);
        }

        public static string BCD()
        {
            return abjm[5622] ?? abjn(5622, 148219, 11);
        }

        public static string BCd()
        {
            return abjm[5623] ?? abjn(5623, 148230, 12);
        }

        public static string BCE()
        {
            return abjm[5624] ?? abjn(5624, 148242, 45);
        }

        public static string BCe()
        {
            return abjm[5625] ?? abjn(5625, 148287, 41);
        }

        public static string BCF()
        {
            return abjm[5626] ?? abjn(5626, 148328, 21);
        }

        public static string BCf()
        {
            return abjm[5627] ?? abjn(5627, 148349, 52);
        }

        public static string BCG()
        {
            return abjm[5628] ?? abjn(5628, 148401, 24);
        }

        public static string BCg()
        {
            return abjm[5629] ?? abjn(5629, 148425, 25);
        }

        public static string BCH()
        {
            return abjm[5630] ?? abjn(5630, 148450, 33);
        }

        public static string BCh()
        {
            return abjm[5631] ?? abjn(5631, 148483, 41);
        }

        /// <summary>
        /// BCI passes 4, between spans of 41 and 14. Traced: 148524 + 4 = 148528, which is BCi's
        /// start.
        /// </summary>
        public static string BCI()
        {
            return abjm[5632] ?? abjn(5632, 148524, 4);
        }

        public static string BCi()
        {
            return abjm[5633] ?? abjn(5633, 148528, 14);
        }

        public static string BCJ()
        {
            return abjm[5634] ?? abjn(5634, 148542, 55);
        }

        /// <summary>
        /// BCj passes 68, covering 148597 to 148665. BCK then continues with a short span of 9.
        /// </summary>
        public static string BCj()
        {
            return abjm[5635] ?? abjn(5635, 148597, 68);
        }

        public static string BCK()
        {
            return abjm[5636] ?? abjn(5636, 148665, 9);
        }

        public static string BCk()
        {
            return abjm[5637] ?? abjn(5637, 148674, 50);
        }

        public static string BCL()
        {
            return abjm[5638] ?? abjn(5638, 148724, 51);
        }

        public static string BCl()
        {
            return abjm[5639] ?? abjn(5639, 148775, 6);
        }

        public static string BCM()
        {
            return abjm[5640] ?? abjn(5640, 148781, 36);
        }

        public static string BCm()
        {
            return abjm[5641] ?? abjn(5641, 148817, 6);
        }

        public static string BCN()
        {
            return abjm[5642] ?? abjn(5642, 148823, 56);
        }

        public static string BCn()
        {
            return abjm[5643] ?? abjn(5643, 148879, 8);
        }

        public static string BCO()
        {
            return abjm[5644] ?? abjn(5644, 148887, 37);
        }

        /// <summary>
        /// BCo passes 63, from 148924 to 148987. BCP then resumes from 148987 with 27.
        /// </summary>
        public static string BCo()
        {
            return abjm[5645] ?? abjn(5645, 148924, 63);
        }

        public static string BCP()
        {
            return abjm[5646] ?? abjn(5646, 148987, 27);
        }

        public static string BCp()
        {
            return abjm[5647] ?? abjn(5647, 149014, 8);
        }

        public static string BCQ()
        {
            return abjm[5648] ?? abjn(5648, 149022, 13);
        }

        public static string BCq()
        {
            return abjm[5649] ?? abjn(5649, 149035, 10);
        }

        public static string BCR()
        {
            return abjm[5650] ?? abjn(5650, 149045, 11);
        }

        public static string BCr()
        {
            return abjm[5651] ?? abjn(5651, 149056, 22);
        }

        public static string BCS()
        {
            return abjm[5652] ?? abjn(5652, 149078, 21);
        }

        /// <summary>
        /// BCs through BCv are seven accessors in a row that each pass 3. Their starts are 149099,
        /// 149102 and so on up to 149117. Seven spans of 3 total 21, reaching 149120, the start BCW
        /// passes.
        /// </summary>
        public static string BCs()
        {
            return abjm[5653] ?? abjn(5653, 149099, 3);
        }

        public static string BCT()
        {
            return abjm[5654] ?? abjn(5654, 149102, 3);
        }

        public static string BCt()
        {
            return abjm[5655] ?? abjn(5655, 149105, 3);
        }

        public static string BCU()
        {
            return abjm[5656] ?? abjn(5656, 149108, 3);
        }

        public static string BCu()
        {
            return abjm[5657] ?? abjn(5657, 149111, 3);
        }

        public static string BCV()
        {
            return abjm[5658] ?? abjn(5658, 149114, 3);
        }

        public static string BCv()
        {
            return abjm[5659] ?? abjn(5659, 149117, 3);
        }

        public static string BCW()
        {
            return abjm[5660] ?? abjn(5660, 149120, 6);
        }

        public static string BCw()
        {
            return abjm[5661] ?? abjn(5661, 149126, 9);
        }

        /// <summary>
        /// BCX passes 99 and BCx passes 92. Traced: 149135 + 99 = 149234, then 149234 + 92 =
        /// 149326, which is where BCY starts.
        /// </summary>
        public static string BCX()
        {
            return abjm[5662] ?? abjn(5662, 149135, 99);
        }

        public static string BCx()
        {
            return abjm[5663] ?? abjn(5663, 149234, 92);
        }

        public static string BCY()
        {
            return abjm[5664] ?? abjn(5664, 149326, 19);
        }

        /// <summary>
        /// BCy passes 143, the longest span in the file. It runs from 149345 to 149488, and BCZ's
        /// start of 149488 matches that end.
        /// </summary>
        public static string BCy()
        {
            return abjm[5665] ?? abjn(5665, 149345, 143);
        }

        public static string BCZ()
        {
            return abjm[5666] ?? abjn(5666, 149488, 23);
        }

        public static string BCz()
        {
            return abjm[5667] ?? abjn(5667, 149511, 30);
        }

        public static string BcA()
        {
            return abjm[5668] ?? abjn(5668, 149541, 59);
        }

        /// <summary>
        /// Bca passes 75, from 149600 to 149675. BcA's 59 just before it ends exactly at 149600.
        /// </summary>
        public static string Bca()
        {
            return abjm[5669] ?? abjn(5669, 149600, 75);
        }

        public static string BcB()
        {
            return abjm[5670] ?? abjn(5670, 149675, 41);
        }

        public static string Bcb()
        {
            return abjm[5671] ?? abjn(5671, 149716, 25);
        }

        public static string BcC()
        {
            return abjm[5672] ?? abjn(5672, 149741, 25);
        }

        public static string Bcc()
        {
            return abjm[5673] ?? abjn(5673, 149766, 31);
        }

        public static string BcD()
        {
            return abjm[5674] ?? abjn(5674, 149797, 25);
        }

        public static string Bcd()
        {
            return abjm[5675] ?? abjn(5675, 149822, 11);
        }

        public static string BcE()
        {
            return abjm[5676] ?? abjn(5676, 149833, 24);
        }

        /// <summary>
        /// Bce and Bcf both pass 64, with BcF's 32 between them. Traced: 149857 to 149921, then to
        /// 149953, then to 150017.
        /// </summary>
        public static string Bce()
        {
            return abjm[5677] ?? abjn(5677, 149857, 64);
        }

        public static string BcF()
        {
            return abjm[5678] ?? abjn(5678, 149921, 32);
        }

        public static string Bcf()
        {
            return abjm[5679] ?? abjn(5679, 149953, 64);
        }

        public static string BcG()
        {
            return abjm[5680] ?? abjn(5680, 150017, 25);
        }

        public static string Bcg()
        {
            return abjm[5681] ?? abjn(5681, 150042, 4);
        }

        public static string BcH()
        {
            return abjm[5682] ?? abjn(5682, 150046, 33);
        }

        public static string Bch()
        {
            return abjm[5683] ?? abjn(5683, 150079, 3);
        }

        public static string BcI()
        {
            return abjm[5684] ?? abjn(5684, 150082, 4);
        }

        public static string Bci()
        {
            return abjm[5685] ?? abjn(5685, 150086, 5);
        }

        public static string BcJ()
        {
            return abjm[5686] ?? abjn(5686, 150091, 28);
        }

        public static string Bcj()
        {
            return abjm[5687] ?? abjn(5687, 150119, 31);
        }

        /// <summary>
        /// From BcK to the end of the file, every span stays between 2 and 14. This contrasts with
        /// the 28 and 31 that BcJ and Bcj pass just before.
        /// </summary>
        public static string BcK()
        {
            return abjm[5688] ?? abjn(5688, 150150, 5);
        }

        public static string Bck()
        {
            return abjm[5689] ?? abjn(5689, 150155, 4);
        }

        public static string BcL()
        {
            return abjm[5690] ?? abjn(5690, 150159, 4);
        }

        public static string Bcl()
        {
            return abjm[5691] ?? abjn(5691, 150163, 5);
        }

        /// <summary>
        /// BcM passes 3, from 150168 to 150171. Bcm then continues from there with 4.
        /// </summary>
        public static string BcM()
        {
            return abjm[5692] ?? abjn(5692, 150168, 3);
        }

        public static string Bcm()
        {
            return abjm[5693] ?? abjn(5693, 150171, 4);
        }

        public static string BcN()
        {
            return abjm[5694] ?? abjn(5694, 150175, 4);
        }

        public static string Bcn()
        {
            return abjm[5695] ?? abjn(5695, 150179, 4);
        }

        public static string BcO()
        {
            return abjm[5696] ?? abjn(5696, 150183, 8);
        }

        public static string Bco()
        {
            return abjm[5697] ?? abjn(5697, 150191, 6);
        }

        public static string BcP()
        {
            return abjm[5698] ?? abjn(5698, 150197, 3);
        }

        public static string Bcp()
        {
            return abjm[5699] ?? abjn(5699, 150200, 5);
        }

        public static string BcQ()
        {
            return abjm[5700] ?? abjn(5700, 150205, 6);
        }

        public static string Bcq()
        {
            return abjm[5701] ?? abjn(5701, 150211, 7);
        }

        public static string BcR()
        {
            return abjm[5702] ?? abjn(5702, 150218, 8);
        }

        public static string Bcr()
        {
            return abjm[5703] ?? abjn(5703, 150226, 4);
        }

        public static string BcS()
        {
            return abjm[5704] ?? abjn(5704, 150230, 6);
        }

        public static string Bcs()
        {
            return abjm[5705] ?? abjn(5705, 150236, 10);
        }

        public static string BcT()
        {
            return abjm[5706] ?? abjn(5706, 150246, 9);
        }

        public static string Bct()
        {
            return abjm[5707] ?? abjn(5707, 150255, 6);
        }

        public static string BcU()
        {
            return abjm[5708] ?? abjn(5708, 150261, 4);
        }

        public static string Bcu()
        {
            return abjm[5709] ?? abjn(5709, 150265, 9);
        }

        public static string BcV()
        {
            return abjm[5710] ?? abjn(5710, 150274, 8);
        }

        public static string Bcv()
        {
            return abjm[5711] ?? abjn(5711, 150282, 9);
        }

        public static string BcW()
        {
            return abjm[5712] ?? abjn(5712, 150291, 6);
        }

        public static string Bcw()
        {
            return abjm[5713] ?? abjn(5713, 150297, 5);
        }

        public static string BcX()
        {
            return abjm[5714] ?? abjn(5714, 150302, 6);
        }

        /// <summary>
        /// Bcx passes 14, the longest span in the closing run. It covers 150308 to 150322, where
        /// BcY starts.
        /// </summary>
        public static string Bcx()
        {
            return abjm[5715] ?? abjn(5715, 150308, 14);
        }

        public static string BcY()
        {
            return abjm[5716] ?? abjn(5716, 150322, 8);
        }

        public static string Bcy()
        {
            return abjm[5717] ?? abjn(5717, 150330, 3);
        }

        /// <summary>
        /// BcZ passes 2, the shortest span in the file. Traced: 150333 + 2 = 150335, which is Bcz's
        /// start.
        /// </summary>
        public static string BcZ()
        {
            return abjm[5718] ?? abjn(5718, 150333, 2);
        }

        public static string Bcz()
        {
            return abjm[5719] ?? abjn(5719, 150335, 4);
        }

        public static string BDA()
        {
            return abjm[5720] ?? abjn(5720, 150339, 8);
        }

        public static string BDa()
        {
            return abjm[5721] ?? abjn(5721, 150347, 4);
        }

        /// <summary>
        /// BDB closes this part at slot 5722 and ends the chain at 150351 + 6 = 150357. A further
        /// accessor following the same pattern would read abjm[5723] and pass 150357 as its start.
        /// That would require abjm to hold at least 5724 elements.
        /// </summary>
        public static string BDB()
        {
            return abjm[5722] ?? abjn(5722, 150351, 6);
        }

    }
}
