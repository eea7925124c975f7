/*
 * Holds a template string and fills its {field} markers in place. Each marker's line prefix and
 * suffix are repeated around every line of a multi-line value, so indentation or comment leaders
 * carry over. Calls can be made in any order, and ToString returns the current text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Melmedex.Core.CodeGeneration
{
    /// <summary>
    /// Simple string template filler that replaces {field} markers, repeating
    /// the text around a marker on its line for each line of a multi-line value.
    /// </summary>
    public class StringTemplateFiller
    {
        private string _payload;

        public StringTemplateFiller(string template)
        {
            _payload = template;
        }

        public void Replace(string field, string value)
        {
            if (value == null) {
                throw new ArgumentNullException("value for field " + field);
            }
            // Group 1 takes the text before the marker on its line and group 2 the rest of that
            // line; Multiline lets $ match at each line end.
            Regex extractor = new Regex("(.*?){" + field + "}(.*)$", RegexOptions.Multiline);
            Match match;
            int start = 0;
            while ((match = extractor.Match(_payload, start)).Success) {
                string prefix = match.Groups[1].Value;
                string terminator = match.Groups[2].Value;
                // Carriage returns are dropped first; prefix "// " with value "a\nb" yields "//
                // a\n// b".
                string repl = prefix + (value.Replace("\r", "").Replace("\n", terminator + "\n" + prefix)) + terminator;
                _payload = _payload.Remove(match.Index, match.Length).Insert(match.Index, repl);
                // Resume at the terminator so inserted text isn't rescanned but a later marker on
                // the same line is still found.
                start = match.Index + repl.Length - terminator.Length;
            }
        }

        public void Replace(Dictionary<string, string> replacements)
        {
            foreach (KeyValuePair<string, string> kvp in replacements) {
                Replace(kvp.Key, kvp.Value);
            }
        }

        public void InsertLineBefore(string field, string value)
        {
            string key = "{" + field + "}";
            // The marker is kept after the inserted line, so further lines can be added before it
            // or it can still be filled.
            _payload = _payload.Replace(key, value + "\r\n" + key);
        }

        public override string ToString()
        {
            return _payload;
        }
    }
}
