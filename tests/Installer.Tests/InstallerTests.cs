/*
 * End-to-end tests that run the built installer under mono with a virtual display, against a
 * package served over HTTP on the loopback interface. One PackageServer is shared by every test in
 * the class through the fixture, and each test gets its own temporary working folder, which is
 * deleted afterwards. Run passes the package URL and ping host through environment variables and
 * feeds one answer on standard input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Installer.Tests
{
    // Serves the sample package with the stand-in, stubs/serve-package.sh, on a free port.
    public class PackageServer : IDisposable
    {
        /// <summary>
        /// Five levels up from the test output folder; the scripts, the sample package and the
        /// built installer are all found relative to this path.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        public readonly string Url;
        private readonly Process server;

        public PackageServer()
        {
            // Binding to port 0 lets the system choose a free port, which is read and released so
            // the script can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start("bash", $"{Root}/stubs/serve-package.sh {port}");
            Url = $"http://127.0.0.1:{port}/Quaderen.zip";
            // Polls until the server accepts a connection; once i reaches 100 the filter no longer
            // matches, so the SocketException escapes and the fixture fails after about ten
            // seconds of retries.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    return;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Passing true kills the whole process tree, so the server started by the bash script
            // stops too.
            server.Kill(true);
        }
    }

    public class InstallerTests : IClassFixture<PackageServer>, IDisposable
    {
        private readonly PackageServer server;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts in an empty folder.
        /// </summary>
        private readonly string work = Directory.CreateTempSubdirectory().FullName;
        private string Install => Path.Combine(work, "Quaderen");

        public InstallerTests(PackageServer server)
        {
            this.server = server;
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        // Runs Installer.exe as a user does, in the working folder, with the answer on standard input.
        private (int ExitCode, string Output) Run(string answer, string pingHost = "localhost")
        {
            ProcessStartInfo start = new ProcessStartInfo("xvfb-run", $"-a mono {PackageServer.Root}/src/bin/Debug/net48/Installer.exe")
            {
                WorkingDirectory = work,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment["INSTALLER_PACKAGE_URL"] = server.Url;
            start.Environment["INSTALLER_PING_HOST"] = pingHost;
            using Process process = Process.Start(start)!;
            // Closing standard input after the one answer means the installer reads end of input
            // if it asks for more.
            process.StandardInput.WriteLine(answer);
            process.StandardInput.Close();
            // Reading all output before waiting keeps a full pipe buffer from blocking the child.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return (process.ExitCode, output);
        }

        private static string[] Files(string folder)
        {
            // Relative, sorted paths make the comparison independent of the base folder and of
            // enumeration order.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).Order().ToArray();
        }

        [Fact]
        public void InstallUnpacksThePackageAndDeletesTheArchive()
        {
            var (exitCode, _) = Run("Y");

            Assert.Equal(0, exitCode);
            Assert.Equal(Files(Path.Combine(PackageServer.Root, "stubs/package")), Files(Install));
            // The downloaded archive is expected as File.zip in the working folder, and it must be
            // removed.
            Assert.False(File.Exists(Path.Combine(work, "File.zip")));
        }

        [Fact]
        public void UpdateReplacesTheOldFiles()
        {
            Directory.CreateDirectory(Install);
            File.WriteAllText(Path.Combine(Install, "old.txt"), "old");

            // A lowercase answer is expected to be accepted the same as Y.
            var (exitCode, _) = Run("y");

            Assert.Equal(0, exitCode);
            // Equality with the package listing also proves old.txt was removed.
            Assert.Equal(Files(Path.Combine(PackageServer.Root, "stubs/package")), Files(Install));
        }

        [Fact]
        public void NoConnectionLeavesTheInstallInPlace()
        {
            Directory.CreateDirectory(Install);
            File.WriteAllText(Path.Combine(Install, "old.txt"), "old");

            // The .invalid domain is reserved and never resolves, so the connectivity check fails.
            var (_, output) = Run("Y", "no-such-host.invalid");

            Assert.Contains("[FAIL] No internet connection!", output);
            Assert.True(File.Exists(Path.Combine(Install, "old.txt")));
        }

        [Fact]
        public void UninstallDeletesTheInstallFolder()
        {
            // A nested file checks that the delete is recursive.
            Directory.CreateDirectory(Path.Combine(Install, "bin", "data"));
            File.WriteAllText(Path.Combine(Install, "bin", "data", "file.txt"), "data");

            var (exitCode, output) = Run("N");

            Assert.Equal(0, exitCode);
            Assert.Contains("Uninstalled", output);
            Assert.False(Directory.Exists(Install));
        }
    }
}
