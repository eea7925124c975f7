/*
 * Runs the generator end to end through Program.Main, using Generated.Run to write inputs into a
 * temporary folder and read back the output file. The first argument picks the kind (commands,
 * invokers or entities), the second is the output path, and the rest are input files. Tests match
 * whole output lines, so exact indentation and spacing matter. They also check exit codes and
 * error messages, and that failing runs leave no output file.
 */
using System;
using System.IO;
using Xunit;

namespace Melmedex.Core.CodeGeneration.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// One command has a documented parameter and an Output&lt;int&gt; return value, and one
        /// query has a Filter with a delegate type, so both the return-value path and the
        /// unknown-type path are exercised.
        /// </summary>
        public const string TwoCommands = @"using System;

namespace Demo.Commands
{
    /// <summary>Moves a cell.</summary>
    [Command]
    public partial class MoveCellCommand
    {
        /// <summary>The cell to move.</summary>
        [Parameter]
        public string Cell { get; set; }

        [Parameter(IsReturnValue = true)]
        public Output<int> Result { get; set; }
    }

    [Query]
    public partial class CountQuery
    {
        [Parameter]
        public int Limit { get; set; }

        [Parameter]
        public Func<int, bool> Filter { get; set; }
    }
}
";

        /// <summary>
        /// One entity has a delegate-typed spec and the other a list of DataReference, contrasting
        /// an unknown type, which is written as object, with a known generic type, which is kept as
        /// written.
        /// </summary>
        public const string TwoEntities = @"namespace Demo.Data
{
    /// <summary>A cell in a grid.</summary>
    [DataEntity]
    public class CellEntity
    {
        /// <summary>The cell's label.</summary>
        [Spec]
        public string Label { get; set; }

        [Spec]
        public Func<int, int> Rule { get; set; }
    }

    [DataEntity]
    public class GridEntity
    {
        [Spec]
        public List<DataReference> Cells { get; set; }
    }
}
";

        [Fact]
        public void CommandsWritesPartialClassesWithInvokeAndSetMethods()
        {
            string[] lines = Generated.Run("commands", TwoCommands);

            Assert.Contains("  partial class MoveCellCommand {", lines);
            // The return-value parameter Result is left out of the parameter list; InvokeAsync
            // returns the Output<int> itself and InvokeAndWait returns its int.
            Assert.Contains("    public static Output<int> InvokeAsync(Melmedex.Core.Commands.IProtectedContext context, string Cell) {", lines);
            Assert.Contains("    public static int InvokeAndWait(Melmedex.Core.Commands.IProtectedContext context, string Cell) {", lines);
            Assert.Contains("    public MoveCellCommand SetCell(string new_Cell)", lines);
            Assert.Contains("  partial class CountQuery {", lines);
            // A query takes IQueryContext instead of IProtectedContext, and with no return value
            // its InvokeAndWait returns void.
            Assert.Contains("    public static void InvokeAndWait(Melmedex.Core.Commands.IQueryContext context, int Limit, Func<int, bool> Filter) {", lines);
            Assert.Contains("    public CountQuery SetLimit(int new_Limit)", lines);
        }

        [Fact]
        public void InvokersWritesAnInvokerClassWithItsJournalName()
        {
            string[] lines = Generated.Run("invokers", TwoCommands);

            // The invoker name drops the Command or Query suffix, so MoveCellCommand gives
            // MoveCellInvoker and CountQuery gives CountInvoker.
            Assert.Contains("  public class MoveCellInvoker {", lines);
            Assert.Contains("    public static string Name = \"MoveCell\";", lines);
            Assert.Contains("    public MoveCellInvoker SetCell(string Cell)", lines);
            Assert.Contains("  public class CountInvoker {", lines);
            Assert.Contains("    public static string Name = \"Count\";", lines);
            // The delegate type of Filter is not a known type, so the invoker setter takes object.
            Assert.Contains("    public CountInvoker SetFilter(object Filter)", lines);
        }

        [Fact]
        public void EntitiesWritesReaderWriterAndPropertiesClasses()
        {
            string[] lines = Generated.Run("entities", TwoEntities);

            Assert.Contains("    public class CellEntityReader", lines);
            Assert.Contains("    public class CellEntityWriter : CellEntityReader", lines);
            Assert.Contains("    public static class CellEntityProperties", lines);
            Assert.Contains("        public string Label", lines);
            Assert.Contains("        public object Rule", lines);
            Assert.Contains("    public class GridEntityReader", lines);
            Assert.Contains("        public List<DataReference> Cells", lines);
        }

        [Fact]
        public void InputFilesAreGatheredWithTheirUsingsWrittenOnce()
        {
            string first = TwoCommands;
            string second = "using System;\nusing Demo.Shared;\nnamespace Demo.More\n{\n    [Command]\n    public partial class ZoomCommand\n    {\n    }\n}\n";
            string[] lines = Generated.Run("commands", first, second);

            Assert.Contains("  partial class MoveCellCommand {", lines);
            Assert.Contains("namespace Demo.More {", lines);
            Assert.Contains("  partial class ZoomCommand {", lines);
            // Both inputs use System, yet the directive appears only once in the output.
            Assert.Equal(1, Generated.Count(lines, "using System;"));
            Assert.Equal(1, Generated.Count(lines, "using Demo.Shared;"));
            // The second output line names each input path in argument order.
            Assert.Matches("^// Automatically generated from .*in0\\.cs, .*in1\\.cs$", lines[1]);
        }

        [Fact]
        public void UsageAndInputErrorsGiveAnExitCodeAndNoOutput()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string output = Path.Combine(folder, "out.cs");
            string malformed = Path.Combine(folder, "malformed.cs");
            File.WriteAllText(malformed, "namespace N\n{\n    [Command]\n    public class XCommand\n    {\n        [Parameter]\n        {\n    }\n}\n");
            string badReturn = Path.Combine(folder, "badreturn.cs");
            File.WriteAllText(badReturn, "namespace N\n{\n    [Command]\n    public class XCommand\n    {\n        [Parameter(IsReturnValue = true)]\n        public int R { get; set; }\n    }\n}\n");

            TextWriter original = Console.Error;
            try {
                // Two arguments with no input file, and an unknown kind, each give exit code 2
                // with usage text.
                Assert.Equal(2, runCapturing(new string[] { "commands", output }, out string usage));
                Assert.StartsWith("Usage:", usage);
                Assert.Equal(2, runCapturing(new string[] { "classes", output, malformed }, out usage));
                Assert.StartsWith("Usage:", usage);

                Assert.Equal(1, runCapturing(new string[] { "commands", output, malformed }, out string message));
                Assert.Equal("Unexpected text \"        {\" while looking for property, at line 7", message);
                Assert.Equal(1, runCapturing(new string[] { "invokers", output, Path.Combine(folder, "missing.cs") }, out message));
                Assert.Contains("missing.cs", message);
                // A return value of plain int is rejected by both the commands and invokers kinds
                // with the same message.
                Assert.Equal(1, runCapturing(new string[] { "commands", output, badReturn }, out message));
                Assert.Equal("Invalid type int for return value", message);
                Assert.Equal(1, runCapturing(new string[] { "invokers", output, badReturn }, out message));
                Assert.Equal("Invalid type int for return value", message);
            }
            finally {
                Console.SetError(original);
            }
            // None of the failing runs created the output file.
            Assert.False(File.Exists(output));
        }

        /// <summary>
        /// Redirects standard error into a buffer for one run of Program.Main and returns its
        /// trimmed text; the caller restores the original writer in its finally block.
        /// </summary>
        private static int runCapturing(string[] args, out string error)
        {
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            int code = Program.Main(args);
            error = captured.ToString().TrimEnd();
            return code;
        }
    }
}
