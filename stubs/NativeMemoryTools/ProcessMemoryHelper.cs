/*
 * Stand-in for the build's hidden string table: it returns the offset it is given as decimal
 * text (672 gives "672"). The original texts are not reproduced.
 */
namespace NativeMemoryTools
{
    internal static class ProcessMemoryHelper
    {
        internal static string ReadDecryptedText(int offset)
        {
            return offset.ToString();
        }
    }
}
