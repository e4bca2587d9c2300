/*
 * Runs Concat programs by executing parsed terms against one shared data stack and a call stack of
 * frames, with words, types and multimethods kept in name-keyed dictionaries. exec(Term) puts
 * literals on the data stack, resolves identifiers to frame arguments, words or multimethods, and
 * stores definitions in the tables. User words and quotes get a frame pushed by call, and runCalls
 * then executes frames term by term. The newCall flag makes the loop leave the current frame as
 * soon as a nested frame is pushed, so the new top frame runs first and the old one resumes at its
 * saved index. A DataException unwinds frames until one with a handler quote is found.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

namespace Concat {
    class Interpreter {
        /// <summary>
        /// Builtins and user definitions share this table, so a later definition with the same name
        /// replaces the earlier one.
        /// </summary>
        Dictionary<string, Word> vocab;
        Dictionary<string, ConcatType> types;
        Dictionary<string, MultiMethod> multimethods;
        /// <summary>
        /// All frames share this stack; words take their arguments from it and leave their results
        /// on it.
        /// </summary>
        Stack<Object> data;
        CallStack calls;

        /// <summary>
        /// call throws RecursionException once the call stack is deeper than this.
        /// </summary>
        int overflowLevel;
        public int StackOverflowLevel { get => overflowLevel; set => overflowLevel = value; }

        /// <summary>
        /// call sets this whenever it pushes a frame. runCalls checks it after each term, stops
        /// running the old frame so the new top frame runs next, and then clears it.
        /// </summary>
        bool newCall = false;

        public Interpreter (int stackOverflowLevel) {
            vocab = new Dictionary<string, Word>();
            types = new Dictionary<string, ConcatType>();
            multimethods = new Dictionary<string, MultiMethod>();
            data = new Stack<Object>();
            calls = new CallStack();
            StackOverflowLevel = stackOverflowLevel;
        }

        public void define (DefTerm def) {
            // User-defined words start with an empty set of ignored dynamic words.
            vocab[def.name] = new Word(def.bodyLoc, def.formals, def.def, new HashSet<string>());    
        }

        public void define (string name, BuiltinWord word) {
            vocab[name] = word;
        }

        public void define (string name, string[] formals, BuiltinFunc func) {
            vocab[name] = new BuiltinWord(formals, func);
        }

        public void define (Tuple<string, BuiltinWord> builtin) {
            define(builtin.Item1, builtin.Item2);
        }

        /// <summary>
        /// Registers each builtin that BuiltinCreator.getDefs produces for host.
        /// </summary>
        public void defineAll (object host) {
            foreach (Tuple<string, BuiltinWord> builtin in BuiltinCreator.getDefs(this, host)) {
                define(builtin);
            }
        }

        /// <summary>
        /// Besides storing the type, this generates words named from it. For a struct type named
        /// point these are the constructor &lt;point&gt;, the predicate is-point? and the cast
        /// |point|. Class types get only the predicate and the cast.
        /// </summary>
        public void defineType (ConcatType type) {
            types[type.name] = type;
            
            if (type is StructType) {
                define("<" + type.name + ">", new string[0], args => {
                    StructObject obj = ((StructType) type).new_obj();
                    return new Object[] { obj };
                });
            }

            define("is-" + type.name + "?", new string[] { "obj" }, args => {
                // Values that are not struct objects answer false. Otherwise the answer comes from
                // covers, so a class type also answers true for its member structs.
                return new Object[] { args[0] is StructObject ? type.covers(((StructObject) args[0]).type) : false };
            });

            define("|" + type.name + "|", new string[] { "obj" }, args => {
                // The cast only sets effectiveType on a struct object. It hands its argument back
                // unchanged, so any value, struct or not, stays on the stack.
                if (args[0] is StructObject) {
                    ((StructObject) args[0]).effectiveType = type;
                }
                return args;
            });
        }

        public void defineStructType (string name, string[] slots) {
            defineType(new StructType(name, slots, new StructType[0]));
        }

        public void extendStructType (string name, string parent, string[] slots) {
            // The parent is looked up in types and cast, so an unknown name throws
            // KeyNotFoundException and a name that is not a struct type throws
            // InvalidCastException.
            StructType t = new StructType((StructType) types[parent], name, slots, new StructType[0]);
            
            defineType(t);
        }

        public void defineClassType (string name, DefMethodTerm[] methodTerms) {
            ClassType t = new ClassType(name, null);
            types[name] = t;

            t.protocol = methodTerms.map(term => getMethod(term)).ToArray();

            // defineType stores t again under the same name and adds only the predicate and cast
            // words, because t is not a StructType.
            defineType(t);
        }

        public void defineExtendClassType (string name, string parent, DefMethodTerm[] methodTerms) {
            // As in defineClassType, the type is registered before its protocol is built, so its
            // methods can name this class.
            ClassType t = new ClassType(name, (ClassType) types[parent], null);
            types[name] = t;

            t.protocol = methodTerms.map(term => getMethod(term)).ToArray();

            defineType(t);
        }

        public void includeClassMember (string className, string memberName) {
            ClassType c = (ClassType) types[className];
            StructType s = (StructType) types[memberName];

            // The struct joins the class only if every protocol method, with this class swapped
            // for the struct, has a defined method with identical types in some multimethod.
            if (c.followsProtocol(s, multimethods.Values.ToArray())) {
                c.addMember(s);
            } else {
                throw new Exception("Struct '" + memberName + "' does not implement all of class protocol '" + className + "'.");
            }
        }

        Method getMethod (DefMethodTerm dmt) {
            // Each type name in the signature is resolved through types, so a name not yet defined
            // throws KeyNotFoundException.
            return new Method(dmt.types.map(type => types[type]).ToArray(), dmt.formals, dmt.paramNames, dmt.name, dmt.bodyLoc, dmt.def);
        }

        public void defMethod (DefMethodTerm dmt) {
            MultiMethod multimethod;
            // Methods that share a name collect in one MultiMethod, which is created by the first
            // definition.
            if (multimethods.ContainsKey(dmt.name)) {
                multimethod = multimethods[dmt.name];
            } else {
                multimethod = new MultiMethod(dmt.name);
                multimethods[dmt.name] = multimethod;
            }

            multimethod.addMethod(getMethod(dmt));
        }

        [DebuggerNonUserCode]
        public void push (Object obj) {
            data.Push(obj);
        }

        [DebuggerNonUserCode]
        public Object pop () {
            return data.Pop();
        }

        [DebuggerNonUserCode]
        public T pop<T> () {
            // The value is already off the stack when the type check fails, so a mismatch still
            // consumes it.
            Object obj = data.Pop();
            if (obj is T) {
                return (T) obj;
            } else {
                throw new InvalidCastException("Popped value was of type '" + obj.GetType().ToString() + "'.");
            }
        }

        [DebuggerNonUserCode]
        public int stackSize () {
            return data.Count;
        }

        [DebuggerNonUserCode]
        public void clearCallStack () {
            calls = new CallStack();
        }

        [DebuggerNonUserCode]
        public void clearDataStack () {
            data = new Stack<Object>();
        }

        [DebuggerNonUserCode]
        public Object[] ensureStack (Type[] types, Action action) {
            int start = data.Count;
            action();
            if (data.Count != start + types.Length) {
                throw new InvalidStackEffectException(types, calls);
            }

            Object[] popped = new Object[types.Length];
            for (int i = 0; i < popped.Length; i ++) {
                popped[i] = data.Pop();
                // A mismatch found partway leaves the values checked before it already popped.
                if (popped[i].GetType() != types[i]) {
                    throw new InvalidStackEffectException(types, calls);
                }
            }

            return popped;
        }

        [DebuggerNonUserCode]
        public void ensureStack (int consumption, Action action) {
            int start = data.Count;
            action();
            if (data.Count != start - consumption) {
                throw new InvalidStackEffectException(consumption, calls);
            }
        }

        [DebuggerNonUserCode]
        public void execTopLevel (Term term) {
            // Records the term's location as the current program location before it runs, so
            // errors raised by the term can report it.
            calls.setProgLoc(term.loc);
            exec(term);
        }

        [DebuggerNonUserCode]
        public void execProg (params Term[] terms) {
            terms.each(execTopLevel);
        }

        public void execFile (string file) {
            using (StreamReader reader = new StreamReader(File.OpenRead(file))) {
                Scanner scanner = new Scanner(file, reader);
                Parser parser = new Parser(scanner);
                // The whole file is parsed before any term runs, so a parse error stops the file
                // before any of it executes.
                Term[] terms = parser.parseAll();

                foreach (Term term in terms) {
                    execTopLevel(term);
                }
            }
        }

        [DebuggerNonUserCode]
        public CallFrame exec (Quote quote, bool canRunImmediately = false, bool frameStopsExecution = true, Quote handler = null) {
            quote.setFormals(data);
            CallFrame cf = call("*quote", quote.terms, quote.closure, quote.ignoredDynamicWords, handler, canRunImmediately);
            cf.stopExecution = frameStopsExecution;
            return cf;
        }

        [DebuggerNonUserCode]
        public CallStack getCallStack () {
            return calls;
        }

        public void setDynamicWord (string name, Word word) {
            calls.setDynamicWord(name, word);
        }

        [DebuggerNonUserCode]
        public void exec (Term term) {
            if (term is LiteralTerm) {
                handleLiteral((LiteralTerm) term);
            } else if (term is IdentTerm) {
                handleIdent((IdentTerm) term);
            } else if (term is DefTerm) {
                // Definition terms change only the tables and leave the data stack as it was.
                define((DefTerm) term);
            } else if (term is StructTerm) {
                defineStructType(((StructTerm) term).name, ((StructTerm) term).slots);
            } else if (term is ExtendStructTerm) {
                extendStructType(((ExtendStructTerm) term).name, ((ExtendStructTerm) term).parent, ((ExtendStructTerm) term).slots);
            } else if(term is ClassTerm) {
                defineClassType(((ClassTerm) term).name, ((ClassTerm) term).protocol);
            } else if(term is ExtendClassTerm) {
                defineExtendClassType(((ExtendClassTerm) term).name, ((ExtendClassTerm) term).parent, ((ExtendClassTerm) term).protocol);
            } else if(term is ClassMemberTerm) {
                // Members are checked one at a time, so a failure stops at that member and leaves
                // the members before it already added.
                foreach (string memberName in ((ClassMemberTerm) term).memberNames) {
                    includeClassMember(((ClassMemberTerm) term).className, memberName);
                }
            } else if(term is DefMethodTerm) {
                defMethod((DefMethodTerm) term);
            } else {
                throw new Exception("Forgot a case in Interpreter.exec(Term)...");
            }
        }

        [DebuggerNonUserCode]
        void handleLiteral (LiteralTerm term) {
            if(term is IntTerm) {
                data.Push(((IntTerm) term).value);
            } else if(term is NumTerm) {
                data.Push(((NumTerm) term).value);
            } else if(term is StrTerm) {
                data.Push(((StrTerm) term).data);
            } else if(term is SymTerm) {
                data.Push(new Symbol(((SymTerm) term).symbol));
            } else if(term is QuoteTerm) {
                // Captures those arguments of the current frame that the quote's terms refer to.
                data.Push(new Quote(term.loc, calls, ((QuoteTerm) term).formals, ((QuoteTerm) term).terms));
            } else if(term is ObjTerm) {
                data.Push(((ObjTerm) term).obj);
            } else {
                throw new Exception("Forgot a case type in Interpreter.handleLiteral(LiteralTerm)...");
            }
        }

        void handleIdent (IdentTerm term) {
            string ident = term.ident;

            // Names resolve in this order: arguments of the current frame, then dynamic words,
            // then the vocabulary, then multimethods.
            if (calls.hasarg(ident)) {
                data.Push(calls.getarg(ident));
                
            } else if (vocab.ContainsKey(ident) || calls.hasDynamicWord(ident)) {
                // A dynamic word of the same name takes precedence over the vocabulary entry.
                Word word = calls.hasDynamicWord(ident) ? calls.getDynamicWord(ident) : vocab[ident];

                // Underflow is checked before popping, so the stack is left unchanged when the
                // error is thrown.
                if (data.Count < word.formals.Length) {
                    throw new StackUnderflowException(term, calls);
                }

                Object[] args = new Object[word.formals.Length];

                // Values are popped in reverse, so args[0] is the deepest one. For example, with
                // formals (a b) and a stack ending 1 2, a is 1 and b is 2.
                for (int i = 0; i < args.Length; i ++) {
                    args[args.Length - i - 1] = data.Pop();
                }

                if (word is BuiltinWord) {
                    // A builtin runs at once, and its results are pushed in array order, so the
                    // last element ends up on top.
                    Object[] evals = ((BuiltinWord) word).func(args);
                    foreach (Object eval in evals) {
                        data.Push(eval);
                    }
                } else {
                    Dictionary<string, Object> closure = new Dictionary<string, object>();
                    for (int i = 0; i < args.Length; i ++) {
                        closure.Add(word.formals[i], args[i]);
                    }

                    // If a runCalls loop is already active, call only pushes the frame, and
                    // newCall makes that loop switch to it. Otherwise call starts the loop itself.
                    call(ident, word.terms, closure, word.ignoredDynamicWords);
                }

            } else if (multimethods.ContainsKey(ident)) {
                handleMultimethodCall(term, multimethods[ident]);
            } else {
                throw new UndefinedWordException(term, calls);
            }
        }

        void handleMultimethodCall (IdentTerm term, MultiMethod multi) {
            if (data.Count == 0)
                throw new StackUnderflowException(term, calls);

            // The top value selects the method. It is either one struct or a List<Object> of
            // structs for dispatch on several values. Anything else that is not a struct throws
            // InvalidMethodArgException.
            Object stackTop = data.Pop();
            List<Object> l = stackTop is List<Object> ? (List<Object>) stackTop : new List<Object> { stackTop };

            List<StructObject> strvals = new List<StructObject>();

            foreach (Object obj in l) {
                if (obj is StructObject) {
                    strvals.Add((StructObject) obj);
                } else {
                    throw new InvalidMethodArgException(term.ident, obj, calls);
                }
            }
            
            Method appropriate = multi.getMethod(calls, strvals.map(strobj => strobj.getType()).ToArray());
            
            //call appropriate method!
            if (data.Count < appropriate.formals.Length) {
                throw new StackUnderflowException(term, calls);
            }

            // After dispatch, the method's formals are popped from beneath the dispatch value,
            // with args[0] as the deepest.
            Object[] args = new Object[appropriate.formals.Length];

            for (int i = 0; i < args.Length; i ++) {
                args[args.Length - i - 1] = data.Pop();
            }

            Dictionary<string, Object> closure = new Dictionary<string, object>();
            for (int i = 0; i < args.Length; i ++) {
                closure.Add(appropriate.formals[i], args[i]);
            }

            // Named dispatch values are bound in the closure, and unnamed ones are pushed back in
            // list order. For example, paramNames {"a", null} with dispatch values [p q] binds a
            // to p and leaves q on the stack for the body.
            for (int i = 0; i < appropriate.paramNames.Length; i ++) {
                if (appropriate.paramNames[i] != null) {
                    closure.Add(appropriate.paramNames[i], strvals[i]);
                } else {
                    data.Push(strvals[i]);
                }
            }

            // Method bodies ignore no dynamic words.
            call(term.ident, appropriate.def, closure, new HashSet<string>());
        }

        [DebuggerNonUserCode]
        CallFrame call (string name, Term[] terms, Dictionary<string, Object> args, HashSet<string> ignoredDynamicWords, Quote handler = null, bool canRunCalls = true) {
            newCall = true;
            CallFrame frame = new CallFrame(name, terms, ignoredDynamicWords, handler);
            foreach (KeyValuePair<string, Object> bind in args) {
                frame.setarg(bind.Key, bind.Value);
            }
            calls.call(frame);
            if (calls.depth() > StackOverflowLevel) {
                throw new RecursionException(calls);
            }
            if (canRunCalls) {
                runCalls();
            }
            
            return frame;
        }

        [DebuggerNonUserCode]
        public void forceRunCalls () {
            // Clears the re-entrancy guard so a frame queued from inside a running builtin can
            // execute now, then gives the guard back the value it found.
            bool wasRunning = alreadyRunning;
            alreadyRunning = false;
            runCalls();
            alreadyRunning = wasRunning;
        }

        /// <summary>
        /// The re-entrancy guard. While one runCalls loop is active, nested calls from call()
        /// return at once and leave their frames to that loop.
        /// </summary>
        bool alreadyRunning = false;
        public void runCalls() {
            if (alreadyRunning)
                return;

            alreadyRunning = true;

            try {
                // Each pass runs the top frame from its saved index, so a frame left for a nested
                // call carries on where it stopped.
                while (calls.hasFrames()) {
                    CallFrame frame = calls.top();
                    int startCallStackDepth = calls.depth();
                    while (frame.index < frame.terms.Length && !newCall) {
                        try {
                            exec(frame.terms[frame.index]);
                        } finally {
                            // The index advances even when a term throws, so a frame resumed after
                            // a handler does not run the failing term again.
                            frame.index ++;
                        }
                    }

                    if (!newCall) {
                        // The pop is skipped when terms in this frame have already brought the
                        // depth below where it began, so no frame below is popped in its place.
                        if (calls.depth() >= startCallStackDepth) {
                            calls.ret();
                        }

                        // This ends only the current runCalls invocation, handing control back to
                        // whoever queued the frame through exec(Quote).
                        if (frame.stopExecution) {
                            break;
                        }
                    } else {
                        newCall = false;
                    }
                }
            } catch (DataException e) {
                // Frames without a handler are discarded. If none has one, the exception is thrown
                // again with the call stack emptied.
                while (calls.hasFrames() && calls.top().handler == null) {
                    calls.ret();
                }

                if (!calls.hasFrames()) {
                    throw e;
                }

                CallFrame cf = calls.top();

                if (cf.handler != null) {
                    // The handler receives the thrown value on the data stack. Its frame is
                    // pushed without running and stops its own loop; cf holds no handler while it
                    // runs, so a raise inside it goes to the next handler out. Then cf gets its
                    // handler back and goes on with the frames below it.
                    data.Push(e.data);
                    Quote handler = cf.handler;
                    cf.handler = null;
                    exec(handler);
                    // This invocation still holds the guard, so it has to be cleared for the
                    // nested runCalls to run the handler frame.
                    alreadyRunning = false;
                    runCalls();
                    cf.handler = handler;
                    runCalls();
                }
            } finally {
                // The guard is released on every exit, including when the exception is thrown
                // again.
                alreadyRunning = false;
            }
        }
    }
}
