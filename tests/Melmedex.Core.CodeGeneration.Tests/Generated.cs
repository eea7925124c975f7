using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Melmedex.Core.CodeGeneration.Tests
{
    /// <summary>
    /// Runs the generator on C# text given by a test, and splits what it wrote into lines.
    /// </summary>
    public static class Generated
    {
        /// <summary>
        /// Writes each input to a file of a new temporary folder, runs the program's start
        /// on them, and returns the lines of the output file.
        /// </summary>
        public static string[] Run(string kind, params string[] inputs)
        {
            // Each run gets a fresh folder, so files left by other runs are never read as inputs.
            string folder = Directory.CreateTempSubdirectory().FullName;
            List<string> args = new List<string> { kind, Path.Combine(folder, "out.cs") };
            for (int i = 0; i < inputs.Length; i++) {
                string input = Path.Combine(folder, "in" + i + ".cs");
                File.WriteAllText(input, inputs[i]);
                args.Add(input);
            }
            // Arguments go kind, output path, then inputs. A nonzero exit fails here, before the
            // output is read.
            Assert.Equal(0, Program.Main(args.ToArray()));
            return Lines(File.ReadAllText(args[1]));
        }

        public static string[] Lines(string text)
        {
            // Carriage returns are dropped so expected lines match whatever line ending the writer
            // used.
            return text.Replace("\r", "").Split('\n');
        }

        public static int Count(string[] lines, string line)
        {
            return lines.Count(l => l == line);
        }
    }
}
