/*
 * Base token holding its source text and start location; len is fixed from text at construction.
 */
using System.Diagnostics;

namespace Concat
{
    [DebuggerNonUserCode]
    class Token
    {
        public string text;
        public Location loc;
        public int len;

        public Token(string text, Location loc)
        {
            this.text = text;
            this.loc = loc;
            this.len = text.Length;
        }
    }
}
