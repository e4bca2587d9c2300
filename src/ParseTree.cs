/*
 * Defines class types, which group struct types under a protocol of methods, and the parse-tree
 * terms the interpreter executes. Each term keeps its source location and reports through
 * closureVars which names from a given set it uses. Literal terms report none, identifiers report
 * themselves if they are in the set, and quote terms combine what their terms report. Quote uses
 * this to capture only the variables a quotation needs.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Concat {
    class ClassType : ConcatType {
        /// <summary>
        /// Subclass types, added by their own constructors and searched by coversNotEqual.
        /// </summary>
        public ClassType[] children;
        public StructType[] members;
        public Method[] protocol;

        public ClassType(string name, Method[] protocol) : base(name) {
            this.protocol = protocol;
            members = new StructType[0];
            children = new ClassType[0];
        }

        public ClassType(string name, ClassType parent, Method[] protocol) : this(name, protocol) {
            // Registers the new class with its parent so that the parent's coverage includes it.
            parent.addChild(this);

            this.protocol = protocol;
            members = new StructType[0];
        }

        /// <summary>
        /// A class covers another class that is its child at any depth. It covers a struct that is
        /// one of its members or is covered by one. Struct members of child classes are not
        /// consulted here.
        /// </summary>
        public override bool coversNotEqual (ConcatType other) {
            if (other is ClassType) {
                return children.Contains(other) || children.exists(child => child.covers(other));
            } else {
                return members.Contains(other) || members.exists(member => member.covers((StructType) other));
            }
        }

        public void addChild(ClassType child) {
            // Each add builds a new array, so code holding the old array does not see the added
            // child.
            List<ClassType> kids = new List<ClassType>(children);
            kids.Add(child);
            children = kids.ToArray();
        }

        public void addMember (StructType member) {
            List<StructType> mems = new List<StructType>(members);
            mems.Add(member);
            members = mems.ToArray();
        }

        /// <summary>
        /// Each protocol method is specialized by putting member in place of this class, and some
        /// defined method must have exactly the specialized types. An empty protocol always passes.
        /// </summary>
        public bool followsProtocol(StructType member, MultiMethod[] multimethods) {
            foreach (Method method in protocol) {
                Method specialized = method.substType(this, member);
                if(!multimethods.exists(multi => multi.methods.exists(other => Method.sameTypes(other, specialized)))) {
                    return false;
                }
            }

            return true;
        }
    }

    abstract class Term {
        public Location loc;

        public abstract HashSet<string> closureVars(HashSet<string> vars);

        public Term(Location loc) {
            this.loc = loc;
        }
    }

    class LiteralTerm : Term {
        public LiteralTerm(Location loc) : base(loc) {
        }

        /// <summary>
        /// Literals never refer to variables, whatever set is passed.
        /// </summary>
        public override HashSet<string> closureVars(HashSet<string> vars) {
            return new HashSet<string>();
        }
    }

    class IntTerm : LiteralTerm {
        public long value;

        public IntTerm(long value, Location loc) : base(loc) {
            this.value = value;
        }

        public override string ToString() {
            return value.ToString();
        }
    }

    class NumTerm : LiteralTerm {
        public double value;

        public NumTerm(double value, Location loc) : base(loc) {
            this.value = value;
        }

        public override string ToString() {
            return value.ToString();
        }
    }

    class StrTerm : LiteralTerm {
        string text;
        public string data;

        /// <summary>
        /// text is the spelling in the source, including quotes and escapes, and ToString returns
        /// it; data is the decoded string value.
        /// </summary>
        public StrTerm(string text, string data, Location loc) : base(loc) {
            this.text = text;
            this.data = data;
        }

        public override string ToString() {
            return text;
        }
    }

    class SymTerm : LiteralTerm {
        public string symbol;

        public SymTerm(string symbol, Location loc) : base(loc) {
            this.symbol = symbol;
        }

        public override string ToString() {
            return ":" + symbol;
        }
    }

    class ObjTerm : LiteralTerm {
        public Object obj;

        public ObjTerm(Object obj, Location loc) : base(loc) {
            this.obj = obj;
        }

        public override string ToString() {
            return obj.ToString();
        }
    }

    class QuoteTerm : LiteralTerm {
        public string[] formals;
        public Term[] terms;

        public QuoteTerm(Location loc, string[] formals, params Term[] terms) : base(loc) {
            this.formals = formals;
            this.terms = terms;
        }

        /// <summary>
        /// For example, formals {"x"} with terms 1 and x gives "[(x) 1 x]". Null formals leave out
        /// the parentheses.
        /// </summary>
        public static string str(string[] formals, params Term[] terms) {
            return "[" + 
                (formals != null ? "(" + Util.concat(formals.interleave(" ")) + ") " : "") +
                Util.concat(terms.map(word => word.ToString()).interleave(" ")) + 
                "]";
        }

        public override string ToString() {
            return str(formals, terms);
        }

        public override HashSet<string> closureVars(HashSet<string> vars) {
            // The union of what each term in the body reports.
            return Util.combine(terms.map(term => term.closureVars(vars)));
        }
    }

    class IdentTerm : Term {
        public string ident;

        public IdentTerm(string ident, Location loc) : base(loc) {
            this.ident = ident;
        }

        public override string ToString() {
            return ident;
        }

        public override HashSet<string> closureVars(HashSet<string> vars) {
            // Reports its own name only when it is one of the candidate variables.
            if (vars.Contains(ident)) {
                return new HashSet<string>(new string[] { ident });
            } else {
                return new HashSet<string>();
            }
        }
    }
}
