/*
 * Turns one or more C# input files into one generated output file, with the first argument
 * choosing one of three generators. All inputs go in order into a single reader, so its result
 * covers every file. The output is built in memory and written to disk only once generation has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melmedex.Core.CodeGeneration
{
    /// <summary>
    /// The command-line start: reads the input files for one kind of generated code,
    /// and writes that code to the output file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A mode, an output path and at least one input are needed; anything else exits with
            // code 2.
            if (args.Length < 3 || (args[0] != "commands" && args[0] != "invokers" && args[0] != "entities")) {
                Console.Error.WriteLine("Usage: Melmedex.Core.CodeGeneration commands|invokers|entities <output.cs> <input.cs>...");
                return 2;
            }
            string[] inputs = args.Skip(2).ToArray();
            try {
                StringWriter writer = new StringWriter();
                if (args[0] == "entities") {
                    EntityCodeReader reader = new EntityCodeReader();
                    readAll(reader, inputs);
                    new EntityWrapperWriter(writer).WriteWrappers(reader.Result);
                }
                else {
                    CommandCodeReader reader = new CommandCodeReader();
                    readAll(reader, inputs);
                    // The comma-joined input paths are passed as the description to both command
                    // writers.
                    string description = String.Join(", ", inputs);
                    if (args[0] == "commands") {
                        CommandCodeWriter.Write(reader.Result, writer, description);
                    }
                    else {
                        CommandWrapperWriter.Write(reader.Result, writer, description);
                    }
                }
                File.WriteAllText(args[1], writer.ToString());
            }
            catch (Exception e) {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Each file is closed before the next one is opened.
        /// </summary>
        private static void readAll(BaseCodeReader reader, IEnumerable<string> inputs)
        {
            foreach (string input in inputs) {
                using (StreamReader file = File.OpenText(input)) {
                    reader.ReadCode(file);
                }
            }
        }
    }
}
