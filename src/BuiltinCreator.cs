using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Concat
{
    // classes used to create builtin words from existing methods
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    internal class BuiltinIgnoreAttribute : Attribute { } //ignore this method even if otherwise converted
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    internal class BuiltinRenameAttribute : Attribute {
        public string name;
        public BuiltinRenameAttribute(string name) { this.name = name; }
    } // gives a concat builtin name of the given string
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    internal class BuiltinMultiReturnAttribute : Attribute { } // named method returns the elements of an IEnumerable instead of the object itself

    internal static class BuiltinCreator
    {
        // this is an embarrassing messy method that grabs all methods from an object and creates concat builtins out of them
        // see Util.cs for map()
        // additionally, enumerated return values (see BuiltinMultiReturnAttribute) require that their types implement IEnumerable<object>
        public static Tuple<string, BuiltinWord>[] getDefs(Interpreter interpreter, Object host, bool includeInherited = false)
        {
            var names = new List<string>();
            var words = new List<BuiltinWord>();
            var hostType = host.GetType();

            foreach (var m in hostType.GetMethods())
            {
                // GetMethods() also returns inherited public methods such as ToString and
                // GetHashCode; without this check they would become words unless includeInherited
                // is set.
                if ((m.DeclaringType != hostType) && !includeInherited) { continue; }

                if (m.IsPublic)
                {
                    string name = m.Name;
                    bool ignore = false;
                    bool enumerate = false;
                    foreach (var attr in m.GetCustomAttributes(false))
                    {
                        if (attr is BuiltinIgnoreAttribute) { ignore = true; break; } // completely ignore methods
                        else if (attr is BuiltinRenameAttribute) { name = ((BuiltinRenameAttribute)attr).name; } // rename as stated in attribute
                        else if (attr is BuiltinMultiReturnAttribute) { enumerate = true; } // enumerate returned values (see above about IEnumerable)
                    }
                    if (ignore) { continue; }

                    var mParams = m.GetParameters();

                    var returnType = m.ReturnType;
                    // Any type assignable to IEnumerable<object> counts, the interface itself too; a
                    // List<string> qualifies through covariance, but a List<int> does not.
                    bool returnsEnum = typeof(IEnumerable<object>).IsAssignableFrom(returnType);
                    if (enumerate && !returnsEnum) { throw new Exception("Method return type must implement IEnumerable<object>."); }
                    bool isVoid = returnType == typeof(void);

                    // A trailing params array would need packing into an array the invoke step
                    // never builds, so it is refused up front.
                    if (mParams.Length > 0 && isParams(mParams[mParams.Length - 1])) { throw new Exception("Parameter modifiers are not allowed, method '" + name + "'."); }
                    foreach (var param in mParams)
                        { if (param.IsIn || param.IsOptional || param.IsOut) { throw new Exception("Parameter modifiers are not allowed, method '" + name + "'."); } }

                    var bw =
                        new BuiltinWord (
                            mParams.map(param => param.Name).ToArray(),
    
                            args => {
                                try
                                {
                                    object result = m.Invoke(host, args);
                                    if (enumerate) { return ((IEnumerable<object>)result).ToArray(); }
                                    // Void methods push nothing, so the word leaves the stack
                                    // unchanged apart from its consumed arguments.
                                    if (isVoid) { return new object[0]; }
                                    return new object[]{ result };
                                } catch (TargetInvocationException e)
                                {
                                    // Reflection wraps whatever the method threw; rethrowing the
                                    // inner exception lets the interpreter see the method's own
                                    // error type.
                                    throw e.InnerException; // simplify internal errors
                                } catch (ArgumentException)
                                {
                                    // Invoke throws ArgumentException when an argument cannot be
                                    // converted to the parameter type, which is reported as a word
                                    // called with the wrong types.
                                    throw new InvalidArgTypesException(name,
                                        args.map(arg => arg.GetType()).ToArray(),
                                        interpreter.getCallStack()); // more useful than "Object of type..."
                                }
                            });

                    names.Add(name);
                    words.Add(bw);
                }
            }

            // names and words always grow together, so the pairing lines up one to one.
            return Util.zipWith(names, words).ToArray();
        }
        
        private static bool isParams(ParameterInfo param) { return param.GetCustomAttributes(typeof(ParamArrayAttribute), false).Length > 0; } // don't know how to get this except through checking for attributes
    }

    internal class ScanException : Exception {
        public char cur;
        public Location loc;
        /// <summary>
        /// Keeping cur and loc as fields lets handlers read the position without parsing the
        /// message.
        /// </summary>
        public ScanException(string message, char cur, Location loc) : base(message) { this.cur = cur; this.loc = loc; } // lets us keep the cur and loc instead of reparsing from the message
    }
    internal class InvalidCharacterException : ScanException {
        public InvalidCharacterException(char cur, Location loc) : base("Invalid character at " + loc.ToString() + ".", cur, loc) { }
    }
    internal class UndelimitedStringException : ScanException {
        public Location stringStart;
        /// <summary>
        /// An unclosed string has no offending character, so cur is zero and loc points at end of
        /// input.
        /// </summary>
        public UndelimitedStringException(Location stringStart, Location eof) : base("Undelimited string starting at " + stringStart.ToString() + ".", (char)0, eof) {
            this.stringStart = stringStart;
        }
    }
}
