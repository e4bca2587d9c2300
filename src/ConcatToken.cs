/*
 * Token kinds produced from Concat source: each passes its raw source text and a Location to the
 * Token base class. Number tokens convert their text to a value when constructed, while string,
 * symbol and identifier tokens store the raw text alongside a separately supplied payload. Keyword
 * tokens are IdentToken subclasses with fixed text, so code that checks for IdentToken also
 * accepts them. Bracket, paren and end-of-input tokens carry fixed text. ToString gives a short
 * kind-prefixed label for display, and DebuggerNonUserCode lets the debugger step over these
 * classes.
 */
namespace Concat
{
    [System.Diagnostics.DebuggerNonUserCode]
    class EOFToken : Token
    {
        /// <summary>
        /// End of input has no source text, so the base gets an empty string.
        /// </summary>
        public EOFToken(Location loc) : base("", loc)
        {
        }

        public override string ToString()
        {
            return "EOF";
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class IntToken : Token
    {
        /// <summary>
        /// Holds the result of parsing the token text.
        /// </summary>
        public long value;
        public IntToken(string text, Location loc) : base(text, loc)
        {
            // long.Parse throws on text that is not an integer or that overflows 64 bits, so a bad
            // literal fails here, while the token is being built.
            value = long.Parse(text);
        }

        public override string ToString()
        {
            return "int:" + value;
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class NumToken : Token
    {
        public double value;

        public NumToken(string text, Location loc) : base(text, loc)
        {
            // double.Parse reads the text using the current culture's number format.
            value = double.Parse(text);
        }

        public override string ToString()
        {
            return "num:" + value;
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class StrToken : Token
    {
        /// <summary>
        /// The string payload handed in by the caller, kept apart from the raw source text.
        /// </summary>
        public string data;

        public StrToken(string text, string data, Location loc) : base(text, loc)
        {
            this.data = data;
        }

        public override string ToString()
        {
            // Shows the raw source text, not the stored payload.
            return "str:" + text;
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class SymToken : Token
    {
        /// <summary>
        /// The symbol payload, which can differ from the raw text in the base.
        /// </summary>
        public string symbol;

        public SymToken(string text, string symbol, Location loc) : base(text, loc)
        {
            this.symbol = symbol;
        }

        public override string ToString()
        {
            return "sym:" + symbol;
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class IdentToken : Token
    {
        /// <summary>
        /// The identifier name; for the keyword subclasses below it is the same as the source text.
        /// </summary>
        public string ident;

        public IdentToken(string text, string ident, Location loc) : base(text, loc)
        {
            this.ident = ident;
        }

        public override string ToString()
        {
            return "ident:" + ident;
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class DefToken : IdentToken
    {
        /// <summary>
        /// Passing "def" as both text and ident makes this token look like an identifier named def
        /// to any code that reads ident.
        /// </summary>
        public DefToken(Location loc) : base("def", "def", loc)
        {
        }

        public override string ToString()
        {
            return "def";
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class StructToken : IdentToken
    {
        public StructToken(Location loc)
            : base("struct", "struct", loc)
        {
        }

        public override string ToString()
        {
            return "struct";
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class ExtendStructToken : IdentToken
    {
        public ExtendStructToken(Location loc)
            : base("extend-struct", "extend-struct", loc)
        {
        }

        public override string ToString()
        {
            return "extend-struct";
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class DefMethodToken : IdentToken
    {
        /// <summary>
        /// The keyword text for this method-definition token is "proc", not the class name.
        /// </summary>
        public DefMethodToken(Location loc)
            : base("proc", "proc", loc)
        {
        }

        public override string ToString()
        {
            return "proc";
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class ClassToken : IdentToken
    {
        public ClassToken(Location loc)
            : base("class", "class", loc)
        {
        }

        public override string ToString()
        {
            return "class";
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class ExtendClassToken : IdentToken
    {
        public ExtendClassToken(Location loc)
            : base("extend-class", "extend-class", loc)
        {
        }

        public override string ToString()
        {
            return "extend-class";
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class ClassMemberToken : IdentToken
    {
        public ClassMemberToken(Location loc)
            : base("class-member", "class-member", loc)
        {
        }

        public override string ToString()
        {
            return "class-member";
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class LeftBracketToken : Token
    {
        public LeftBracketToken(Location loc) : base("[", loc)
        {
        }

        public override string ToString()
        {
            return "[";
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class RightBracketToken : Token
    {
        public RightBracketToken(Location loc) : base("]", loc)
        {
        }

        public override string ToString()
        {
            return "]";
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class LeftParenToken : Token
    {
        public LeftParenToken(Location loc) : base("(", loc)
        {
        }

        public override string ToString()
        {
            return "(";
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    class RightParenToken : Token
    {
        public RightParenToken(Location loc) : base(")", loc)
        {
        }

        public override string ToString()
        {
            return ")";
        }
    }
}
