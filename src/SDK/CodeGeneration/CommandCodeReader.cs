using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Melmedex.Core.CodeGeneration
{
    /// <summary>
    /// Parse code files to find and analyze commands.
    /// </summary>
    public class CommandCodeReader : BaseCodeReader
    {
        public CommandCodeReader()
        {
        }


        /// <summary>
        /// Holds one command class: its usings, namespace, names and [Parameter] properties.
        /// </summary>
        public class Details
        {
            public List<string> UsingDeclarations;
            public string Namespace;
            public string ClassName;
            public string CommandName;
            public bool IsQuery;            
            public string PublishedAttributeText;
            public string ClassDocSummary;
            public bool HasContextOnlyInvokeMethod;
            /// <summary>
            /// Use InferCommandName to disable command name inference.
            /// </summary>
            public bool InferCommandName = true;
            public List<CommandParamInfo> Args = new List<CommandParamInfo>();
            /// <summary>
            /// This is true once at least one [Parameter] property has been recorded.
            /// </summary>
            public bool ContainsCommandTypes {
                get {
                    return Args.Count > 0;
                }
            }
        }

        /// <summary>
        /// Collection of parsed commands.
        /// </summary>
        public List<Details> Result = new List<Details>();

        #region Regular expressions to use while reading
        /// <summary>
        /// Group 1 is the raw text between the parentheses, including any quotes.
        /// </summary>
        private static Regex cmdAttributeRE = new Regex(@"^\s*\[\s*Command\s*(?:\((.*)\))?\s*\]");
        private static Regex sessioncmdAttributeRE = new Regex(@"^\s*\[\s*SessionCommand\s*(?:\((.*)\))?\s*\]");
        private static Regex queryAttributeRE = new Regex(@"^\s*\[\s*Query\s*(?:\((.*)\))?\s*\]");
        /// <summary>
        /// An explicit name must be the first argument and a string literal.
        /// </summary>
        private static Regex commandNameInAttributeRE = new Regex(@"^\s*""([^""]+)""");
        private static Regex paramAttributeRE = new Regex(@"^\s*\[\s*Parameter\s*(?:\((.*)\))?\s*\]");
        private static Regex paramAttributeOptionalSpecifierRE = new Regex(@"IsOptional\s*=\s*true");
        private static Regex paramAttributeReturnValueSpecifierRE = new Regex(@"IsReturnValue\s*=\s*true");
        private static Regex optionalAttributeRE = new Regex(@"^\s*\[\s*Optional\s*\]");
        private static Regex magicIgnoreComment = new Regex(@"^\s*//Do-not-preprocess-commands");
        /// <summary>
        /// This allows a qualified name such as Ns.Published.
        /// </summary>
        private static Regex publishedAttributeRE = new Regex(@"^\s*\[\s*(\w+\.)*?Published\s*(?:\((.*)\))?\s*\]");
        /// <summary>
        /// This matches only a single parameter named context, for example
        /// "InvokeAsync(IProtectedContext context)".
        /// </summary>
        internal static Regex ContextOnlyInvokeRE = new Regex(@"(InvokeAndWait|InvokeAsync)\s*\(\s*[^ ]*IProtectedContext\s*context\s*\)");        
        #endregion

        #region Abstract implementations

        protected override void FoundClass(Match m) 
        {
            Accumulator.ClassName = m.Groups[1].Value;
            // A pending doc comment and [Published] text belong to this class and are consumed
            // here.
            if (currentXMLDoc != null) 
            {
                Accumulator.ClassDocSummary = currentXMLDoc.ToString().Trim();
                currentXMLDoc = null;
            }
            if (classPublishedAttribute != null)
            {
                Accumulator.PublishedAttributeText = classPublishedAttribute;
                classPublishedAttribute = null;
            }
            // See if this is in the old style that indicated a command with a suffix Command or Query
            // If so, copy the computable command name to the Accumulated command name
            if (Accumulator.CommandName == null && Accumulator.InferCommandName) {
                // A name from the attribute wins. Otherwise one suffix is removed: ExportQuery
                // gives Export, and LoadQueryCommand gives LoadQuery because Command is checked
                // first.
                string name = Accumulator.ClassName;
                if (name.EndsWith("Command")) {
                    name = name.Remove(name.Length - "Command".Length);
                }
                else if (name.EndsWith("Query")) {
                    name = name.Remove(name.Length - "Query".Length);
                }
                // else left alone
                Accumulator.CommandName = name;
            }
        }
        /// <summary>
        /// This does not touch currentXMLDoc, which the base class clears separately.
        /// </summary>
        protected override void ResetParseState() 
        {
            this.paramIsOptional = false;
            this.paramIsReturnValue = false;
            this.classPublishedAttribute = null;
        }
        protected override void FoundProperty(string type, string name) 
        {
            var p = new CommandParamInfo(type, name);
            if (currentXMLDoc != null)
            {
                // Only the summary tags are removed, so the lines " <summary>", " Count." and "
                // </summary>" give "Count.".
                p.DocString = currentXMLDoc.ToString().Replace("<summary>", "").Replace("</summary>", "").Trim();
                currentXMLDoc = null;
            }
            if (paramIsOptional)                                        
                p.IsOptional = true;    
            if (paramIsReturnValue)                                     
                p.IsReturnValue = true;                                            
            
            Accumulator.Args.Add(p);
        }
        /// <summary>
        /// Inside property lookup only [Optional] is recognized. The rest of the line is pushed
        /// back, so an attribute and a property on one line both parse.
        /// </summary>
        protected override bool ClassLevelTests(string line, ref Match m, MyReader reader) 
        {
            // Look for an Optional attribute
            m = optionalAttributeRE.Match(line);
            if (m.Success) {
                paramIsOptional = true;
                // Put the rest of this line back for further parsing
                reader.PushBack(line.Substring(m.Length));
                return true;
            }
            return false;
        }
        protected override bool TopLevelTests(List<string> usingDecls, string line, ref Match m, MyReader reader) 
        {
            // Look for command attributes
            m = cmdAttributeRE.Match(line);
            if (!m.Success) {
                m = queryAttributeRE.Match(line);
            }
            // do not move up, should only be tested after any valid query/command match fails.
            if (!m.Success) {
                m = sessioncmdAttributeRE.Match(line);
            }
			
            // Storing first lets one file hold several commands. Nothing is stored if no class has
            // been found yet.
            if (m.Success) {
                // If we are already accumulating one, store it because we're clearly done now.
                // Note that this fixes a bug with the MSW parser - it doesn't believe we can have multiple 
                // files per assembly when really we can.
                StoreItemAndReset();
                // This is recomputed from the Query pattern because m may hold any of the three
                // matches.
                Accumulator.IsQuery = queryAttributeRE.Match(line).Success;
                // Look for an explicit command name
                if (m.Groups[1] != null) {
                    Match namem = commandNameInAttributeRE.Match(m.Groups[1].Value);
                    if (namem.Success) {
                        Accumulator.CommandName = namem.Groups[1].Value;
                    }
                    else {
                        // may not be a named command, so need to check and set 
                        // InferCommandName false if appropriate.					
                        if ((m.Groups[1].Length > 0) && !(m.Groups[1].Value.Split(',')[0].Contains("="))) {
                            Accumulator.InferCommandName = false;
                        }

                    }
                }
                // Found a command attribute, so next we expect the class.
                State = ParseState.LookingForClass;
                // Also put the rest of this line back for further parsing
                reader.PushBack(line.Substring(m.Length));
                return true;
            }

            // Parameter markers
            m = paramAttributeRE.Match(line);
            if (m.Success) {
                // The next declaration is taken as the parameter property, and the remainder of
                // this line is read first.
                State = ParseState.LookingForProperty;
                reader.PushBack(line.Substring(m.Length));
                // Look for details - IsOptional and/or IsReturnValue
                if (m.Groups.Count > 1) {
                    if (m.Groups.Count > 2) {
                        string s = "Internal error: more matches in RE than expected: expected 0 or 1 group, got:";
                        foreach (Group g in m.Groups) {
                            s += "\n * " + g.Value;
                        }
                        throw new Exception(s);
                    }

                    // Flags are found as substrings anywhere in the arguments, so "IsOptional =
                    // true, IsReturnValue = true" sets both.
                    string parms = m.Groups[1].Value;
                    Match mp = paramAttributeOptionalSpecifierRE.Match(parms);
                    if (mp.Success) {
                        paramIsOptional = true;
                    }
                    mp = paramAttributeReturnValueSpecifierRE.Match(parms);
                    if (mp.Success) {
                        paramIsReturnValue = true;
                    }
                }
                return true;
            }

            // Look for an Optional marker on a command
            m = optionalAttributeRE.Match(line);
            if (m.Success) {
                // An [Optional] seen before [Parameter] still applies, because only
                // ResetParseState clears the flag.
                paramIsOptional = true;
                // Put the rest of this line back for further parsing
                reader.PushBack(line.Substring(m.Length));
                return true;
            }

            // Debug-type command support:
            m = ContextOnlyInvokeRE.Match(line);
            if (m.Success) {
                // This marks the command being accumulated and consumes the line.
                Accumulator.HasContextOnlyInvokeMethod = true;
                return true;
            }
            return false;
        }
        protected override bool ClassAttributeTests(string line)
        {
            Match m = publishedAttributeRE.Match(line);

            if (m.Success)
            {
                // This keeps the whole matched text, including leading whitespace and brackets.
                classPublishedAttribute = m.Groups[0].Value;
                return true;
            }

            return false;
        }
        protected override void Setup(List<string> usingDecls) 
        {            
            // New command
            Accumulator = new Details();
            // The first Details shares the caller's list, so using lines read later are added to
            // it.
            Accumulator.UsingDeclarations = usingDecls;
        }
        protected override void SetNamespace(string ns) 
        {
            Accumulator.Namespace = ns;
        }
        protected override bool IsMagicIgnore(string line)
        {
            // This is a magic marker in Open Workbench commands.
            // When we find it we stop the job.
            return magicIgnoreComment.Match(line).Success;
        }
        /// <summary>
        /// If we've accumulated a command, add it to our list and then
        /// create a new accumulator with a reset state.
        /// </summary>
        protected override void StoreItemAndReset() 
        {
            // Without a class name nothing is stored, and the accumulated fields carry over.
            if (Accumulator.ClassName != null) {
                // Add the accumulated class to our result list
                Result.Add(Accumulator);
                Details d = new Details();
                // The namespace and usings carry over to the next command. This copy does not grow
                // when later using lines are read.
                d.UsingDeclarations = new List<string>(Accumulator.UsingDeclarations);
                d.Namespace = Accumulator.Namespace;
                Accumulator = d;
            }
        }

        /// <summary>
        /// This is null until Setup, which ReadCode calls before reading.
        /// </summary>
        private Details Accumulator;
        private bool paramIsOptional;
        private bool paramIsReturnValue;
        private string classPublishedAttribute;       
        #endregion

    }
}
