/*
 * Adds a HasFlag test to InvokeStyles values: true when every bit of flag is set in options.
 */
namespace Melmedex.Core.CodeGeneration
{
    public static class CodeWriterExtensionMethods
    {
        public static bool HasFlag(this CommandCodeWriter.InvokeStyles options, CommandCodeWriter.InvokeStyles flag)
        {
            // An all-bits match is required; a zero flag always returns true, since (options & 0)
            // == 0.
            return (options & flag) == flag;
        }
    }
}
