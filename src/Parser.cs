/*
 * Recursive-descent parser that turns the Scanner's tokens into Term trees, with a pluggable layer
 * of parsing words that rewrite one token into a term sequence. The field cur is a one-token
 * lookahead: each routine starts with cur on its first token and leaves it on the first token it
 * did not consume. parse offers cur to the parsing words before dispatching on token class to the
 * literal, quote and definition routines. parseAll repeats parse until end of input, and
 * expandMacros splices each MacroTerm's terms in place, including inside quote and definition
 * bodies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Concat
{
    class Parser
    {
        public Scanner scanner;
        public Token cur;

        /// <summary>
        /// parse checks these in insertion order and the first match wins, so the built-in words
        /// from the constructor take precedence over any added later.
        /// </summary>
        List<ParsingWord> parsingWords = new List<ParsingWord>();

        class ParsingWord
        {
            /// <summary>
            /// parse decides whether the word applies to the current token. parser receives that
            /// token after the parser has already advanced past it, and returns the replacement
            /// terms.
            /// </summary>
            public Predicate<Token> parse;
            public Func<Token, Parser, Term[]> parser;

            public ParsingWord(Predicate<Token> parse, Func<Token, Parser, Term[]> parser)
            {
                this.parse = parse;
                this.parser = parser;
            }
        }

        /// <summary>
        /// Temporary holder for a parsing word's output; expandMacros flattens it into the
        /// surrounding term list, so parseAll's result holds its terms rather than the holder.
        /// </summary>
        class MacroTerm : Term
        {
            public Term[] terms;

            public MacroTerm(params Term[] terms)
                : base(null)
            {
                this.terms = terms;
            }

            public override HashSet<string> closureVars(HashSet<string> vars)
            {
                throw new NotImplementedException("Should never have a MacroTerm in public...");
            }
        }

        public Parser()
        {
            // Order matters: a token such as ">>x>>" satisfies both slot predicates, and because
            // this one is registered first it becomes SymTerm ">>x" followed by get-slot. For
            // "name>>" the result is SymTerm "name" then get-slot.
            addParsingWord(token => token.text.EndsWith(">>"), (token, parser) => new Term[]
                {
                    new SymTerm(token.text.Remove(token.text.Length - 2), token.loc),
                    new IdentTerm("get-slot", Location.External)
                });
            // The symbol's location is shifted two characters right to point past the ">>" prefix;
            // the added word has no source location.
            addParsingWord(token => token.text.StartsWith(">>"), (token, parser) => new Term[]
                {
                    new SymTerm(token.text.Substring(2), new Location(token.loc.file, token.loc.pos + 2, token.loc.line, token.loc.col + 2)),
                    new IdentTerm("set-slot", Location.External)
                });
            // The same pattern for sends: "%draw" becomes SymTerm draw, located one character in,
            // followed by send.
            addParsingWord(token => token.text.StartsWith("%"), (token, parser) => new Term[]
                {
                    new SymTerm(token.text.Substring(1), new Location(token.loc.file, token.loc.pos + 1, token.loc.line, token.loc.col + 1)),
                    new IdentTerm("send", Location.External)
                });
            // Braces form a list literal: terms are parsed up to a "}" token, which is consumed,
            // and returned as a formal-less quote followed by a call to list. Reaching end of
            // input first makes parse return null, which raises ExpectedCurlyBracketException.
            addParsingWord(token => token.text == "{", (token, parser) => {
                List<Term> terms = new List<Term>();
                Term newTerm;
                while (true) {
                    if (parser.cur.text == "}") {
                        parser.next();
                        break;
                    }
                    newTerm = parser.parse();
                    if (newTerm == null)
                        throw new ExpectedCurlyBracketException(parser.cur);
                    terms.Add(newTerm);
                }
                QuoteTerm quote = new QuoteTerm(token.loc, new string[0], terms.ToArray());
                return new Term[]{quote, new IdentTerm("list", Location.External)};
            });
        }

        /// <summary>
        /// this() runs first, so the built-in parsing words exist before setScanner reads the first
        /// token.
        /// </summary>
        public Parser(Scanner scanner) : this()
        {
            setScanner(scanner);
        }

        public void setScanner(Scanner scanner)
        {
            this.scanner = scanner;
            // Primes the lookahead so cur holds the first token of the new scanner.
            next();
        }

        public void addParsingWord(Predicate<Token> parse, Func<Token, Parser, Term[]> parser)
        {
            parsingWords.Add(new ParsingWord(parse, parser));
        }

        public void addConcatParsingWord(Interpreter interpreter, Quote parse, Quote parsing)
        {
            // The predicate pushes the token, runs the parse quote through interpreter.exec and
            // Util.waitEvent with forceRunCalls supplied, then pops a bool from the interpreter
            // stack as the answer.
            addParsingWord(token =>
            {
                interpreter.push(token);
                Util.waitEvent(interpreter.exec(parse), () => interpreter.forceRunCalls());
                return interpreter.pop<bool>();
            },
            (token, parser) =>
            {
                // The parser is pushed before the token, so the token is on top when the parsing
                // quote runs. Its result must be a Quote, whose terms replace the token.
                interpreter.push(parser);
                interpreter.push(token);
                Util.waitEvent(interpreter.exec(parsing), () => interpreter.forceRunCalls());
                return interpreter.pop<Quote>().terms;
            });
        }

        [DebuggerNonUserCode]
        public void next()
        {
            cur = scanner.getToken();
        }

        [DebuggerNonUserCode]
        T next<T>(Func<Token, T> gen)
        {
            // Captures the current token before advancing so gen builds its term from the consumed
            // token.
            Token copy = cur;
            next();
            return gen(copy);
        }

        Term parse()
        {
            // Parsing words match on text alone and run before the token-class checks, so they can
            // claim a token of any class.
            foreach (ParsingWord parsingWord in parsingWords)
                if (parsingWord.parse(cur))
                {
                    Token copy = cur;
                    next();
                    return new MacroTerm(parsingWord.parser(copy, this));
                }

            // A null result at end of input tells parseAll and the brace word to stop. The
            // identifier branch below tests the exact type, so a token whose class derives from
            // IdentToken does not become an IdentTerm; it falls through to later branches or to
            // InvalidTokenException.
            if (cur is EOFToken)
                return null;
            else if (cur is IntToken)
                return next(copy => new IntTerm(((IntToken)copy).value, copy.loc));
            else if (cur is NumToken)
                return next(copy => new NumTerm(((NumToken)copy).value, copy.loc));
            else if (cur is StrToken)
                return next(copy => new StrTerm(copy.text, ((StrToken)copy).data, copy.loc));
            else if (cur is SymToken)
                return next(copy => new SymTerm(((SymToken)copy).symbol, copy.loc));
            else if (cur.GetType() == typeof(IdentToken))
                return next(copy => new IdentTerm(((IdentToken)copy).ident, copy.loc));
            else if (cur is LeftBracketToken)
                return parseQuote(cur, true);
            else if (cur is DefToken)
                return parseDef();
            else if (cur is StructToken)
                return parseStruct();
            else if (cur is ExtendStructToken)
                return parseExtendStruct();
            else if (cur is DefMethodToken)
                return parseDefMethod();
            else if (cur is ClassToken)
                return parseClass();
            else if (cur is ExtendClassToken)
                return parseExtendClass();
            else if (cur is ClassMemberToken)
                return parseClassMember();
            else
                throw new InvalidTokenException(cur);
        }

        /// <summary>
        /// Consumes the opening bracket, then formals when allowFormals is set, then the body terms
        /// and the closing bracket. Definition bodies pass false because their formals come before
        /// the name. End of input before a closing bracket throws MismatchedBracketException; every
        /// caller passes a LeftBracketToken, which the cast relies on.
        /// </summary>
        QuoteTerm parseQuote(Token bracket, bool allowFormals)
        {
            next();
            string[] formals = allowFormals ? parseFormals() : new string[0];
            List<Term> terms = new List<Term>();
            while (!(cur is RightBracketToken) && !(cur is EOFToken))
                terms.Add(parse());
            if (cur is EOFToken)
                throw new MismatchedBracketException((LeftBracketToken)bracket);
            next();
            return new QuoteTerm(bracket.loc, formals, terms.ToArray());
        }

        /// <summary>
        /// Expects the definition keyword, then optional (formals), an identifier name and a
        /// bracketed body.
        /// </summary>
        DefTerm parseDef()
        {
            Location loc = cur.loc;
            next();

            string[] formals = parseFormals();
            if (!(cur is IdentToken))
                throw new MissingNameException(cur);
            string name = ((IdentToken)cur).ident;
            next();
            if (!(cur is LeftBracketToken))
                throw new MissingBodyException(cur);
            // The body's bracket location becomes bodyLoc, separate from the keyword's location
            // loc.
            return new DefTerm(formals.ToArray(), name, loc, parseQuote(cur, false));
        }

        StructTerm parseStruct()
        {
            Location loc = cur.loc;
            next();

            if (!(cur is IdentToken))
                throw new MissingNameException(cur);

            string name = ((IdentToken)cur).ident;
            next();

            if (cur.text != "{")
                throw new ExpectedCurlyBracketException(cur);
            next();

            // Slot names must be identifiers and unique; a repeat raises DuplicateSlotException at
            // the repeated token. The loop stops on any token whose text is "}", which is then
            // consumed.
            List<string> slots = new List<string>();
            while (cur.text != "}")
            {
                if (!(cur is IdentToken))
                    throw new InvalidTokenException(cur);
                string ident = ((IdentToken)cur).ident;
                if (slots.Contains(ident))
                    throw new DuplicateSlotException(ident, cur);
                slots.Add(ident);
                next();
            }
            next();

            return new StructTerm(loc, name, slots.ToArray());
        }

        /// <summary>
        /// Same shape as parseStruct with a parent name first: keyword, parent identifier, new name
        /// identifier, then the braced slot list.
        /// </summary>
        ExtendStructTerm parseExtendStruct()
        {
            Location loc = cur.loc;
            next();

            // for super struct name, just parse identifier vs symbol (as with struct)
            if (!(cur is IdentToken))
                throw new MissingNameException(cur);

            string parentName = ((IdentToken)cur).ident;
            next();

            if (!(cur is IdentToken))
                throw new MissingNameException(cur);

            string name = ((IdentToken)cur).ident;
            next();

            if (cur.text != "{")
                throw new ExpectedCurlyBracketException(cur);
            next();

            List<string> slots = new List<string>();
            while (cur.text != "}")
            {
                if (!(cur is IdentToken))
                    throw new InvalidTokenException(cur);
                string ident = ((IdentToken)cur).ident;
                if (slots.Contains(ident))
                    throw new DuplicateSlotException(ident, cur);
                slots.Add(ident);
                next();
            }
            next();

            return new ExtendStructTerm(loc, parentName, name, slots.ToArray());
        }

        DefMethodTerm parseDefMethod()
        {
            Location loc = cur.loc;
            next();

            return parseMethod(loc, true);
        }

        ClassTerm parseClass()
        {
            Location loc = cur.loc;
            next();

            if (!(cur is IdentToken))
                throw new MissingNameException(cur);

            string name = ((IdentToken)cur).ident;
            next();

            if (cur.text != "{")
                throw new ExpectedCurlyBracketException(cur);
            next();

            // Each member is a method signature parsed without a body, so parseMethod gives a
            // DefMethodTerm with an empty def. The loop ends on a "}" token, which is consumed.
            List<DefMethodTerm> methodDefs = new List<DefMethodTerm>();
            while (cur.text != "}")
            {
                methodDefs.Add(parseMethod(cur.loc, false));
            }
            next();

            return new ClassTerm(loc, name, methodDefs.ToArray());
        }

        ExtendClassTerm parseExtendClass()
        {
            Location loc = cur.loc;
            next();

            if (!(cur is IdentToken))
                throw new MissingNameException(cur);

            string parentName = ((IdentToken)cur).ident;
            next();

            if (!(cur is IdentToken))
                throw new MissingNameException(cur);

            string name = ((IdentToken)cur).ident;
            next();

            if (cur.text != "{")
                throw new ExpectedCurlyBracketException(cur);
            next();

            List<DefMethodTerm> methodDefs = new List<DefMethodTerm>();
            while (cur.text != "}")
            {
                methodDefs.Add(parseMethod(cur.loc, false));
            }
            next();

            return new ExtendClassTerm(loc, parentName, name, methodDefs.ToArray());
        }

        /// <summary>
        /// Accepts either one member token after the class name or a braced group. Member names are
        /// taken from the raw token text, whatever the token's class.
        /// </summary>
        ClassMemberTerm parseClassMember()
        {
            Location loc = cur.loc;
            next();

            if (!(cur is IdentToken))
                throw new MissingNameException(cur);

            string name = ((IdentToken)cur).ident;
            next();

            List<string> memberNames = new List<string>();
            if (cur.text == "{")
            {
                next();
                while (cur.text != "}")
                {
                    if (cur is EOFToken)
                        throw new ExpectedCurlyBracketException(cur);
                    memberNames.Add(cur.text);
                    next();
                }
            }
            else
                memberNames.Add(cur.text);
			// Shared by both forms: consumes the closing "}" of a braced group, or the single
			// member token.
			next();

            return new ClassMemberTerm(loc, name, memberNames.ToArray());
        }

        /// <summary>
        /// Parses "(formals) {p type}... name" and then, when hasQuote is set, a "[ ... ]" body.
        /// Without a body, bodyLoc is null and def is empty.
        /// </summary>
        DefMethodTerm parseMethod(Location loc, bool hasQuote)
        {
            string[] formals = parseFormals();

            List<string> paramNames = new List<string>();
            List<string> types = new List<string>();
            while (cur.text == "{")
            {
                next();
                if (!(cur is IdentToken))
                    throw new MissingNameException(cur);
                string paramName = ((IdentToken)cur).ident;
                // The placeholder "_" may repeat; any other repeated parameter name raises
                // DuplicateParamException. paramNames and types grow together, so {x Int} {_ Str}
                // gives [x, _] and [Int, Str].
                if (paramName != "_" && paramNames.Contains(paramName))
                    throw new DuplicateParamException(paramName, cur);
                paramNames.Add(paramName);
                next();
                if (!(cur is IdentToken))
                    throw new MissingNameException(cur);
                string type = ((IdentToken)cur).ident;
                types.Add(type);
                next();
                if (cur.text != "}")
                    throw new ExpectedCurlyBracketException(cur);
                next();
            }

            if (!(cur is IdentToken))
                throw new MissingNameException(cur);
            string name = ((IdentToken)cur).ident;

            next();

            if (hasQuote)
            {
                if (!(cur is LeftBracketToken))
                    throw new MissingBodyException(cur);
                return new DefMethodTerm(formals, types.ToArray(), paramNames.ToArray(), name, loc, parseQuote(cur, false));
            }
            else
            {
                // exactly the same except for body loc (there will be none) and an empty body
                return new DefMethodTerm(formals, types.ToArray(), paramNames.ToArray(), name, null, loc);
            }
        }

        /// <summary>
        /// Formals are optional: without a "(" token the result is empty and nothing is consumed.
        /// Inside the parentheses only unique identifiers are allowed, and the closing ")" is
        /// consumed.
        /// </summary>
        string[] parseFormals()
        {
            List<string> formals = new List<string>();
            if (cur is LeftParenToken)
            {
                next();
                while (!(cur is RightParenToken))
                {
                    if (cur is IdentToken)
                    {
                        string formalName = ((IdentToken)cur).ident;
                        if (formals.Contains(formalName))
                            throw new DuplicateFormalException(formalName, cur);
                        formals.Add(formalName);
                    }
                    else
                        throw new InvalidTokenException(cur);
                    next();
                }
                next();
            }
            return formals.ToArray();
        }

        /// <summary>
        /// Each top-level term is expanded as soon as it is parsed.
        /// </summary>
        public Term[] parseAll()
        {
            List<Term> terms = new List<Term>();
            while (true)
            {
                Term term = parse();
                if (term == null) break;
                expandMacros(terms, term);
            }
            return terms.ToArray();
        }

        /// <summary>
        /// Appends term to words with macros spliced in. A MacroTerm contributes its terms
        /// recursively, while quotes and both definition kinds are rebuilt with expanded bodies and
        /// their other fields copied. Any other term is appended unchanged, including class terms,
        /// whose protocol methods come from parseMethod without bodies. Example: "a&gt;&gt;" inside
        /// a quote expands to SymTerm a and get-slot within the rebuilt quote.
        /// </summary>
        void expandMacros(List<Term> words, Term term)
        {
            if (term is MacroTerm)
                foreach (Term t in ((MacroTerm)term).terms)
                    expandMacros(words, t);
            else if (term is QuoteTerm)
            {
                QuoteTerm quote = (QuoteTerm)term;
                List<Term> terms = new List<Term>();
                foreach (Term t in quote.terms)
                    expandMacros(terms, t);
                words.Add(new QuoteTerm(quote.loc, quote.formals, terms.ToArray()));
            }
            else if (term is DefTerm)
            {
                DefTerm def = (DefTerm)term;
                List<Term> terms = new List<Term>();
                foreach (Term t in def.def)
                    expandMacros(terms, t);
                words.Add(new DefTerm(def.formals, def.name, def.bodyLoc, def.loc, terms.ToArray()));
            }
            else if (term is DefMethodTerm)
            {
                DefMethodTerm def = (DefMethodTerm)term;
                List<Term> terms = new List<Term>();
                foreach (Term t in def.def)
                    expandMacros(terms, t);
                words.Add(new DefMethodTerm(def.formals, def.types, def.paramNames, def.name, def.bodyLoc, def.loc, terms.ToArray()));
            }
            else
                words.Add(term);
        }
    }
}
