/*
 * Checks a name against the entries of a comma separated config string, parsing the text into a
 * case insensitive set that later calls with the same text reuse.
 */
using System;
using System.Collections.Generic;

namespace TameCompanions
{
    // A comma separated list of names taken from a config string. The set
    // is rebuilt only when the string changes, and matching ignores case.
    internal sealed class NameList
    {
        private string _src;
        private readonly HashSet<string> _set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal bool Contains(string raw, string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Because _src starts null, a null list on the first call skips parsing and is
            // answered from the empty set.
            if (!string.Equals(raw, _src, StringComparison.Ordinal))
            {
                _src = raw;
                _set.Clear();
                foreach (string part in (raw ?? "").Split(','))
                {
                    string t = part.Trim();
                    if (t.Length > 0) _set.Add(t);
                }
            }
            return _set.Contains(name);
        }
    }
}
