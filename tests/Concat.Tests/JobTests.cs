/*
 * Drives the built program end to end, one fact per feature area, and compares its combined output
 * with expected text. Each test passes Concat source either as standard input to the REPL or as a
 * temp script file. The expected text shows prompts, printed values and error reports in the order
 * they appear.
 */
using System.IO;
using Xunit;
using static Concat.Tests.ConcatProcess;

namespace Concat.Tests
{
    /// <summary>
    /// One test for each job in JOBS.md, run through the built program.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Repl()
        {
            // The input lines are a backslash continuation, an undefined word, color setters, an
            // error after clear-data empties the stack, and then reset.
            string output = Run(
                "1 2 \\\n+ print\n" +
                "foo\n" +
                ":Blue make-color dup dup dup dup dup set-prompt-color set-error-color set-stacktrace-name-color " +
                "set-stacktrace-file-color set-stacktrace-line-color set-stacktrace-col-color 7 print\n" +
                "9 clear-data 1 +\n" +
                "reset\nexit\n");

            // Prompts count input lines from 001, and 002.. marks a continuation. Errors echo the
            // line after a newline, six spaces in, with a caret under the column, so col 16 sits
            // under '+'. The color words add nothing to this text, and reset starts the count
            // again at 001.
            Assert.Equal(
                "001>> 002.. 3003>> \n" +
                "      foo\n      ^\n" +
                "Word 'foo' is not defined at repl, line 3, col 1.\n" +
                "Stack trace:\n  in main at repl, line 3, col 1\n" +
                "004>> 7005>> \n" +
                "      9 clear-data 1 +\n                     ^\n" +
                "Not enough values on stack to call word at repl, line 5, col 16.\n" +
                "Stack trace:\n  in main at repl, line 5, col 16\n" +
                "006>> 001>> ", output);
            // The end of standard input ends the REPL, as exit does.
            Assert.Equal("001>> 1002>> ", Run("1 print\n"));
        }

        [Fact]
        public void ScriptFile()
        {
            // Without -repl no prompt appears. add binds its two inputs as a and b, giving 3 and
            // then 7.
            Assert.Equal("3\n7", RunScript("def (a b) add [ a b + ]\n1 2 add print\n\"\\n\" print\n3 4 add print\n"));
        }

        [Fact]
        public void ScriptThenRepl()
        {
            // The script's word sq and its macro stay in force at the REPL. The macro swaps any
            // token whose text is twice for dup +, so 3 sq gives 9 and 4 twice gives 8.
            string output = RunScript(
                "def sq [ dup * ]\n" +
                "[ (t) t :text get-field \"twice\" eq ] [ (p t) [ dup + ] ] macro\n" +
                "\"loaded\\n\" print\n",
                "3 sq print\n4 twice print\nexit\n");

            Assert.Equal("loaded\n001>> 9002>> 8003>> ", output);
        }

