/*
 * Runs git commands in one working directory through Executer and turns exit codes into booleans,
 * where a command succeeds only when git exits with 0. GetStatus parses the porcelain output of
 * git status into one GitFile per line and decodes the staged and working-tree states from the
 * line's two status letters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanteVio.Utils
{
    public class Git
    {
        private string _Directory;

        public Git(string directory)
        {
            _Directory = directory;
        }

        private int Execute(params string[] arguments)
        {
            return Executer.Execute("git", _Directory, arguments);
        }

        private int Execute(out string result, params string[] arguments)
        {
            return Executer.Execute("git", _Directory, out result, arguments);
        }

        public bool Pull(out string result)
        {
            // Git's standard output is passed back through result whether or not the pull
            // succeeded.
            return Execute(out result, "pull") == 0;
        }

        public bool Push()
        {
            return Execute("push") == 0;
        }

        /// <summary>
        /// Commits only what is already staged, so Add must come first.
        /// </summary>
        public bool Commit(string message)
        {
            return Execute("commit", "-m", message, "--no-edit") == 0;
        }

        public bool Commit(string message, string author)
        {
            string result;
            // The author string is joined into the option, for example --author='Name <mail>', and
            // its quotes reach git unchanged.
            int ret = Execute(out result, "commit", "-m", message, "--no-edit", "--author='" + author + "'");
            // Writes git's standard output to the console before returning.
            Console.WriteLine(result);
            return ret == 0;
        }

        public bool Add(params string[] arguments)
        {
            List<string> args = new List<string>(arguments);
            // Puts "add" first, so Add("a.txt") runs git add "a.txt".
            args.Insert(0, "add");
            return Execute(args.ToArray()) == 0;
        }

        public enum Status
        {
            Modified,
            Deleted,
            Added,
            Unknown,
            Nothing,
            Renamed,
            Copied,
            Unmerged,
            Ignored,
            TypeChanged
        }

        public class GitFile
        {
            public string FileName
            {
                get;
                set;
            }

            public Status Staged
            {
                get;
                set;
            }

            public Status Working
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Maps the porcelain status letters. Any other character throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static Status ParseStatus(char c)
        {
            switch (c)
            {
                case '?':
                    return Status.Unknown;
                case 'M':
                    return Status.Modified;
                case 'D':
                    return Status.Deleted;
                case 'A':
                    return Status.Added;
                case ' ':
                    return Status.Nothing;
                case 'R':
                    return Status.Renamed;
                case 'C':
                    return Status.Copied;
                case 'U':
                    return Status.Unmerged;
                case '!':
                    return Status.Ignored;
                case 'T':
                    return Status.TypeChanged;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public List<GitFile> GetStatus()
        {
            string result;
            // The exit code is ignored. Each line has the staged letter in column 0, the working
            // letter in column 1, a space, and the path from column 3. For example, " M src/a.cs"
            // gives Staged Nothing, Working Modified and FileName src/a.cs, and a rename keeps the
            // whole "old -> new" text as FileName.
            Execute(out result, "status", "--porcelain");
            List<GitFile> ret = new List<GitFile>();
            foreach (string line in result.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Length < 4 || line[2] != ' ')
                    throw new FormatException();

                GitFile file = new GitFile();
                file.Staged = ParseStatus(line[0]);
                file.Working = ParseStatus(line[1]);
                file.FileName = line.Substring(3);

                ret.Add(file);
            }
            return ret;
        }
    }
}
