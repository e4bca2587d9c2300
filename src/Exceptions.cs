/*
 * Runtime error types for the interpreter, all derived from RuntimeException, which fills the
 * "{loc}" placeholder in each message with the current call-stack location when the exception is
 * built. Subclasses compose their message from the failing word, term, types or stack effect and
 * keep those values in public fields for handlers.
 */
using System;

namespace Concat
{
    class RuntimeException: Exception
    {
        public CallStack stack;

        /// <summary>
        /// The substitution happens once, in the base call, so the message holds the location
        /// getLoc reported when the exception was constructed; later changes to the stack do not
        /// alter the string.
        /// </summary>
        public RuntimeException(string message, CallStack stack)
            : base(message.Replace("{loc}", stack.getLoc().ToString()))
        {
            this.stack = stack;
        }
    }

    class UndefinedWordException: RuntimeException
    {
        public IdentTerm term;

        public UndefinedWordException(IdentTerm term, CallStack stack)
            : base("Word '" + term.ident + "' is not defined at {loc}.", stack)
        {
            this.term = term;
        }
    }

    class StackUnderflowException : RuntimeException
    {
        public IdentTerm term;

        public StackUnderflowException(IdentTerm term, CallStack stack)
            : base("Not enough values on stack to call word at {loc}.", stack)
        {
            this.term = term;
        }
    }

    class RecursionException : RuntimeException
    {
        public RecursionException(CallStack stack)
            : base("Call stack has overflowed due to recursion at {loc}.", stack) { }
    }

    class InvalidStackEffectException: RuntimeException
    {
        /// <summary>
        /// Type names are joined with a bare comma, e.g. Int32 and String give "expected
        /// Int32,String.".
        /// </summary>
        public InvalidStackEffectException(Type[] production, CallStack stack)
            : base("Invalid stack effect at {loc}; expected " +
                   Util.concat(Util.interleave(Util.map<Type, string>(production, type => type.Name), ",")) +
                   ".", stack) { }

        public InvalidStackEffectException(int consumption, CallStack stack)
            : base("Invalid stack effect at {loc}; expected consumption of " + consumption +
                   " items.", stack) { }
    }

    class InvalidArgTypesException : RuntimeException
    {
        public string word;
        public Type[] types;

        /// <summary>
        /// Unlike the stack-effect message, names pass through Util.prettify and are separated by a
        /// comma and a space.
        /// </summary>
        public InvalidArgTypesException(string word, Type[] types, CallStack stack)
            : base("Invalid argument types " +
                   Util.concat(Util.interleave(Util.map<Type, string>(types, type => Util.prettify(type)), ", ")) +
                   " for word '" + word + "' at {loc}.", stack)
        {
            this.word = word;
            this.types = types;
        }
    }

    class InvalidMethodArgException : RuntimeException
    {
        public string word;
        public object obj;

        public InvalidMethodArgException(string word, object obj, CallStack stack)
            : base("Invalid argument type " + Util.prettify(obj.GetType()) +
                   " for multimethod '" + word + "' at {loc}.", stack)
        {
            this.word = word;
            this.obj = obj;
        }
    }
}
