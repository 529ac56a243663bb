using System;
using System.Collections.Generic;

namespace Melvator.YubiAuth
{
    /// <summary>
    /// The alphabets a YubiKey's typed output can be read in, as flags: Classify gives every class
    /// a text fits.
    /// </summary>
    [Flags]
    public enum ModHexClass
    {
        None = 0,
        /// <summary>Yubico's modhex: "cbdefghijklnrtuv" for the nibbles 0 to 15.</summary>
        ModHex = 0x1,
    }

    public static class ModHex
    {
        /// <summary>The modhex digits for the nibbles 0 to 15.</summary>
        internal const string MODHEX = "cbdefghijklnrtuv";

        /// <summary>
        /// The classes whose alphabet holds every character of the text (in either case); None
        /// for an empty or null text.
        /// </summary>
        public static ModHexClass Classify(string text)
        {
            if (string.IsNullOrEmpty(text))
                return ModHexClass.None;
            foreach (char c in text)
            {
                if (MODHEX.IndexOf(char.ToLowerInvariant(c)) < 0)
                    return ModHexClass.None;
            }
            return ModHexClass.ModHex;
        }

        /// <summary>
        /// The single classes of a combination, lowest flag first.
        /// </summary>
        public static ModHexClass[] Serialize(ModHexClass classes)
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
        /// The text's bytes read in each class it fits, in the order of Serialize. Throws
        /// YubiDecodeException when it fits none.
        /// </summary>
        public static byte[][] Decode(string text)
        {
            ModHexClass[] classes = Serialize(Classify(text));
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
            if (modHexClass != ModHexClass.ModHex)
                throw new YubiDecodeException("Unknown modhex class: " + modHexClass);
            if (text == null || text.Length % 2 != 0)
                throw new YubiDecodeException("A modhex string needs an even length.");
            byte[] bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)((Nibble(text[2 * i]) << 4) | Nibble(text[2 * i + 1]));
            return bytes;
        }

        private static int Nibble(char c)
        {
            int value = MODHEX.IndexOf(char.ToLowerInvariant(c));
            if (value < 0)
                throw new YubiDecodeException("Not a modhex character: " + c);
            return value;
        }
    }
}
