/*
 * Multiple dispatch on argument types: a MultiMethod keeps one Method per argument-type signature,
 * and getMethod picks the single most specific Method whose types cover the runtime argument
 * types. addMethod replaces a Method with an identical signature instead of adding a duplicate.
 * substType rebuilds the whole set with one ConcatType swapped for another. The two exception
 * types report getMethod's failure cases: no match, and more than one equally specific match.
 */
using System.Collections.Generic;

namespace Concat
{
    class MultiMethod
    {
        public string name;
        public List<Method> methods;

        public MultiMethod(string name)
        {
            this.name = name;
            this.methods = new List<Method>();
        }

        /// <summary>
        /// Adopts the given list without copying; substType passes it a freshly built list.
        /// </summary>
        MultiMethod(string name, List<Method> methods)
        {
            this.name = name;
            this.methods = methods;
        }

        /// <summary>
        /// A replacement keeps the existing list position; a new signature is appended at the end.
        /// </summary>
        public void addMethod(Method method)
        {
            // override methods if they have the same argument types
            for (int i = 0; i < methods.Count; i++)
                if (methods[i].sameArgTypes(method))
                {
                    methods[i] = method;
                    return;
                }

            // add if there is no method with same argument types
            methods.Add(method);
        }

        public Method getMethod(CallStack callStack, params ConcatType[] types)
        {
            List<Method> acceptableMethods = new List<Method>();
            foreach (Method method in methods)
                if (method.accepts(types))
                    acceptableMethods.Add(method);

            if (acceptableMethods.Count == 0)
                // signal no applicable methods
                throw new NoMethodMatchException(callStack, this, types);

            // get most specific acceptable method
            Method bestMethod = acceptableMethods[0]; // deterministic is better than random
            int bestI = 0;
            // A later candidate replaces the current best only if it is more specific, so when
            // neither of two candidates is more specific the earlier one stays best.
            for (int i = 1; i < acceptableMethods.Count; i++)
                if (acceptableMethods[i].moreSpecificThan(bestMethod))
                {
                    bestMethod = acceptableMethods[i];
                    bestI = i;
                }

            // get all equally specific acceptable methods
            List<Method> bestMethods = new List<Method>{bestMethod};
            // Second pass over every candidate, including those before the best: any candidate the
            // best is not more specific than ties with it. Example: if Object covers Int,
            // signatures (Object, Int) and (Int, Object) both accept (Int, Int), but each is
            // broader at one position, so neither is more specific and the call is ambiguous.
            for (int i = 0; i < acceptableMethods.Count; i++)
                if (i != bestI && !bestMethod.moreSpecificThan(acceptableMethods[i]))
                    bestMethods.Add(acceptableMethods[i]);

            // signal ambiguous method match if there is more than one signature
            if (bestMethods.Count != 1)
                throw new AmbiguousMethodMatchException(callStack, this, types, bestMethods.ToArray());

            // return most specific and unique method
            return bestMethods[0];
        }

        public MultiMethod substType(ConcatType oldType, ConcatType newType)
        {
            return new MultiMethod(name,
                       new List<Method>(
                           Util.map(methods,
                                    method => method.substType(oldType, newType)
                                    )
                           )
                       );
        }
    }

    class Method
    {
        public string[] formals;
        public ConcatType[] types;
        public string[] paramNames;
        public string name;
        public Location bodyLoc;
        public Term[] def;

        public Method(ConcatType[] types, string[] formals, string[] paramNames, string name, Location bodyLoc, Term[] def)
        {
            this.name = name;
            this.formals = formals;
            this.types = types;
            this.paramNames = paramNames;
            this.bodyLoc = bodyLoc;
            this.def = def;

            // Parameters named "_" become null, marking them unnamed; because the array is stored
            // by reference, the caller's paramNames array changes too.
            for (int i = 0; i < paramNames.Length; i++)
                if (paramNames[i] == "_")
                    this.paramNames[i] = null;
        }

        public static bool sameTypes(Method a, Method b)
        {
            return a.name == b.name && a.sameArgTypes(b);
        }

        public Method substType(ConcatType oldType, ConcatType newType)
        {
            ConcatType[] newTypes = new ConcatType[types.Length];
            for (int i = 0; i < types.Length; i++)
                newTypes[i] = types[i] == oldType ? newType : types[i];

            // Only the types array is new; formals, paramNames and the body are shared with the
            // original Method.
            return new Method(newTypes, formals, paramNames, name, bodyLoc, def);
        }

        public bool accepts(ConcatType[] argTypes)
        {
            // Arity must match exactly, and each declared type must cover the argument type at the
            // same position.
            if (types.Length != argTypes.Length)
                return false;

            for (int i = 0; i < types.Length; i++)
                if (!types[i].covers(argTypes[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// Returns false as soon as one position holds a different type that covers the other's,
        /// meaning this method is broader there; otherwise true, so identical signatures count as
        /// more specific. other.types is indexed by this method's length, so both must have the
        /// same arity.
        /// </summary>
        public bool moreSpecificThan(Method other)
        {
            // should only be called after both methods are accepted for specific types
            for (int i = 0; i < types.Length; i++)
                if (types[i] != other.types[i] && types[i].covers(other.types[i]))
                    return false;
            return true;
        }

        public bool sameArgTypes(Method other)
        {
            if (types.Length != other.types.Length)
                return false;

            for (int i = 0; i < types.Length; i++)
                if (types[i] != other.types[i])
                    return false;
            return true;
        }
    }

    class NoMethodMatchException : RuntimeException
    {
        public MultiMethod multimethod;
        public ConcatType[] argTypes;

        /// <summary>
        /// The message lists each argument type's name in single quotes, separated by a comma and a
        /// space.
        /// </summary>
        public NoMethodMatchException(CallStack stack, MultiMethod multimethod, ConcatType[] argTypes)
            : base("Multimethod '" + multimethod.name + "' could not match argument types " +
                   Util.concat(Util.interleave(Util.map<ConcatType, string>(argTypes, type => "'" + type.name + "'"), ", ")) +
                   " at {loc}.", stack)
        {
            this.multimethod = multimethod;
            this.argTypes = argTypes;
        }
    }

    class AmbiguousMethodMatchException : RuntimeException
    {
        public MultiMethod multimethod;
        public ConcatType[] argTypes;
        public Method[] options;

        /// <summary>
        /// options holds every tied method from getMethod, with the chosen best first.
        /// </summary>
        public AmbiguousMethodMatchException(CallStack stack, MultiMethod multimethod, ConcatType[] argTypes, Method[] options)
            : base("Ambiguous match for multimethod '" + multimethod.name + "' for argument types " +
                   Util.concat(Util.interleave(Util.map<ConcatType, string>(argTypes, type => "'" + type.name + "'"), ", ")) +
                   " at {loc}.", stack)
        {
            this.multimethod = multimethod;
            this.argTypes = argTypes;
            this.options = options;
        }
    }
}
