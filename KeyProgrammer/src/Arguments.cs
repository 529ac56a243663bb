/*
 * Parses command-line words of the form /name or /name:value into a case-insensitive string
 * dictionary, and rejects any word that does not match.
 */
using System;
using System.Text.RegularExpressions;

namespace KeyProgrammer {
    public class Arguments : System.Collections.Specialized.StringDictionary {

        System.Text.RegularExpressions.Regex argex = new System.Text.RegularExpressions.Regex(
            @"^/(?<name>\w+)(?::(?<value>.+))?$",
            System.Text.RegularExpressions.RegexOptions.Compiled);
        public Arguments(string[] args) {
            foreach (string arg in args) {
                System.Text.RegularExpressions.Match m = argex.Match(arg);
                if (!m.Success) {
                    throw new ArgumentException("Invalid argument format: " + arg);
                }
                // A word without a value stores an empty string. A repeated name makes Add throw.
                Add(m.Groups["name"].Value, m.Groups["value"].Value);
            }
        }

    }
}
