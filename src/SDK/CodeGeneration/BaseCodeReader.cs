using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace Melmedex.Core.CodeGeneration
{
    /// <summary>
    /// Parse code files to find and analyze commands.
    /// </summary>
    public abstract class BaseCodeReader
    {
        /// <summary>
        /// Remember this exception so we can look for it and not count it as an error.
        /// </summary>
        [Serializable]
        public class ParseException : Exception
        {
            public ParseException(string msg) : base(msg) { }            
        }

        /// <summary>
        /// Keep track of how many lines we've been through.
        /// Sometimes we want to push a line back on the tape so allow that to happen and then
        /// pop it off the stack before reading another line. PushBack and ReadLine here.
        /// </summary>
        protected class MyReader
        {
            /// <summary>
            /// Create a reader from another reader. We can only use it once before running out.
            /// </summary>
            /// <param name="src">The reader to make this reader from.</param>
            public MyReader(TextReader src) { _src = src; }
            /// <summary>
            /// Read the next line from the underlying stream or from the stack.
            /// This is like TextReader.ReadLine() but it is easier to insert
            /// lines into the flow with it.
            /// </summary>
            /// <returns>A line read from the underlying stream, 
            /// or <c>null</c> if we're at the end of the stream.</returns>
            public string ReadLine()
            {
                // Pushed-back lines come first and do not move the counter, since they were
                // counted when first read. The counter also advances on the final call that
                // returns null at end of stream.
                if (_pending.Count > 0) return _pending.Pop();
                _line++;
                return _src.ReadLine();
            }
            /// <summary>
            /// Line number that we've read up to and including at the moment.
            /// </summary>
            public int Line { get { return _line; } }
            /// <summary>
            /// Put a line back onto the stack so it'll be the next line returned from here.
            /// </summary>
            /// <param name="str">A string to insert back into the flow of input.</param>
            public void PushBack(String str) { _pending.Push(str); }
            /// <summary>
            /// Underlying stream to read from.
            /// </summary>
            private TextReader _src;
            /// <summary>
            /// Stack of pushed-back lines.
            /// </summary>
            private Stack<String> _pending = new Stack<String>();
            /// <summary>
            /// Keep track of the line we're on.
            /// </summary>
            private int _line = 0;
        }

        /// <summary>
        /// Holds one entry per open #if, with the innermost on top. #else replaces the top entry
        /// and #endif removes it.
        /// </summary>
        private Stack<PreProcessorDirectiveState> preprocessorIfStack = new Stack<PreProcessorDirectiveState>();

        /// <summary>
        /// Check for preprocessor directives, such as #if, #else, #endif.
        /// </summary>
        /// <param name="line">The line of code we may recognize.</param>
        /// <param name="state">Current ParseState, taken from the outside.</param>
        private void CheckForPreprocessorDirective(string line, ref ParseState state, Stack<PreProcessorDirectiveState> preprocessorIfStack)
        {
            // The pattern is anchored at the start, so m.Length ends right after the directive
            // name. The named group is the only group, so .NET numbers it 1.
            Match m = _preProcessorDirectiveRE.Match(line);
            if (m.Success)
            {
                string preProcessorDirective = m.Groups[1].Value;
                if (preProcessorDirective == "if")
                {
                    // Only the literal conditions true and false are understood. For example "#if
                    // DEBUG" gives Unknown, which neither enables nor disables the block.
                    string condition = line.Substring(m.Length).Trim();
                    PreProcessorDirectiveState ppdState;
                    // Right now we only understand simple conditions.
                    if (condition == "false") ppdState = PreProcessorDirectiveState.Disabled;
                    else if (condition == "true") ppdState = PreProcessorDirectiveState.Enabled;
                    else ppdState = PreProcessorDirectiveState.Unknown;
                    preprocessorIfStack.Push(ppdState);
                }
                else if (preProcessorDirective == "else")
                {
                    // #else flips the innermost known state, and Unknown stays Unknown. An #else
                    // or #endif with no open #if makes Pop throw InvalidOperationException.
                    PreProcessorDirectiveState ppdState = preprocessorIfStack.Pop();
                    switch (ppdState)
                    {
                        case PreProcessorDirectiveState.Enabled:
                            ppdState = PreProcessorDirectiveState.Disabled;
                            break;
                        case PreProcessorDirectiveState.Disabled:
                            ppdState = PreProcessorDirectiveState.Enabled;
                            break;
                        case PreProcessorDirectiveState.Unknown:
                            break;
                    }
                    preprocessorIfStack.Push(ppdState);
                }
                else if (preProcessorDirective == "endif")
                {
                    preprocessorIfStack.Pop();
                }
                
                // Any disabled level disables everything inside it, so #if false around #if true
                // still skips the inner block. Every matched directive, including #region,
                // re-evaluates the state here.
                if(preprocessorIfStack.Contains(PreProcessorDirectiveState.Disabled))
                {
                    state = ParseState.DisabledByPreprocessor;
                }
                else
                {
                    state = ParseState.Normal;
                }
            }
        }

        /// <summary>
        /// Get the code model for given code stream and stash the result 
        /// in the code DOM provided.
        /// </summary>
        /// <param name="origReader">The source of code to be read.</param>
        public void ReadCode(TextReader origReader)
        {
            var usingDecls = new List<string>();
            Setup(usingDecls);
            string line;
            Match m;
            MyReader reader = new MyReader(origReader);
            while ((line = reader.ReadLine()) != null) {
                // This returns without StoreItemAndReset, so a command accumulated before the
                // marker is not stored.
                if (IsMagicIgnore(line)) {
                    return;
                }
                // Strip comments and blank lines away but also remember xml doc lines
                if (State == ParseState.Normal) {
                    m = XMLDocLineRE.Match(line);
                    if (m.Success) {
                        if (currentXMLDoc == null) // Only create a new StringBuilder if we don't have one
                        {
                            currentXMLDoc = new StringBuilder();
                        }
                        // This keeps the text after the slashes, so "    /// <summary>" appends "
                        // <summary>".
                        currentXMLDoc.AppendLine(line.Substring(m.Length));
                        continue;
                    }
                }
                // This removes the comment and the whitespace before it. A comment-only line then
                // fails the blank test and is skipped.
                line = singleLineCommentRE.Replace(line, "");
                if (!nonBlankLineRE.Match(line).Success) {
                    continue;
                }


                switch (State) {

                    case ParseState.Normal:
                        // Look for using declarations
                        m = usingDeclarationRE.Match(line);
                        if (m.Success) {
                            usingDecls.Add(m.Groups[1].Value);
                            continue;
                        }

                        // Look for a namespace, whether we have a filter on it or not
                        m = namespaceRE.Match(line);
                        if (m.Success) {
                            SetNamespace(m.Groups[1].Value);
                            continue;
                        }

                        // Maybe this is a class, maybe an attribute
                        if (TopLevelTests(usingDecls, line, ref m, reader) || ClassAttributeTests(line)) {
                            continue;
                        }
                        CheckForPreprocessorDirective(line, ref State, preprocessorIfStack);
                        // Any other code line breaks the link between a doc comment or pending
                        // flags and what follows, so both are dropped.
                        currentXMLDoc = null; // If we drop out of that loop via normal means reset our xmldoc string
                        ResetParseState();
                        continue;

                    // This state is entered after a command attribute. Lines that are neither a
                    // class nor a class attribute are skipped until the class appears.
                    case ParseState.LookingForClass:
                        // Look for a class declaration
                        m = classRE.Match(line);
                        if (m.Success) {
                            FoundClass(m);
                            // Going back to Normal lets TopLevelTests see the [Parameter] markers
                            // inside the class.
                            Reset();
                        }
                        else if (ClassAttributeTests(line)) {
                            continue;
                        }
                        continue;

                    // Everything except directives is skipped until no enclosing #if is disabled.
                    case ParseState.DisabledByPreprocessor:
                        CheckForPreprocessorDirective(line, ref State, preprocessorIfStack);
                        continue;

                    // This state is entered after a [Parameter] marker, and the next declaration
                    // decides what happens to it.
                    case ParseState.LookingForProperty:
                        // Look for the end of this class,
                        // or another class, both of which say we didn't find a property                        
                        m = classStructRE.Match(line);
                        // If we find a (struct|class), that means we did not find
                        // the LookingForClass string so the function we have defined is a function, not a command
                        if (m.Success) {                            
                            // A new class or struct ends the current item. The line is pushed back
                            // so Normal state parses it again as a possible command class.
                            StoreItemAndReset();
                            Reset();
                            // Also put that line back on the stack so our outer-level
                            // code will parse it again.
                            reader.PushBack(line);
                        }
                        else {
                            // Look for an enum declaration
                            m = enumRE.Match(line);
                            // An enum here drops the pending parameter flags and returns to
                            // Normal.
                            if (m.Success) {
                                // OK - this class will never find a property 
                                // and the enum will eventually find one.
                                // Ignore this and let the next one figure it out.
                                Reset();
                            }
                            else {

                                // Look for a property
                                m = propertyRE.Match(line);
                                if (m.Success) {                                    
                                    string propType = m.Groups["type"].Value;
                                    string propName = m.Groups["name"].Value;
                                    FoundProperty(propType, propName);
                                    // The flags apply to this one property only. Reset clears them
                                    // and returns to Normal.
                                    Reset();
                                }
                                else // Look for other markers at the method level
                                if (ClassLevelTests(line, ref m, reader)) {
                                }
                                else {
                                    // Might be a {, or a }, or a comment, or maybe we made a boo-boo?
                                    if (nonBlankLineRE.Match(line).Success)
                                        throw new Exception(String.Format("Unexpected text \"{0}\" while looking for property, at line {1}", line, reader.Line));                                                                        
                                }
                            }
                        }
                        continue;
                }
            }
            // This stores the last command once input ends. It is not reached when the ignore
            // marker returned early.
            StoreItemAndReset();
        }

        /// <summary>
        /// This does not clear currentXMLDoc.
        /// </summary>
        protected void Reset()
        {
            State = ParseState.Normal;
            ResetParseState();
        }

        
        protected StringBuilder currentXMLDoc;
        protected ParseState State;

        public enum ParseState
        {
            /// <summary>
            /// Normal is the enum's zero value, so State starts in Normal.
            /// </summary>
            Normal, LookingForClass, LookingForProperty, DisabledByPreprocessor
        }

        public enum PreProcessorDirectiveState
        {
            Disabled,
            Enabled,
            Unknown
        }

        #region Abstract methods

        protected abstract void SetNamespace(string ns);
        protected abstract void Setup(List<string> usingDecls);
        protected abstract void FoundClass(Match m);
        protected abstract void ResetParseState(); 
        protected abstract void FoundProperty(string type, string name);
        protected abstract bool ClassLevelTests(string line, ref Match m, MyReader reader);
        protected abstract bool TopLevelTests(List<string> usingDecls, string line, ref Match m, MyReader reader);
        protected abstract void StoreItemAndReset();
        protected abstract bool IsMagicIgnore(string line);
        protected abstract bool ClassAttributeTests(string line);

        #endregion

        #region Regular expressions to use while reading

        /// <summary>
        /// This captures everything up to the semicolon, so "using System.Text;" gives
        /// "System.Text". An alias line keeps its "X = Y" text.
        /// </summary>
        private static Regex usingDeclarationRE = new Regex(@"^\s*using\s+([^;]+)\s*;");
        /// <summary>
        /// The name must be followed by a brace or the end of the line, so a declaration ending in
        /// a semicolon does not match.
        /// </summary>
        private static Regex namespaceRE = new Regex(@"^\s*namespace\s+([_A-Za-z][_A-Za-z0-9.]*)\s*(?:{|$)");
        /// <summary>
        /// Only the bare name is captured, so "public sealed class Foo&lt;T&gt;" gives "Foo".
        /// </summary>
        private static Regex classRE = new Regex(@"^\s*(?:(?:public|private|internal|static|abstract|partial|sealed)\s+)*class\s+([_A-Za-z][_A-Za-z0-9]*)");
        /// <summary>
        /// Whitespace is allowed after '#', so "#  endif" is recognized.
        /// </summary>
        private Regex _preProcessorDirectiveRE = new Regex(@"^\s*#\s*(?<directive>[A-Za-z]+)");

        /// <summary>
        /// We look for classes (which might indicate a command parameter container)
        /// or structs (disqualifying any containing class) 
        /// or enums (disqualifying any containing class).
        /// This complexity allows us to look for more than
        /// one class for which something is true.
        /// </summary>
        private static Regex classStructEnumRE = new Regex(@"^\s*(?:(?:public|private|internal|static|abstract|partial|sealed)\s+)*(class|struct|enum)\s+([_A-Za-z][_A-Za-z0-9]*)");        
        /// <summary>
        /// Gets a regular expression to test if a line contains an enum statement.
        /// this is the classStructEnumRE but we strip out anything to the left of "enum"
        /// so that we can determine the namespace of our enum and reference it
        /// when decoding our property'
        /// </summary>
        private static Regex enumRE = new Regex(@"^\s*(?:(?:public|private|internal|static|abstract|partial)\s+)*enum\s+([_A-Za-z][_A-Za-z0-9]*)");
        /// <summary>
        /// We look for classes (which might indicate a command parameter container)
        /// or structs (disqualifying any containing class) but not enums (which also disqualify the containing class).
        /// This complexity allows us to look for more than
        /// one class for which something is true.
        /// </summary>
        private static Regex classStructRE = new Regex(@"^\s*(?:(?:public|private|internal|static|abstract|partial|sealed)\s+)*(class|struct)\s+([_A-Za-z][_A-Za-z0-9]*)");
        private static Regex singleLineCommentRE = new Regex(@"\s*//.*$");
        private static Regex XMLDocLineRE = new Regex(@"^\s*///");
        /// <summary>
        /// The balancing group DEPTH counts nested angle brackets, and (?(DEPTH)(?!)) rejects an
        /// unbalanced type. For example "public Dictionary&lt;string, List&lt;int&gt;&gt; Map {
        /// get; set; }" gives type "Dictionary&lt;string, List&lt;int&gt;&gt;" and name "Map".
        /// </summary>
        static Regex propertyRE = new Regex(@"^\s*(?:(?:public|private|internal|abstract|virtual|override)\s+)*(?<type>[_A-Za-z][_A-Za-z0-9.]*([_A-Za-z0-9.,\?\s]*)?(<(<(?<DEPTH>)|>(?<-DEPTH>)|[\[\]_A-Za-z0-9.,\?\s])*(?(DEPTH)(?!))>)?(?:\s*\?)?(\[\])?)\s+(?<name>[_A-Za-z][_A-Za-z0-9]*)");
        private static Regex nonBlankLineRE = new Regex(@"\S");

        #endregion

    }
}
