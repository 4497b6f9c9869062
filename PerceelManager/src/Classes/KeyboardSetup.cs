/*
 * Groups the input options for one keyboard setup (alphabet, type, default, limits, decimals,
 * unit, an optional value list) in a struct. Copies share the same List instance, and all
 * reference-typed members start null.
 */
using System.Collections.Generic;
using Mivatix.Common;

namespace PerceelManager2009.Classes
{
    public struct KeyboardSetup
    {
        public KeyboardAlphabet Alphabet { get; set; }
        public KeyboardType Type { get; set; }
        public object DefaultValue { get; set; }
        public int AllowedCharacters { get; set; }
        public string Comment { get; set; }
        public object Minimum { get; set; }
        public object Maximum { get; set; }
        public int Decimals { get; set; }
        public bool Negative { get; set; }
        public bool AllowRussian { get; set; }
        public string Unit { get; set; }
        public List<string> List { get; set; }
        public bool AllowListModification { get; set; }
    }
} //End of namespace PerceelManager2009.Classes
