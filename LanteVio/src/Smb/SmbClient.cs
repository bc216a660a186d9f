/*
 * Drives the external smbclient program and turns its text output into server info, share lists
 * and file callbacks. Each call builds a quoted command line from an SmbLogin, starts the program
 * through ApplicationStream and reads its output line by line, mapping known failure messages to
 * exception types. Listing lines are split on spaces into a stack and read from the end, so fields
 * are taken right to left.
 */
using System;
using System.Collections.Generic;
using LanteVio.Utils;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace LanteVio.Smb
{
	public class SmbClient
	{
		public SmbClient()
		{
			if (!IsSupported())
				throw new System.NotSupportedException("the smbclient version is not supported");
		}

		/// <summary>
		/// Only two exact version strings, newline included, count as supported; the constructor
		/// throws for anything else.
		/// </summary>
		public static bool IsSupported()
		{
			String output = ApplicationStream.RunAndGetOutput("smbclient", "--version");
			if (output == "Version 3.6.3\n")
				return true;
			else if (output == "Version 3.6.6\n")
				return true;

			return false;
		}

		/// <summary>
		/// Runs a -L listing with -g output and takes OS, domain and server from properties in
		/// stderr. Pipe-separated stdout lines with exactly three fields become shares when the
		/// type is Disk or IPC, or otherwise set Workgroup and Name, so a Server line in stdout
		/// overrides the stderr name.
		/// </summary>
		public SmbServerInfo GetServerInfo(SmbLogin login)
		{
			String stderr;
			string output = ApplicationStream.RunAndGetOutputs("smbclient", BuildLoginString(login, true) + " -g", out stderr);

			if (output.StartsWith("tree connect failed: NT_STATUS_ACCESS_DENIED"))
				throw new SmbAccessDeniedException();
			if (output == "session setup failed: NT_STATUS_LOGON_FAILURE\n")
				throw new SmbInvalidLoginException();

			SmbServerInfo ret = new SmbServerInfo();
			ret.Shares = new List<SmbShareInfo>();
			ret.Login = login;

			Dictionary<string, string> properties = Text.GetProperties(stderr);
			String value;
			if (properties.TryGetValue("OS", out value))
				ret.OS = value;

			if (properties.TryGetValue("Domain", out value))
				ret.Domain = value;

			if (properties.TryGetValue("Server", out value))
				ret.Name = value;

			string[] lines = output.Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				string[] fields = lines[i].Split('|');
				if (fields.Length != 3)
					continue;

				if (SmbClient.SmbShareInfo.GetShareType(fields[0]) != SmbClient.SmbShareInfo.ShareType.Unknown)
				{
					ret.Shares.Add(new SmbShareInfo()
					{
						Type = SmbClient.SmbShareInfo.GetShareType(fields[0]),
						Name = fields[1],
						Description = fields[2]
					});
				}
				else
				{
					if (fields[0] == "Workgroup")
						ret.Workgroup = fields[1];

					if (fields[0] == "Server")
						ret.Name = fields[1];
				}
			}

			Console.WriteLine("ERR:" + stderr);
			Console.WriteLine("OUT:" + output);

			return ret;
		}

		/// <summary>
		/// Pops the next non-empty word, skipping the empty strings that runs of spaces leave after
		/// splitting; null when the stack runs out.
		/// </summary>
		private string DequeuNext(Stack<string> s)
		{
			while (s.Count > 0 && string.IsNullOrEmpty(s.Peek()))
				s.Pop();

			if (s.Count > 0)
				return s.Pop();
			else
				return null;
		}

		public void GetFiles(SmbLogin login)
		{
			using Process p = ApplicationStream.Run("smbclient", BuildLoginString(login, false) + " -c 'prompt; cd Test; recurse; mget *;' -g");
			StreamReader reader = p.StandardError;

			while (true)
			{
				String nextLine = reader.ReadLine();
				if (nextLine == null)
					break;

				if (nextLine.StartsWith("getting file "))
				{
					nextLine = nextLine.Remove(0, "getting file ".Length);

					// The stack is filled in split order, so Pop yields the last word first.
					Stack<String> words = new Stack<String>(nextLine.Split(new String[] { " " }, StringSplitOptions.None));

					string name;
					DequeuNext(words);

					DequeuNext(words);
					DequeuNext(words);
					DequeuNext(words);
					DequeuNext(words);

					// After five words are dropped, the rest less four must be an even count of at
					// least two, and half of it is taken as name words. For example, 8 remaining
					// gives 4, so 2 name words, followed by "as", a size, "size" and "of".
					int pathParts = words.Count - 4;
					if (pathParts < 2 || pathParts % 2 != 0)
						continue;

					pathParts /= 2;
					name = "";
					for (int j = 0; j < pathParts; j++)
					{
						if (string.IsNullOrEmpty(name))
							name = words.Pop();
						else
							name = words.Pop() + " " + name;
					}

					if (words.Pop() != "as")
						continue;

					long dataLength = long.Parse(words.Pop());
					if (words.Pop() != "size")
						continue;
					if (words.Pop() != "of")
						continue;

					Console.WriteLine(name);
				}
			}
		}

		/// <summary>
		/// True once ListFiles reports any entry; an SmbException such as access denied yields
		/// false, and other exceptions propagate.
		/// </summary>
		public bool CheckForShareAccess(SmbLogin login)
		{
			bool valid = false;

			try{
				ListFiles(login, false, delegate(string fileName, long size, DateTime creation, String properties)
					{
						valid = true;
					});
			}
			catch (SmbException)
			{
			}

			return valid;
		}

		public delegate void OnFileDelegate(string fileName, long size, DateTime creation, String properties);

		/// <summary>
		/// Reads ls output line by line. A blank line clears the current directory and the next
		/// line names the new one. Other lines are entries parsed from the right as year, time,
		/// day, month, weekday, size and attributes, with the remaining words forming the name.
		/// </summary>
		public void ListFiles(SmbLogin login, bool recurse, OnFileDelegate onFile)
		{
			long totalSize = 0;
			int totalCount = 0;

			string arguments = BuildLoginString(login, false) + " -c '"+(recurse ? "recurse;" : "")+"ls;' -g";

			using Process p = ApplicationStream.Run("smbclient", arguments);
			StreamReader reader = p.StandardOutput;

			bool firstLine = true;
			// Entries before any blank line belong to the share root.
			string currentDir = @"\"; // root of the share;

			while (true)
			{
				String nextLine = reader.ReadLine();
				if (nextLine == null)
					break;

				// Only the first output line is checked for connection errors; an anonymous login
				// notice before it is skipped.
				if (firstLine)
				{
					if (nextLine == "tree connect failed: NT_STATUS_ACCESS_DENIED")
						throw new SmbAccessDeniedException();
					if (nextLine.Contains("failed (Error NT_STATUS_HOST_UNREACHABLE)"))
						throw new SmbHostUnreachableException();
					if (nextLine == "session setup failed: NT_STATUS_LOGON_FAILURE")
						throw new SmbInvalidLoginException();
					if (nextLine == "Anonymous login successful")
						continue;

					firstLine = false;
				}
				if (nextLine == "")
				{
					currentDir = null;
				}
				else if (nextLine != "" && currentDir == null)
				{
					currentDir = nextLine;
				}
				else
				{

					if (nextLine.StartsWith("NT_STATUS_ACCESS_DENIED"))
						continue;

					if (nextLine.Contains("TEST"))
						Console.WriteLine(nextLine);

					Stack<String> words = new Stack<String>(nextLine.Split(new String[] { " " }, StringSplitOptions.None));

					String year, time, day, month, weekDay, dataSize, properties;
					year = DequeuNext(words);
					time = DequeuNext(words);
					day = DequeuNext(words);
					month = DequeuNext(words);
					weekDay = DequeuNext(words);
					dataSize = DequeuNext(words);
					properties = DequeuNext(words);

					// The day is padded, so "5" becomes "05" to match dd; the invariant culture
					// supplies English month abbreviations.
					String timeStamp = day.PadLeft(2, '0') + " " + month + " " + year + " " + time;
					DateTime creation = DateTime.ParseExact(timeStamp, "dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture);

					long currentSize = long.Parse(dataSize);
					totalSize += currentSize;
					totalCount++;

					String name = "";
					bool nameStarted = false;
					// Stops with two words left, so the first two split fields are never read.
					// Empty words are skipped until the name's last word is met, and kept after
					// that, so inner runs of spaces are rebuilt.
					while (words.Count > 2)
					{
						String next = words.Pop();
						if (next != "")
							nameStarted = true;

						if (nameStarted)
						{
							if (name == "")
								name = next;
							else
								name = (next + " " + name);
						}
					}

					onFile(name, currentSize, creation, properties);
				}
			}

			Console.WriteLine("{0} File - Size {1}", totalCount, totalSize);
		}

		/// <summary>
		/// Builds '\\host\share\' or '\\host' plus credentials, using -N when user name or password
		/// is empty and prefixing -L for listing. Host h, share s, user u and password p give
		/// '\\h\s\' -U 'u%p'.
		/// </summary>
		private static string BuildLoginString(SmbLogin login, bool list)
		{
			string quote = "'";
			string shareSplit = "\\";
			string userNamePassword = string.IsNullOrEmpty(login.UserName) || string.IsNullOrEmpty(login.Password) ? "-N" : string.Format("-U {0}{1}%{2}{0}", quote, EscapeSingleQuoted(login.UserName), EscapeSingleQuoted(login.Password));
			string hostAndShare;

			if (!string.IsNullOrEmpty(login.Share))
				hostAndShare = string.Format("{0}{1}{1}{2}{1}{3}{1}{0}", quote, shareSplit, EscapeSingleQuoted(login.HostName), EscapeSingleQuoted(login.Share));
			else
				hostAndShare = string.Format("{0}{1}{1}{2}{0}", quote, shareSplit, EscapeSingleQuoted(login.HostName));

			return string.Format(((list) ? "-L " : "")+"{0} {1}", hostAndShare, userNamePassword);
		}

		/// <summary>
		/// Closes the quote, adds an escaped quote and reopens, so a'b becomes a'\''b inside single
		/// quotes.
		/// </summary>
		private static string EscapeSingleQuoted(string value)
		{
			if (value == null)
				return null;

			return value.Replace("'", "'\\''");
		}

		public class SmbLogin
		{
			public SmbLogin()
			{
			}

			public String HostName { get; set; }
			public String Share { get; set; }
			public String UserName { get; set; }
			public String Password { get; set; }
		}

		public class SmbShareInfo
		{
			public SmbShareInfo()
			{
			}

			/// <summary>
			/// Unknown covers any type text other than Disk or IPC; GetServerInfo uses it to treat
			/// a line as server metadata rather than a share.
			/// </summary>
			public enum ShareType
			{
				Unknown,
				Disk,
				IPC
			}

			public static ShareType GetShareType(String type)
			{
				if (type == "IPC")
					return ShareType.IPC;
				else if (type == "Disk")
					return ShareType.Disk;
				else return ShareType.Unknown;
			}

			public String Name { get; set; }
			public String Description { get; set; }
			public ShareType Type { get; set; }

			public override string ToString()
			{
				return string.Format("[SmbShareInfo: Name={0}, Description={1}, Type={2}]", Name, Description, Type);
			}
		}

		public class SmbServerInfo
		{
			public SmbServerInfo()
			{
			}

			public String Name { get; set; }
			public String Domain { get; set; }
			public String Workgroup { get; set; }
			public String OS { get; set; }
			public List<SmbShareInfo> Shares { get; set; }
			public SmbLogin Login { get; set; }
		
			public override string ToString()
			{
				return string.Format("[SmbServerInfo: Name={0}, Domain={1}, OS={2}, Workgroup={3}]", Name, Domain, OS, Workgroup);
			}
		}
	}
}
