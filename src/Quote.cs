/*
 * A quotation at run time, holding its terms, formal names and a closure. The closure is filled at
 * creation from the current frame's arguments that the terms refer to, and setFormals later adds
 * the formals by popping the data stack.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Concat {
    [DebuggerNonUserCode]
    class Quote {
        public Location loc;
        public string[] formals;
        public Term[] terms;
        public Dictionary<string, Object> closure;
        public HashSet<string> ignoredDynamicWords;

        public Quote (Location loc, CallStack calls, string[] formals, params Term[] terms) {
            this.loc = loc;
            this.formals = formals;
            this.terms = terms;
            ignoredDynamicWords = new HashSet<string>();

            closure = new Dictionary<string, Object>();
            // Only arguments the terms name are copied, so the closure's size depends on what the
            // quote uses rather than on the frame.
            HashSet<string> cv = Util.combine(terms.map(term => term.closureVars(new HashSet<string>(calls.getargs()))));
            foreach (string name in cv) {
                closure.Add(name, calls.getarg(name));
            }
        }

        public void ignoreDynamic (string word) {
            ignoredDynamicWords.Add(word);
        }

        public void setFormals (Stack<Object> data) {    
            // The last formal takes the top value. For example, formals (a b) with a stack ending
            // 1 2 bind a to 1 and b to 2.
            for (int i = formals.Length - 1; i >= 0; i --) {
                closure[formals[i]] = data.Pop();
            }
        }
    }
}
