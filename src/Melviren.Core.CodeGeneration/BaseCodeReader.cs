using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Melviren.Core.CodeGeneration
{
	/// <summary>
	/// Reads C# files to extract information about commands.  This will read all class
	/// declarations, class declarations (comments by using-declarations, namespace
	/// declarations, class names, and any [Command] or [Parameter(...)] attributes.
	/// <p>
	/// This reads the file "in place" - it doesn't use any C# parser.  It will fail to
	/// read anything out of bodies of properties or methods, or any code that is syntactic
	/// enough to fool it.
	/// </p>
	/// <p>
	/// The real work of a code reader is delegated to subclasses; This class just does the
	/// common handling of what looks like class comments (the /// XML), using declarations,
	/// and namespace declarations.  This ignores the files' license headers, properties,
	/// all methods, and everything else that isn't in what we're looking for.  It ignores
	/// public fields.
	/// </p>
	/// <p>
	/// Currently, the code reader is only used for the code generator - this doesn't need
	/// to extract runtime class information (such as property types or declared methods).
	/// It ignores all such type information and just concerns itself with the properties
	/// that compromise the Command.  (The Command itself extracts type information using
	/// introspection and passes it to the coders.)
	/// </p>
	/// </summary>
	public abstract class BaseCodeReader
	{
		public enum ParseState
		{
			Normal,
			LookingForClass,
			LookingForProperty,
			DisabledByPreprocessor
		}

		protected ParseState State = ParseState.Normal;

		/// <summary>
		/// Null means no doc is pending. Lines are stored without their leading "///".
		/// </summary>
		protected StringBuilder currentXMLDoc;

		[System.Serializable]
		public class ParseException : System.Exception
		{
			public ParseException(string msg)
				: base(msg)
			{
			}
		}

		static Regex usingDeclarationRE = new Regex (
			@"^\s*using\s+([^;]+)\s*;");
		static Regex namespaceRE = new Regex (
			@"^\s*namespace\s+([_A-Za-z][_A-Za-z0-9.]*)\s*(?:{|$)");
		static Regex classRE = new Regex (
			@"^\s*(?:(?:public|private|internal|static|abstract|partial)\s+)*class\s+([_A-Za-z][_A-Za-z0-9]*)");
		/// <summary>
		/// Group 1 is the keyword and group 2 the name; classRE has the name in group 1.
		/// </summary>
		static Regex classStructEnumRE = new Regex (
			@"^\s*(?:(?:public|private|internal|static|abstract|partial)\s+)*(class|struct|enum)\s+([_A-Za-z][_A-Za-z0-9]*)");
		static Regex singleLineCommentRE = new Regex (
			@"\s*//.*$");
		static Regex XMLDocLineRE = new Regex (
			@"^\s*///");
		/// <summary>
		/// Example: "public List&lt;string&gt; Names { get; set; }" gives type "List&lt;string&gt;"
		/// and name "Names". Arrays and a trailing "?" are included in the type.
		/// </summary>
		static Regex propertyRE = new Regex (
		@"^\s*(?:(?:public|private|internal|abstract|virtual|override)\s+)*(?<type>[_A-Za-z][_A-Za-z0-9.]*([<_A-Za-z0-9.,\s>]*)?(\[\])?(?:\s*\?)?)\s+(?<name>[_A-Za-z][_A-Za-z0-9]*)");
		static Regex nonBlankLineRE = new Regex (
			@"\S");

		/// <summary>
		/// An instance field, not cleared in ReadCode, so an unbalanced #if carries into the next
		/// file read by this instance.
		/// </summary>
		private Stack<PreProcessorDirectiveState> preprocessorIfStack = new Stack<PreProcessorDirectiveState> ();
		private Regex _preProcessorDirectiveRE = new System.Text.RegularExpressions.Regex("^\\s*#\\s*(?<directive>[A-Za-z]+)");

		public void ReadCode (TextReader origReader)
		{
			var usingDecls = new List<string> ();

			Setup (usingDecls);

			string line;
			Match m;
			MyReader reader = new MyReader (origReader);

			while ((line = reader.ReadLine ()) != null)
			{
				// This runs before comment stripping, because the ignore marker is itself a //
				// comment. Returning here also skips the final MaybeStoreCompletedItem, so the
				// item in progress is dropped while items stored earlier stay in the result.
				if (IsMagicIgnore (line))
					return;  // give up on this file
			
				// if we're in the middle of accumulating XML doc, collect them
				if (State == ParseState.Normal)
				{
					// Doc lines must be caught before singleLineCommentRE runs, since that regex
					// would erase a /// line entirely. They are only collected in Normal state.
					m = XMLDocLineRE.Match (line);
					if (m.Success)
					{
						if (currentXMLDoc == null)
						{
							currentXMLDoc = new StringBuilder ();
						}
						// Keeps the text after the slashes, e.g. "    /// <summary>" is stored as
						// " <summary>".
						currentXMLDoc.AppendLine (line.Substring (m.Length));
						continue;
					}
				}

				// remove comments (less false positives) - but only for out-of-context code.
				// don't mess with inside string constants -- that will break them

				line = singleLineCommentRE.Replace (line, "");
			
				// save time easy way - skip any fully blank line
				if (nonBlankLineRE.Match (line).Success == false)
					continue;
			
				switch (State)
				{
				// While disabled, every line except a directive is ignored until no Disabled entry
				// is left on the stack.
				case ParseState.DisabledByPreprocessor:
					CheckForPreprocessorDirective(line, ref State, preprocessorIfStack);
					break;

				case ParseState.Normal:
					// If didn't get existing doc, look for some common tells - using decls and namespaces
					m = usingDeclarationRE.Match (line);
					if (m.Success)
					{
						usingDecls.Add (m.Groups [1].Value);
						continue;
					}
					m = namespaceRE.Match (line);
					if (m.Success)
					{
						SetNamespace (m.Groups [1].Value);
						continue;
					}

					// we want either a command or class declaration -- try command first
					// the class rex is full of useless detail (public/virtual/etc)
					if (TopLevelTests (usingDecls, line, ref m, reader))
						continue;

					// Directives are only tracked in Normal and DisabledByPreprocessor states. An
					// #if met while looking for a class is skipped and never pushed.
					CheckForPreprocessorDirective(line, ref State, preprocessorIfStack);

					// ok what-ever, reset some things and keep looking
					currentXMLDoc = null;
					ResetParseState();
					break;

				case ParseState.LookingForClass:
					// waiting for class, look for it
					m = classRE.Match (line);
					if (m.Success == false)
						continue;

					FoundClass (m);
					Reset ();
					break;

				case ParseState.LookingForProperty:
					// special case if we ran into another class while looking for property,
					// assume that we skipped the command class property and issue it
					m = classStructEnumRE.Match (line);
					// Meeting a class, struct or enum means the pending [Parameter] had no
					// property. The current item is stored and the line is re-read in Normal
					// state.
					if (m.Success)
					{
						MaybeStoreCompletedItem ();
						Reset ();
						// pick up _this_ class in next loop
						reader.PushBack (line);
						break;
					}

					m = propertyRE.Match (line);
					if (m.Success)
					{
						var type = m.Groups ["type"].Value;
						var name = m.Groups ["name"].Value;

						FoundProperty (type, name);

						Reset ();
					} else
					{
						if ( ! ClassLevelTests (line, ref m, reader))
						{
							if (nonBlankLineRE.Match (line).Success)
							{
								// reader.Line counts only lines taken from the source, so
								// pushed-back remainders don't shift the reported number.
								throw new Exception("Unexpected text \"" + line + "\" while looking for property, at line " + reader.Line);
							}
						}
					}

					break;
				}
			}

			// Flushes the last item, which no later attribute or class triggered a store for.
			MaybeStoreCompletedItem ();
		}

		protected abstract void SetNamespace (string ns);
		protected abstract void Setup (List<string> usingDecls);
		protected abstract void FoundClass (Match m);

		/// <summary>
		/// Wraps a TextReader with a LIFO push-back stack. This lets the rest of a line after an
		/// attribute be parsed as if it were the next line, e.g. "[Parameter] public int X".
		/// </summary>
		protected class MyReader
		{
			TextReader _src;
			int _line;
			Stack<string> _pending = new Stack<string>();

			public MyReader (TextReader src)
			{
				_src = src;
			}

			public string ReadLine ()
			{
				if (_pending.Count > 0)
					return _pending.Pop ();
				// Incremented even when the source is exhausted and returns null.
				_line++;
				return _src.ReadLine ();
			}

			public int Line
			{
				get {
					return _line;
				}
			}

			public void PushBack (string str)
			{
				_pending.Push (str);
			}
		}

		protected abstract void ResetParseState ();
		protected void Reset ()
		{
			State = ParseState.Normal;
			ResetParseState ();
		}

		protected abstract void FoundProperty (string type, string name);

		/// calling code will mess around with reset and try again after this
		/// 
		protected abstract bool ClassLevelTests (string line, ref Match m, MyReader reader);

		/// <summary>
		/// #else or #endif with no tracked #if on the stack makes Stack.Pop throw
		/// InvalidOperationException.
		/// </summary>
		void CheckForPreprocessorDirective(string line, ref ParseState state, Stack<PreProcessorDirectiveState> preprocessorIfStack)
		{
			var match = _preProcessorDirectiveRE.Match(line);
			if (match.Success)
			{
				// there are a number of other preprocessor directcives we don't track for.
				// see: http://msdn.microsoft.com/en-us/library/ed8yd1ha.aspx
				var directive = match.Groups["directive"].Value;
				if (directive == "if")
				{
					// we look for an expression that states "#if false", or "#true".  All other expressions
					// are considered unknown.
					// this seems to work pretty well. I considered adding an evaluator, but I thought bundled props files
					// would be significantly more complicated because you'd have to detect the symbol to evaluate.
					// this way all commandlinefx files are just code.
					var expression = line.Substring(match.Length).Trim();
					PreProcessorDirectiveState preProcessorDirectiveState;
					if (expression == "false")
						preProcessorDirectiveState = PreProcessorDirectiveState.Disabled;
					else if (expression == "true")
						preProcessorDirectiveState = PreProcessorDirectiveState.Enabled;
					else
						preProcessorDirectiveState = PreProcessorDirectiveState.Unknown;

					preprocessorIfStack.Push(preProcessorDirectiveState);
				}
				else if (directive == "else")
				{
					// #else flips the innermost state. Unknown stays Unknown, so both branches of
					// an unknown #if are read.
					var ifState = preprocessorIfStack.Pop();
					switch (ifState)
					{
					case PreProcessorDirectiveState.Enabled:
						ifState = PreProcessorDirectiveState.Disabled;
						break;

					case PreProcessorDirectiveState.Disabled:
						ifState = PreProcessorDirectiveState.Enabled;
						break;

					case PreProcessorDirectiveState.Unknown:
						// don't mind
						break;
					}
					preprocessorIfStack.Push(ifState);
				}
				else if (directive == "endif")
				{
					preprocessorIfStack.Pop();
				}
				// A Disabled entry anywhere in the nesting disables, e.g. "#if true" inside "#if
				// false" stays disabled. Other directives such as #region only re-evaluate the
				// state.
				if (preprocessorIfStack.Contains(PreProcessorDirectiveState.Disabled))
					state = ParseState.DisabledByPreprocessor;
				else
					state = ParseState.Normal;
			}
		}

		protected abstract bool TopLevelTests (List<string> usingDecls, string line, ref Match m, MyReader reader);
		protected abstract void MaybeStoreCompletedItem ();

		protected abstract bool IsMagicIgnore (string line);

		/// <summary>
		/// Defines the PreProcessor Directive states that are tracked.
		/// </summary>
		public enum PreProcessorDirectiveState
		{
			Disabled,
			Enabled,
			Unknown
		}

	}
}
