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
    // Wrappers of outside programs: git, virsh (libvirt test driver), lvcreate/lvremove and smbclient
    // (stand-ins in stubs/), gnuplot.
    public class ToolsTests : IDisposable
    {
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "toolstest-" + Guid.NewGuid().ToString("N"));

        public ToolsTests()
        {
            Directory.CreateDirectory(_Dir);
            // Puts stubs/ first on PATH, which every child process of this test process inherits.
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs);
            stubs = Path.Combine(stubs, "stubs");
            lock (typeof(ToolsTests))
            {
                string path = Environment.GetEnvironmentVariable("PATH");
                if (!path.StartsWith(stubs + ":"))
                    Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
            }
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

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
            Assert.Equal(3, Within(10, () => Executer.Execute("/bin/sh", _Dir, "-c", "exit 3")));
            Assert.Equal(0, Within(10, () => Executer.Execute("pwd", _Dir, out output)));
            Assert.Equal(_Dir + "\n", output);
        }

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
            Within(10, () => Executer.Execute("/bin/sh", null, out output, "-c", "printf '%s|' \"$@\"", "sh", argument, ""));
            Assert.Equal(argument + "||", output);
        }

        [Fact]
        public void Git_AddCommitPushPull()
        {
            Sh(_Dir, "git init -q --bare remote.git && git clone -q remote.git a 2>/dev/null && git clone -q remote.git b 2>/dev/null"
                + " && for r in a b; do git -C $r config user.name Tester; git -C $r config user.email t@example.org; done");
            string a = Path.Combine(_Dir, "a"), b = Path.Combine(_Dir, "b");
            Git gitA = new Git(a), gitB = new Git(b);
            File.WriteAllText(Path.Combine(a, "f.txt"), "one");
            Assert.Equal(Git.Status.Unknown, Within(20, () => gitA.GetStatus()).Single().Staged);
            Assert.True(Within(20, () => gitA.Add("f.txt")));
            Git.GitFile added = Within(20, () => gitA.GetStatus()).Single();
            Assert.Equal(new object[] { "f.txt", Git.Status.Added, Git.Status.Nothing }, new object[] { added.FileName, added.Staged, added.Working });
            Assert.True(Within(20, () => gitA.Commit("first")));
            Assert.True(Within(20, () => gitA.Push()));
            File.WriteAllText(Path.Combine(a, "f.txt"), "two");
            Assert.True(Within(20, () => gitA.Add("f.txt")));
            Assert.True(Within(20, () => gitA.Commit("second", "Ann Other <ann@example.org>")));
            Assert.True(Within(20, () => gitA.Push()));
            Assert.Empty(Within(20, () => gitA.GetStatus()));

            string result = null;
            Assert.True(Within(20, () => gitB.Pull(out result)));
            Assert.Equal("two", File.ReadAllText(Path.Combine(b, "f.txt")));
            Assert.Equal("Ann Other <ann@example.org>|Tester\n", Sh(b, "git log -1 --format='%an <%ae>|%cn'"));
            Assert.False(Within(20, () => gitB.Commit("nothing to commit")));
        }

        [Fact]
        public void Git_GetStatusReadsEachLetter()
        {
            Sh(_Dir, "git init -q && git config user.name T && git config user.email t@e && touch m d r && git add . && git commit -qm i"
                + " && echo 1 > m && git add m && echo 2 > m && rm d && touch n && git add n && touch u");
            Git git = new Git(_Dir);
            var status = Within(20, () => git.GetStatus()).ToDictionary(f => f.FileName, f => f.Staged + "/" + f.Working);
            Assert.Equal("Modified/Modified", status["m"]);
            Assert.Equal("Nothing/Deleted", status["d"]);
            Assert.Equal("Added/Nothing", status["n"]);
            Assert.Equal("Unknown/Unknown", status["u"]);
            Sh(_Dir, "git mv r r2");
            Assert.Throws<ArgumentOutOfRangeException>(() => Within(20, () => git.GetStatus()));
        }

        [Fact]
        public void Virsh_DomainCommandsOnTestDriver()
        {
            string node = Path.Combine(_Dir, "node.xml"), save = Path.Combine(_Dir, "test.sav"), shot = Path.Combine(_Dir, "screen");
            string domain = "<domain type='test' xmlns:test='http://libvirt.org/schemas/domain/test/1.0'><name>{0}</name>"
                + "<memory>1048576</memory><os><type>hvm</type></os><test:runstate>{1}</test:runstate></domain>";
            // Each virsh run opens a fresh test driver; this node file starts "off" shut off and "paused" paused.
            File.WriteAllText(node, "<node>" + string.Format(domain, "off", 5) + string.Format(domain, "paused", 3) + "</node>");
            string uri = Environment.GetEnvironmentVariable("LIBVIRT_DEFAULT_URI");
            try
            {
                Environment.SetEnvironmentVariable("LIBVIRT_DEFAULT_URI", "test:///default");
                VirshDomain test = new VirshDomain("test");
                Within(60, () =>
                {
                    test.Shutdown(false);
                    test.Shutdown(true);
                    test.Suspend();
                    test.Reset();
                    test.SetMem(1048576);
                    test.ScreenShot(shot);
                });
                // virsh 9.0 save sometimes misses the end of its own (instant) job and polls forever:
                // such a run is ended by its pid and the save repeated.
                for (int attempt = 0; ; attempt++)
                {
                    Task saving = Task.Run(() => test.Save(save));
                    if (saving.Wait(10000))
                        break;
                    Assert.True(attempt < 3, "virsh save hangs");
                    foreach (string cmdline in Directory.GetDirectories("/proc").Where(p => File.Exists(p + "/cmdline")))
                        if (File.ReadAllText(cmdline + "/cmdline").Contains(save))
                            Process.GetProcessById(int.Parse(Path.GetFileName(cmdline))).Kill();
                    Assert.Throws<AggregateException>(() => saving.Wait(10000));
                }
                Assert.True(File.Exists(save) && File.Exists(shot));
                VirshException running = Assert.Throws<VirshException>(() => Within(20, () => test.Start()));
                Assert.Contains("already active", running.Message);
                // The test driver has no device hot-plug; virsh accepts the options and the driver refuses.
                Assert.Contains("virDomainAttachDevice", Assert.Throws<VirshException>(() => Within(20, () => test.AttachDisk("/dev/null", "vdb"))).Message);
                Assert.Contains("vdb", Assert.Throws<VirshException>(() => Within(20, () => test.DetachDisk("vdb"))).Message);

                Environment.SetEnvironmentVariable("LIBVIRT_DEFAULT_URI", "test://" + node);
                Within(60, () =>
                {
                    new VirshDomain("off").Start();
                    new VirshDomain("off").SetMaxMem(2097152);
                    new VirshDomain("paused").Resume();
                    test.Restore(save);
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
            Directory.CreateDirectory(Path.Combine(_Dir, "vg0"));
            Environment.SetEnvironmentVariable("LVM_STUB_DIR", _Dir);
            VolumeGroup vg = new VolumeGroup("vg0");
            Within(20, () =>
            {
                vg.CreateLogicalVolume("data", 100);
                vg.CreateSnapshot("data", "snap", 10);
            });
            Assert.Equal("size=10\norigin=data\n", File.ReadAllText(Path.Combine(_Dir, "vg0", "snap")));
            Within(20, () => vg.RemoveLogicalVolume("data"));
            Assert.Equal(new[] { "snap" }, Directory.GetFiles(Path.Combine(_Dir, "vg0")).Select(Path.GetFileName));
            Assert.Throws<ApplicationException>(() => Within(20, () => vg.RemoveLogicalVolume("data")));
        }

        [Fact]
        public void SmbClient_ListsAndGetsFromSamba()
        {
            string share = Path.Combine(_Dir, "share"), download = Path.Combine(_Dir, "download"), conf = Path.Combine(_Dir, "smb.conf");
            Directory.CreateDirectory(Path.Combine(share, "Test", "sub"));
            Directory.CreateDirectory(download);
            File.WriteAllText(Path.Combine(share, "a.txt"), "hello\n");
            File.WriteAllText(Path.Combine(share, "Test", "sub", "b c.txt"), "x\n");
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string d = _Dir + "/";
            File.WriteAllText(conf, "[global]\nworkgroup = TESTGRP\nnetbios name = TESTSRV\ninterfaces = 127.0.0.1\nbind interfaces only = yes\n"
                + "smb ports = " + port + "\ndisable netbios = yes\nload printers = no\nprinting = bsd\nprintcap name = /dev/null\n"
                + "private dir = " + d + "\nlock directory = " + d + "\nstate directory = " + d + "\ncache directory = " + d + "\npid directory = " + d
                + "\nncalrpc dir = " + d + "ncalrpc\npassdb backend = tdbsam:" + d + "passdb.tdb\nlog file = " + d + "log\nmap to guest = Bad User\n"
                + "[pub]\npath = " + share + "\nguest ok = yes\ncomment = public files\n[locked]\npath = " + share + "\nvalid users = nobody\n");
            Sh(_Dir, "printf \"p'w\\np'w\\n\" | smbpasswd -c smb.conf -s -a root >/dev/null");
            Process smbd = Process.Start(new ProcessStartInfo("smbd", "-F -s " + conf) { UseShellExecute = false });
            try
            {
                Within(20, () =>
                {
                    while (true)
                        try { new TcpClient("127.0.0.1", port).Close(); return; }
                        catch (SocketException) { System.Threading.Thread.Sleep(100); }
                });
                Environment.SetEnvironmentVariable("SMBCLIENT_PORT", port.ToString());
                Environment.SetEnvironmentVariable("SMBCLIENT_DIR", download);

                SmbClient client = Within(20, () => new SmbClient());
                var host = new SmbClient.SmbLogin { HostName = "127.0.0.1" };
                var pub = new SmbClient.SmbLogin { HostName = "127.0.0.1", Share = "pub", UserName = "root", Password = "p'w" };
                SmbClient.SmbServerInfo info = Within(30, () => client.GetServerInfo(host));
                Assert.Contains(info.Shares, s => s.Type == SmbClient.SmbShareInfo.ShareType.Disk && s.Name == "pub" && s.Description == "public files");
                Assert.Contains(info.Shares, s => s.Type == SmbClient.SmbShareInfo.ShareType.IPC && s.Name == "IPC$");

                var files = new Dictionary<string, long>();
                Within(30, () => client.ListFiles(pub, true, (name, size, created, properties) => files[name] = size));
                Assert.Equal(6, files["a.txt"]);
                Assert.Equal(2, files["b c.txt"]);
                Assert.True(Within(30, () => client.CheckForShareAccess(pub)));
                Assert.False(Within(30, () => client.CheckForShareAccess(new SmbClient.SmbLogin { HostName = "127.0.0.1", Share = "locked", UserName = "root", Password = "p'w" })));
                Within(30, () => client.GetFiles(new SmbClient.SmbLogin { HostName = "127.0.0.1", Share = "pub" }));
                Assert.Equal("x\n", File.ReadAllText(Path.Combine(download, "sub", "b c.txt")));
            }
            finally
            {
                Executer.Execute("kill", null, smbd.Id.ToString());
                if (!smbd.WaitForExit(10000))
                    smbd.Kill();
            }
        }

        [Fact]
        public void GnuPlot_ReturnsSvgOfLargePlot()
        {
            GnuPlotMemWriter plot = GnuPlotMemWriter.Create();
            plot.SetTerminal(GnuPlotWriter.Terminal.svg, new Size(640, 480));
            plot.SetXLabel("it's x");
            plot.StartData("first");
            for (int i = 0; i < 3000; i++)
                plot.AddData(i.ToString(), (i % 17).ToString());
            plot.StartData("second");
            plot.AddData("1", "2");
            string svg = Within(60, () => plot.GetResult());
            Assert.StartsWith("<?xml", svg);
            Assert.Contains("it's x", svg);
            Assert.Contains("second", svg);
            Assert.EndsWith("</svg>", svg.TrimEnd());
        }
    }
}
