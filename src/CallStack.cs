/*
 * Keeps the interpreter's stack of call frames, plus a program-level location used when no frame
 * is active. Lookups walk the frames from the top down, so inner frames shadow outer ones for
 * arguments and dynamic words. Callers are expected to check hasarg or hasDynamicWord before
 * calling the matching get method, which throws when nothing is found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Concat
{
    [DebuggerNonUserCode]
    class CallStack
    {
        private Location loc;
        private Stack<CallFrame> frames;

        public CallStack()
        {
            frames = new Stack<CallFrame>();
        }

        public CallFrame[] getCallFrames()
        {
            return frames.ToArray();
        }

        public bool hasFrames()
        {
            return frames.Count > 0;
        }

        public bool hasarg(string arg)
        {
            foreach (var frame in frames)
                if (frame.hasarg(arg)) return true;
            return false;
        }

        public dynamic getarg(string arg)
        {
            foreach (var frame in frames)
                if (frame.hasarg(arg)) return frame.getarg(arg);
            throw new Exception("Should have checked hasarg() first!");
        }

        public string[] getargs()
        {
            if (frames.Count > 0) return top().getargs();
            else return new string[] { };
        }

        public bool hasDynamicWord(string word)
        {
            var first = true;
            foreach (var frame in frames)
            {
                // A frame that ignores the word ends the search with false, even if an outer frame
                // defines it.
                if (frame.ignoresDynamicWord(word)) return false;
                // A definition on the top frame does not count here, though getDynamicWord would
                // return it.
                if (frame.hasDynamicWord(word) && !first) return true;
                first = false;
            }
            return false;
        }

        public Word getDynamicWord(string word)
        {
            foreach (var frame in frames)
                if (frame.hasDynamicWord(word)) return frame.getDynamicWord(word);
            throw new Exception("Should have checked CallStack.hasDynamicWord(string) first...");
        }

        public void setDynamicWord(string name, Word word)
        {
            // Peek throws on an empty stack, so a word can only be defined while a frame is
            // active.
            frames.Peek().setDynamicWord(name, word);
        }

        public CallFrame top()
        {
            return frames.Peek();
        }

        public Location getLoc()
        {
            if (frames.Count == 0) return loc;
            else return top().loc;
        }

        public Location getProgLoc()
        {
            return loc;
        }

        public void setProgLoc(Location loc)
        {
            this.loc = loc;
        }

        public void call(CallFrame frame)
        {
            frames.Push(frame);
        }

        public void ret()
        {
            // Pops the top frame and lets it run its own ret.
            frames.Pop().ret();
        }

        public int depth()
        {
            return frames.Count;
        }

        public override string ToString()
        {
            var last = "main at " + loc;

            // Lists the frames top-first, one per line, and ends with the program location.
            return Util.concat(Util.map(frames, frame => frame + "\n")) + last;
        }

        public CallStack copy()
        {
            return new CallStack()
            {
                loc = new Location(loc.file, loc.pos, loc.line, loc.col),
                frames = new Stack<CallFrame>(frames.Reverse()),
            };
        }
    }
}
