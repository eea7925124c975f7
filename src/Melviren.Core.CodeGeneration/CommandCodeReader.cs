/*
 * CommandCodeReader supplies the hooks that BaseCodeReader's line loop calls, and turns the
 * attributes and declarations it matches into Details records. TopLevelTests spots the command,
 * query, session-command, parameter and optional attributes, sets the base State and pushes the
 * rest of the line back to be read again. FoundClass and FoundProperty then fill the current
 * Accumulator. MaybeStoreCompletedItem moves a record with a class name into Result and starts a
 * new one with the same usings and namespace. Setup must run first, because it creates
 * Accumulator, and the two flags carry attribute options from one line to the next property.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Melviren.Core.CodeGeneration
{
	/// <summary>
	/// Does the extraction (and data collection) of Command classes
	/// </summary>
	public class CommandCodeReader : BaseCodeReader
	{
		static Regex	cmdAttributeRE = new Regex (
			@"^\s*\[\s*Command\s*(?:\((.*)\))?\s*\]" );
		static Regex	sessioncmdAttributeRE = new Regex (
			@"^\s*\[\s*SessionCommand\s*(?:\((.*)\))?\s*\]" );
		static Regex	queryAttributeRE = new Regex (
			@"^\s*\[\s*Query\s*(?:\((.*)\))?\s*\]" );

		/// <summary>
		/// Matches a leading quoted name in the attribute arguments, e.g. "deploy", Foo = 1
		/// captures deploy.
		/// </summary>
		static Regex	commandNameInAttributeRE = new Regex (
			@"^\s*""([^""]+)""" );
		
		static Regex paramAttributeRE = new Regex (
			@"^\s*\[\s*Parameter\s*(?:\((.*)\))?\s*\]" );
		static Regex	paramAttributeOptionalSpecifierRE = new Regex (
			@"IsOptional\s*=\s*true" );
		static Regex	paramAttributeReturnValueSpecifierRE = new Regex (
			@"IsReturnValue\s*=\s*true" );

		static Regex optionalAttributeRE = new Regex (
			@"^\s*\[\s*Optional\s*\]" );
		
		// disable preprocessing for files that can't be statically processed.
		static Regex magicIgnoreComment = new Regex(
			@"^\s*//Do-not-preprocess-commands");

		public class Details
		{
			public List<string>	UsingDeclarations;
			public string 	Namespace;
			public string	ClassName;
			public string CommandName;
			public bool IsQuery;

			/// <summary>
			/// The class summary, if the class had one.  Parameters have their own summaries
			/// </summary>
			public string ClassDocSummary;
			
			public bool ContainsCommandTypes { get { return Args.Count > 0; } }
			/// <summary>
			/// Cleared when the first attribute argument is neither quoted nor named, so FoundClass
			/// then leaves CommandName null.
			/// </summary>
			public bool InferCommandName = true;
			
			public List<CommandParamInfo>	Args = new List<CommandParamInfo> ();
		}

		public List<Details>	Result = new List<Details> ();
		Details	Accumulator;

		protected override void FoundClass (Match m)
		{
			Accumulator.ClassName = m.Groups [1].Value;
			// common tasks at finding a class declaration - collect any doc and infer
			// command name if not specified
			if (currentXMLDoc != null)
			{
				Accumulator.ClassDocSummary = currentXMLDoc.ToString ().Trim ();
				currentXMLDoc = null;
			}
			// Example: DeployCommand gives Deploy, ListUsersQuery gives ListUsers, and a class
			// named just Command gives an empty name.
			if (Accumulator.CommandName == null && Accumulator.InferCommandName == true)
			{
				var cmdName = Accumulator.ClassName;
				if (cmdName.EndsWith ("Command"))
					cmdName = cmdName.Remove (cmdName.Length - 7);
				else if (cmdName.EndsWith ("Query"))
					cmdName = cmdName.Remove (cmdName.Length - 5);
				Accumulator.CommandName = cmdName;
			}
		}

		/// <summary>
		/// Set by attribute lines, read by FoundProperty, and cleared by ResetParseState, which the
		/// base Reset calls after each property or class.
		/// </summary>
		bool  paramIsOptional = false;
		bool paramIsReturnValue = false;

		protected override void ResetParseState ()
		{
			paramIsOptional = false;
			paramIsReturnValue = false;
		}
		protected override void FoundProperty (string type, string name)
		{
			var info = new CommandParamInfo (type, name);

			if (currentXMLDoc != null)
			{
				info.DocString = currentXMLDoc.ToString ()
					.Replace ("<summary>", "")
					.Replace ("</summary>", "")
					.Trim ();
				currentXMLDoc = null;
			}
			if (paramIsOptional)
				info.IsOptional = true;
			if (paramIsReturnValue)
				info.IsReturnValue = true;
			
			Accumulator.Args.Add (info);
		}

		protected override bool ClassLevelTests (string line, ref Match m, MyReader reader)
		{
			// allow optional usages for command class
			m = optionalAttributeRE.Match (line);
			if (m.Success)
			{
				paramIsOptional = true;
				// The rest of the line is pushed back, so a property declared on the same line as
				// [Optional] is matched on the next pass.
				reader.PushBack (line.Substring (m.Length));
				return true;

			}
			return false;
		}

		protected override bool TopLevelTests (List<string> usingDecls, string line, ref Match m, MyReader reader)
		{
			m = cmdAttributeRE.Match (line);
			if (m.Success == false)
			{
				m = queryAttributeRE.Match (line);
				if (m.Success == false)
				{
					m = sessioncmdAttributeRE.Match(line);
				}
			}
			if (m.Success)
			{
				// Any record still waiting is flushed before this attribute begins the next one.
				MaybeStoreCompletedItem ();
				Accumulator.IsQuery = queryAttributeRE.Match (line).Success;
				// With no parentheses, group 1 does not match and its Value is empty, so neither
				// branch below changes the record.
				if (m.Groups [1] != null)
				{
					// packed version?
					var unpackedAttr = commandNameInAttributeRE.Match (m.Groups [1].Value);
					if (unpackedAttr.Success)
					{
						Accumulator.CommandName = unpackedAttr.Groups [1].Value;
					} else if (m.Groups [1].Length > 0)
					{
						// For (typeof(X), Foo=1) the first piece has no '=', so the name stops
						// being inferred; for (Foo = 1) it is still inferred.
						var nameOnly = m.Groups [1].Value.Split (',') [0];
						if (nameOnly.Contains ("=") == false )
						{
							// not named param for bound class
						   Accumulator.InferCommandName = false;
						}
					}
				}
				// The base loop now ignores all lines until a class declaration matches, and then
				// calls FoundClass.
				State = ParseState.LookingForClass;
				reader.PushBack (line.Substring (m.Length));
				return true;
			}

			// may have multiple parameter passing on the line
			m = paramAttributeRE.Match (line);
			if (m.Success)
			{
				State = ParseState.LookingForProperty;
				reader.PushBack (line.Substring (m.Length));
				// paramAttributeRE declares one capture group, so Count is 2 here.
				if (m.Groups.Count > 1)
				{
					if (m.Groups.Count > 2)
					{
						var messg = "Internal error: more matches in RE than expected: expected 0 or 1 group, got:";
						foreach (Group grp in m.Groups)
						{
							messg += "\n * " + grp.Value;
						}
						throw new Exception (messg);
					}
					
					var argstr = m.Groups [1].Value;
					// Only the literal text IsOptional = true sets the flag; IsOptional = false
					// leaves it clear.
					if (paramAttributeOptionalSpecifierRE.Match (argstr).Success)
						paramIsOptional = true;
					if (paramAttributeReturnValueSpecifierRE.Match (argstr).Success)
						paramIsReturnValue = true;
				}

				return true;
			}

			// or it could be on its own line
			m = optionalAttributeRE.Match (line);
			if (m.Success)
			{
				paramIsOptional = true;
				reader.PushBack (line.Substring (m.Length));
				return true;
			}
			return false;
		}


		protected override void Setup (List<string> usingDecls)
		{
			Accumulator = new Details();
			// The record holds the same list the base loop adds using lines to, so usings seen
			// after Setup still reach this first record.
			Accumulator.UsingDeclarations = usingDecls;
		}

		protected override void SetNamespace (string ns)
		{
			Accumulator.Namespace = ns;
		}

		protected override bool IsMagicIgnore (string line)
		{
			return magicIgnoreComment.Match(line).Success;
		}

		/// <summary>
		/// Called when a new command attribute appears, when a class, struct or enum is found while
		/// a property is expected, and at end of input; a record with no class name stays in place
		/// and goes on being filled.
		/// </summary>
		protected override void MaybeStoreCompletedItem ()
		{
			// if Accumulator.ClassName != null, store it
			if (Accumulator.ClassName != null)
			{
				Result.Add (Accumulator);
				// create a new one, inheriting the using/namespace
				var newAccum = new Details();
				// The copy lets the next record start with every using seen so far.
				newAccum.UsingDeclarations = new List<string>(Accumulator.UsingDeclarations);
				newAccum.Namespace = Accumulator.Namespace;
				Accumulator = newAccum;
			}
		}
	}
}
