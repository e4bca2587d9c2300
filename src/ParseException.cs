/*
 * Exceptions thrown during parsing. Each one holds the token it concerns. The base constructor
 * puts that token's location in place of the {loc} placeholder, so each subclass supplies only its
 * message text and any extra field.
 */
using System;

namespace Concat {
    class ParseException : Exception {
        public Token token;

        /// <summary>
        /// Every {loc} in the message is replaced, and a message without one is kept as it is.
        /// </summary>
        public ParseException (string message, Token token) : base(message.Replace("{loc}", token.loc.ToString())) {
            this.token = token;
        }
    }

    class InvalidTokenException : ParseException {
        public InvalidTokenException (Token token) : base("Invalid token at {loc}.", token) {
        }
    }
    
    class MismatchedBracketException : ParseException {
        /// <summary>
        /// The unmatched opening bracket, which is also stored in the base class's token field.
        /// </summary>
        public LeftBracketToken bracket;

        public MismatchedBracketException (LeftBracketToken bracket) : base("Mismatched bracket starting at {loc}.", bracket) {
            this.bracket = bracket;
        }
    }

    class MissingNameException : ParseException {
        public MissingNameException (Token token) : base("Missing name in definition at {loc}.", token) {
        }
    }
    
    class MissingBodyException : ParseException {
        public MissingBodyException (Token token) : base("Missing body in word definition at {loc}.", token) {
        }
    }

    class DuplicateFormalException : ParseException {
        public string formal;

        /// <summary>
        /// The repeated name appears in the message and is also kept in formal.
        /// </summary>
        public DuplicateFormalException (string formal, Token token) : base("Duplicate formal parameter '" + formal + "' at {loc}.", token) {
            this.formal = formal;
        }
    }

    class DuplicateSlotException : ParseException {
        public string slot;

        /// <summary>
        /// The repeated slot name is kept in slot as well as in the message.
        /// </summary>
        public DuplicateSlotException (string slot, Token token) : base("Duplicate slot name '" + slot + "' at {loc}.", token) {
            this.slot = slot;
        }
    }

    class DuplicateParamException : ParseException {
        public string param;

        public DuplicateParamException (string param, Token token) : base("Duplicate paremeter name '" + param + "' at {loc}.", token) {
            this.param = param;
        }
    }

    class ExpectedCurlyBracketException : ParseException {
        public ExpectedCurlyBracketException (Token token) : base("Expected curly bracket at {loc}.", token) {
        }
    }
}
