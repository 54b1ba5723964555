/*
 * Word-length codes and a tag struct for NCK access. The numbering jumps from 7 to 26 for Double
 * and String.
 */
namespace Sharp7;

public static class S7NckConsts
{
    public const int S7WLBit = 1;
    public const int S7WLByte = 2;
    public const int S7WLChar = 3;
    public const int S7WLWord = 4;
    public const int S7WLInt = 5;
    public const int S7WLDWord = 6;
    public const int S7WLDInt = 7;
    public const int S7WLDouble = 26;
    public const int S7WLString = 27;

    /// <summary>
    /// WordLen is a plain int, so nothing restricts it to the codes above.
    /// </summary>
    public struct S7NckTag
    {
        public int NckArea;
        public int NckUnit;
        public int NckModule;
        public int ParameterNumber;
        public int Start;
        public int Elements;
        public int WordLen;
    }
}
