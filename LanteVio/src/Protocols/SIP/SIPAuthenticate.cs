/*
 * Holds the fields of a SIP Digest challenge or answer and turns one into the other. Parse reads a
 * header value into a fresh object. Authentificate, called on a parsed challenge, builds a new
 * object whose Response is an MD5 digest of the credentials, the challenge's realm and nonce, the
 * method and the URI. ToString writes the fields back after the word "Digest". The challenge
 * object itself is left unchanged, so it can answer more than one request.
 */
using System;

using System.Text;
using System.Text.RegularExpressions;

using System.Security.Cryptography;


namespace LanteVio.Protocols.SIP
{
	#region "SIPAuthenticate"

	public class SIPAuthenticate
	{
		public SIPAuthenticate()
		{
		}

        public string Realm { get; set; }

        public string Algorithm { get; set; }

        public string Nonce { get; set; }

        public string Uri { get; set; }

        public string Response { get; set; }

        public string UserName { get; set; }

        public string Stale { get; set; }

        public override string ToString()
        {
            string line = "";

            // Fields are written in this fixed order, whatever order Parse met them in.
            line = Common.AppendIfNotNull(line, "username", UserName);
            line = Common.AppendIfNotNull(line, "realm", Realm);
            line = Common.AppendIfNotNull(line, "nonce", Nonce);
            line = Common.AppendIfNotNull(line, "uri", Uri);
            line = Common.AppendIfNotNull(line, "response", Response);
            line = Common.AppendIfNotNull(line, "algorithm", Algorithm, true);
            line = Common.AppendIfNotNull(line, "stale", Stale);

            return "Digest " + line;
        }
		#region "Authentificate"

		/// <summary>
		/// The answer takes realm and nonce from this challenge and uri and method from the caller,
		/// and fixes the algorithm to MD5; Stale and the challenge's own Response are not carried
		/// over.
		/// </summary>
		public SIPAuthenticate Authentificate(string userName, string password, string uri, string method)
		{
			SIPAuthenticate authentificate = new SIPAuthenticate();

			authentificate.UserName = userName;
			authentificate.Realm = Realm;
			authentificate.Nonce = Nonce;
			authentificate.Uri = uri;
			authentificate.Algorithm = "MD5";

			// This runs last because BuildResponse reads UserName, Realm, Nonce and Uri from the
			// new object, so they must be set first.
			authentificate.BuildResponse(password, method);

			return authentificate;
		}

		private void BuildResponse(string password, string method)
		{
			Response = BuildDigest(UserName, password, Realm, Nonce, method, Uri);
		}
		#endregion

		#region "Parse"

		public static SIPAuthenticate Parse(string input)
		{
			SIPAuthenticate request = new SIPAuthenticate();

			// Splits on spaces and commas outside quotes, so a quoted value keeps either. Only the
			// first '=' divides name and value, so a nonce with '=' padding stays whole.
			string[] parts = Regex.Split(input, "[ ,]+(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");

			foreach (string tokenPart in parts)
			{
				string[] keyValue = tokenPart.Split(new char[] { '=' }, 2);
				// Tokens without '=' are skipped, such as the scheme word "Digest" that the split
				// leaves first.
				if (keyValue.Length == 2)
				{
					// removes " marks from the begining and end.
					string value = keyValue[1];
					if (value.StartsWith("\"") && value.EndsWith("\""))
					{
						value = value.Substring(1, value.Length - 2);
					}

					// Keys match only exactly as written and are case-sensitive; an unknown key is
					// logged to the console and ignored.
					switch (keyValue[0])
					{
						case "username":
							request.UserName = value;
							break;
						case "realm":
							request.Realm = value;
							break;
						case "algorithm":
							request.Algorithm = value;
							break;
						case "response":
							request.Response = value;
							break;
						case "uri":
							request.Uri = value;
							break;
						case "nonce":
							request.Nonce = value;
							break;
						case "stale":
							request.Stale = value;
							break;
						default:
							System.Console.WriteLine("unknown " + tokenPart);
							break;
					}
				}
			}

			return request;
		}
		#endregion

		#region "build digest functions"

		private static string BuildDigest(string username, string password, string realm, string nonce, string method, string uri)
		{
			string part1 = HashString(username + ":" + realm + ":" + password);
			string part2 = HashString(method + ":" + uri);
			return HashString(part1 + ":" + nonce + ":" + part2);
		}

		/// <summary>
		/// The UTF-8 bytes are hashed and each of the 16 result bytes becomes two lowercase hex
		/// digits, so the result is always 32 characters; a byte 0x0A gives "0a".
		/// </summary>
		private static string HashString(string input)
		{
			MD5 digest = new MD5CryptoServiceProvider();
			byte[] bytes = digest.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
			string result = "";
			foreach (byte b in bytes)
			{
				result = result + b.ToString("X2").ToLower();
			}

			return result;
		}
		#endregion
	}
	#endregion
}
