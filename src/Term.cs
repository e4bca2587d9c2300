/*
 * Terms for definitions and type declarations built by the parser: word and method definitions,
 * structs, classes, their extensions and class-member statements. Each keeps parsed names as plain
 * strings. closureVars returns the union of what its body terms report for the given set, or an
 * empty set when it has no terms.
 */
using System.Collections.Generic;

namespace Concat
{
    class DefTerm : Term
    {
        public string[] formals;
        public string name;
        public Location bodyLoc;
        public Term[] def;

        /// <summary>
        /// Parameter order is formals, name, bodyLoc, then loc; the QuoteTerm overload below passes
        /// the quote's location as bodyLoc. A null formals array becomes empty, so ToString can
        /// read formals.Length.
        /// </summary>
        public DefTerm(string[] formals, string name, Location bodyLoc, Location loc, params Term[] def)
            : base(loc)
        {
            this.formals = formals != null ? formals : new string[0];
            this.name = name;
            this.bodyLoc = bodyLoc;
            this.def = def;
        }

        public DefTerm(string[] formals, string name, Location loc, QuoteTerm quote)
            : this(formals, name, quote.loc, loc, quote.terms) { }

        public override string ToString()
        {
            string str = "def ";
            // Formals print only when present: formals a and b with name sq give "def (a b) sq "
            // followed by the body text from QuoteTerm.str.
            if (formals.Length > 0)
                str += "(" + Util.concat(Util.interleave(formals, " ")) + ") ";
            str += name + " " + QuoteTerm.str(null, def);
            return str;
        }

        public override HashSet<string> closureVars(HashSet<string> vars)
        {
            // Each body term reports its variables against vars, and Util.combine merges the
            // per-term sets.
            return Util.combine(Util.map(def, term => term.closureVars(vars)));
        }
    }

    class DefMethodTerm : Term
    {
        public string[] formals;
        public string[] types;
        public string[] paramNames;
        public string name;
        public Location bodyLoc;
        public Term[] def;

        public DefMethodTerm(string[] formals, string[] types, string[] paramNames, string name, Location bodyLoc, Location loc, params Term[] def)
            : base(loc)
        {
            // Unlike DefTerm, formals are stored as given. The parser passes an empty body for
            // protocol methods declared inside a class.
            this.formals = formals;
            this.types = types;
            this.paramNames = paramNames;
            this.name = name;
            this.bodyLoc = bodyLoc;
            this.def = def;
        }

        /// <summary>
        /// Takes bodyLoc and the body terms from the quote, as parseMethod does for methods with a
        /// body.
        /// </summary>
        public DefMethodTerm(string[] formals, string[] types, string[] paramNames, string name, Location loc, QuoteTerm quote)
            : this(formals, types, paramNames, name, quote.loc, loc, quote.terms) { }

        public override HashSet<string> closureVars(HashSet<string> vars)
        {
            return Util.combine(Util.map(def, term => term.closureVars(vars)));
        }
    }

    class StructTerm : Term
    {
        public string name;
        public string[] slots;

        public StructTerm(Location loc, string name, params string[] slots)
            : base(loc)
        {
            this.name = name;
            this.slots = slots;
        }

        /// <summary>
        /// A slot declaration holds no terms, so no variables are reported.
        /// </summary>
        public override HashSet<string> closureVars(HashSet<string> vars)
        {
            return new HashSet<string>();
        }
    }

    class ExtendStructTerm : Term
    {
        /// <summary>
        /// parent names the struct being extended; slots lists only the slots given in this
        /// declaration.
        /// </summary>
        public string parent, name;
        public string[] slots;

        public ExtendStructTerm(Location loc, string parent, string name, params string[] slots)
            : base(loc)
        {
            this.parent = parent;
            this.name = name;
            this.slots = slots;
        }

        public override HashSet<string> closureVars(HashSet<string> vars)
        {
            return new HashSet<string>();
        }
    }

    class ClassTerm : Term
    {
        public string name;
        public DefMethodTerm[] protocol;

        public ClassTerm(Location loc, string name, params DefMethodTerm[] protocol)
            : base(loc)
        {
            this.name = name;
            this.protocol = protocol;
        }

        /// <summary>
        /// Searches each protocol method's body; protocols built by the parser have empty bodies,
        /// which give an empty set.
        /// </summary>
        public override HashSet<string> closureVars(HashSet<string> vars)
        {
            return Util.combine(Util.map(protocol,
                method => Util.combine(Util.map(method.def, term => term.closureVars(vars)))));
        }
    }

    class ExtendClassTerm : Term
    {
        public string parent, name;
        public DefMethodTerm[] protocol;

        public ExtendClassTerm(Location loc, string parent, string name, params DefMethodTerm[] protocol)
            : base(loc)
        {
            this.parent = parent;
            this.name = name;
            this.protocol = protocol;
        }

        public override HashSet<string> closureVars(HashSet<string> vars)
        {
            return Util.combine(Util.map(protocol,
                method => Util.combine(Util.map(method.def, term => term.closureVars(vars)))));
        }
    }

    class ClassMemberTerm : Term
    {
        public string className;
        public string[] memberNames;

        public ClassMemberTerm(Location loc, string className, params string[] memberNames)
            : base(loc)
        {
            this.className = className;
            this.memberNames = memberNames;
        }

        /// <summary>
        /// Class and member names are strings, not terms, so nothing is reported.
        /// </summary>
        public override HashSet<string> closureVars(HashSet<string> vars)
        {
            return new HashSet<string>();
        }
    }
}
