/*
 * Tests the pinger end to end by starting its built DLL under unshare and checking the printed
 * text, the exit code and the files left in the working directory. Each test writes a hosts.txt
 * into its own temporary folder, calls Run, then reads the result files through Read. Run answers
 * the Enter prompts by feeding newlines. The concurrent test calls Run from eight threads at once,
 * each with a separate folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SyreVex._3.Tests
{
    /// <summary>
    /// Runs the built program as a user does: with dotnet, from a fresh folder, Enter pressed on
    /// standard input. It runs in a network namespace of its own where only lo is up and ::1
    /// ignores pings, so no packet leaves the machine.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with its own empty
        /// folder, which Dispose then deletes with all its contents.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("pinger").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        (string output, int exitCode) Run(string workingDirectory = null)
        {
            var start = new ProcessStartInfo("unshare")
            {
                WorkingDirectory = workingDirectory ?? folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // sh receives the DLL path as $0, and exec replaces the shell with dotnet inside the
            // new namespace, so the exit code seen is the program's own.
            foreach (string arg in new[] { "-n", "sh", "-c",
                "ip link set lo up && echo 1 > /proc/sys/net/ipv6/icmp/echo_ignore_all && exec dotnet \"$0\"",
                Path.Combine(AppContext.BaseDirectory, "Network_Pinger.dll") })
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                // Two newlines let each Enter prompt go on, and closing stdin makes any later read
                // see end of input instead of waiting.
                process.StandardInput.Write("\n\n");
                process.StandardInput.Close();
                // Reading starts before the wait so a full stdout pipe cannot stall the child;
                // after 60 seconds the whole process tree is killed and whatever output exists is
                // still returned.
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                    process.Kill(true);
                return (output.Result, process.ExitCode);
            }
        }

        string[] Read(string name)
        {
            return File.ReadAllLines(Path.Combine(folder, name));
        }

        [Fact]
        public void SweepPrintsEachHostAndWritesResultFiles()
        {
            // The empty line is counted among the 4 hosts but reported as null or space, and the
            // .invalid name fails at DNS lookup.
            File.WriteAllLines(Path.Combine(folder, "hosts.txt"), new[] { "127.0.0.1", "::1", "", "nosuchhost.invalid" });
            // Afterwards failure.txt has lost its old line while nullfailure.txt keeps it and
            // gains the DNS failure, so the two files are written in different ways.
            File.WriteAllText(Path.Combine(folder, "failure.txt"), "old\n");
            File.WriteAllText(Path.Combine(folder, "nullfailure.txt"), "old\n");

            var (output, exitCode) = Run();

            Assert.Equal(0, exitCode);
            Assert.Contains("4 Hosts detected in hosts.txt", output);
            Assert.Contains("127.0.0.1 (localhost) is up", output);
            Assert.Contains("::1 is down", output);
            Assert.Contains("Encounted null or space in file!", output);
            Assert.Contains("Pinging nosuchhost.invalid failed. (DNS Lookup Failed)", output);
            Assert.Contains("1 hosts active", output);
            string[] csv = Read("success.csv");
            Assert.Equal(2, csv.Length);
            Assert.Equal("IP Address,Name,Response Time (ms)", csv[0]);
            Assert.StartsWith("127.0.0.1,localhost,", csv[1]);
            Assert.Equal(new[] { "127.0.0.1" }, Read("success.txt"));
            // Sorted because the order in which failures reach the file is not fixed.
            Assert.Equal(new[] { "::1", "nosuchhost.invalid" }, Read("failure.txt").OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal(new[] { "old", "nosuchhost.invalid" }, Read("nullfailure.txt"));
        }

        [Fact]
        public void ManyHostsAnsweringAtOnceAreEachWrittenOnce()
        {
            var hosts = Enumerable.Range(1, 4).SelectMany(a => Enumerable.Range(1, 250).Select(b => "127.0." + a + "." + b)).ToArray();
            File.WriteAllLines(Path.Combine(folder, "hosts.txt"), hosts);

            Run();

            string[] rows = Read("success.csv").Skip(1).ToArray();
            Assert.Equal(1000, rows.Length);
            // Distinct catches a row that is written twice by overlapping callbacks.
            Assert.Equal(1000, rows.Distinct().Count());
            Assert.Equal(1000, Read("success.txt").Length);
        }

        [Fact]
        public void SweepsRunningTogetherReportEveryHostThatFailsAtOnce()
        {
            // 127.255.255.255 fails as it is sent; eight sweeps at once make its callback often
            // run before the loop goes on.
            string[] folders = Enumerable.Range(1, 8).Select(i => Directory.CreateDirectory(Path.Combine(folder, "sweep" + i)).FullName).ToArray();
            foreach (string dir in folders)
                File.WriteAllLines(Path.Combine(dir, "hosts.txt"), Enumerable.Repeat("127.255.255.255", 1000));

            // LongRunning gives each Run its own thread, so all eight processes run at the same
            // time.
            var runs = folders.Select(dir => Task.Factory.StartNew(() => Run(dir), TaskCreationOptions.LongRunning)).ToArray();

            for (int i = 0; i < folders.Length; i++)
            {
                var (output, exitCode) = runs[i].Result;
                Assert.Equal(0, exitCode);
                Assert.DoesNotContain("Encounted null or space in file!", output);
                Assert.Equal(1000, File.ReadAllLines(Path.Combine(folders[i], "failure.txt")).Length);
            }
        }

        [Fact]
        public void MissingHostsFileExitsWithoutResultFiles()
        {
            var (output, exitCode) = Run();

            Assert.Equal(0, exitCode);
            Assert.Contains("Error, hosts.txt does not exist.", output);
            // No entries at all: a missing hosts.txt means not even empty result files are
            // created.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void UnwritableResultFileExitsBeforePinging()
        {
            File.WriteAllText(Path.Combine(folder, "hosts.txt"), "127.0.0.1\n");
            // A directory named success.csv makes opening it as a file fail.
            Directory.CreateDirectory(Path.Combine(folder, "success.csv"));

            var (output, exitCode) = Run();

            Assert.Equal(0, exitCode);
            Assert.Contains("Error accessing success.csv!", output);
            Assert.DoesNotContain("All pings have been sent!", output);
        }
    }
}
