/*
 * Starts the Concat interpreter. It loads a system library, then runs a script, a REPL, or a
 * script followed by a REPL. Main wires one shared Interpreter and Parser into static fields and
 * defines extra words on the interpreter. File and REPL input both pass through execString, which
 * scans and parses the text and then runs it. When parsing fails, the message is printed. When
 * execution fails, the failing source line is shown with a caret, followed by a coloured stack
 * trace, and the interpreter's call stack is cleared. Console colours come from a shared array
 * that REPL words can change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Concat
{
    class Program
    {
        /// <summary>
        /// names and colors are parallel arrays indexed by the constants below; each name yields a
        /// set-&lt;name&gt;-color word in REPL mode that overwrites its slot.
        /// </summary>
        static string[] names = { "prompt", "error", "stacktrace-name", "stacktrace-file", "stacktrace-line", "stacktrace-col" };
        static ConsoleColor[] colors = { ConsoleColor.Green, ConsoleColor.Red, ConsoleColor.Yellow, ConsoleColor.Cyan, ConsoleColor.Magenta, ConsoleColor.White };

        const int PROMPT = 0;
        const int ERROR = 1;
        const int STACK_TRACE_NAME = 2;
        const int STACK_TRACE_FILE = 3;
        const int STACK_TRACE_LINE = 4;
        const int STACK_TRACE_COL = 5;

        private static Interpreter interpreter;
        private static Parser parser;

        static void Main(string[] args)
        {
            // Relative paths, including the startup library and included files, resolve against
            // the program's own directory.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // Prints usage and stops.
            if (args.Length > 2)
            {
                Console.WriteLine(@"usage: 
    concat              - runs Concat REPL
    concat *.cct        - runs the specified Concat file
    concat *.cct -repl  - runs the specified Concat file, then the REPL");
                return;
            }

            string file = null;
            bool isFile = false;
            bool isRepl = true;
            // One argument runs only the file; two arguments also start the REPL. Only the
            // argument count is checked, so "concat a.cct anything" also opens the REPL.
            if (args.Length > 0)
            {
                isFile = true;
                file = args[0];
                isRepl = args.Length == 2;
            }

            interpreter = new Interpreter(10000);

            Builtins builtins = new Builtins(interpreter);
            parser = new Parser();
            // Builtins gets the same Parser instance that execString later feeds with scanners.
            builtins.setParser(parser);
            interpreter.defineAll(builtins);

            // The word pushes true when the file runs and false if anything throws. Any value is
            // accepted as a path through ToString.
            interpreter.define("include", new BuiltinWord(new string[] { "file" }, arg => {
                string f = arg[0].ToString();
                try
                {
                    interpreter.execFile(f);
                    return new object[] { true };
                }
                catch
                {
                    return new object[] { false };
                }
            }));

            // Runs after include is defined, so the library can use it, but before the colour and
            // REPL words exist.
            interpreter.execFile("../../system.cct");

            if (isRepl)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    // Copies the index so each closure keeps its own slot; the for-loop variable
                    // is shared by all iterations and would read as names.Length afterwards.
                    int j = i;
                    interpreter.define("set-" + names[i] + "-color", new BuiltinWord(new string[] { "color" }, arg =>
                    {
                        // The argument must be a boxed ConsoleColor, such as the value make-color
                        // returns; anything else throws on the cast.
                        colors[j] = (ConsoleColor)arg[0];
                        return new object[0];
                    }));
                }

                interpreter.define("make-color", new BuiltinWord(new string[] { "name" }, arg =>
                {
                    // The argument must be a Symbol. Enum.Parse throws on a name that is not a
                    // ConsoleColor member.
                    return new object[] { Enum.Parse(typeof(ConsoleColor), ((Symbol)arg[0]).sym) };
                }));
            }

            if (isRepl)
            {
                interpreter.define("reset", new BuiltinWord(new string[] { }, arg =>
                {
                    Console.Clear();
                    // The nested Main builds a fresh interpreter and parser in the static fields.
                    // Exit then stops the process, so the old REPL loop never resumes.
                    Main(args);
                    Environment.Exit(0);
                    return new object[] { };
                }));

                interpreter.define("clear-data", new BuiltinWord(new string[] { }, _ =>
                {
                    interpreter.clearDataStack();
                    return new object[] { };
                }));
            }

            interpreter.define("exit", new BuiltinWord(new string[] { }, _ =>
            {
                // Defined in every mode, so scripts can stop the process too.
                Environment.Exit(0);
                return new object[] { };
            }));

            // The script runs before the REPL, so its definitions are available there.
            if (isFile)
                runFile(file);

            if (isRepl)
                doRepl();
        }

        private static void doRepl()
        {
            // line is the 1-based prompt number. ln is the 0-based index of this entry's first
            // line in lines. For example, if "a \" and "b" are entered first, ln is 0, two lines
            // are stored, and the next entry gets ln 2.
            int line = 1;
            List<string> lines = new List<string>();
            while (true)
            {
                int ln = line-1;
                write(colors[PROMPT], line.ToString("000") + ">> ");
                string text = Console.ReadLine();
                // The end of standard input ends the REPL, as exit does.
                if (text == null)
                    return;
                line++;
                // A trailing backslash is replaced by a newline and the next input line is
                // appended, so one entry can span several lines.
                while (text.EndsWith("\\"))
                {
                    text = text.Remove(text.Length - 1) + "\n";
                    write(colors[PROMPT], line.ToString("000") + ".. ");
                    text += Console.ReadLine();
                    line++;
                }

                // Every REPL line ever entered is kept, so showErrorLoc can index by absolute line
                // across entries.
                lines.AddRange(text.Split('\n'));

                execString("repl", ln, text, lines);
            }
        }

        private static void runFile(string file)
        {
            // A missing file only prints an error; the REPL still starts if it was requested.
            if (!File.Exists(file))
            {
                Console.Error.WriteLine("Could not find file '" + file + "' for interpretation.");
                return;
            }

            string text = File.ReadAllText(file);

            execString(file, 0, text, text.Split('\n').ToList());
        }

        private static void execString(string file, int line, string input, List<string> lines)
        {
            // REPL input is labelled "repl", so showErrorLoc looks those lines up in the list passed
            // in; a script keeps its file name, so its words called later from the REPL show its
            // own lines.
            Scanner scanner = new Scanner(file, new StringReader(input), line);

            // prog stays null when scanning or parsing fails, so nothing runs. Other exception
            // types from parsing propagate out.
            Term[] prog = null;
            try
            {
                parser.setScanner(scanner);
                prog = parser.parseAll();
            }
            catch (ScanException ex)
            {
                writeln(colors[ERROR], ex.Message);
            }
            catch (ParseException ex)
            {
                writeln(colors[ERROR], ex.Message);
            }
            if (prog != null)
            {
                try
                {
                    interpreter.execProg(prog);
                }
                catch (RuntimeException ex)
                {
                    Console.WriteLine();

                    // RuntimeException carries its own stack snapshot; other exceptions use the
                    // interpreter's live call stack. Either way the call stack is cleared
                    // afterwards so the next run starts empty.
                    showErrorLoc(lines, ex.stack.getLoc());
                    writeln(colors[ERROR], ex.Message);
                    writeCallStack(colors[STACK_TRACE_NAME], colors[STACK_TRACE_FILE], colors[STACK_TRACE_LINE], colors[STACK_TRACE_COL], ex.stack);

                    interpreter.clearCallStack();
                }
                catch (Exception ex)
                {
                    Console.WriteLine();

                    showErrorLoc(lines, interpreter.getCallStack().getLoc());
                    writeln(colors[ERROR], ex.Message);
                    writeCallStack(colors[STACK_TRACE_NAME], colors[STACK_TRACE_FILE], colors[STACK_TRACE_LINE], colors[STACK_TRACE_COL], interpreter.getCallStack());

                    interpreter.clearCallStack();
                }
            }
        }

        private static void showErrorLoc(List<string> lines, Location loc)
        {
            // A location without values prints no source line.
            if (!loc.hasValues)
                return;

            string errorLine = "";
            // Script lines are re-read from disk, and loc.line is used as a 0-based index.
            if (loc.file != "repl")
                errorLine = File.ReadAllLines(loc.file)[loc.line];
            else
                errorLine = lines[loc.line];

            Console.WriteLine("      " + errorLine);
            Console.Write("      ");
            // The padding repeats tabs from the source line so the caret lines up under a
            // tab-indented column.
            for (int i = 0; i < loc.col; i++)
                Console.Write(errorLine[i] == '\t' ? '\t' : ' ');
            Console.WriteLine("^");
        }

        private static void writeCallStack(ConsoleColor name, ConsoleColor file, ConsoleColor line, ConsoleColor col, CallStack stack)
        {
            Console.WriteLine("Stack trace:");
            foreach (var call in stack.getCallFrames())
            {
                Console.Write("  in ");
                // Each frame prints its name with its arguments joined by spaces.
                write(name, call.name + "(" + Util.concat(Util.interleave(call.getargs(), " ")) + ")");

                Location loc = call.loc;
                // A frame with a null location prints nothing after its name, and one without
                // values prints "(external source)".
                if (loc != null)
                {
                    Console.Write(" at ");
                    if (loc.hasValues)
                        writeLoc(file, line, col, loc);
                    else
                        write(file, "(external source)");
                }
                Console.WriteLine();
            }
            // The trace always ends with a main entry at the program's location.
            Console.Write("  in ");
            write(name, "main");
            Console.Write(" at ");
            var progLoc = stack.getProgLoc();
            if (progLoc.hasValues)
                writeLoc(file, line, col, progLoc);
            else
                write(file, "(external source)");
            Console.WriteLine();
        }

        private static void writeLoc(ConsoleColor file, ConsoleColor line, ConsoleColor col, Location loc)
        {
            write(file, loc.file);
            Console.Write(", ");
            write(line, "line " + (loc.line + 1));
            Console.Write(", ");
            write(col, "col " + (loc.col + 1));
        }

        private static void write(ConsoleColor color, string text)
        {
            // The previous colour is restored so text written afterwards keeps the console's
            // normal colour.
            ConsoleColor prev = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.Write(text);
            Console.ForegroundColor = prev;
        }

        private static void writeln(ConsoleColor color, string text)
        {
            write(color, text + Environment.NewLine);
        }
    }
}
