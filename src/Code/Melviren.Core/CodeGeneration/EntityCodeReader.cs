/*
 * Collects entity descriptions from C# source lines that the base reader passes to these hook
 * methods. Each class marked with a DataEntity attribute becomes a Details record holding its
 * namespace, using declarations, class and entity names, doc summary and properties. TopLevelTests
 * and ClassLevelTests recognise attributes and set the parse state or the optional flag. They push
 * the rest of the line back into the reader so it is parsed again. FoundClass and FoundProperty
 * fill the shared Accumulator, and MaybeStoreCompletedItem moves it into Result once a class name
 * is known. Setup must run before the other hooks, because it creates the Accumulator.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Melviren.Core.CodeGeneration
{
    public class EntityCodeReader : BaseCodeReader
    {
        /// <summary>
        /// Completed records, in the order they are stored; a record is added here only after a
        /// class name was found for it.
        /// </summary>
        public List<Details> Result = new List<Details>();
        /// <summary>
        /// Record being built for the current class; after each store it is replaced by a fresh one
        /// that keeps the namespace and using declarations.
        /// </summary>
        private Details Accumulator;


        /// <summary>
        /// Matches the start of a DataEntity attribute even when its closing bracket is on a later
        /// line; group 1 captures the text inside the parentheses, which is empty when there are
        /// none.
        /// </summary>
        private static Regex dataEntityAttributeMaybeUnterminatedRE =
            new Regex("^\\s*\\[\\s*DataEntity\\s*(?:\\((.*)\\))?", RegexOptions.Multiline);
        private static Regex dataEntityAttributeTerminatedRE =
            new Regex("^\\s*\\[\\s*DataEntity\\s*(?:\\((.*)\\))?\\s*\\]", RegexOptions.Multiline);
        /// <summary>
        /// Takes a leading quoted string, such as "Order" in [DataEntity("Order", ...)], as the
        /// entity name.
        /// </summary>
        private static Regex entityNameInAttributeRE =
            new Regex("^\\s*\"([^\"]+)\"");
        private static Regex propertyAttributeRE =
            new Regex("^\\s*\\[\\s*Spec\\s*(?:\\((.*)\\))?\\s*\\]");
        private static Regex propertyAttributeOptionalSpecifierRE =
            new Regex("IsOptional\\s*=\\s*true");
        private static Regex optionalAttributeRE =
            new Regex("^\\s*\\[\\s*Optional\\s*\\]");
        private static Regex magicIgnoreComment =
            new Regex("^\\s*//Do-not-preprocess-specs");

        /// <summary>
        /// Set by an Optional attribute, by a Spec attribute with IsOptional = true, or by a
        /// nullable property type; it marks the next property found.
        /// </summary>
        bool paramIsOptional;

        protected override void FoundClass(Match m)
        {
            Accumulator.ClassName = m.Groups[1].Value;
            // An entity name already taken from the DataEntity attribute takes precedence over the
            // class name.
            if (Accumulator.EntityName == null)
            {
                Accumulator.EntityName = Accumulator.ClassName;
                // The default entity name drops an Entity suffix: OrderEntity becomes Order, while
                // a class named Order keeps its name.
                if (Accumulator.EntityName.EndsWith("Entity"))
                {
                    Accumulator.EntityName = 
                        Accumulator.EntityName.Substring(0, Accumulator.EntityName.Length - 6);
                }
            }
            if (currentXMLDoc != null)
            {
                Accumulator.ClassDocSummary = currentXMLDoc.ToString().Trim();
                // Cleared so the same documentation is not attached to the following member.
                currentXMLDoc = null;
            }
        }

        protected override void ResetParseState()
        {
            paramIsOptional = false;
        }

        protected override void FoundProperty(string type, string name)
        {
            // A nullable type marks the property optional and is stored without the marker, so
            // int? is recorded as int.
            if (type.EndsWith("?"))
            {
                type = type.Substring(0, type.Length - 1).Trim();
                paramIsOptional = true;
            }

            PropertyInfo param = new PropertyInfo(type, name);
            if (currentXMLDoc != null)
            {
                // Only the summary tags are removed; any other XML in the doc comment stays in the
                // string.
                param.DocString = currentXMLDoc.ToString().Replace("<summary>", "").Replace("</summary>", "").Trim();
                currentXMLDoc = null;
            }
            if (paramIsOptional)
            {
                param.IsOptional = true;
            }
            Accumulator.Properties.Add(param);
            
        }

        protected override bool ClassLevelTests(string line, ref Match m, MyReader reader)
        {
            m = optionalAttributeRE.Match(line);
            if (m.Success)
            {
                paramIsOptional = true;
                // The text after the attribute, such as a declaration on the same line, is pushed
                // back so it gets parsed too.
                reader.PushBack(line.Substring(m.Length));
                return true;
            }
            return false;
        }

        protected override bool TopLevelTests(List<string> usingDecls, string line, ref Match m, MyReader reader)
        {
            m = dataEntityAttributeMaybeUnterminatedRE.Match(line);
            if (m.Success)
            {
                // A new DataEntity attribute ends the previous entity, so that entity is stored
                // before this one is read.
                MaybeStoreCompletedItem();
                // Any line mentioning ContainerTypes is taken as a container attribute, not as an
                // entity.
                if (line.Contains("ContainerTypes"))
                {
                    return false; // ignore it, this is a container
                }
                if (m.Groups[1] != null)
                {
                    Match m2 = entityNameInAttributeRE.Match(m.Groups[1].Value);
                    if (m2.Success)
                    {
                        Accumulator.EntityName = m2.Groups[1].Value;
                    }
                }
                State = ParseState.LookingForClass;
                // When the attribute closes on this line, whatever follows the closing bracket,
                // such as the class declaration, is pushed back for parsing; an unterminated
                // attribute pushes nothing back.
                Match term = dataEntityAttributeTerminatedRE.Match(line);
                if (term.Success)
                {
                    reader.PushBack(line.Substring(term.Length));
                }
                return true;
            }

            m = propertyAttributeRE.Match(line);
            if (m.Success)
            {
                State = ParseState.LookingForProperty;
                reader.PushBack(line.Substring(m.Length));
                if (m.Groups.Count > 1)
                {
                    if (m.Groups.Count > 2)
                    {
                        string mess = "Internal error: more matches in RE than expected: expected 0 or 1 group, got:";
                        foreach (Group g in m.Groups)
                        {
                            mess += "\n * " + g.Value;
                        }
                        throw new Exception(mess);
                    }
                    
                    // Only the IsOptional = true setting is read from the Spec arguments; nothing
                    // else in them is used.
                    string opts = m.Groups[1].Value;
                    if (propertyAttributeOptionalSpecifierRE.Match(opts).Success)
                    {
                        paramIsOptional = true;
                    }
                }
                    return true;
            }
            m = optionalAttributeRE.Match(line);
            if (m.Success)
            {
                paramIsOptional = true;
                reader.PushBack(line.Substring(m.Length));
                return true;
            }
            return false;
        }

        protected override void Setup(List<string> usingDecls)
        {
            Accumulator = new Details();
            Accumulator.UsingDeclarations = usingDecls;
        }

        protected override void SetNamespace(string ns)
        {
            Accumulator.Namespace = ns;
        }

        protected override bool IsMagicIgnore(string line)
        {
            return magicIgnoreComment.Match(line).Success;
        }

        /// <summary>
        /// Stores nothing until FoundClass has set a class name, so an attribute seen before any
        /// class does not add an empty record.
        /// </summary>
        protected override void MaybeStoreCompletedItem()
        {
            if (Accumulator.ClassName != null)
            {
                Result.Add(Accumulator);
                Details d = new Details();
                // The using list is copied so the next record does not share the stored record's
                // list.
                d.UsingDeclarations = new List<string>(Accumulator.UsingDeclarations);
                d.Namespace = Accumulator.Namespace;
                Accumulator = d;
            }
        }

        public class PropertyInfo
        {
            public string Type;
            public string Name;
            public string DocString;
            public bool IsOptional;
            
            public PropertyInfo(string type, string name)
            {
                Type = type;
                Name = name;
            }
        }

        public class Details
        {
            public List<string> UsingDeclarations;
            public string Namespace;
            public string ClassName;
            public string EntityName;
            public string ClassDocSummary;
            public List<PropertyInfo> Properties = new List<PropertyInfo>();
        }
    }
}
