/*
 * Console bootstrapper that installs, updates or removes an application folder in the current
 * working directory. Main shows a banner, reads one answer line, and either calls
 * InstallationProcess or deletes the folder. InstallationProcess branches on whether the folder
 * exists and asks ConnectionTest for an ICMP reachability result. It then downloads a zip archive,
 * extracts it into the folder and deletes the archive. All paths are relative, so the folder and
 * the temporary archive land in whatever directory the process was started from.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;

namespace Installer
{
    class Program
    {
        static void Main(string[] args)
        {
            //Launch Screen
            Console.WriteLine("Press any key to start the bootstrapper");
            // Waits for a key on a terminal; an answer piped in goes straight to the prompt.
            if (!Console.IsInputRedirected)
            {
                Console.ReadKey();
            }
            Console.Clear();

            Console.ForegroundColor = System.ConsoleColor.Blue;
            Console.Title = "Quaderen Installer";
            Console.WriteLine("Quaderen Bootstrapper ");
            Console.WriteLine("By Quaderen Technologies ");
            Console.ForegroundColor = System.ConsoleColor.Green;
            // The pause keeps the first banner visible for one second before it is cleared and
            // redrawn with the menu text.
            Thread.Sleep(1000);

            Console.Clear();
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("Quaderen Bootstrapper ");
            Console.WriteLine("By Quaderen Technologies ");
            Console.ForegroundColor = ConsoleColor.Green;

            Console.WriteLine("Discord Link = https://discord.gg/example");
            Console.WriteLine("Join the Discord Server For Help.");
            Console.WriteLine("[/] Press Y to Install/Update ");
            Console.ForegroundColor = System.ConsoleColor.Red;
            Console.WriteLine("[/] Press N to Uninstall ");
            Console.ForegroundColor = System.ConsoleColor.Green;
            string answer = Console.ReadLine();
            // Only "Y" or "y" installs; every other reply, including an empty line or a null from
            // a closed input stream, falls through to the uninstall branch.
            if (answer == "Y" || answer == "y") // Shows the installation process.
            {
                InstallationProcess();
            }
            else // Else it deletes the Folder
            {
                Console.Clear();
                Console.ForegroundColor = System.ConsoleColor.Blue;
                Console.WriteLine("Quaderen Bootstrapper ");
                Console.WriteLine("By Quaderen Technologies ");
                Console.ForegroundColor = System.ConsoleColor.Green;
                Console.WriteLine("Uninstalling");
                Thread.Sleep(2000);
                // Delete is recursive, so every file and subfolder goes; the existence check keeps
                // a repeated uninstall from throwing DirectoryNotFoundException.
                if (Directory.Exists("Quaderen"))
                {
                    Directory.Delete("Quaderen", true);
                }
                Console.WriteLine("Uninstalled");
                Thread.Sleep(2000);
                Application.Exit();
            }
        }

        /// <summary>
        /// Both branches run the same download, extract and clean-up sequence; the update branch
        /// removes the old folder first, while the fresh branch creates an empty one. Success ends
        /// the process with exit code 0; an offline result waits for a key and returns to Main,
        /// which then ends.
        /// </summary>
        private static void InstallationProcess()
        {
            // Client used to download the package.
            WebClient client = new WebClient();

            // It's literally the first things that we see in the console screen
            Console.Clear();
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("Quaderen Bootstrapper ");
            Console.WriteLine("By Quaderen Technologies ");
            Console.ForegroundColor = ConsoleColor.Green;
            Thread.Sleep(1000);

            // The [1/3] thing when the bootstrapper initializes
            Console.WriteLine("[1/3] Checking directories...");
            Thread.Sleep(1000);

            // Checks whether the install folder already exists
            if (Directory.Exists("Quaderen"))
            {
                // [2/3] of the initialation.
                // Checks if the program is connected to the internet
                Console.WriteLine("[2/3] Checking internet connection...");
                Thread.Sleep(1000);

                // ConnectionTest() is a bool method, used for checking the internet connection.
                ConnectionTest();
                if (ConnectionTest())
                {
                    // [3/3] Download the files.
                    Console.WriteLine("[3/3] Sourcing Updates");
                    Thread.Sleep(1000);
                    // The package location comes from the INSTALLER_PACKAGE_URL environment
                    // variable when it is set, otherwise from the built-in address; the archive is
                    // written as File.zip in the working directory, replacing any earlier copy.
                    client.DownloadFile(Environment.GetEnvironmentVariable("INSTALLER_PACKAGE_URL") ?? "https://github.com/example-user/Quaderen/raw/main/Quaderen.zip", "File.zip");
                    // The old folder is deleted only after the connection check passes and the
                    // archive is downloaded, so an offline run or a failed download leaves the
                    // existing install in place.
                    Directory.Delete("Quaderen", true);
                    Console.WriteLine("[ZIP] Unpacking file...");
                    Thread.Sleep(500);
                    // ExtractToDirectory creates the target if needed but throws if an extracted
                    // file already exists, so extraction relies on the old folder having been
                    // cleared just before.
                    ZipFile.ExtractToDirectory("File.zip", "Quaderen");
                    Console.WriteLine("[GARBAGE] Cleaning garbage...");
                    Thread.Sleep(500);
                    File.Delete("File.zip");
                    Console.WriteLine("[SUCCESS] Done!");
                    Console.WriteLine("[SUCCESS] You may open Quaderen in the Quaderen folder.");
                    Thread.Sleep(3000);
                    Environment.Exit(0);
                }
                else
                {
                    Console.ForegroundColor = System.ConsoleColor.Red;
                    Console.Clear();
                    Console.WriteLine("[FAIL] No internet connection!");
                    Console.ReadKey();
                }
            }
            else // Or if the directory is not found
            {
                // Created before the connection test, so an offline first run still leaves an
                // empty folder and the next run takes the update branch instead.
                Directory.CreateDirectory("Quaderen");
                Console.WriteLine("[2/3] Checking internet connection...");
                ConnectionTest();
                if (ConnectionTest())
                {
                    Console.WriteLine("[3/3] Installing");
                    Thread.Sleep(1000);
                    client.DownloadFile(Environment.GetEnvironmentVariable("INSTALLER_PACKAGE_URL") ?? "https://github.com/example-user/Quaderen/raw/main/Quaderen.zip", "File.zip");
                    Console.WriteLine("[ZIP] Unpacking file...");
                    Thread.Sleep(500);
                    ZipFile.ExtractToDirectory("File.zip", "Quaderen");
                    Console.WriteLine("[GARBAGE] Cleaning garbage...");
                    Thread.Sleep(500);
                    File.Delete("File.zip");
                    Console.WriteLine("[SUCCESS] Done!");
                    Console.WriteLine("[SUCCESS] You may open Quaderen in the Quaderen folder.");
                    Thread.Sleep(3000);
                    Environment.Exit(0);
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Clear();
                    Console.WriteLine("[FAIL] No internet connection!");
                    Console.ReadKey();
                }
            }
        }

        /// <summary>
        /// Sends one ICMP echo with a 32-byte zero-filled payload and a 5000 ms timeout to the host
        /// named by INSTALLER_PING_HOST, or to the fallback host when that variable is unset. Only
        /// an IPStatus.Success reply counts as connected; a timed-out or unreachable status returns
        /// false, and any exception, such as a host name that cannot be resolved, is caught and
        /// also reported as false.
        /// </summary>
        private static bool ConnectionTest()
        {
            try
            {
                Ping myPing = new Ping();
                String host = Environment.GetEnvironmentVariable("INSTALLER_PING_HOST") ?? "google.com";
                byte[] buffer = new byte[32];
                int timeout = 5000;
                PingOptions pingOptions = new PingOptions();
                PingReply reply = myPing.Send(host, timeout, buffer, pingOptions);
                return (reply.Status == IPStatus.Success);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
