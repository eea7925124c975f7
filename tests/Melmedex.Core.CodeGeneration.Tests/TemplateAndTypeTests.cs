/*
 * Checks the helpers the generators rely on: known-type detection, parsing of type names into
 * trees, and filling of text templates.
 */
using System;
using Xunit;

namespace Melmedex.Core.CodeGeneration.Tests
{
    public class TemplateAndTypeTests
    {
        [Theory]
        [InlineData("Dictionary<string, List<DataReference>>", true)]
        [InlineData("int[]", true)]
        [InlineData("double?", true)]
        [InlineData("Widget", false)]
        [InlineData("Func<int, int>", false)]
        [InlineData("List<Widget>", false)]
        public void KnownTypesIncludeNestedGenericsOfKnownTypes(string type, bool known)
        {
            // A generic type counts as known only when the outer type and every type argument are
            // known. List<Widget> fails on Widget, and Func<int, int> fails on Func itself.
            Assert.Equal(known, KnownTypeIdentifier.IsKnownType(type));
        }

        [Fact]
        public void TypeParserBuildsATreeAndRejectsMalformedTypes()
        {
            // Spaces around angle brackets and commas are ignored, and an array suffix stays part
            // of the leaf type name.
            TypeParser.TypeNode node = TypeParser.Parse("Dictionary< string ,List<int[]> >");
            Assert.Equal("Dictionary", node.Type);
            Assert.Equal("string", node.GenericParameters[0].Type);
            Assert.Equal("int[]", node.GenericParameters[1].GenericParameters[0].Type);

            Assert.StartsWith("Unbalanced generics", Assert.Throws<Exception>(() => TypeParser.Parse("List<int")).Message);
            Assert.StartsWith("Parse error in type", Assert.Throws<Exception>(() => KnownTypeIdentifier.IsKnownType("int*")).Message);
        }

        [Fact]
        public void TemplateFillerRepeatsLinesAndInsertsBeforeMarkers()
        {
            StringTemplateFiller filler = new StringTemplateFiller("  /// {doc}.\n{name}-{name}\n{list}");
            filler.Replace("doc", "first\nsecond");
            filler.Replace("name", "x");
            filler.InsertLineBefore("list", "item");
            // A multi-line value repeats its whole line once per value line, keeping the prefix
            // and suffix. InsertLineBefore adds its line with a CRLF ending and keeps the marker
            // for later inserts.
            Assert.Equal("  /// first.\n  /// second.\nx-x\nitem\r\n{list}", filler.ToString());

            Assert.Throws<ArgumentNullException>(() => filler.Replace("list", null));
        }
    }
}
