using System;
using System.Collections.Generic;
using System.Linq;

namespace Concat
{
    internal abstract class ConcatType
    {
        // just a wrapper on a string name
        public string name;

        public ConcatType(string name) { this.name = name; }

        public abstract bool coversNotEqual(ConcatType other);

        //this is what you'd actually call to check
        public bool covers(ConcatType other) { return this == other || this.coversNotEqual(other); }

        public override string ToString() { return name; }
    }

    // this is a class type, just a list of names that can be pushed (proper typed polymorphism hard)
    internal class StructType : ConcatType
    {
        public string[] slots;
        public StructType[] children;

        public StructType(string name, string[] slots, params StructType[] children) : base(name)
        {
            // Repeats the base constructor's assignment.
            this.name = name;
            this.slots = slots;
            this.children = children;
        }
        public StructType(StructType parent, string name, string[] slots, params StructType[] children) : this(name, slots, children)
        {
            // Registers this type with its parent so the parent covers it.
            parent.addChild(this);

            // append parent's fields after this type's own fields
            var allSlots = new List<string>(this.slots);
            allSlots.AddRange(parent.slots);
            this.slots = allSlots.ToArray();
        }

        public void addChild(StructType child)
        {
            var cs = new List<StructType>(children);
            cs.Add(child);
            children = cs.ToArray();
        }

        public StructObject new_obj() { return new StructObject(this, slots); } // blank

        // coversNotEqual() requires that it want to be covered by other but not be other, essentially equal to irreflexive covers()
        public override bool coversNotEqual(ConcatType other) { return other is StructType && (children.Contains(other) || children.exists(child => child.covers(other))); }
    }
}