        [Fact]
        public void StartupLibrary()
        {
            // A copy of the program two folders below its own system.cct, as in src/bin/Debug/.
            string top = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());
            string bin = Directory.CreateDirectory(Path.Combine(top, "bin", "Debug")).FullName;
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Dll)))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(top, "system.cct"), "def greet [ \"hi\\n\" print ]\n\"lib\\n\" print\n");

            string output = RunDll(Path.Combine(bin, "Concat.dll"), "reset\nexit\n", Script("greet\n"), "-repl");

            // The library runs before the script, so lib comes before hi, and reset runs both
            // again before the new 001 prompt.
            Assert.Equal("lib\nhi\n001>> lib\nhi\n001>> ", output);
        }

        [Fact]
        public void LiteralsAndComments()
        {
            string output = RunScript(
                "12 print \" \" print 1.5 2 * print \"\\n\" print\n" +
                "\"a\\tb\\nc\\\\d\\n\" print\n" +
                "\"x\\0y\\r\" :Length get-prop print\n" +
                ":abc \"abc\" to-sym eq print\n" +
                "~ a line comment 99 print\n" +
                "~[ a block\ncomment 98 print ~]\n5 print\n" +
                "1 ~[ inline ~] 2 + print\n");

            // 1.5 2 * prints as 3, and \0 and \r each count as one character, giving 4. The line
            // comment hides 99 and the block comment, even across lines, hides 98, which leaves 5.
            // 1 2 + around an inline block gives 3.
            Assert.Equal("12 3\na\tb\nc\\d\n4True53", output);
        }

        [Fact]
        public void WordsAndQuotations()
        {
            string output = RunScript(
                "def (n) fact [ n 1 <= [ 1 ] [ n 1 - fact n * ] if ]\n" +
                "5 fact print \" \" print\n" +
                "def (x) adder [ [ (y) x y + ] ]\n" +
                "3 10 adder apply print \" \" print\n" +
                "[ 2 ] [ (a) a 10 * ] compose apply print \" \" print\n" +
                "[ 1 ] [ 2 + ] compose apply print \" \" print\n" +
                "7 quote apply print \" \" print\n" +
                "def use [ 4 sq print ]\n" +
                "def t [ [ (z) z z * ] :sq let! use ]\n" +
                "t\n");

            // adder keeps x as 10 and its quotation applies to 3, giving 13. t binds sq with let!,
            // and use, defined outside t, still sees that binding and prints 16.
            Assert.Equal("120 13 20 3 7 16", output);
        }

        [Fact]
        public void ArithmeticAndComparison()
        {
            string output = RunScript(
                "7 2 - print \" \" print 3 4 * print \" \" print 7 2 / print \" \" print 1.5 0.5 + print \" \" print " +
                "1 2.5 * print \" \" print \"ab\" \"cd\" + print \"\\n\" print\n" +
                "1 2 < print 2 2 <= print 1 2 > print 2 2 >= print \"\\n\" print\n" +
                "1 1 eq print \"a\" \"b\" eq print 1 \"a\" eq print 1 2 neq print 1 \"a\" neq print 1 2 < not print\n" +
                "struct p { a }\n<p> a>> nil? print 0 nil? print\n");

            // 7 2 / gives the integer 3, and 1.5 0.5 + prints as 2. An unset struct slot reads as
            // nil, while 0 is not nil.
            Assert.Equal("5 12 3 2 2.5 abcd\nTrueTrueFalseTrue\nTrueFalseFalseTrueTrueFalseTrueFalse", output);
        }

        [Fact]
        public void StackWords()
        {
            string output = RunScript(
                "1 2 swap print print 1 2 3 up print print print 1 2 3 down print print print 5 dup + print 1 2 drop print\n");

            // Traced: swap leaves 2 1 on the stack, so it prints 1 then 2. up turns 1 2 3 into 2 3
            // 1 and prints 132, and down turns 1 2 3 into 3 1 2 and prints 213. Then come 10 and
            // 1.
            Assert.Equal("12132213101", output);
        }

        [Fact]
        public void Lists()
        {
            string output = RunScript(
                "{ 1 2 3 } [ print ] for-each \" \" print\n" +
                "nil 1 cons 2 cons 3 append [ print ] for-each \" \" print\n" +
                "nil empty? print { 1 } empty? print \" \" print\n" +
                "{ 4 5 6 } head print { 4 5 6 } tail [ print ] for-each \" \" print\n" +
                "{ 1 2 3 } reverse to-array [ print ] for-each \" \" print\n" +
                "{ 1 2 } :Count get-prop print\n");

            // cons adds at the front and append at the end, so nil 1 cons 2 cons 3 append iterates
            // 2 1 3.
            Assert.Equal("123 213 TrueFalse 456 321 2", output);
        }

        [Fact]
        public void Structs()
        {
            string output = RunScript(
                "struct point { x y }\n" +
                "<point> 1 >>x 2 >>y dup copy 5 >>x x>> print dup x>> print y>> print \" \" print\n" +
                "<point> 3 :y set-slot :y get-slot print\n" +
                "<point> is-point? print 3 is-point? print\n");

            // copy gives a separate struct: setting its x to 5 leaves the original's x at 1 and
            // its y at 2.
            Assert.Equal("512 3TrueFalse", output);
        }

        [Fact]
        public void ClassesAndMultimethods()
        {
            string output = RunScript(
                "struct circle { r }\nstruct square { s }\n" +
                "class shape { { _ shape } area }\n" +
                "method { c circle } area [ c r>> c r>> * 3 * ]\n" +
                "method { _ square } area [ s>> dup * ]\n" +
                "class-member shape { circle square }\n" +
                "method (unit) { s shape } describe [ s area print unit print \" \" print ]\n" +
                "\"cm\" <circle> 2 >>r describe\n" +
                "\"m\" <square> 3 >>s describe\n" +
                "<circle> is-shape? print \" \" print\n" +
                "method { c circle } who [ \"circle\" print ]\n" +
                "method { s shape } who [ \"shape\" print ]\n" +
                "<circle> who <circle> |shape| who\n" +
                "[ class solid { { _ solid } volume } ] apply [ extend-class shape polygon { { _ polygon } sides } ] apply \" ok\" print\n");

            // A circle of radius 2 gives 2*2*3 = 12 and a square of side 3 gives 9. who picks the
            // circle method for a plain circle but the shape method after |shape|. Class forms
            // also work when run from a quotation.
            Assert.Equal("12cm 9m True circleshape ok", output);
        }

        [Fact]
        public void Errors()
        {
            string output = RunScript(
                "def risky [ \"in \" print 5 raise \"resumed \" print ]\n" +
                "[ risky \"after \" print ] [ (e) \"handled \" print e print \" \" print ] handle\n" +
                "\"done\" print\n");

            // The raise skips the rest of risky, but once the handler has run, the protected
            // quotation goes on and prints after.
            Assert.Equal("in handled 5 after done", output);
        }

        [Fact]
        public void DotNetObjects()
        {
            string output = RunScript(
                "\"hello\" { 1 3 } %Substring print \" \" print\n" +
                "\"hello\" { } :ToUpper send print \" \" print\n" +
                "def (s) len [ s :Length get-prop ]\n" +
                "{ 1 2 3 } dup \"abcdefghij\" len :Capacity set-prop :Capacity get-prop print \" \" print\n" +
                "{ 4 5 6 } dup { \"\" len 7 } :Item set-indexer drop { \"\" len } :Item get-indexer print \" \" print\n" +
                "struct point { x }\n" +
                "<point> dup dup :type get-field :effectiveType set-field :effectiveType get-field print\n");

            // { 1 3 } gives Substring its arguments. Capacity, set from a 10-character length,
            // reads back 10, and the indexer sets 7 at one index and reads it back.
            Assert.Equal("ell HELLO 10 7 point", output);
        }

        [Fact]
        public void InputOutputAndFiles()
        {
            string outFile = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid() + ".txt");
            string lib = Script("def libword [ \"lib \" print ]\n");
            string output = Run("41\nFoo\n", Script(
                "\"a\\n\" \"" + outFile + "\" print-file \"b\\n\" \"" + outFile + "\" print-file\n" +
                "read parse-int 1 + print \" \" print\n" +
                "read to-sym :Foo eq print \" \" print\n" +
                "\"" + lib + "\" include print \" \" print libword\n" +
                "\"" + lib + ".missing\" include print \" \" print\n" +
                "\"" + lib.Remove(lib.Length - 4) + "\" require libword\n"));

            // include leaves True and loads libword, while a missing file leaves False. require
            // takes the path without its .cct ending.
            Assert.Equal("42 True True lib False lib ", output);
            // print-file appends, so both writes stay in the file.
            Assert.Equal("a\nb\n", File.ReadAllText(outFile));
        }

        [Fact]
        public void Macros()
        {
            string output = Run(
                "[ (t) t :text get-field \"twice\" eq ] [ (p t) [ dup + ] ] macro\n" +
                "4 twice print\n" +
                "def q [ twice 1 + ]\n" +
                "5 q print\nexit\n");

            // With no script, the macro also rewrites twice inside the later def, so q on 5 gives
            // 5+5+1 = 11.
            Assert.Equal("001>> 002>> 8003>> 004>> 11005>> ", output);
        }

        [Fact]
        public void CallStackListsInnermostFirst()
        {
            string script = Script("def a [ b ]\ndef b [ call-stack print ]\na\n");

            // Frames come innermost first. a's frame points at its call to b, col 9, and main at
            // its call to a.
            Assert.Equal(
                "b() at " + script + ", line 2, col 20\n" +
                "a() at " + script + ", line 1, col 9\n" +
                "main at " + script + ", line 3, col 1", Run("", script));
        }
    }
}
