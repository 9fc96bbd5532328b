using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DallaNo.Tests
{
    /// <summary>
    /// A temporary release folder served on 127.0.0.1 by Python's own http.server,
    /// with DEPLOYMENT_URL pointed at it before Program is first touched.
    /// </summary>
    public sealed class ReleaseHost : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string BaseUrl;
        private readonly Process server;

        public ReleaseHost()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped so
            // python3 can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(Release);
            server = Process.Start(new ProcessStartInfo("python3",
                $"-m http.server {port} --bind 127.0.0.1 --directory \"{Root}\"") { UseShellExecute = false });
            BaseUrl = $"http://127.0.0.1:{port}/";
            Environment.SetEnvironmentVariable("DEPLOYMENT_URL", BaseUrl);
            // Poll until the server accepts connections; the filter lets the 101st failure escape,
            // so startup gives up after about 10 seconds.
            for (var i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        public string Release =>
            Path.Combine(Root, "example-user", "syvenia-releases", "master", "FireRecord", "current");

        public void Dispose()
        {
            // Kill the server before deleting Root so no process is still serving files from it.
            server.Kill();
            Directory.Delete(Root, true);
        }
    }

    public class ProgramTests : IClassFixture<ReleaseHost>, IDisposable
    {
        private readonly ReleaseHost host;
        /// <summary>
        /// The folder sits inside its own random directory, so Dispose can remove that whole
        /// directory with everything Install left there.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Updater");

        public ProgramTests(ReleaseHost host)
        {
            this.host = host;
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(Path.GetDirectoryName(folder), true);
            }
        }

        private void Publish(string file, string text)
        {
            var path = Path.Combine(host.Release, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // Runs Install, closes the box it shows and returns "caption: message".
        private string Install(bool forceclean = false)
        {
            // Install shows a modal box and does not return until it is closed, so it runs on
            // another thread while this one waits for the box.
            var task = Task.Run(() => Program.Install(folder, forceclean));
            Form box = null;
            // Wait up to 300 × 100 ms = 30 s for the box to appear.
            for (var i = 0; box == null && i < 300; i++)
            {
                Thread.Sleep(100);
                box = Application.OpenForms.Cast<Form>().FirstOrDefault();
            }
            Assert.NotNull(box);
            var message = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            var shown = box.Text + ": " + message.GetValue(box);
            // The box belongs to the thread running Install, so it must be closed through Invoke.
            box.Invoke(new Action(box.Close));
            Assert.True(task.Wait(10000));
            return shown;
        }

        [Fact]
        public void BuildPackageUrl_GivesTheFileUnderTheCurrentRelease()
        {
            Assert.Equal(host.BaseUrl + "example-user/syvenia-releases/master/FireRecord/current/docs/notes.txt",
                Program.BuildPackageUrl(@"docs\notes.txt"));
            // A leading slash is rejected rather than joined to the release path.
            Assert.Throws<ArgumentException>(() => Program.BuildPackageUrl("/package.xml"));
        }

        [Fact]
        public void Install_DownloadsEveryFileOfThePackage()
        {
            Publish("package.xml", "<?xml version=\"1.0\"?><package><content>" +
                "<file path=\"readme.txt\"/><file path=\"docs/notes.txt\"/></content></package>");
            Publish("readme.txt", "read me");
            Publish("docs/notes.txt", "notes");

            Assert.Equal("Success: Installation successful.", Install());
            Assert.Equal("read me", File.ReadAllText(Path.Combine(folder, "readme.txt")));
            Assert.Equal("notes", File.ReadAllText(Path.Combine(folder, "docs", "notes.txt")));
        }

        [Fact]
        public void Install_RemovesLeftFilesOnlyWhenForcedClean()
        {
            Publish("package.xml", "<package><content/></package>");
            var left = Path.Combine(folder, "old", "left.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(left));
            File.WriteAllText(left, "old");

            // Without forceclean, files not in the package stay; with it, the folder is emptied.
            Install();
            Assert.True(File.Exists(left));
            Install(forceclean: true);
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        }

        [Fact]
        public void Install_StartsTheRunFile()
        {
            Publish("package.xml", "<package><content><file path=\"bin/setup.sh\"/></content>" +
                "<update><run path=\"bin/setup.sh\"/></update></package>");
            Publish("bin/setup.sh", "#!/bin/sh\necho ran > \"$0.out\"\n");
            // The download keeps the mode of the file it overwrites: make it executable first.
            var setup = Path.Combine(folder, "bin", "setup.sh");
            Directory.CreateDirectory(Path.GetDirectoryName(setup));
            File.WriteAllText(setup, "");
            Process.Start("chmod", $"+x \"{setup}\"").WaitForExit();

            Assert.True(Task.Run(() => Program.Install(folder)).Wait(10000));
            // The run file is started without being awaited, so poll up to 10 s for its output.
            for (var i = 0; !File.Exists(setup + ".out") && i < 100; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("ran\n", File.ReadAllText(setup + ".out"));
        }

        [Theory]
        [InlineData(null, "Net.Http.HttpRequestException", "Could not establish the connection.")]
        [InlineData("<release/>", "FormatException", "Package definition is not formatted properly.")]
        [InlineData("<package><content><file path=\"../outside.txt\"/></content></package>",
            "FormatException", "File path '../outside.txt' lies outside the installation folder.")]
        [InlineData("<package><update><run path=\"a\"/><run path=\"b\"/></update></package>",
            "FormatException", "Run tag found multiple times.")]
        [InlineData("<package><content/><update><run path=\"setup.exe\"/></update></package>",
            "ApplicationException", "Could not resolve the update executable file.")]
        public void Install_ShowsTheErrorOfABadPackage(string package, string type, string message)
        {
            if (package != null)
            {
                Publish("package.xml", package);
            }
            else
            {
                // The fixture is shared across tests, so remove any package.xml an earlier test
                // published.
                File.Delete(Path.Combine(host.Release, "package.xml"));
            }
            // Serve the file the traversal path names, so writing it outside the folder would be
            // possible if Install allowed it.
            Publish("outside.txt", "outside");

            Assert.Equal($"Error: An error occured. Reason:\r\n\r\n[System.{type}]\r\n{message}", Install());
            Assert.False(File.Exists(Path.Combine(folder, "..", "outside.txt")));
        }
    }
}
