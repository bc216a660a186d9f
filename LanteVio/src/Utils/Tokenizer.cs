/*
 * Splits a string into tokens in one pass. Tokenize peeks at the next character and hands off to a
 * reader helper for variable names (@name), field names (letters and digits), quoted values and
 * bracketed type names, and emits the parenthesis tokens itself. Each helper consumes its own
 * characters from the shared StringReader, and Tokenize resumes at whatever comes next. Spaces
 * separate tokens, and parentheses must balance; tabs, newlines or any other unlisted character
 * throw TokenizeException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanteVio.Utils
{
    /// <summary>
    /// Helper class to split strings into semantic tokens.
    /// Can be used for parser/compilers.
    /// </summary>
    public static class Tokenizer
    {
        /// <summary>
        /// Splits a string into its semantic tokens.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static List<Token> Tokenize(string input)
        {
            StringReader reader = new StringReader(input);
            List<Token> tokens = new List<Token>();
            // Counts open parentheses; it must never go negative and must be zero at the end.
            int level = 0;
            while (true)
            {
                int next = reader.Peek();
                if (next == -1)
                {
                    // Example: "(a" ends with level 1 and throws, while "(a)" returns three
                    // tokens.
                    if (level != 0) throw new TokenizeException();
                    return tokens;
                }
                char nextChar = (char)next;
                if (nextChar == '@')
                {
                    tokens.Add(new VarNameToken(ReadVarName(reader)));
                }
                else if ((nextChar >= 'a' && nextChar <= 'z') || (nextChar >= 'A' && nextChar <= 'Z') || (nextChar >= '0' && nextChar <= '9'))
                {
                    // Digits can start a field name too, so "12ab" is one FieldNameToken.
                    tokens.Add(new FieldNameToken(ReadFieldName(reader)));
                }
                else if(nextChar == '"')
                {
                    tokens.Add(new ValueToken(ReadValue(reader)));
                }
                else if(nextChar == '(')
                {
                    level++;
                    tokens.Add(new OpenBracketToken());
                    // Parentheses are consumed here; the helpers consume their own characters.
                    reader.Read();
                }
                else if(nextChar == ')')
                {
                    level--;
                    if (level < 0)
                    {
                        // A ')' with no open '(' throws at once rather than at the end.
                        throw new TokenizeException();
                    }
                    tokens.Add(new CloseBracketToken());
                    reader.Read();
                }
                else if(nextChar == '[')
                {
                    tokens.Add(new TypeDefToken(ReadTypeDef(reader)));
                }
                else if(nextChar == ' ')
                {
                    // Only the space character is skipped; other whitespace reaches the final else
                    // and throws.
                    reader.Read();
                }
                else
                {
                    throw new TokenizeException();
                }
            }
        }

        /// <summary>
        /// Reads '[', then letters and digits, and requires the first other character, which it
        /// consumes, to be ']': "[int]" gives "int", "[]" gives an empty name, and "[in t]" throws
        /// at the space.
        /// </summary>
        private static string ReadTypeDef(StringReader reader)
        {
            string typeDef = "";
            bool isFirstChar = true;
            int read;
            while (true)
            {
                read = reader.Read();
                if (read == -1)
                {
                    throw new TokenizeException();
                }
                char c = (char)read;

                if (isFirstChar)
                {
                    isFirstChar = false;
                    if (c != '[')
                    {
                        // Tokenize calls this only when '[' is next, so this throw isn't reached
                        // from there.
                        throw new Exception();
                    }
                    continue;
                }

                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                {
                    typeDef += c;
                }
                else
                {
                    // Unlike in ReadFieldName, the stopping character was already consumed by
                    // Read, hence the check below.
                    break;
                }
            }

            if (read != (int)']')
            {
                throw new TokenizeException();
            }

            return typeDef;
        }

        /// <summary>
        /// Reads letters and digits by peeking, so the first other character stays in the reader
        /// for Tokenize: "ab)" returns "ab" and leaves ')'.
        /// </summary>
        private static string ReadFieldName(StringReader reader)
        {
            string fieldName = "";
            while (true)
            {
                int read = reader.Peek();
                if (read == -1)
                {
                    // Tokenize calls this only on a letter or digit, so from there the name is
                    // never empty.
                    if (fieldName == "") throw new TokenizeException();
                    return fieldName;
                }
                char c = (char)read;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                {
                    fieldName += c;
                    reader.Read();
                    continue;
                }
                else
                {
                    return fieldName;
                }
            }
        }

        /// <summary>
        /// Consumes the leading '@', then letters and digits up to the first other character, which
        /// is left unread; "@ x" yields an empty name followed by a FieldNameToken "x".
        /// </summary>
        private static string ReadVarName(StringReader reader)
        {
            string varName = "";
            bool isFirstChar = true;
            while (true)
            {
                int read = reader.Peek();
                if (read == -1)
                {
                    // End of input simply ends the name, even when it is empty, as for "@" alone.
                    return varName;
                }
                char c = (char)read;
                if (isFirstChar)
                {
                    if (c != '@') throw new TokenizeException();
                    isFirstChar = false;
                    reader.Read();
                    continue;
                }
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                {
                    varName += c;
                    reader.Read();
                    continue;
                }
                else
                {
                    return varName;
                }
            }
        }

        /// <summary>
        /// Reads a double-quoted string in which a backslash takes the next character literally:
        /// the input "a\"b" gives a"b and "x\\y" gives x\y, while escape letters such as \n just
        /// give n.
        /// </summary>
        private static string ReadValue(StringReader reader)
        {
            string value = "";
            bool isFirstChar = true;
            bool isEscaped = false;
            while (true)
            {
                int read = reader.Read();
                if (read == -1)
                {
                    // An unterminated string, or one ending in a lone backslash, throws here.
                    throw new TokenizeException();
                }
                char c = (char)read;
                if (isFirstChar)
                {
                    if (c != '"') throw new TokenizeException();
                    isFirstChar = false;
                    continue;
                }
                if (isEscaped)
                {
                    value += c;
                    isEscaped = false;
                    continue;
                }
                if (c == '\\')
                {
                    isEscaped = true;
                    continue;
                }
                if (c == '"')
                {
                    return value;
                }
                value += c;
            }
        }

        #region Declarations
        /// <summary>
        /// Common base for the token kinds; each subclass's ToString rebuilds a source form of its
        /// text.
        /// </summary>
        public class Token
        {
        }
        public class OpenBracketToken : Token
        {
            public override string ToString()
            {
                return "(";
            }
        }
        public class CloseBracketToken : Token
        {
            public override string ToString()
            {
                return ")";
            }
        }

        public class VarNameToken : Token
        {
            public VarNameToken(string varName)
            {
                _VarName = varName;
            }
            private string _VarName;

            public override string ToString()
            {
                return "@" + _VarName;
            }
        }
        public class FieldNameToken : Token
        {
            public FieldNameToken(string fieldName)
            {
                _FieldName = fieldName;
            }
            private string _FieldName;

            public override string ToString()
            {
                return _FieldName;
            }
        }
        public class ValueToken : Token
        {
            public ValueToken(string value)
            {
                _Value = value;
            }
            private string _Value;

            public override string ToString()
            {
                // Backslashes are doubled before quotes are escaped, since the other order would
                // double the backslashes just added; the value a"b prints as "a\"b".
                return "\"" + _Value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
        }
        public class TypeDefToken : Token
        {
            public TypeDefToken(string typeDef)
            {
                _TypeDef = typeDef;
            }
            private string _TypeDef;

            public override string ToString()
            {
                return "[" + _TypeDef + "]";
            }
        }

        /// <summary>
        /// Derives from ArgumentException, so callers catching that also catch tokenizing errors.
        /// </summary>
        public class TokenizeException : ArgumentException
        {
            public TokenizeException()
                : base()
            {
            }
        }
        #endregion
    }
}
