/*
 * Turns a character stream into tokens one at a time. It keeps one character of lookahead in cur
 * and that character's location in curloc, and next advances both. getToken skips whitespace and
 * comments, then chooses a reader from the first character for brackets, numbers, strings, symbols
 * or generic words. Generic words that spell a keyword come back as keyword tokens. At end of
 * input eof is set and cur is '\0'.
 */
using System.IO;
using System.Diagnostics;

namespace Concat {
    [DebuggerNonUserCode]
    class Scanner {
        string file;
        TextReader reader;
        int pos;
        int line;
        int col;
        Location curloc;
        char cur;
        bool eof;

        /// <summary>
        /// The first character is read at once so that cur is valid before the first getToken. The
        /// line parameter sets the starting line number.
        /// </summary>
        public Scanner (string file, TextReader reader, int line = 0) {
            this.file = file;
            this.reader = reader;
            this.pos = this.col = 0;
            this.line = line;
            this.eof = false;
            this.curloc = new Location(file, pos, line, col);

            int tmp = reader.Read();
            if (tmp < 0) {
                eof = true;
                cur = '\0';
            } else {
                cur = (char) tmp;
            }
        }

        [DebuggerNonUserCode]
        void next () {
            // At end of input the position is not advanced. Otherwise the position moves based on
            // the character being left, so leaving a newline moves to the next line.
            int c = reader.Read();

            if (c < 0) {
                eof = true;
                cur = '\0';
            } else {
                updatePosition(cur);
                cur = (char) c;
            }
        }

        [DebuggerNonUserCode]
        void updatePosition (char prev) {
            pos ++;
            // For example, in "a\nb", moving from '\n' to 'b' adds one to line and sets col to 0.
            if (prev == '\n') {
                line += 1;
                col = 0;
            } else {
                col += 1;
            }
            curloc = new Location(file, pos, line, col);
        }

        [DebuggerNonUserCode]
        bool whitespace (char c) {
            return c == ' ' || c == '\t' || c == '\n' || c == '\r';
        }

        [DebuggerNonUserCode]
        bool numeric (char c) {
            return '0' <= c && c <= '9';
        }

        [DebuggerNonUserCode]
        bool alpha (char c) {
            return ('a' <= c && c <= 'z') || ('A' <= c && c <= 'Z');
        }

        [DebuggerNonUserCode]
        bool alphanum (char c) {
            return alpha(c) || numeric(c);
        }

        [DebuggerNonUserCode]
        bool identStart (char c) {
            return c == '_' || alpha(c);
        }	

        [DebuggerNonUserCode]
        bool genericEnd (char c) {
            // '~' is not a terminator here; parseGeneric checks for it separately.
            return eof || c == '[' || c == ']' || c == '(' || c == ')' || c == '"' || whitespace(c);
        }

        void skipComment () {
            // Consumes everything up to and including the newline, or up to end of input.
            while (!eof && cur != '\n')
                next();

            next();
        }

        void skipBlockComment () {
            char prev1 = '\0', prev2 = '\0';
            // prev1 is the older of the last two characters consumed, so the loop stops right
            // after the closing "~]". A block comment with no "~]" runs to end of input without an
            // error.
            while (!eof && (prev1 != '~' || prev2 != ']')) {
                prev1 = prev2;
                prev2 = cur;
                next();
            }
        }

        public Token getToken () {
            while (!eof && whitespace(cur)) {
                next();
            }

            // The location is taken after whitespace and before the token is consumed, so it marks
            // the token's first character.
            Location l = curloc;

            if (eof)
                return new EOFToken(l);

            switch (cur) {
                case '[':
                next();
                return new LeftBracketToken(l);

                case ']':
                next();
                return new RightBracketToken(l);

                case '(':
                next();
                return new LeftParenToken(l);

                case ')':
                next();
                return new RightParenToken(l);

                case '~':
                next();
                // "~[" opens a block comment and any other character after '~' starts a line
                // comment. Either way scanning goes on with the next token.
                if (cur == '[') {
                    next();
                    skipBlockComment();
                    return getToken();
                } else {
                    skipComment();
                    return getToken();
                }

                default:
                if (numeric(cur))
                    return parseNumeric(l);
                else if (cur == '"')
                    return parseQuote(l);
                else if (cur == ':')
                    return parseSymbol(l);
                else
                    return parseGeneric(l);
            }
        }

        /// <summary>
        /// Reads digits, then an optional '.' followed by digits. "42" gives an IntToken, while
        /// "3.14" and "12." give NumTokens. A leading '-' is not numeric, so "-5" is read by
        /// parseGeneric.
        /// </summary>
        Token parseNumeric (Location loc) {
            string num = "" + cur;
            next();

            while (numeric(cur)) {
                num += cur;
                next();
            }

            if (cur == '.') {
                num += cur;
                next();
                while (numeric(cur)) {
                    num += cur;
                    next();
                }

                return new NumToken(num, loc);
            } else {
                return new IntToken(num, loc);
            }
        }

        /// <summary>
        /// str keeps the source spelling, including quotes and backslashes, while data gets the
        /// decoded characters. \t, \n, \r and \0 are translated, and any other escaped character
        /// stands for itself, so \" adds a quote to data.
        /// </summary>
        StrToken parseQuote (Location loc) {
            string str = "" + cur;
            string data = "";

            next();
            while (!eof && cur != '"') {
                if (cur == '\\') {
                    str += cur;
                    next();
                    str += cur;
                    
                    switch (cur) {
                        case 't': 
                        data += '\t';
                        break;
                        
                        case 'n':
                        data += '\n';
                        break;

                        case 'r':
                        data += '\r';
                        break;

                        case '0':
                        data += '\0';
                        break;

                        default:
                        data += cur;
                        break;
                    }
                } else {
                    str += cur;
                    data += cur;
                }
                next();
            }

            if (eof) {
                // The exception gets both the location of the opening quote and where input ran
                // out.
                throw new UndelimitedStringException(loc, curloc);
            }

            str += cur;
            next();

            return new StrToken(str, data, loc);
        }

        SymToken parseSymbol (Location loc) {
            next();
            // The ':' is skipped first, so the name is read from the next character and its
            // location.
            string ident = parseGeneric(curloc).ident;
            
            return new SymToken(":" + ident, ident, loc);
        }

        IdentToken parseGeneric (Location loc) {
            // The first character is taken whatever it is, so any character that reaches here
            // starts a word, such as "+" or "-5".
            string gen = "" + cur;

            next();
            while (cur != '~' && !genericEnd(cur)) {
                gen += cur;
                next();
            }

            // A '~' ends the word and the rest of the line is skipped as a comment, even when '['
            // follows.
            if (cur == '~') {
                skipComment();
            }

            if (gen == "def") {
                return new DefToken(loc);
            } else if (gen == "struct") {
                return new StructToken(loc);
            } else if (gen == "extend-struct") {
                return new ExtendStructToken(loc);
            } else if (gen == "method") {
                return new DefMethodToken(loc);
            } else if (gen == "class") {
                return new ClassToken(loc);
            } else if(gen == "extend-class") {
                return new ExtendClassToken(loc);
            } else if(gen == "class-member") {
                return new ClassMemberToken(loc);
            } else {
                return new IdentToken(gen, gen, loc);
            }
        }
    }
}
