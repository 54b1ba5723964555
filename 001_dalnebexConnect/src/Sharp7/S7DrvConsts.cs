/*
 * Word-length codes and a tag struct for DRV access, using the same values that S7NckConsts gives
 * the same names.
 */
namespace Sharp7;

public static class S7DrvConsts
{
    public const int S7WLByte = 2;
    public const int S7WLWord = 4;
    public const int S7WLInt = 5;
    public const int S7WLDWord = 6;
    public const int S7WLDInt = 7;
    public const int S7WLReal = 8;

    public struct S7DrvTag
    {
        public int DONumber;
        public int ParameterNumber;
        public int Start;
        public int Elements;
        public int WordLen;
    }
}
