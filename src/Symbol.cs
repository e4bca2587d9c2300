/*
 * Wraps a symbol name. == and != compare the names, so two separately created symbols with the
 * same name are equal.
 */
using System.Diagnostics;

namespace Concat {
    [DebuggerNonUserCode]
    class Symbol {
        public string sym;

        public Symbol (string sym) {
            this.sym = sym;
        }

        public static bool operator == (Symbol a, Symbol b) {
            return a.sym == b.sym;
        }

        public static bool operator != (Symbol a, Symbol b) {
            return a.sym != b.sym;
        }
    }
}
