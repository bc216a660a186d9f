/*
 * Integration tests that drive the wrapper classes against real command-line tools and against
 * scripts from a stubs directory, each test instance working in its own temporary directory. xUnit
 * creates a class instance for every test and disposes it afterwards, so each test gets a fresh
 * directory that Dispose deletes. The constructor puts the stubs directory at the head of PATH,
 * and child processes inherit that PATH. Within bounds every blocking call with a timeout, so a
 * hung child process fails the test instead of stalling the run. Several tests set process-wide
 * environment variables that the launched tools inherit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using LanteVio;
using LanteVio.Smb;
using LanteVio.Utils;
using LanteVio.Virsh;
using Xunit;

namespace Tests
{
    // lvcreate, lvremove and smbclient are stand-ins in stubs/.
    public class ToolsTests : IDisposable
    {
        /// <summary>
        /// The Guid suffix gives each test instance a directory of its own, even when earlier runs
        /// left theirs behind.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "toolstest-" + Guid.NewGuid());

        public ToolsTests()
        {
            Directory.CreateDirectory(_Dir);
            // Puts stubs/ first on PATH, which every child process of this test process inherits.
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output directory one parent at a time until it reaches one that
            // contains a stubs directory.
            while (!Directory.Exists(stubs + "/stubs"))
                stubs = Path.GetDirectoryName(stubs);
            stubs += "/stubs";
            // Checking and prepending under one lock keeps two constructors running at once from
            // both adding the directory.
            lock (typeof(ToolsTests))
            {
                string path = Environment.GetEnvironmentVariable("PATH");
                // The prefix check makes the prepend happen once per process, because later
                // instances already find the stubs directory first.
                if (!path.StartsWith(stubs + ":"))
                    Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
            }
        }

        /// <summary>
        /// Retries the recursive delete after 200 ms pauses; at the sixth IOException the filter is
        /// false, so the exception propagates and fails the test.
        /// </summary>
        public void Dispose()
        {
            // smbd's helpers may still be writing here.
            for (int i = 0; Directory.Exists(_Dir); i++)
                try { Directory.Delete(_Dir, true); } catch (IOException) when (i < 5) { System.Threading.Thread.Sleep(200); }
        }

        /// <summary>
        /// Runs job on the thread pool and waits at most the given seconds; on timeout the
        /// assertion fails and the task keeps running, since nothing cancels it.
        /// GetAwaiter().GetResult() rethrows the job's own exception unwrapped, so an assertion
        /// failing inside a job surfaces as itself.
        /// </summary>
        internal static T Within<T>(int seconds, Func<T> job)
        {
            Task<T> task = Task.Run(job);
            Assert.True(Task.WhenAny(task, Task.Delay(seconds * 1000)).Result == task, "timed out");
            return task.GetAwaiter().GetResult();
        }

        internal static void Within(int seconds, Action job)
        {
            Within(seconds, () => { job(); return 0; });
        }

        /// <summary>
        /// Runs command through /bin/sh -c in directory, asserts exit code 0 within 20 seconds and
        /// returns standard output, which the lambda assigns to the captured variable.
        /// </summary>
        private string Sh(string directory, string command)
        {
            string output = null;
            Assert.Equal(0, Within(20, () => Executer.Execute("/bin/sh", directory, out output, "-c", command)));
            return output;
        }

        [Fact]
        public void Executer_ReturnsExitCodeAndOutput()
        {
            string output = null;
            // The shell's exit code 3 must come back unchanged; pwd then shows that the working
            // directory is applied and that output keeps its trailing newline.
            Assert.Equal(3, Within(10, () => Executer.Execute("/bin/sh", _Dir, "-c", "exit 3")));
            Assert.Equal(0, Within(10, () => Executer.Execute("pwd", _Dir, out output)));
            Assert.Equal(_Dir + "\n", output);
        }

        /// <summary>
        /// Cases cover spaces, quotes, backslashes including a trailing one, a leading double
        /// backslash, a backslash before a quote, and shell characters that must not be expanded.
        /// </summary>
        [Theory]
        [InlineData("two words")]
        [InlineData("say \"hi\"")]
        [InlineData("back\\slash\\")]
        [InlineData("\\\\host\\share")]
        [InlineData("x\\\"y")]
        [InlineData("it's $HOME")]
        public void Executer_ArgumentArrivesWhole(string argument)
        {
            string output = null;
            // sh -c takes "sh" as $0 and the rest as $1 and on; printf writes each parameter
            // followed by |, so "two words" plus the empty last argument gives "two words||",
            // while a split argument would give "two|words||".
            Within(10, () => Executer.Execute("/bin/sh", null, out output, "-c", "printf '%s|' \"$@\"", "sh", argument, ""));
            Assert.Equal(argument + "||", output);
        }

        [Fact]
        public void Git_AddCommitPushPull()
        {
            // A bare repository and two clones let a push from one clone be pulled by the other;
            // each clone gets a user identity because commits need one.
            Sh(_Dir, "git init -q --bare remote.git && git clone -q remote.git a 2>/dev/null && git clone -q remote.git b 2>/dev/null"
                + " && for r in a b; do git -C $r config user.name Tester; git -C $r config user.email t@example.org; done");
            string a = _Dir + "/a", b = _Dir + "/b", result;
            Git gitA = new Git(a), gitB = new Git(b);
            Within(60, () =>
            {
                File.WriteAllText(a + "/f.txt", "one");
                // An untracked file reports Unknown as its staged status.
                Assert.Equal(Git.Status.Unknown, gitA.GetStatus().Single().Staged);
                Assert.True(gitA.Add("f.txt"));
                Git.GitFile added = gitA.GetStatus().Single();
                Assert.Equal("f.txt Added Nothing", added.FileName + " " + added.Staged + " " + added.Working);
                Assert.True(gitA.Commit("first") && gitA.Push());
                File.WriteAllText(a + "/f.txt", "two");
                // The second commit passes an explicit author, which the log check below expects
                // as author while the committer stays the configured user.
                Assert.True(gitA.Add("f.txt") && gitA.Commit("second", "Ann Other <ann@example.org>") && gitA.Push());
                Assert.Empty(gitA.GetStatus());
                Assert.True(gitB.Pull(out result));
                // After the pull the tree is clean, so Commit is expected to return false rather
                // than throw.
                Assert.False(gitB.Commit("nothing to commit"));
            });
            Assert.Equal("two", File.ReadAllText(b + "/f.txt"));
            // git log lists the newest commit first, one line each: author, committer name and
            // subject.
            Assert.Equal("Ann Other <ann@example.org>|Tester|second\nTester <t@example.org>|Tester|first\n",
                Sh(b, "git log -2 --format='%an <%ae>|%cn|%s'"));
        }

        [Fact]
        public void Git_GetStatusReadsEachLetter()
        {
            // Sets up one file per status: m is staged and then changed again, d is deleted only
            // in the working tree, n is newly added and u is untracked; r is kept for the rename
            // check.
            Sh(_Dir, "git init -q && git config user.name T && git config user.email t@e && touch m d r && git add . && git commit -qm i"
                + " && echo 1 > m && git add m && echo 2 > m && rm d && touch n && git add n && touch u");
            Git git = new Git(_Dir);
            var status = Within(20, () => git.GetStatus()).OrderBy(f => f.FileName).Select(f => f.FileName + " " + f.Staged + "/" + f.Working);
            // Sorting by name makes the expected string independent of git's output order; m shows
            // Modified twice because index and working copy both differ from their base.
            Assert.Equal("d Nothing/Deleted|m Modified/Modified|n Added/Nothing|u Unknown/Unknown", string.Join("|", status));
            Sh(_Dir, "git mv r r2");
            Assert.Contains(Within(20, () => git.GetStatus()), f => f.FileName.StartsWith("r -> ") && f.Staged == Git.Status.Renamed);
        }

        [Fact]
        public void Virsh_DomainCommandsOnTestDriver()
        {
            string node = _Dir + "/node.xml", save = _Dir + "/test.sav", shot = _Dir + "/screen";
            string domain = "<domain type='test' xmlns:t='http://libvirt.org/schemas/domain/test/1.0'><name>{0}</name>"
                + "<memory>1048576</memory><os><type>hvm</type></os><t:runstate>{1}</t:runstate></domain>";
            // Each virsh run opens a fresh test driver; this node starts "off" shut off and "paused" paused.
            File.WriteAllText(node, "<node>" + string.Format(domain, "off", 5) + string.Format(domain, "paused", 3) + "</node>");
            // The previous URI is saved so finally can restore it for other tests in this process;
            // a null value removes the variable again.
            string uri = Environment.GetEnvironmentVariable("LIBVIRT_DEFAULT_URI");
            try
            {
                Environment.SetEnvironmentVariable("LIBVIRT_DEFAULT_URI", "test:///default");
                VirshDomain test = new VirshDomain("test");
                Within(60, () =>
                {
                    // Each call starts a separate virsh against a fresh default driver, so the
                    // shutdowns leave nothing behind, and Start then fails because the domain is
                    // running again.
                    test.Shutdown(false); test.Shutdown(true); test.Suspend(); test.Reset(); test.SetMem(1048576); test.ScreenShot(shot);
                    Assert.Contains("already active", Assert.Throws<VirshException>(() => test.Start()).Message);
                    // The test driver has no hot-plug: virsh takes the options, the driver refuses.
                    Assert.Contains("virDomainAttachDevice", Assert.Throws<VirshException>(() => test.AttachDisk("/dev/null", "vdb")).Message);
                    // The DetachDisk error is only required to name the target.
                    Assert.Contains("vdb", Assert.Throws<VirshException>(() => test.DetachDisk("vdb")).Message);
                });
                // virsh 9.0's save at times misses the end of its own instant job and polls on: that run is killed, the save repeated.
                for (int attempt = 0; !Task.Run(() => test.Save(save)).Wait(10000); attempt++)
                {
                    // The first three hangs are killed and retried; a fourth hang fails the test.
                    Assert.True(attempt < 3, "virsh save hangs");
                    // Kills every process whose /proc cmdline mentions the save path.
                    foreach (string proc in Directory.GetDirectories("/proc"))
                        if (File.Exists(proc + "/cmdline") && File.ReadAllText(proc + "/cmdline").Contains(save))
                            Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill();
                }
                Assert.True(File.Exists(save) && File.Exists(shot));
                // With the node file, off can be started, paused can be resumed, and the image
                // saved from test can be restored.
                Environment.SetEnvironmentVariable("LIBVIRT_DEFAULT_URI", "test://" + node);
                Within(60, () =>
                {
                    // 2097152 is twice the 1048576 declared as memory in the template.
                    new VirshDomain("off").Start(); new VirshDomain("off").SetMaxMem(2097152); new VirshDomain("paused").Resume(); test.Restore(save);
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("LIBVIRT_DEFAULT_URI", uri);
            }
        }

        [Fact]
        public void VolumeGroup_CreatesSnapshotsAndRemoves()
        {
            // The vg0 directory sits under LVM_STUB_DIR, and the volumes show up there as files,
            // as the checks on snap below read back.
            Directory.CreateDirectory(_Dir + "/vg0");
            Environment.SetEnvironmentVariable("LVM_STUB_DIR", _Dir);
            VolumeGroup vg = new VolumeGroup("vg0");
            Within(30, () =>
            {
                vg.CreateLogicalVolume("data", 100);
                vg.CreateSnapshot("data", "snap", 10);
                Assert.Equal("size=10\norigin=data\n", File.ReadAllText(_Dir + "/vg0/snap"));
                vg.RemoveLogicalVolume("data");
                // Removing the origin leaves the snapshot's file in place; removing it a second
                // time must surface as ApplicationException.
                Assert.Equal(new[] { "snap" }, Directory.GetFiles(_Dir + "/vg0").Select(Path.GetFileName));
                Assert.Throws<ApplicationException>(() => vg.RemoveLogicalVolume("data"));
            });
        }

        [Fact]
        public void SmbClient_ListsAndGetsFromSamba()
        {
            string share = _Dir + "/share", download = _Dir + "/download", conf = _Dir + "/smb.conf";
            Directory.CreateDirectory(share + "/Test/sub");
            Directory.CreateDirectory(download);
            File.WriteAllText(share + "/a.txt", "hello\n");
            File.WriteAllText(share + "/Test/sub/b c.txt", "x\n");
            // Port 0 lets the system pick a free loopback port, which is released again for smbd
            // to bind.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The configuration binds smbd to loopback on that port and keeps logs, passwords and
            // state under the test directory; pub admits guests, and locked admits only nobody,
            // over the same folder.
            File.WriteAllText(conf, string.Format("[global]\ninterfaces = 127.0.0.1\nbind interfaces only = yes\nsmb ports = {1}\ndisable netbios = yes\n"
                + "load printers = no\nprinting = bsd\nprintcap name = /dev/null\nmap to guest = Bad User\nlog file = {0}/log\npassdb backend = tdbsam:{0}/passdb.tdb\n"
                + "private dir = {0}\nlock directory = {0}\nstate directory = {0}\ncache directory = {0}\npid directory = {0}\nncalrpc dir = {0}/ncalrpc\n"
                + "[pub]\npath = {2}\nguest ok = yes\ncomment = public files\n[locked]\npath = {2}\nvalid users = nobody\n", _Dir, port, share));
            // The password, which contains a single quote, is piped twice through -s as the new
            // password and its confirmation.
            Sh(_Dir, "printf \"p'w\\np'w\\n\" | smbpasswd -c smb.conf -s -a root >/dev/null");
            // -F keeps smbd in the foreground, so this Process is the daemon itself and finally
            // can stop it.
            Process smbd = Process.Start(new ProcessStartInfo("smbd", "-F -s " + conf) { UseShellExecute = false });
            try
            {
                Within(20, () =>
                {
                    // Polls every 100 ms until smbd accepts TCP connections.
                    while (true)
                        try { new TcpClient("127.0.0.1", port).Close(); return; }
                        catch (SocketException) { System.Threading.Thread.Sleep(100); }
                });
                // The smbclient run from the stubs directory inherits both variables; the download
                // directory is where GetFiles is expected to write.
                Environment.SetEnvironmentVariable("SMBCLIENT_PORT", port.ToString());
                Environment.SetEnvironmentVariable("SMBCLIENT_DIR", download);

                Within(90, () =>
                {
                    SmbClient client = new SmbClient();
                    SmbClient.SmbServerInfo info = client.GetServerInfo(new SmbClient.SmbLogin { HostName = "127.0.0.1" });
                    // Only pub has its comment included in the expected string.
                    Assert.Equal("Disk pub public files|Disk locked|IPC IPC$", string.Join("|", info.Shares.Select(s => s.Type + " " + s.Name + (s.Name == "pub" ? " " + s.Description : ""))));
                    var pub = new SmbClient.SmbLogin { HostName = "127.0.0.1", Share = "pub", UserName = "root", Password = "p'w" };
                    var files = new Dictionary<string, long>();
                    // The listing is recursive: a.txt holds six bytes and b c.txt two, so the
                    // expected sizes are "6 2".
                    client.ListFiles(pub, true, (name, size, created, properties) => files[name] = size);
                    Assert.Equal("6 2", files["a.txt"] + " " + files["b c.txt"]);
                    Assert.True(client.CheckForShareAccess(pub));
                    // With no credentials, map to guest lets the guest in; a wrong password for an
                    // existing user is refused rather than mapped to guest.
                    Assert.True(client.CheckForShareAccess(new SmbClient.SmbLogin { HostName = "127.0.0.1", Share = "pub" }));
                    Assert.False(client.CheckForShareAccess(new SmbClient.SmbLogin { HostName = "127.0.0.1", Share = "pub", UserName = "root", Password = "wrong" }));
                    pub.Share = "locked";
                    // root is not among locked's valid users, so even correct credentials fail.
                    Assert.False(client.CheckForShareAccess(pub));
                    // b c.txt lies under Test/sub in the share but is expected under sub in the
                    // download directory.
                    client.GetFiles(new SmbClient.SmbLogin { HostName = "127.0.0.1", Share = "pub" });
                    Assert.Equal("x\n", File.ReadAllText(download + "/sub/b c.txt"));
                });
            }
            finally
            {
                // kill sends SIGTERM first so smbd can end its helper processes; Kill follows only
                // if it has not exited within 10 seconds.
                Executer.Execute("kill", null, smbd.Id.ToString());
                if (!smbd.WaitForExit(10000))
                    smbd.Kill();
            }
        }

        [Fact]
        public void GnuPlot_ReturnsSvgOfLargePlot()
        {
            // The first series has 3000 points, so GetResult must return the whole SVG of a large
            // plot; the label's apostrophe tests quoting.
            GnuPlotMemWriter plot = GnuPlotMemWriter.Create();
            plot.SetTerminal(GnuPlotWriter.Terminal.svg, new Size(640, 480));
            plot.SetXLabel("it's x");
            plot.StartData("first");
            for (int i = 0; i < 3000; i++)
                plot.AddData(i.ToString(), (i % 17).ToString());
            plot.StartData("second");
            plot.AddData("1", "2");
            string svg = Within(60, () => plot.GetResult());
            // The pattern requires the XML declaration at the start, the label and the second
            // series title inside, and the closing svg tag at the end.
            Assert.Matches("(?s)^<\\?xml.*it's x.*second.*</svg>\\s*$", svg);
        }
    }
}
