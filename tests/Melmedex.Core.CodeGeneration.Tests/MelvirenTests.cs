using System.IO;
using System.Linq;
using Melmedex.Core.CodeGeneration.Tests;
using Xunit;

namespace Melviren.Core.CodeGeneration.Tests
{
    /// <summary>
    /// The Melviren version of the readers and writers, called from C# as a caller of the library would.
    /// </summary>
    public class MelvirenTests
    {
        private static CommandCodeReader readCommands(string text)
        {
            CommandCodeReader reader = new CommandCodeReader();
            reader.ReadCode(new StringReader(text));
            return reader;
        }

        [Fact]
        public void CommandCodeWriterWritesPartialClasses()
        {
            StringWriter writer = new StringWriter();
            CommandCodeWriter.Write(readCommands(ProgramTests.TwoCommands).Result, writer, "commands.cs");
            string[] lines = Generated.Lines(writer.ToString());

            Assert.Contains("  partial class MoveCellCommand {", lines);
            Assert.Contains("    public static Output<int> InvokeAsync(Melviren.Core.Commands.ICommandContext context, string Cell) {", lines);
            Assert.Contains("    public MoveCellCommand SetCell(string new_Cell)", lines);
            Assert.Contains("  partial class CountQuery {", lines);
            Assert.Contains("    public static void InvokeAndWait(Melviren.Core.Commands.IQueryContext context, int Limit, Func<int, bool> Filter) {", lines);
            Assert.Contains("    public CountQuery SetLimit(int new_Limit)", lines);
        }

        [Fact]
        public void CommandWrapperWriterWritesInvokerClasses()
        {
            StringWriter writer = new StringWriter();
            CommandWrapperWriter.Write(readCommands(ProgramTests.TwoCommands).Result, writer, "commands.cs");
            string[] lines = Generated.Lines(writer.ToString());

            Assert.Contains("  public class MoveCellInvoker {", lines);
            Assert.Contains("    public static string Name = \"MoveCell\";", lines);
            Assert.Contains("  public class CountInvoker {", lines);
            Assert.Contains("    public static string Name = \"Count\";", lines);
            Assert.Contains("    public CountInvoker SetFilter(object Filter)", lines);
        }

        [Fact]
        public void EntityWrapperWriterWritesEntityClasses()
        {
            EntityCodeReader reader = new EntityCodeReader();
            reader.ReadCode(new StringReader(ProgramTests.TwoEntities));
            StringWriter writer = new StringWriter();
            new EntityWrapperWriter(writer).WriteWrappers(reader.Result);
            string[] lines = Generated.Lines(writer.ToString());

            Assert.Contains("    public class CellEntityReader", lines);
            Assert.Contains("    public class CellEntityWriter : CellEntityReader", lines);
            Assert.Contains("    public static class CellEntityProperties", lines);
            Assert.Contains("        public object Rule", lines);
            Assert.Contains("    public class GridEntityReader", lines);
        }

        [Fact]
        public void ReadersInferNamesAndSkipDisabledOrIgnoredCode()
        {
            CommandCodeReader reader = readCommands(@"namespace N
{
    [Command]
    public partial class MoveCommand
    {
    }
    [Query(""Total"")]
    public partial class SumQuery
    {
    }
    [Command(typeof(Target))]
    public partial class Bound
    {
    }
#if false
    [Command]
    public partial class HiddenCommand
    {
    }
#else
    [Query]
    public partial class CountQuery
    {
    }
#endif
}");
            reader.ReadCode(new StringReader("//Do-not-preprocess-commands\nnamespace N\n{\n    [Command]\n    public partial class IgnoredCommand\n    {\n    }\n}\n"));
            Assert.Equal(new string[] { "MoveCommand", "SumQuery", "Bound", "CountQuery" }, reader.Result.Select(d => d.ClassName));
            Assert.Equal(new string[] { "Move", "Total", null, "Count" }, reader.Result.Select(d => d.CommandName));

            EntityCodeReader entities = new EntityCodeReader();
            entities.ReadCode(new StringReader("namespace N\n{\n    [DataEntity(\"Named\")]\n    public class Whatever\n    {\n    }\n    [DataEntity]\n    public class CellEntity\n    {\n    }\n}\n"));
            entities.ReadCode(new StringReader("//Do-not-preprocess-specs\nnamespace N\n{\n    [DataEntity]\n    public class GridEntity\n    {\n    }\n}\n"));
            Assert.Equal(new string[] { "Named", "Cell" }, entities.Result.Select(d => d.EntityName));
        }
    }
}
