using System;
using System.Collections.Generic;
using System.Text;

namespace Melvator.YubiAuth
{
    /// <summary>
    /// The alphabets a YubiKey's typed output or a public ID can be read in, as flags: Classify
    /// gives every class a text fits. OTP, OTP_LEADING and STATIC name the kinds of typed input
    /// the management program searches as typed; Classify gives alphabets only.
    /// </summary>
    [Flags]
    public enum ModHexClass
    {
        None = 0,
        /// <summary>Yubico's modhex: "cbdefghijklnrtuv" for the nibbles 0 to 15.</summary>
        ModHex = 0x1,
        /// <summary>Plain hex, the form public IDs are provisioned in.</summary>
        Welcome = 0x2,
        /// <summary>Plain hex, the form the token provisioning request gives public IDs in.</summary>
        HotpFiveBytePublic = 0x4,
        OTP = 0x8,
        OTP_LEADING = 0x10,
        STATIC = 0x20,
    }

    public static class ModHex
    {
        /// <summary>The modhex digits for the nibbles 0 to 15.</summary>
        internal const string MODHEX = "cbdefghijklnrtuv";
        private const string HEX = "0123456789abcdef";

        /// <summary>
        /// The classes whose alphabet holds every character of the text (in either case); None
        /// for an empty or null text.
        /// </summary>
        public static ModHexClass Classify(string text)
        {
            if (string.IsNullOrEmpty(text))
                return ModHexClass.None;
            ModHexClass classes = ModHexClass.ModHex | ModHexClass.Welcome | ModHexClass.HotpFiveBytePublic;
            foreach (char c in text)
            {
                char lower = char.ToLowerInvariant(c);
                if (MODHEX.IndexOf(lower) < 0)
                    classes &= ~ModHexClass.ModHex;
                if (HEX.IndexOf(lower) < 0)
                    classes &= ~(ModHexClass.Welcome | ModHexClass.HotpFiveBytePublic);
            }
            return classes;
        }

        /// <summary>
        /// The single classes of a combination, lowest flag first.
        /// </summary>
        public static ModHexClass[] SingleClasses(ModHexClass classes)
        {
            List<ModHexClass> single = new List<ModHexClass>();
            foreach (ModHexClass c in Enum.GetValues(typeof(ModHexClass)))
            {
                if (c != ModHexClass.None && (classes & c) == c)
                    single.Add(c);
            }
            return single.ToArray();
        }

        /// <summary>
        /// Lower-case modhex of the bytes.
        /// </summary>
        public static string Encode(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(MODHEX[b >> 4]).Append(MODHEX[b & 0x0F]);
            return sb.ToString();
        }

        /// <summary>
        /// The text's bytes read in each class it fits, in the order of SingleClasses. Throws
        /// YubiDecodeException when it fits none.
        /// </summary>
        public static byte[][] Decode(string text)
        {
            ModHexClass[] classes = SingleClasses(Classify(text));
            if (classes.Length == 0)
                throw new YubiDecodeException("Not a modhex string: " + text);
            byte[][] decoded = new byte[classes.Length][];
            for (int i = 0; i < classes.Length; i++)
                decoded[i] = Decode(text, classes[i]);
            return decoded;
        }

        /// <summary>
        /// The text's bytes read in one class (two characters a byte, high nibble first). Throws
        /// YubiDecodeException for an odd length or a character outside the class.
        /// </summary>
        public static byte[] Decode(string text, ModHexClass modHexClass)
        {
            string digits = Digits(modHexClass);
            if (text == null || text.Length % 2 != 0)
                throw new YubiDecodeException("A modhex string needs an even length.");
            byte[] bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)((Nibble(digits, text[2 * i]) << 4) | Nibble(digits, text[2 * i + 1]));
            return bytes;
        }

        /// <summary>
        /// The digits of a single alphabet class for the nibbles 0 to 15.
        /// </summary>
        internal static string Digits(ModHexClass modHexClass)
        {
            switch (modHexClass)
            {
                case ModHexClass.ModHex:
                    return MODHEX;
                case ModHexClass.Welcome:
                case ModHexClass.HotpFiveBytePublic:
                    return HEX;
                default:
                    throw new YubiDecodeException("Unknown modhex class: " + modHexClass);
            }
        }

        private static int Nibble(string digits, char c)
        {
            int value = digits.IndexOf(char.ToLowerInvariant(c));
            if (value < 0)
                throw new YubiDecodeException("Not a modhex character: " + c);
            return value;
        }
    }
}
