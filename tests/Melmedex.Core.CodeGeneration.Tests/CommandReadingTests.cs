using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Melmedex.Core.CodeGeneration.Tests
{
    public class CommandReadingTests
    {
        private static CommandCodeReader read(params string[] texts)
        {
            CommandCodeReader reader = new CommandCodeReader();
            foreach (string text in texts) {
                reader.ReadCode(new StringReader(text));
            }
            return reader;
        }

        private static string[] writeCommands(CommandCodeReader reader)
        {
            StringWriter writer = new StringWriter();
            CommandCodeWriter.Write(reader.Result, writer, "test");
            return Generated.Lines(writer.ToString());
        }

        private static string[] writeInvokers(CommandCodeReader reader)
        {
            StringWriter writer = new StringWriter();
            CommandWrapperWriter.Write(reader.Result, writer, "test");
            return Generated.Lines(writer.ToString());
        }

        [Fact]
        public void CommandNamesAndKindsFollowTheAttributes()
        {
            CommandCodeReader reader = read(@"namespace N
{
    [Command]
    public partial class MoveCommand
    {
    }
    [Query]
    public partial class CountQuery
    {
    }
    [Command(""Renamed"")]
    public partial class Other
    {
    }
    [Command(typeof(Target))]
    public partial class Bound
    {
    }
    [SessionCommand]
    public partial class LoginCommand
    {
    }
    [Command(Hidden = true)]
    public sealed partial class Plain
    {
    }
}");

            Assert.Equal(new string[] { "MoveCommand", "CountQuery", "Other", "Bound", "LoginCommand", "Plain" }, reader.Result.Select(d => d.ClassName));
            Assert.Equal(new string[] { "Move", "Count", "Renamed", null, "Login", "Plain" }, reader.Result.Select(d => d.CommandName));
            Assert.Equal(new bool[] { false, true, false, false, false, false }, reader.Result.Select(d => d.IsQuery));

            string[] invokers = writeInvokers(reader);
            Assert.Equal(5, invokers.Count(l => l.StartsWith("  public class ")));
            Assert.DoesNotContain(invokers, l => l.Contains("Bound"));
            Assert.Contains("    public static void InvokeAndWait(Melmedex.Core.Commands.IQueryContext context) {", invokers);

            string[] commands = writeCommands(reader);
            Assert.Contains("  partial class Bound {", commands);
            Assert.Contains("    public static void InvokeAndWait(Melmedex.Core.Commands.IQueryContext context) {", commands);
            Assert.Contains("    public static void InvokeAndWait(Melmedex.Core.Commands.IProtectedContext context) {", commands);
        }

        [Fact]
        public void ParametersCarryOptionalityReturnValueAndDocs()
        {
            CommandCodeReader reader = read(@"namespace N
{
    [Command]
    public partial class SetCommand
    {
        /// <summary>The target cell.</summary>
        [Parameter]
        public string Target { get; set; }
        [Parameter(IsOptional = true)]
        public int Count { get; set; }
        [Optional]
        [Parameter]
        public double Weight { get; set; }
        [Parameter]
        public string? Note { get; set; }
        [Parameter(IsReturnValue = true)]
        public Output<int> Result { get; set; }
    }
}");

            CommandParamInfo[] args = reader.Result.Single().Args.ToArray();
            Assert.Equal(new string[] { "Target", "Count", "Weight", "Note", "Result" }, args.Select(a => a.Name));
            Assert.Equal(new bool[] { false, true, true, true, false }, args.Select(a => a.IsOptional));
            Assert.Equal(new bool[] { false, false, false, false, true }, args.Select(a => a.IsReturnValue));
            Assert.Equal("string?", args[3].TypeDeclaration());

            string[] commands = writeCommands(reader);
            Assert.Contains("    public static int InvokeAndWait(Melmedex.Core.Commands.IProtectedContext context, string Target, int Count, double Weight, string? Note) {", commands);
            Assert.Contains("    public static SetCommand Create(string Target)", commands);
            int doc = Array.IndexOf(commands, "        if (paramName == \"Target\")");
            Assert.Equal("            return @\"The target cell.\";", commands[doc + 2]);
            Assert.Equal(1, commands.Count(l => l.StartsWith("        if (paramName ==")));
        }

        [Fact]
        public void PublishedAttributeAndContextOnlyInvokeShapeTheWrittenMethods()
        {
            CommandCodeReader reader = read(@"namespace N
{
    [Command]
    [Published]
    public partial class ShowCommand
    {
        [Parameter]
        public string Text { get; set; }
    }
    [Command]
    public partial class DebugCommand
    {
        [Parameter]
        public string Text { get; set; }
        public void InvokeAndWait(IProtectedContext context)
        {
        }
    }
}");

            Assert.Equal(new bool[] { false, true }, reader.Result.Select(d => d.HasContextOnlyInvokeMethod));
            string[] commands = writeCommands(reader);
            int debug = Array.IndexOf(commands, "  partial class DebugCommand {");
            Assert.Equal(10, commands.Take(debug).Count(l => l.Trim() == "[Published]"));
            Assert.Equal(0, commands.Skip(debug).Count(l => l.Trim() == "[Published]"));
            string fluent = "    public void InvokeAndWait(Melmedex.Core.Commands.IProtectedContext context)";
            Assert.Contains(fluent, commands.Take(debug));
            Assert.DoesNotContain(fluent, commands.Skip(debug));
        }

        [Fact]
        public void PreprocessorPartsAndMagicCommentsDecideWhatIsRead()
        {
            CommandCodeReader reader = read(@"namespace N
{
#if false
    [Command]
    public partial class HiddenCommand
    {
    }
#else
    [Command]
    public partial class ShownCommand
    {
    }
#endif
#if DEBUG
    [Command]
    public partial class DebugOnlyCommand
    {
    }
#endif
#if false
#if true
    [Command]
    public partial class NestedHiddenCommand
    {
    }
#endif
#endif
}", @"//Do-not-preprocess-commands
namespace N
{
    [Command]
    public partial class IgnoredCommand
    {
    }
}");

            Assert.Equal(new string[] { "ShownCommand", "DebugOnlyCommand" }, reader.Result.Select(d => d.ClassName));

            EntityCodeReader entities = new EntityCodeReader();
            entities.ReadCode(new StringReader("//Do-not-preprocess-specs\nnamespace N\n{\n    [DataEntity]\n    public class CellEntity\n    {\n    }\n}\n"));
            Assert.Empty(entities.Result);
        }
    }
}
