using System;
using System.Collections.Generic;

namespace Melmedex.Core.CodeGeneration
{
    public class KnownTypeIdentifier
    {
        /// <summary>
        /// This is used as a set and the values are ignored. Lookup is case-sensitive, which is why
        /// both "string" and "String" are listed.
        /// </summary>
        private static Dictionary<string, bool> _knownTypeSet =
            makeKnownTypeSet(
                new string[] { "int", "float", "double", "bool", "string", "object", "String",
                                   "DataReference", "DataReferenceSet", "DataContainerReference",
                 });

        static private Dictionary<string, bool> _knownGenericTypeSet = makeKnownTypeSet(
                new string[] { "List", "Dictionary", "Output"});

        public static bool IsKnownType(string shouldBeKnown)
        {
            return isKnownType(TypeParser.Parse(shouldBeKnown));
        }

        private static bool isKnownType(TypeParser.TypeNode typeNode)
        {
            if (typeNode.GenericParameters.Count == 0) {
                // Regular types may carry a nullable or array suffix, such as X? or X[].
                string type = typeNode.Type.TrimEnd('?', '[', ']');
                return _knownTypeSet.ContainsKey(type);
            }

            // If we're here, we're dealing with a generic type, of the form X<Y>.

            if (!_knownGenericTypeSet.ContainsKey(typeNode.Type)) {
                return false;  // the type is not known
            }
            // type is known, so now we need to look at the parameters
            foreach (var param in typeNode.GenericParameters) {
                if (!isKnownType(param)) {
                    return false;
                }
            }

            return true; // the formal type is known, and all parameters are known
        }

        private static Dictionary<string, bool> makeKnownTypeSet(string[] types)
        {
            Dictionary<string, bool> h = new Dictionary<string, bool>();
            foreach (string type in types) {
                // Add throws on a duplicate, so each list must hold distinct names.
                h.Add(type, true);
            }
            return h;
        }
    }
}
