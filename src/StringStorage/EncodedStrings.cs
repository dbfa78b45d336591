/*
 * Holds seven short strings packed into one byte array that the static constructor transforms in
 * place. Each GetText method lazily turns its fixed byte range into a UTF-8 string and stores it
 * in decodedCache. Later calls return the cached instance. StringTable uses these strings for its
 * resource name, its key and its error messages.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace StringStorage;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class EncodedStrings
{
    /// <summary>
    /// Transformed once by the static constructor before any getter can read it.
    /// </summary>
    internal static Byte[] encodedBytes;
    /// <summary>
    /// One slot per getter. A null slot means that string has not been produced yet.
    /// </summary>
    internal static String[] decodedCache;

    /// <summary>
    /// Converts count bytes starting at offset into text and caches the result at the given index.
    /// </summary>
    private static String Decode(int index, int offset, int count)
    {
        String s = Encoding.UTF8.GetString(EncodedStrings.encodedBytes, offset, count);
        EncodedStrings.decodedCache[index] = s;
        return s;
    }

    /// <summary>
    /// The getters' byte ranges sit back to back. For example, GetText1 starts at 44, where
    /// GetText0's 44 bytes end, and GetText6 ends at 263 (218 + 45).
    /// </summary>
    public static String GetText0() => EncodedStrings.decodedCache[0] ?? Decode(0, 0, 44);

    public static String GetText1() => EncodedStrings.decodedCache[1] ?? Decode(1, 44, 15);

    public static String GetText2() => EncodedStrings.decodedCache[2] ?? Decode(2, 59, 41);

    public static String GetText3() => EncodedStrings.decodedCache[3] ?? Decode(3, 100, 41);

    public static String GetText4() => EncodedStrings.decodedCache[4] ?? Decode(4, 141, 38);

    public static String GetText5() => EncodedStrings.decodedCache[5] ?? Decode(5, 179, 39);

    public static String GetText6() => EncodedStrings.decodedCache[6] ?? Decode(6, 218, 45);
    /// <summary>
    /// Runs before the first member access, so the cache and the byte array are always ready before
    /// Decode reads them.
    /// </summary>
    static EncodedStrings()
    {
        EncodedStrings.decodedCache = new String[7];
        EncodedStrings.encodedBytes = new Byte[]{
153,232,242,241,157,227,253,231,212,250,145,243,199,148,237,243,244,249,143,215,136,215,249,205,243,199,195,251,131,130,221,207,207,195,167,218,192,205,167,244,186,237,239,188,226,227,254,233,180,232,236,235,247,241,251,238,188,229,161,197,254,242,180,229,152,132,156,140,141,155,137,137,194,144,148,147,143,137,131,197,136,158,139,150,139,141,159,152,210,154,131,209,155,158,135,134,163,165,175,231,154,167,169,237,178,177,175,181,163,164,176,160,190,251,171,173,172,182,178,186,242,161,181,162,185,162,166,182,79,11,65,90,14,70,66,91,67,79,73,69,8,115,76,64,26,75,74,86,74,90,95,73,87,87,16,66,66,69,93,91,109,43,124,104,108,99,105,45,107,112,32,104,104,113,101,105,115,127,54,77,118,122,60,109,96,124,100,116,117,99,113,113,74,24,28,27,7,1,11,77,14,6,14,6,18,15,68,12,9,91,17,23,8,30,16,20,22,93,36,25,19,87,4,7,37,63,45,42,58,42,40,109,49,55,50,40,40,32,100,49,59,57,52,60,126,55,61,46,114,39,34,48,63,59,61,59,205,139,204,200,218,206,130};
        // XORs each byte with its own index XORed with 0xAA, so the result depends on position and
        // each byte is changed exactly once.
        for (Int32 i = 0; i < EncodedStrings.encodedBytes.Length; i++) unchecked{ EncodedStrings.encodedBytes[i] ^= (Byte)(i ^ 0xAA); }
    }
}
