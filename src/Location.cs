/*
 * Source position of a token or definition, with a value-less form for code that has no source
 * text.
 */
using System.Diagnostics;

namespace Concat
{
    [DebuggerNonUserCode]
    class Location
    {
        public bool hasValues;
        public string file;
        public int pos;
        public int line;
        public int col;

        public Location(string file, int pos, int line, int col)
        {
            this.hasValues = true;
            this.file = file;
            this.pos = pos;
            this.line = line;
            this.col = col;
        }

        Location()
        {
            this.hasValues = false;
        }

        public static Location External { get { return new Location(); } }

        /// <summary>
        /// Distance in characters between two positions in the same text, e.g. pos 12 minus pos 5
        /// gives 7.
        /// </summary>
        public static int operator -(Location end, Location start)
        {
            return end.pos - start.pos;
        }

        public override string ToString()
        {
            if (hasValues)
                return file + ", line " + (line + 1) + ", col " + (col + 1);
            else
                return "(external source)";
        }
    }
}
