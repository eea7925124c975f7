using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Melmedex.Core.CodeGeneration
{
    /// <summary>
    /// Utility to parse type definitions, including generics. Supports
    /// nested generic arguments, e.g. list&lt;list&lt;int&gt;, too&gt; .
    ///
    /// Whitespace is squeezed.
    ///
    /// A parsed type is a tree with a TypeNode as a root. Every node is the name of
    /// the type paired with a possibly empty list of TypeNodes representing generic
    /// arguments. A node may have a multiword type held in it.
    /// </summary>
    public static class TypeParser
    {
        /// <param name="type">
        /// A string of the full type.
        /// </param>
        /// <returns>
        /// The top node of the parsed type.
        /// </returns>
        static public TypeNode Parse(string type)
        {
            // A null type fails at the first EOF call, where TrimStart is invoked on null.
            Lexer lexer = new Lexer(type);

            // The contract between the parsing state machine below and the lexer is that the
            //  lexer only outputs stuff that looks like a correct type.

            var typeStack = new Stack<TypeNode>();
            // Root node, so words outside any '<' have a node to append to. Empty or
            // all-whitespace input returns it with no name and no arguments.
            typeStack.Push(new TypeNode());

            while (!lexer.EOF())
            {
                var sym = lexer.Next();
                switch (sym.Key)
                {
                    case Lexer.SymbolType.Word:
                        typeStack.Peek().AppendToType(sym.Value);
                        break;
                    case Lexer.SymbolType.OpenGeneric:
                        var newLevel = new TypeNode();
                        typeStack.Peek().GenericParameters.Add(newLevel);
                        typeStack.Push(newLevel);
                        break;
                    case Lexer.SymbolType.CloseGeneric:
                        // Words after this '>' append to the enclosing node, so "list<int> x"
                        // gives Type "list x" with one child.
                        typeStack.Pop();
                        break;
                    case Lexer.SymbolType.NextGenericParameter:
                        // Closes the finished argument and opens its sibling under the same
                        // parent, so "list<,>" yields two children with no name.
                        typeStack.Pop();
                        var newParameter = new TypeNode();
                        typeStack.Peek().GenericParameters.Add(newParameter);
                        typeStack.Push(newParameter);
                        break;
                    default:
                        throw new InvalidOperationException("unexpected code path");
                }
            }

            // An unclosed '<' leaves extra nodes here. A stray '>' at the very end pops the root
            // and leaves none.
            if (typeStack.Count != 1)
            {
                throw new Exception("Unbalanced generics in " + type);
            }

            // Clean up the extra level of the stack that was a convenience so
            // there's always someplace append to even when we aren't in generic.
            return typeStack.Pop();
        }

        public class TypeNode
        {
            public string Type = "";
            public List<TypeNode> GenericParameters = new List<TypeNode>();

            // Type data can be spread over more than one word, because some types
            // are multiple words like "void const". AppendToType joins those words
            // into one node type with space separators as the lexing is progressing.
            public void AppendToType(string additional)
            {
                // The check keeps the first word free of a leading space. Whitespace runs collapse
                // to one space, e.g. "void   const" becomes "void const".
                if (Type != "")
                {
                    Type += " ";
                }
                Type += additional;
            }
        }

        private class Lexer
        {
            private string _remaining;

            public Lexer(string type)
            {
                _remaining = type;
            }

            public bool EOF()
            {
                // Trimming here consumes the whitespace, so trailing spaces end the loop before
                // Next can throw "EOF".
                _remaining = _remaining.TrimStart();
                return _remaining.Length == 0;
            }

            public enum SymbolType
            {
                Word,
                OpenGeneric,
                CloseGeneric,
                NextGenericParameter,
            }

            public KeyValuePair<SymbolType, string> Next()
            {
                _remaining = _remaining.TrimStart();

                if (_remaining.Length == 0)
                {
                    throw new InvalidOperationException("EOF");
                }

                var m = wordRE.Match(_remaining);
                if(m.Success)
                {
                    _remaining = _remaining.Substring(m.Value.Length, _remaining.Length - m.Value.Length);
                    return new KeyValuePair<SymbolType, string>(SymbolType.Word, m.Value);
                }

                if(_remaining.StartsWith("<"))
                {
                    _remaining = _remaining.Substring(1, _remaining.Length - 1);
                    return new KeyValuePair<SymbolType, string>(SymbolType.OpenGeneric, "<");
                }

                if (_remaining.StartsWith(">"))
                {
                    _remaining = _remaining.Substring(1, _remaining.Length - 1);
                    return new KeyValuePair<SymbolType, string>(SymbolType.CloseGeneric, ">");
                }

                if (_remaining.StartsWith(","))
                {
                    _remaining = _remaining.Substring(1, _remaining.Length - 1);
                    return new KeyValuePair<SymbolType, string>(SymbolType.NextGenericParameter, ",");
                }

                throw new Exception("Parse error in type at " + _remaining);
            }

            // a word is a run of characters except special ones used by this grammar.
            static private Regex wordRE = new Regex(@"^[A-Za-z_][]A-Za-z0-9_?.[]*");

        }
    }
}
