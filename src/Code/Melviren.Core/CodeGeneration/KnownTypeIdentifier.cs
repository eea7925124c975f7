/*
 * Decides whether a type name is one the code generator recognises. Plain names are checked
 * against a fixed set of scalar and reference types, and generic names against a set of allowed
 * generic containers. IsKnownType parses the string into a type node, and isKnownType walks that
 * node recursively, so every generic argument must also be known.
 */
using Melmedex.Core.CodeGeneration;
using System;
using System.Collections.Generic;

namespace Melviren.Core.CodeGeneration
{
    public class KnownTypeIdentifier
    {
        private static Dictionary<string, bool> _knownTypeSet;
        private static Dictionary<string, bool> _knownGenericTypeSet;

        static KnownTypeIdentifier()
        {
            _knownTypeSet = makeKnownTypeSet(
                new string[]
                {
                    "int", "float", "double", "bool",
                    "string", "object", "String",
                    "DataReference", "DataReferenceSet", "DataContainerReference"
                }
            );
            _knownGenericTypeSet = makeKnownTypeSet(
                new string[]
                {
                    "List", "Dictionary", "Output"
                }
            );
        }


        public static bool IsKnownType(string shouldBeKnown)
        {
            TypeParser.TypeNode node = TypeParser.Parse(shouldBeKnown);
            return isKnownType(node);
        }
        private static bool isKnownType(TypeParser.TypeNode typeNode)
        {
            if (typeNode.GenericParameters.Count == 0)
            {
                // Trailing ?, [ and ] characters are trimmed, so int?, int[] and int all count as
                // int.
                string type = typeNode.Type.TrimEnd(new char[] { '?', '[', ']' });
                return _knownTypeSet.ContainsKey(type);
            }
            // A generic type is known only if its outer name and all its arguments are known:
            // Dictionary<string, List<int>> is known, but List<Order> is not.
            if (!_knownGenericTypeSet.ContainsKey(typeNode.Type))
            {
                return false;
            }
            foreach (TypeParser.TypeNode param in typeNode.GenericParameters)
            {
                if (!isKnownType(param))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Builds a lookup that is used as a set; Dictionary.Add throws if a name is listed twice.
        /// </summary>
        private static Dictionary<string, bool> makeKnownTypeSet(string[] types)
        {
            Dictionary<string, bool> d = new Dictionary<string, bool>();
            foreach (string t in types)
            {
                d.Add(t, true);
            }
            return d;
        }
    }
}
