using System;

namespace Melmedex.Core.CodeGeneration
{
    public static class Version
    {
        public const string GeneratedCodeAttr = "[System.CodeDom.Compiler.GeneratedCode(\"Melmedex.Core.CodeGeneration\", \"0.0\")]";
    }
}
