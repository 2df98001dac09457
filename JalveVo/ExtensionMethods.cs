/*
 * Extracts a substring that clamps to the available characters instead of throwing, and treats
 * null input as empty.
 */
using System.Linq;

namespace JalveVo
{
    public static class ExtensionMethods
    {
        public static string SafeSubstring(this string value, int startIndex, int length) => new string((value ?? string.Empty).Skip(startIndex).Take(length).ToArray());
    }
}
