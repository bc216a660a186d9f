/*
 * Unit tests for the utility classes: translation files, the logger, the background test runner,
 * the tokenizer and parser, and XML settings files. Most tests work on temporary files that
 * finally blocks delete, while the settings test restores whatever settings.xml existed beside the
 * assembly. Language is used through static calls, so its loaded texts are shared state.
 * TestRunner reports through a Logger, and its test reads the outcome from that logger's values
 * and entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LanteVio;
using LanteVio.Localisation;
using LanteVio.Utils;
using Xunit;

namespace Tests
{
    public class ToolsUtilsTests
    {
        [Fact]
        public void Language_TranslatesFromTsFileAndSavesNewTexts()
        {
            // GetTempFileName creates an empty file, and the save goes to a separate name so the
            // loaded file stays as written.
            string file = Path.GetTempFileName(), saved = file + ".ts";
            try
            {
                File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<!DOCTYPE TS>\n<TS version=\"2.0\" language=\"de_DE\">\n"
                    + "<context><name>program</name><message><location line=\"1\"/><source>Open door</source>"
                    + "<translation>Tür öffnen</translation></message><message><source>{0} calls</source><translation>{0} Anrufe</translation></message>"
                    + "</context></TS>");
                Language.Load(file);
                Assert.Equal("Tür öffnen", Language.Translate("Open door"));
                // The source text with its placeholder is the lookup key, and 3 then fills {0}.
                Assert.Equal("3 Anrufe", Language.Translate("{0} calls", 3));
                // An unknown text comes back unchanged, and the saved file shows it added after
                // the loaded messages with an empty translation.
                Assert.Equal("Hang up", Language.Translate("Hang up"));
                Language.Save(saved);
                TSFile ts = TSFile.FromFile(saved);
                Assert.Equal(new[] { "Open door", "{0} calls", "Hang up" }, ts["program"].Messages.Select(m => m.Source));
                Assert.Equal("", ts["program"]["Hang up"]);

                // Loading a missing file is expected not to throw, and afterwards the earlier
                // translations no longer apply.
                Language.Load(file + ".missing");
                Assert.Equal("Open door", Language.Translate("Open door"));
            }
            finally
            {
                File.Delete(file);
                File.Delete(saved);
            }
        }

        [Fact]
        public void Logger_LogsToListEventsAndFile()
        {
            string file = Path.GetTempFileName();
            try
            {
                // -1 means no limit, as the theory below shows by keeping all five entries.
                Logger logger = new Logger(-1, file);
                var added = new List<string>();
                int removed = 0;
                logger.EntryAdded += e => added.Add(e.Message);
                logger.EntryRemoved += e => removed++;
                logger.LogError("broken");
                logger.SetValue("runs", 2);
                logger.LogException(new InvalidOperationException("bad"));
                // SetValue also logs an Info entry, so the three calls give three entries in
                // order.
                Assert.Equal("Error Info Exception", string.Join(" ", logger.Entries.Select(e => e.Type)));
                Assert.Equal("2", logger.Values["runs"]);
                // SetValue's entry message reads name=value.
                Assert.Equal(new[] { "broken", "runs=2" }, added.Take(2));
                Assert.Matches(@"^Error\(.*\): broken$", File.ReadAllLines(file)[0]);
                logger.Clear();
                Assert.Empty(logger.Entries);
                Assert.Empty(logger.Values);
                // Clear raises EntryRemoved once for each of the three entries.
                Assert.Equal(3, removed);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData(-1, "0 1 2 3 4", "")]
        [InlineData(2, "3 4", "0 1 2")]
        public void Logger_KeepsAtMostMaxEntries(int max, string kept, string dropped)
        {
            Logger logger = new Logger(max, null);
            var removed = new List<string>();
            logger.EntryRemoved += e => removed.Add(e.Message);
            for (int i = 0; i < 5; i++)
                logger.LogMessage(i.ToString());
            Assert.Equal(kept, string.Join(" ", logger.Entries.Select(e => e.Message)));
            Assert.Equal(dropped, string.Join(" ", removed));
        }

        /// <summary>
        /// Fails on its first Run and sleeps briefly on later ones; ShouldGoOn stops once Limit
        /// runs are done, the failed one included.
        /// </summary>
        private class CountingRunner : TestRunner
        {
            public int Runs, Limit;
            public CountingRunner(Logger logger, int limit) : base(logger) { Limit = limit; }
            protected override bool ShouldGoOn() { return Runs < Limit; }
            protected override void Run()
            {
                // Runs is increased before the throw, so the failed run counts toward the limit.
                if (++Runs == 1)
                    throw new InvalidOperationException("first run fails");
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void TestRunner_RunsUntilDoneOrStopped()
        {
            Logger logger = new Logger();
            CountingRunner runner = new CountingRunner(logger, 3);
            runner.Start();
            ToolsTests.Within(10, () => { while (runner.IsRunning) Thread.Sleep(10); });
            // The logged count is 3 although run 1 threw, so the exception is logged and the loop
            // goes on.
            Assert.Equal("3", logger.Values["runs"]);
            Assert.Contains(logger.Entries, e => e.Type == Logger.LogType.Exception && e.Message.StartsWith("first run fails"));
            Assert.Contains(logger.Entries, e => e.Message == "stopped");

            CountingRunner endless = new CountingRunner(logger, int.MaxValue);
            endless.Start();
            // Lets the endless runner make some runs before it is stopped.
            Thread.Sleep(50);
            ToolsTests.Within(10, () => endless.Stop());
            Assert.False(endless.IsRunning);
            // Once Stop returns, the logged count already equals Runs.
            Assert.Equal(endless.Runs.ToString(), logger.Values["runs"]);
        }

        [Theory]
        [InlineData("@var1", "VarNameToken @var1")]
        [InlineData("Field2", "FieldNameToken Field2")]
        [InlineData("\"a \\\"b\\\\\"", "ValueToken \"a \\\"b\\\\\"")]
        [InlineData("[int]", "TypeDefToken [int]")]
        [InlineData(" ( ) ", "OpenBracketToken (|CloseBracketToken )")]
        public void Tokenizer_ReadsEachTokenKind(string input, string expected)
        {
            // Each token is written as its type name and its text; the case with spaces and
            // brackets yields only two tokens.
            Assert.Equal(expected, string.Join("|", Tokenizer.Tokenize(input).Select(t => t.GetType().Name + " " + t)));
        }

        [Theory]
        [InlineData("(a")]
        [InlineData("a)")]
        [InlineData("\"open")]
        [InlineData("[int")]
        [InlineData("a=b")]
        public void Tokenizer_RejectsMalformedInput(string input)
        {
            Assert.Throws<Tokenizer.TokenizeException>(() => Tokenizer.Tokenize(input));
        }

        [Fact]
        public void Parser_ListsTokens()
        {
            // Tokens holds each token as its nested type's full name, joined with +, followed by
            // its text.
            Assert.Equal(new[] { "LanteVio.Utils.Tokenizer+OpenBracketToken (", "LanteVio.Utils.Tokenizer+ValueToken \"Door 1\"",
                "LanteVio.Utils.Tokenizer+CloseBracketToken )" }, new Parser("(\"Door 1\")").Tokens);
        }

        public class Point
        {
            public int X { get; set; }
            public string Label { get; set; }
        }

        [Fact]
        public void SettingFile_SavesBesideAssemblyAndReadsBack()
        {
            // settings.xml beside the assembly may already hold real settings, so its bytes are
            // kept and restored in finally.
            string file = Common.GetAbsoluteFileName("settings.xml");
            byte[] before = File.Exists(file) ? File.ReadAllBytes(file) : null;
            try
            {
                File.Delete(file);
                // With no file, GetSettings returns null rather than a default object.
                Assert.Null(SettingFile<Point>.GetSettings());
                SettingFile<Point>.Save(new Point { X = 1, Label = "one" });
                // The second Save replaces the first, as the read-back shows.
                SettingFile<Point>.Save(new Point { X = 2, Label = "two" });
                Point read = SettingFile<Point>.GetSettings();
                Assert.Equal("2 two", read.X + " " + read.Label);
                // The saved file also records the machine name as an attribute.
                Assert.Contains("MachineName=\"" + Environment.MachineName + "\"", File.ReadAllText(file));
            }
            finally
            {
                if (before == null)
                    File.Delete(file);
                else
                    File.WriteAllBytes(file, before);
            }
        }
    }
}
