/*
 * Tokenizes the input once in the constructor, so malformed input throws TokenizeException there;
 * Tokens turns the stored tokens into strings for inspection.
 */
using System;
using System.Collections.Generic;

namespace LanteVio.Utils
{
    public class Parser
    {
        List<Tokenizer.Token> _Tokens;

        public Parser(string input)
        {
            _Tokens = Tokenizer.Tokenize(input);
        }

        public List<string> Tokens
        {
            get
            {
                List<string> debug = new List<string>();
                foreach (Tokenizer.Token t in _Tokens)
                {
                    // Each entry is the runtime type name followed by the text, for example
                    // "LanteVio.Utils.Tokenizer+OpenBracketToken (".
                    debug.Add(t.GetType().ToString() + " " + t.ToString());
                }
                return debug;
            }
        }

        #region Declarations
        public class ParserException : ArgumentException
        {
            public ParserException()
                : base()
            {
            }
        }
        #endregion
    }
}
