/*
 * Checks how EntityCodeReader turns attributed C# text into entity descriptions: which classes
 * become entities, what names they get, and which properties are kept with their types and
 * optionality.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Melmedex.Core.CodeGeneration.Tests
{
    public class EntityReadingTests
    {
        [Fact]
        public void EntityNamesPropertiesAndContainersFollowTheAttributes()
        {
            EntityCodeReader reader = new EntityCodeReader();
            reader.ReadCode(new StringReader(@"namespace N
{
    [DataEntity(""Named"")]
    public class Whatever
    {
        [Spec]
        [Browsable(false)]
        public int Size { get; set; }
        [Spec]
        public string? Label { get; set; }
        [Spec(IsOptional = true)]
        public double Weight { get; set; }
    }
    [DataEntity]
    public class CellEntity
    {
    }
    [ExtensibleSpec]
    public class GridSpec
    {
    }
    [DataEntity(ContainerTypes = new[] { typeof(CellEntity) })]
    public class Box
    {
    }
}"));

            // The explicit name wins over the class name Whatever, CellEntity loses its Entity
            // suffix, GridSpec keeps its name, and Box, marked only with ContainerTypes, gives no
            // entry.
            Assert.Equal(new string[] { "Named", "Cell", "GridSpec" }, reader.Result.Select(d => d.EntityName));
            EntityCodeReader.PropertyInfo[] properties = reader.Result[0].Properties.ToArray();
            Assert.Equal(new string[] { "Size", "Label", "Weight" }, properties.Select(p => p.Name));
            // The nullable marker is dropped from string? and makes Label optional instead, while
            // Browsable(false) between Spec and the property does not stop Size from being read.
            Assert.Equal(new string[] { "int", "string", "double" }, properties.Select(p => p.Type));
            Assert.Equal(new bool[] { false, true, true }, properties.Select(p => p.IsOptional));
        }
    }
}
