/*
 * Parses text VDF into a tree of Node objects, where each node is either a leaf holding Value or
 * an object holding ordered Children. Parse pulls tokens from NextToken, which skips whitespace
 * and // comments and returns a brace, a quoted string or a bare word. A stack tracks the object
 * being filled. Tokens pair up: a key followed by either a value or an opening brace. Key lookups
 * ignore case and return the first match.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Reads the text flavour of Valve Data Format: the one Steam's library folders and app
    /// manifests are written in. This is not JSON, so nothing that reads JSON can do it.
    ///
    /// It only reads.
    /// </summary>
    public static class Vdf
    {
        public sealed class Node
        {
            public string Value { get; set; }
            /// <summary>
            /// A list rather than a dictionary keeps file order and duplicate keys; the indexer
            /// returns the first match.
            /// </summary>
            public List<KeyValuePair<string, Node>> Children { get; } = new List<KeyValuePair<string, Node>>();

            public Node this[string key]
            {
                get
                {
                    // The search is linear, and the result is null when no child has the key.
                    foreach (KeyValuePair<string, Node> child in Children)
                    {
                        if (string.Equals(child.Key, key, StringComparison.OrdinalIgnoreCase))
                        {
                            return child.Value;
                        }
                    }
                    return null;
                }
            }

            public string Get(string key)
            {
                Node node = this[key];
                // Returns null both for a missing key and for a key whose child is an object,
                // because objects have no Value.
                return node == null ? null : node.Value;
            }
        }

        /// <summary>
        /// Reads a document into a root node whose children are its top-level keys. A file may hold
        /// several top-level keys, so this never assumes there is only one.
        /// </summary>
        public static Node Parse(string text)
        {
            Node root = new Node();
            Stack<Node> stack = new Stack<Node>();
            stack.Push(root);

            // Holds a key read but not yet paired with a value or a brace.
            string pendingKey = null;
            int i = 0;
            while (true)
            {
                bool quoted;
                string token = NextToken(text, ref i, out quoted);
                if (token == null)
                {
                    break;
                }

                // Only an unquoted brace opens or closes an object; a quoted "{" is an ordinary
                // string.
                if (!quoted && token == "{")
                {
                    Node child = new Node();
                    // A brace with no key before it is stored under the key "".
                    stack.Peek().Children.Add(new KeyValuePair<string, Node>(pendingKey ?? "", child));
                    stack.Push(child);
                    pendingKey = null;
                }
                else if (!quoted && token == "}")
                {
                    // An extra closing brace never pops the root; unclosed objects at the end of
                    // the text stay attached, and the root is still returned.
                    if (stack.Count > 1)
                    {
                        stack.Pop();
                    }
                    pendingKey = null;
                }
                else if (pendingKey == null)
                {
                    pendingKey = token;
                }
                else
                {
                    // For "name" "Foo", the first token set pendingKey to "name" and this adds a
                    // leaf child with Value "Foo".
                    stack.Peek().Children.Add(new KeyValuePair<string, Node>(pendingKey, new Node { Value = token }));
                    pendingKey = null;
                }
            }
            return root;
        }

        private static string NextToken(string text, ref int i, out bool quoted)
        {
            quoted = false;

            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                // A // comment runs to the end of its line; the newline itself is skipped as
                // whitespace on the next pass.
                if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                {
                    while (i < text.Length && text[i] != '\n')
                    {
                        i++;
                    }
                    continue;
                }
                break;
            }

            if (i >= text.Length)
            {
                return null;
            }

            char ch = text[i];
            // Braces are single-character tokens even when touching a word, so key{ gives "key"
            // and then "{".
            if (ch == '{' || ch == '}')
            {
                i++;
                return ch.ToString();
            }

            StringBuilder sb = new StringBuilder();

            if (ch == '"')
            {
                quoted = true;
                i++;
                while (i < text.Length && text[i] != '"')
                {
                    char c = text[i];
                    // \n and \t become newline and tab, and any other escaped character is kept as
                    // itself, so \" gives a quote and \\ gives a backslash.
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        char next = text[i + 1];
                        sb.Append(next == 'n' ? '\n' : next == 't' ? '\t' : next);
                        i += 2;
                        continue;
                    }
                    sb.Append(c);
                    i++;
                }
                // Steps past the closing quote; if the string is unterminated, i passes the end
                // and the next call returns null.
                i++;
                return sb.ToString();
            }

            // A bare word ends at whitespace, a quote or a brace.
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c) || c == '"' || c == '{' || c == '}')
                {
                    break;
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }
    }
}
