/*
 * Turns hex text into bytes, two characters per byte. Non-hex pairs throw FormatException, and
 * odd-length text throws on the final Substring.
 */
namespace Conversion
{
    using System.Globalization;

    internal static class HexConverter
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] ToBytes(string hex)
        {
            byte[] buffer = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
            {
                buffer[i / 2] = byte.Parse(hex.Substring(i, 2), NumberStyles.HexNumber);
            }

            return buffer;
        }
    }
}
