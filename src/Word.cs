/*
 * Callable word definitions: a Word holds formals and a term body from source, and BuiltinWord
 * supplies a native function instead, marked by null loc and terms.
 */
using System.Collections.Generic;

namespace Concat
{
    class Word
    {
        public Location loc; // null if builtin
        public string[] formals;
        public Term[] terms; // null if builtin
        public HashSet<string> ignoredDynamicWords;

        public Word(Location loc, string[] formals, Term[] terms, HashSet<string> ignoredDynamicWords)
        {
            this.loc = loc;
            this.formals = formals;
            this.terms = terms;
            this.ignoredDynamicWords = ignoredDynamicWords;
        }

        protected Word(string[] formals)
        {
            this.loc = null; // builtin
            this.formals = formals;
            this.terms = null; // builtin
            // Builtins start with an empty ignored set rather than null.
            this.ignoredDynamicWords = new HashSet<string>();
        }
    }

    class BuiltinWord : Word
    {
        public BuiltinFunc func;

        public BuiltinWord(string[] formals, BuiltinFunc func)
            : base(formals)
        {
            this.func = func;
        }
    }
}
