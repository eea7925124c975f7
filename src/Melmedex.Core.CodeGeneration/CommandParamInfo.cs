/*
 * Describes one command parameter from its type text and name, treating a trailing question mark
 * as marking it optional and nullable, and rebuilds the declaration text from those parts.
 */
using System;

namespace Melmedex.Core.CodeGeneration
{
    public class CommandParamInfo
    {
        public CommandParamInfo(string type, string name)
        {
            Type = type;
            Name = name;
            // The type must not be null here, since EndsWith is called on it directly.
            if (Type.EndsWith("?"))
            {
                IsOptional = true;
                NullableIfOptional = true;
                // Trailing spaces are trimmed too, so "int ?" becomes "int".
                Type = Type.TrimEnd(new char[] { '?', ' ' });
            }
        }

        public string TypeDeclaration()
        {
            string res = Type;
            if (IsOptional && NullableIfOptional)
            {
                // The "?" comes back only while both flags stay set, so clearing
                // NullableIfOptional yields the bare type.
                res += "?";
            }
            return res;
        }

        public string ParameterDeclaration()
        {
            return TypeDeclaration() + " " + Name;
        }

        public string Name;
        public string Type;
        public string DocString;
        public bool IsOptional;
        public bool IsReturnValue;
        public bool NullableIfOptional;
    }
}
