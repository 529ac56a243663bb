using System;
using System.Linq;

namespace Melvator.Util
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// The text without the NUL characters that pad it (a RADIUS password is padded with
        /// NULs); null stays null.
        /// </summary>
        public static string TrimNulsChars(this string s)
        {
            return s == null ? null : s.Trim('\0');
        }

        /// <summary>
        /// The text, or "(null)" for logging.
        /// </summary>
        public static string NullSafe(this string s)
        {
            return s ?? "(null)";
        }

        /// <summary>
        /// Whether the text equals one of the candidates, ignoring case; null candidates match
        /// nothing.
        /// </summary>
        public static bool MatchesOneOf(this string s, params string[] candidates)
        {
            return candidates.Any(c => c != null && string.Equals(s, c, StringComparison.OrdinalIgnoreCase));
        }

        public static string ToSafeHexString(this ArraySegment<byte> segment)
        {
            return ByteUtil.ToSafeHexString(segment.Array == null ? null : segment.ToArray());
        }
    }
}
