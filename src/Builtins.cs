/*
 * Holds the built-in words of the Concat interpreter as plain C# methods. Each method takes its
 * operands as arguments and returns its result. BuiltinRename gives a word a spelling that is not
 * a valid C# identifier, and BuiltinMultiReturn marks methods whose returned array holds several
 * results. Control words such as apply, if, for-each, list and handle go back into the shared
 * Interpreter to run quotes. The setParser method must be called before macro is used, because
 * macro reads the parser field. The reflection words (send, get-prop and the others) reach into
 * ordinary .NET objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Concat
{
    class Builtins
    {
        Interpreter interpreter;
        Parser parser;

        public Builtins(Interpreter interpreter)
        {
            this.interpreter = interpreter;
        }

        public void setParser(Parser parser)
        {
            this.parser = parser;
        }

        /// <summary>
        /// Registers a parsing word written in Concat, using the parser given to setParser, so it
        /// fails with a null reference if setParser has not been called.
        /// </summary>
        public void macro(Quote parse, Quote parser)
        {
            this.parser.addConcatParsingWord(interpreter, parse, parser);
        }

        public void require(string file)
        {
            // The ".cct" extension is always appended, so the argument is a file name without its
            // extension.
            interpreter.execFile(file + ".cct");
        }

        public void print(object obj)
        {
            Console.Write(obj);
        }

        [BuiltinRename("print-file")]
        public void print_file(string text, string file)
        {
            File.AppendAllText(file, text);
        }

        public string read()
        {
            return Console.ReadLine();
        }

        [BuiltinRename("+")]
        public dynamic _plus_(dynamic left, dynamic right)
        {
            return left + right;
        }

        [BuiltinRename("-")]
        public dynamic _minus_(dynamic left, dynamic right)
        {
            return left - right;
        }

        [BuiltinRename("*")]
        public dynamic _times_(dynamic left, dynamic right)
        {
            return left * right;
        }

        [BuiltinRename("/")]
        public dynamic _div_(dynamic left, dynamic right)
        {
            return left / right;
        }

        [BuiltinRename(">")]
        public bool _greater_(dynamic left, dynamic right)
        {
            return left > right;
        }

        [BuiltinRename(">=")]
        public bool _greater_eq_(dynamic left, dynamic right)
        {
            return left >= right;
        }

        [BuiltinRename("<")]
        public bool _less_(dynamic left, dynamic right)
        {
            return left < right;
        }

        [BuiltinRename("<=")]
        public bool _less_eq_(dynamic left, dynamic right)
        {
            return left <= right;
        }

        public bool eq(dynamic left, dynamic right)
        {
            // A dynamic comparison the runtime binder rejects, such as between two unrelated
            // types, throws; here that counts as unequal rather than an error.
            try
            {
                return left == right;
            }
            catch { return false; }
        }

        /// <summary>
        /// As with eq, a comparison the binder rejects counts as unequal, so it yields true.
        /// </summary>
        public bool neq(dynamic left, dynamic right)
        {
            try
            {
                return left != right;
            }
            catch { return true; }
        }

        [BuiltinRename("nil?")]
        public bool is_null(object obj)
        {
            return obj == null;
        }

        public bool not(bool b)
        {
            return !b;
        }

        public void apply(Quote quote)
        {
            interpreter.exec(quote, true, false);
        }

        [BuiltinRename("let!")]
        public void let_bang(Quote quote, Symbol name)
        {
            // Binds the quote's formals and terms as a word on the current call frame, so the
            // definition is seen only through that frame's dynamic-word lookup.
            interpreter.setDynamicWord(name.sym, new Word(quote.loc, quote.formals, quote.terms, new HashSet<string>() { name.sym }));
        }

        [BuiltinRename("if")]
        public void _if_(bool cond, Quote _true, Quote _false)
        {
            apply(cond ? _true : _false);
        }

        [BuiltinRename("for-each")]
        public void for_each(IEnumerable<object> items, Quote body)
        {
            // For each item, the item is pushed, the body is started, and Util.waitEvent keeps
            // forcing pending calls until that body's frame finishes, so each iteration completes
            // before the next item is pushed.
            foreach (object item in items)
            {
                interpreter.push(item);
                CallFrame frame = interpreter.exec(body, false, true);
                Util.waitEvent(frame, () => interpreter.forceRunCalls());
            }
        }

        public Quote quote(object obj)
        {
            var callStack = interpreter.getCallStack();
            // Wraps one value in a quote with no formals and a single ObjTerm, both tagged with
            // the current location.
            return new Quote(callStack.getLoc(), callStack, new string[] { }, new Term[] { new ObjTerm(obj, callStack.getLoc()) });
        }

        public Quote compose(Quote a, Quote b)
        {
            var terms = new List<Term>(a.terms);

            // If b has formals it cannot simply be spliced, because its names must be bound when
            // it runs; it is embedded as a quote followed by apply. Otherwise b's terms are
            // appended directly after a's. The result keeps a's location and formals.
            if (b.formals.Length != 0)
            {
                terms.Add(new QuoteTerm(b.loc, b.formals, b.terms));
                terms.Add(new IdentTerm("apply", Location.External));
            }
            else terms.AddRange(b.terms);
            return new Quote(a.loc, interpreter.getCallStack(), a.formals, terms.ToArray());
        }

        public void handle(Quote dangerous, Quote handler)
        {
            // Runs the dangerous quote with the handler passed to exec, which decides what happens
            // when it raises.
            interpreter.exec(dangerous, true, false, handler);
        }

        public void raise(object exc)
        {
            // Wraps any value, not just exceptions, so Concat code can raise arbitrary data.
            throw new DataException(exc);
        }

        [BuiltinMultiReturn]
        public object[] swap(dynamic b, dynamic a)
        {
            // Returns the two arguments in reversed order.
            return new object[] { a, b };
        }

        [BuiltinMultiReturn]
        public object[] dup(dynamic obj)
        {
            return new object[] { obj, obj };
        }

        public void drop(dynamic obj)
        {
        }

        [BuiltinMultiReturn]
        public object[] up(dynamic c, dynamic a, dynamic b)
        {
            // The first argument moves to the end: arguments (c, a, b) come back as a, b, c.
            return new object[] { a, b, c };
        }

        [BuiltinMultiReturn]
        public object[] down(dynamic b, dynamic c, dynamic a)
        {
            // The last argument moves to the front: arguments (b, c, a) come back as a, b, c.
            return new object[] { a, b, c };
        }

        [BuiltinRename("parse-int")]
        public long parse_int(string str)
        {
            return long.Parse(str);
        }

        [BuiltinRename("to-sym")]
        public Symbol to_sym(string str)
        {
            return new Symbol(str);
        }

        public List<dynamic> list(Quote quote)
        {
            // The list's length is the change in stack depth while the quote runs. For example,
            // with depth 3 before and a quote that pushes 1 and 2, the depth becomes 5 and the
            // count is 2.
            int old_s = interpreter.stackSize();
            Util.waitEvent(interpreter.exec(quote, false, true),
                    () => interpreter.forceRunCalls());
            int new_s = interpreter.stackSize();
            int count = new_s - old_s;

            // A quote that consumed more than it pushed leaves a negative count, and that case
            // yields an empty list.
            if (count < 0) return new List<dynamic>();

            dynamic[] items = new dynamic[count];

            // Pops fill the array from its end, so the first value pushed lands at index 0. In the
            // example above, 2 goes to items[1] and 1 to items[0], giving [1, 2].
            while ((--count) >= 0)
                items[count] = interpreter.pop();

            return new List<dynamic>(items);
        }

        public List<dynamic> nil()
        {
            return new List<dynamic> { };
        }

        public List<dynamic> cons(List<dynamic> tail, object head)
        {
            // Copies tail before inserting, so the caller's list is left unchanged.
            var list = new List<dynamic>(tail);
            list.Insert(0, head);
            return list;
        }

        public List<dynamic> append(List<dynamic> head, object tail)
        {
            // Copies head and adds the new element last, leaving the input list unchanged.
            return new List<dynamic>(head) { tail };
        }

        [BuiltinRename("empty?")]
        public bool empty_q(List<dynamic> list)
        {
            return list.Count == 0;
        }
        
        public dynamic head(List<dynamic> list)
        {
            if (list.Count == 0)
                throw new IndexOutOfRangeException("Cannot get head of empty list.");
            return list[0];
        }

        public IEnumerable<dynamic> tail(List<dynamic> list)
        {
            if (list.Count == 0)
                throw new IndexOutOfRangeException("Cannot get tail of empty list.");
            // Returns a new list of every element after the first, so a one-element list gives an
            // empty list.
            return list.GetRange(1, list.Count - 1);
        }

        public IEnumerable<dynamic> reverse(List<dynamic> list)
        {
            var rlist = new List<dynamic>(list);
            rlist.Reverse();
            return rlist;
        }

        [BuiltinRename("to-array")]
        public List<dynamic> to_list(IEnumerable<dynamic> list)
        {
            return new List<dynamic>(list);
        }

        public dynamic send(object obj, IEnumerable<dynamic> args, Symbol message)
        {
            // Concat integers arrive as Int64, but many .NET methods take int, so Int64 argument
            // types are looked up as int. For example, args (5L, "x") search for an overload
            // taking (int, string).
            var argTypes = Util.map(Util.map(args, (dynamic arg) => ((object)arg).GetType()),
                                    (Type type) => type == typeof(Int64) ? typeof(int) : type).ToArray();

            MethodInfo minfo = obj.GetType().GetMethod(message.sym, argTypes);

            // The values are converted the same way so that they match the int parameters of the
            // chosen overload.
            var argv = (Util.map(args, (dynamic arg) => ((object)arg).GetType() == typeof(Int64) ? (object)(int)((Int64)arg) : arg)).ToArray();
            return minfo.Invoke(obj, argv);
        }

        [BuiltinRename("get-prop")]
        public dynamic get_prop(object obj, Symbol prop)
        {
            return obj.GetType().GetProperty(prop.sym).GetGetMethod().Invoke(obj, new object[] { });
        }

        [BuiltinRename("set-prop")]
        public void set_prop(object obj, object val, Symbol prop)
        {
            obj.GetType().GetProperty(prop.sym).GetSetMethod().Invoke(obj, new object[] { val });
        }

        [BuiltinRename("get-field")]
        public dynamic get_field(object obj, Symbol prop)
        {
            return obj.GetType().GetField(prop.sym).GetValue(obj);
        }

        [BuiltinRename("set-field")]
        public void set_field(object obj, object val, Symbol prop)
        {
            obj.GetType().GetField(prop.sym).SetValue(obj, val);
        }

        [BuiltinRename("get-indexer")]
        public dynamic get_indexer(object obj, IEnumerable<dynamic> args, Symbol indexer)
        {
            // Passes args as the index values of the named indexed property.
            return obj.GetType().GetProperty(indexer.sym).GetGetMethod().Invoke(obj, args.ToArray());
        }

        [BuiltinRename("set-indexer")]
        public dynamic set_indexer(object obj, IEnumerable<dynamic> args, Symbol indexer)
        {
            // For a setter the args list must end with the value to store, after the index values.
            return obj.GetType().GetProperty(indexer.sym).GetSetMethod().Invoke(obj, args.ToArray());
        }

        [BuiltinRename("get-slot")]
        public dynamic get_slot(object obj, Symbol prop)
        {
            // StructObject keeps its slots in a dictionary keyed by name. Any other object is read
            // through its public field of that name.
            if (obj is StructObject)
            {
                var sobj = (StructObject)obj;
                return sobj.slots[prop.sym];
            }
            else return obj.GetType().GetField(prop.sym).GetValue(obj);
        }

        [BuiltinRename("set-slot")]
        public dynamic set_slot(object obj, object val, Symbol prop)
        {
            if (obj is StructObject)
            {
                var sobj = (StructObject)obj;
                sobj.slots[prop.sym] = val;
                // Returns the object it changed, the same instance that was passed in.
                return sobj;
            }
            else
            {
                obj.GetType().GetField(prop.sym).SetValue(obj, val);
                return obj;
            }
        }

        public dynamic copy(object obj)
        {
            // Only StructObject is duplicated; any other value is returned as the same reference.
            if (obj is StructObject)
                return ((StructObject)obj).copy();
            else return obj;
        }

        [BuiltinRename("call-stack")]
        public CallStack get_call_stack()
        {
            // Returns a copy, so later calls and returns do not change the snapshot handed to
            // Concat code.
            return interpreter.getCallStack().copy();
        }
    }
}
