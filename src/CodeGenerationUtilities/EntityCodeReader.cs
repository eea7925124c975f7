using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Melmedex.Core.CodeGeneration
{
    // We want to be able to read the comment field, to be able to populate 
    // the data entity with documentation, so we will handle our own reading, instead
    // of using something like the Roslyn services, which would let us operate on a more
    // parsed field.

    public class EntityCodeReader : BaseCodeReader
    {
        /// <summary>
        /// The list of entities, collated and collected by this file.
        /// </summary>
        public List<Details> Result = new List<Details>();

        /// <summary>
        /// Entity being collected. Setup creates it, and StoreItemAndReset replaces it only after a
        /// class name is found, so partial data survives an attribute with no class after it.
        /// </summary>
        private Details Accumulator;
        /// <summary>
        /// Set by a nullable property type, an [Optional] attribute or Spec(IsOptional = true);
        /// only ResetParseState clears it.
        /// </summary>
        bool paramIsOptional;

        /// <summary>
        /// Regular expression that we use to find the [DataEntity] or [ExtensibleSpec] regex that will tell us we are starting a new block.
        /// This one will find incomplete terminations.
        /// </summary>
        private static Regex dataEntityAttributeMaybeUnterminatedRE =
            new Regex(
                "^\\s*\\[\\s*(?:DataEntity|ExtensibleSpec)\\s*(?:\\((.*)\\))?",
                RegexOptions.Multiline);
        /// <summary>
        /// Regular expression that we use to find the [DataEntity] or [ExtensibleSpec] regex that will tell us we are starting a new block.
        /// This one will find completed terminations.
        /// </summary>
        private static Regex dataEntityAttributeTerminatedRE =
            new Regex(
                "^\\s*\\[\\s*(?:DataEntity|ExtensibleSpec)\\s*(?:\\((.*)\\))?\\s*\\]",
                RegexOptions.Multiline);

        /// <summary>
        /// Find the name to report for the entity (which might be different from the DataEntity name.
        /// </summary>
        private static Regex entityNameInAttributeRE = new Regex("^\\s*\"([^\"]+)\"");

        /// <summary>
        /// This RE finds a [Spec] attribute, with optional arguments, 
        /// at the start of the current line.
        /// </summary>
        private static Regex propertyAttributeRE =
            new Regex("^\\s*\\[\\s*Spec\\s*(?:\\((.*)\\))?\\s*\\]");
        /// <summary>
        /// This RE finds the IsOptional specifier 
        /// in the section we've recognized as containing a [Spec] attribute.
        /// </summary>
        private static Regex propertyAttributeOptionalSpecifierRE =
            new Regex("IsOptional\\s*=\\s*true");

        /// <summary>
        /// This RE finds an [Optional] attribute applied at the class or field level.
        /// </summary>
        private static Regex optionalAttributeRE = new Regex("^\\s*\\[\\s*Optional\\s*\\]");

        /// <summary>
        /// Regular expression that is used to find comments that say DO NOT PREPROCESS SPECS.
        /// </summary>
        private static Regex magicIgnoreComment =
            new Regex("^\\s*//Do-not-preprocess-specs");
        /// <summary>
        /// The regular expression to apply to the start of a line to find out if it describes an attribute.
        /// </summary>
        private static Regex otherAttributeRE = new Regex("^\\s*\\[.*\\]");

        /// <summary>
        /// Helper class to store info about a property found in an entity.
        /// </summary>
        public class PropertyInfo
        {
            /// <summary>
            /// Class constructor
            /// </summary>
            public PropertyInfo(string type, string name)
            {
                Type = type;
                Name = name;
            }

            public string Type;
            public string Name;
            public string DocString;
            public bool IsOptional;
        }

        /// <summary>
        /// Helper class to store info about an interesting class that we have found.
        /// </summary>
        public class Details
        {
            /// <summary>
            /// List of the using declarations at the head of the file.
            /// </summary>
            public List<string> UsingDeclarations;
            public string Namespace;
            public string ClassName;
            public string EntityName;
            public string ClassDocSummary;
            public List<PropertyInfo> Properties = new List<PropertyInfo>();
        }

        /// <summary>
        /// Without a name taken from the attribute, a trailing "Entity" (6 characters) is dropped:
        /// "VisitEntity" gives "Visit", and a class named just "Entity" gives an empty name.
        /// </summary>
        protected override void FoundClass(Match m)
        {
            Accumulator.ClassName = m.Groups[1].Value;
            if (Accumulator.EntityName == null) {
                Accumulator.EntityName = Accumulator.ClassName;
                // Clean it up for the default entity name.
                if (Accumulator.EntityName.EndsWith("Entity")) {
                    // DataModel.DataEntities takes care of the entity part.
                    Accumulator.EntityName = Accumulator.EntityName.Substring(0, Accumulator.EntityName.Length - 6);
                }
            }
            // Consuming the pending XML doc here keeps the class summary from being attached to
            // the first property.
            if (currentXMLDoc != null) {
                Accumulator.ClassDocSummary = currentXMLDoc.ToString().Trim();
                currentXMLDoc = null;
            }
        }

        protected override void ResetParseState()
        {
            paramIsOptional = false;
        }

        protected override void FoundProperty(string type, string name)
        {
            // A nullable type marks the property optional and is stored without the mark: "int?"
            // becomes "int".
            if (type.EndsWith("?")) {
                type = type.Substring(0, type.Length - 1).Trim();
                paramIsOptional = true;
            }
            PropertyInfo info = new PropertyInfo(type, name);
            if (currentXMLDoc != null) {
                // Only the summary tags are removed; any other XML doc tags stay in the text.
                info.DocString = currentXMLDoc.ToString().Replace("<summary>", "").Replace("</summary>", "").Trim();
                currentXMLDoc = null;
            }
            if (paramIsOptional) {
                info.IsOptional = true;
            }
            Accumulator.Properties.Add(info);
        }

        /// <summary>
        /// The rest of the line after [Optional] is pushed back, so a property on the same line is
        /// still read. Other attributes are consumed whole, so anything after them on that line is
        /// dropped.
        /// </summary>
        protected override bool ClassLevelTests(string line, ref Match m, MyReader reader)
        {
            m = optionalAttributeRE.Match(line);
            if (m.Success) {
                paramIsOptional = true;
                reader.PushBack(line.Substring(m.Length));
                return true;
            }

            // We have found an attribute that is not for us.
            m = otherAttributeRE.Match(line);
            if (m.Success) {
                return true;
            }

            return false;
        }
        /// <summary>
        /// The entity attribute is checked first because it closes the previous entity before
        /// anything new is recorded.
        /// </summary>
        protected override bool TopLevelTests(List<string> usingDecls, string line, ref Match m, MyReader reader)
        {
            // first look for the DataEntity, which means we should start over,
            // throwing away anything we have collected from a previous entity
            m = dataEntityAttributeMaybeUnterminatedRE.Match(line);
            if (m.Success) {
                StoreItemAndReset();
                // An attribute mentioning ContainerTypes still closes the previous entity, but it
                // starts no new block and leaves State unchanged.
                if (line.Contains("ContainerTypes"))
                    return false;

                // See if we can find a specified name in the command
                if (m.Groups[1] != null) {
                    // group 1 holds the attribute arguments
                    Match mm = entityNameInAttributeRE.Match(m.Groups[1].Value);
                    // A leading quoted argument overrides the default name, e.g.
                    // [DataEntity("Visit")] gives "Visit". FoundClass keeps this name because it
                    // is already set.
                    if (mm.Success) {
                        Accumulator.EntityName = mm.Groups[1].Value;
                    }
                }
                State = ParseState.LookingForClass;
                // The first pattern also matches an attribute whose bracket closes on a later
                // line. The remainder is pushed back only when the bracket closes on this line.
                Match term = dataEntityAttributeTerminatedRE.Match(line);
                if (term.Success) {
                    reader.PushBack(line.Substring(term.Length));
                }
                return true;
            }

            // Now we match up the 'spec' declarations
            m = propertyAttributeRE.Match(line);
            if (m.Success) {
                State = ParseState.LookingForProperty;
                reader.PushBack(line.Substring(m.Length)); // what's left over after the attr section should be the next thing
                // The pattern has a single capture group, so Count is 2; the exception fires only
                // if the pattern is edited to add groups.
                if (m.Groups.Count > 1) {
                    string attrs;
                    if (m.Groups.Count > 2) {
                        string exception_error_message = "Internal error: more matches in RE than expected: expected 0 or 1 group, got:";
                        foreach (Group mg in m.Groups) {
                            exception_error_message += "\n * " + mg.Value;
                        }
                        throw new Exception(exception_error_message);
                    }
                    else {
                        attrs = m.Groups[1].Value;
                    }
                    // The arguments are searched anywhere, so IsOptional = true counts in any
                    // position.
                    if (propertyAttributeOptionalSpecifierRE.Match(attrs).Success) {
                        paramIsOptional = true;
                    }

                }
                return true;
            }

            // An [Optional] attribute applies to the next property.
            m = optionalAttributeRE.Match(line);
            if (m.Success) {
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

        /// <summary>
        /// Only the exact form, with no space after the slashes, is recognized.
        /// </summary>
        protected override bool IsMagicIgnore(string line)
        {
            return magicIgnoreComment.Match(line).Success;
        }

        protected override void StoreItemAndReset()
        {
            // Nothing is stored until a class has been found.
            if (Accumulator.ClassName != null) {
                Result.Add(Accumulator);
                // But we should transfer namespace and using declarations to the next one
                Details er = new Details();
                // The using list is copied so that declarations added for the next entity do not
                // change the stored one.
                er.UsingDeclarations = new List<string>(Accumulator.UsingDeclarations);
                er.Namespace = Accumulator.Namespace;
                Accumulator = er;
            }
        }

        /// <summary>
        /// This always returns false, so no class attribute is handled here.
        /// </summary>
        protected override bool ClassAttributeTests(string line)
        {
            // Skip this test for now.
            return false;
        }

    }
}
