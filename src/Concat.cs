/*
 * Holds interpreter runtime state: a call frame and a struct instance. CallFrame tracks a read
 * position in its term array, named arguments, dynamic word bindings local to the frame, a set of
 * dynamic names it skips and a handler quote. Callbacks registered through addCallback run when
 * ret is called. StructObject keeps named slots and an optional type that takes precedence over
 * its declared one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace Concat
{
    /// <summary>
    /// Lets code register work to run later; CallFrame runs the registered actions from ret.
    /// </summary>
    internal interface IHasEvent
    {
        void addCallback(Action action);
    }

    [DebuggerNonUserCode]
    internal class CallFrame : IHasEvent
    {
        public string name;
        public int index;
        public Term[] terms;
        private Dictionary<string, object> args;
        private Dictionary<string, Word> dynamicVocab;
        private HashSet<string> ignoredDynamics;
        public Quote handler;
        public event Action OnReturn;

        public bool stopExecution = false;

        public CallFrame(string name, Term[] terms, HashSet<string> ignoredDynamics, Quote handler)
        {
            this.name = name;
            index = 0;
            this.terms = terms;
            args = new Dictionary<string, object>();
            dynamicVocab = new Dictionary<string, Word>();
            // The set is kept by reference, so later changes made by the caller show up in
            // ignoresDynamicWord.
            this.ignoredDynamics = ignoredDynamics;
            this.handler = handler;
        }

        public void addCallback(Action action)
        {
            OnReturn += action;
        }

        public void ret()
        {
            // OnReturn is null until a callback has been added. Callbacks run once per call in the
            // order they were added. They are not cleared, so calling ret twice runs them again.
            if(OnReturn != null)
            {
                OnReturn();
            }
        }

        public Location loc
        {
            get
            {
                // An index equal to terms.Length means every term has been read, so the last
                // term's location is reported; with three terms and index 3 this reads terms[2].
                return this.terms[this.index == this.terms.Length ? this.terms.Length - 1 : this.index].loc;
            }
        }

        public void setarg(string arg, object value)
        {
            args[arg] = value;
        }

        public bool hasDynamicWord(string ident)
        {
            return dynamicVocab.ContainsKey(ident);
        }

        public bool ignoresDynamicWord(string ident)
        {
            return ignoredDynamics.Contains(ident);
        }

        public Word getDynamicWord(string ident)
        {
            // Throws KeyNotFoundException for unknown names, so check hasDynamicWord first.
            return dynamicVocab[ident];
        }

        public void setDynamicWord(string name, Word word)
        {
            dynamicVocab[name] = word;
        }

        public bool hasarg(string arg)
        {
            return args.ContainsKey(arg);
        }

        public object getarg(string arg)
        {
            // Throws KeyNotFoundException for unknown names, so check hasarg first.
            return args[arg];
        }

        public string[] getargs()
        {
            return args.Keys.ToArray();
        }

        public override string ToString()
        {
            // Shows argument names only, not their values, giving text like "f(a,b) at " followed
            // by the location.
            string v = this.name + "(" + Util.concat(Util.interleave(this.args.Keys, ",")) + ")";
            Location l = this.loc;
            if(l != null)
                v += " at " + l;

            return v;
        }
    }

    internal delegate object[] BuiltinFunc(object[] args);

    internal class StructObject
    {
        public StructType type;
        public ConcatType effectiveType;
        public Dictionary<string, object> slots;

        public StructObject(StructType type, params string[] slot_names)
        {
            this.type = type;
            this.effectiveType = null;
            slots = new Dictionary<string, object>();

            foreach(string s in slot_names)
            {
                // Every slot starts as null; a repeated name yields just one slot.
                slots[s] = null;
            }
        }

        private StructObject(StructType type, ConcatType effectiveType, Dictionary<string, object> slots)
        {
            this.type = type;
            this.effectiveType = effectiveType;
            // A new dictionary is made so that assigning slots on a copy leaves the original
            // alone, though both still point to the same slot values.
            this.slots = new Dictionary<string, object>(slots);
        }

        public StructObject copy()
        {
            return new StructObject(type, effectiveType, slots);
        }

        public ConcatType getType()
        {
            // A non-null effectiveType hides the declared type, and copy carries it over.
            return effectiveType ?? type;
        }
    }
}
