/*
 * Checks edge cases and error paths of the built program: argument handling, where errors are
 * reported and how raise and handle nest. It also covers the recursion limit, type errors, struct
 * and class extension and multimethod dispatch. Most tests check that the REPL reports an error
 * and then keeps reading input.
 */
using Xunit;
using static Concat.Tests.ConcatProcess;

namespace Concat.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void MissingFileAndTooManyArguments()
        {
            Assert.Equal("Could not find file '/nonexistent/x.cct' for interpretation.\n", Run("", "/nonexistent/x.cct"));

            // Three arguments print only the usage text, and the script never runs, as ran does
            // not appear.
            Assert.Equal(
                "usage: \n" +
                "    concat              - runs Concat REPL\n" +
                "    concat *.cct        - runs the specified Concat file\n" +
                "    concat *.cct -repl  - runs the specified Concat file, then the REPL\n",
                Run("exit\n", Script("\"ran\" print\n"), "b", "c"));
        }

        [Fact]
        public void ErrorInScriptWordAtReplShowsScriptLine()
        {
            string script = Script("1 print\ndef bad [ foo ]\n");

            // An error inside a word defined in the script echoes the script's source line, with
            // the caret 16 spaces in for col 11. The trace lists that word before the REPL's main.
            Assert.Equal(
                "1001>> \n" +
                "      def bad [ foo ]\n                ^\n" +
                "Word 'foo' is not defined at " + script + ", line 2, col 11.\n" +
                "Stack trace:\n  in bad() at " + script + ", line 2, col 11\n  in main at repl, line 1, col 1\n" +
                "002>> 2003>> ", Run("bad\n2 print\nexit\n", script, "-repl"));
        }

        [Fact]
        public void ReplReportsScanParseAndUncaughtErrorsAndGoesOn()
        {
            string output = Run("1 raise\n\"abc\n1 \"abc\n[ 1\n{ 1\nclass-member s { a\n2 print\nexit\n");

            // Only a runtime error echoes its line and prints a trace. Scan and parse errors give
            // one message each, and an unclosed string or bracket is reported at the end of its
            // own line instead of waiting for more.
            Assert.Equal(
                "001>> \n" +
                "      1 raise\n        ^\n" +
                "This DataException was not caught by Concat code.\n" +
                "Stack trace:\n  in main at repl, line 1, col 3\n" +
                "002>> Undelimited string starting at repl, line 2, col 1.\n" +
                "003>> Undelimited string starting at repl, line 3, col 3.\n" +
                "004>> Mismatched bracket starting at repl, line 4, col 1.\n" +
                "005>> Expected curly bracket at repl, line 5, col 3.\n" +
                "006>> Expected curly bracket at repl, line 6, col 18.\n" +
                "007>> 2008>> ", output);
        }

        [Fact]
        public void RaiseInsideHandlerGoesToNextHandlerOut()
        {
            string output = Run(
                "[ 1 raise 2 raise \"e\" print ] [ print ] handle\n" +
                "[ [ 2 raise ] [ (e) \"inner\" print e print 3 raise ] handle \"q \" print ] [ (e) \" outer\" print e print \" \" print ] handle \"end\" print\n" +
                "[ 1 raise ] [ 2 raise ] handle\n4 print\nexit\n");

            // The first handler runs for both raises in its body, then e prints. The inner
            // handler's raise of 3 goes to the outer handler, after which q and end still print.
            Assert.StartsWith("001>> 12e002>> inner2 outer3 q end003>> \n", output);
            Assert.Contains("This DataException was not caught by Concat code.\n", output);
            // A raise from a handler with no outer handler is uncaught, yet the REPL goes on and
            // prints 4.
            Assert.EndsWith("004>> 4005>> ", output);
        }

        [Fact]
        public void RecursionLimit()
        {
            string output = Run("def loop [ loop ]\nloop\n1 print\nexit\n");

            // Col 12 is the loop call inside the definition, and the REPL survives the overflow
            // and still prints 1.
            Assert.Contains("Call stack has overflowed due to recursion at repl, line 1, col 12.\n", output);
            Assert.EndsWith("  in main at repl, line 2, col 1\n003>> 1004>> ", output);
        }

        [Fact]
        public void WrongArgumentTypes()
        {
            Assert.Contains("Invalid argument types String for word 'not' at ", RunScript("\"abc\" not\n"));
            Assert.Contains("Operator '-' cannot be applied to operands of type 'string' and 'long'", RunScript("\"x\" 1 -\n"));
            Assert.Contains("Cannot get head of empty list.", RunScript("nil head\n"));
        }

        [Fact]
        public void WordAfterListOrForEachInBodyRunsOnce()
        {
            string output = RunScript(
                "def g [ \"g-ran\\n\" print ]\n" +
                "def f [ { 1 2 } drop g ]\nf\n" +
                "def h [ { 1 2 } [ print ] for-each \"\\n\" print g ]\nh\n");

            // g-ran appears once per call, both after a list literal and after for-each.
            Assert.Equal("g-ran\n12\ng-ran\n", output);
        }

        [Fact]
        public void ExtendedStructHasParentSlots()
        {
            string output = RunScript(
                "struct point { x y }\n" +
                "extend-struct point point3 { z }\n" +
                "<point3> x>> nil? print\n" +
                "<point3> 1 >>x 2 >>z dup x>> print z>> print\n" +
                "<point3> is-point? print\n");

            // point3 has point's slots, reads an unset x as nil and answers True to is-point?.
            Assert.Equal("True12True", output);
        }

        [Fact]
        public void ExtendedClassProtocolNamesItself()
        {
            string output = RunScript(
                "struct circle { r }\n" +
                "class shape { }\n" +
                "extend-class shape roundish { { _ roundish } roundness }\n" +
                "method { c circle } roundness [ \"round\\n\" print ]\n" +
                "class-member roundish circle\n" +
                "<circle> is-roundish? print\n" +
                "<circle> roundness\n");

            // The extended class takes the new name, so circle joins roundish and roundness
            // dispatches on it.
            Assert.Equal("Trueround\n", output);
        }

        /// <summary>
        /// Shared prelude: two structs that both belong to class shape.
        /// </summary>
        const string Shapes =
            "struct circle { r }\nstruct square { s }\nclass shape { }\nclass-member shape { circle square }\n";

        [Fact]
        public void DispatchPicksMostSpecificMethod()
        {
            // The two arguments are passed as a list. A circle pair matches only the shape method,
            // while circle with square takes the narrower square method.
            Assert.Equal("circle-shape\ncircle-square\n", RunScript(Shapes +
                "method { a circle } { b shape } m [ \"circle-shape\\n\" print ]\n" +
                "method { a circle } { b square } m [ \"circle-square\\n\" print ]\n" +
                "{ <circle> <circle> } m\n{ <circle> <square> } m\n"));

            // The circle method wins for a circle even though it was defined second.
            Assert.Equal("circle shape ", RunScript(Shapes +
                "method { s shape } n [ \"shape \" print ]\n" +
                "method { c circle } n [ \"circle \" print ]\n" +
                "<circle> n <square> n\n"));

            // Each method is narrower in one position only, so neither wins.
            Assert.Contains("Ambiguous match for multimethod 'm' for argument types 'circle', 'square' at ", RunScript(Shapes +
                "method { a circle } { b shape } m [ ]\n" +
                "method { a shape } { b square } m [ ]\n" +
                "{ <circle> <square> } m\n"));
        }

        [Fact]
        public void DispatchErrors()
        {
            // All five input lines run at the REPL, so each error is reported and the next line
            // still runs. point is not a shape, 5 is an Int64, and circle has no name method.
            string output = RunScript(Shapes + "struct point { x }\nmethod { s shape } n [ ]\n", "<point> n\n5 n\nclass named { { _ named } name }\nclass-member named circle\nexit\n");

            Assert.Contains("Multimethod 'n' could not match argument types 'point' at ", output);
            Assert.Contains("Invalid argument type Int64 for multimethod 'n' at ", output);
            Assert.Contains("Struct 'circle' does not implement all of class protocol 'named'.", output);
        }
    }
}
