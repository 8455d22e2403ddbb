/*
 * Reads a list of host names or addresses from hosts.txt in the working directory, pings every one
 * in parallel and records which answered. Main sends one asynchronous ping per line, and
 * p_PingCompleted handles each reply on whatever thread completes it. A CountdownEvent lets Main
 * block until every callback has run. Successful replies are resolved through DNS, printed in
 * green and buffered in static lists, which Main writes to success.csv and success.txt only after
 * the wait; failed hosts are appended to failure.txt directly from the callback.
 */
using System;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;

using System.IO;
using System.Diagnostics;

using System.Collections.Generic;
using System.Linq;

namespace SyreVex._3
{
    /// <summary>
    /// One host's result: the host text as it appeared in hosts.txt, the name DNS returned for it,
    /// whether the ping succeeded, and the round-trip time in milliseconds.
    /// </summary>
    public class PingInfo
    {
        private string ipaddress;
        private string dnsname;
        private long responsetime;
        public string IPAddress { get { return ipaddress; } set { ipaddress = value; } }
        public string DNSName { get { return dnsname; } set { dnsname = value; } }
        private bool successfulping = false;
        public bool SuccessfulPing { get { return successfulping; } set { successfulping = value; } }
        public long ResponseTime { get { return responsetime; } set { responsetime = value; } }

        public PingInfo(string ipaddress, string dnsname, bool successfulping, long responsetime)
        {
            this.ipaddress = ipaddress;
            this.dnsname = dnsname;
            this.successfulping = successfulping;
            this.responsetime = responsetime;
        }

        /// <summary>
        /// A default instance starts as not successful, with a null address and name and a zero
        /// response time.
        /// </summary>
        public PingInfo()
        {
            successfulping = false;
        }

        public string ToCsv()
        {
            return String.Format("{0},{1},{2}", ipaddress, dnsname, responsetime);
        }

        /// <summary>
        /// Sets green for the line, then sets white rather than restoring whatever colour was
        /// active before.
        /// </summary>
        public void DisplayPing()
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("{0} ({1}) is up: ({2} ms)", ipaddress, dnsname, responsetime);
            Console.ForegroundColor = ConsoleColor.White;
        }
    }

    class Program
    {
        /// <summary>
        /// Counts hosts that replied with Success; it is incremented under upCountLock in the
        /// callback and read by Main only after the countdown wait, so the printed total includes
        /// every callback.
        /// </summary>
        static int upCount = 0;
        static object upCountLock = new object();
        static object outputLock = new object();
        const bool resolveNames = true;
        /// <summary>
        /// Created in Main with an initial count of 1, which Main holds while sending, so the count
        /// cannot reach zero while pings are still being issued.
        /// </summary>
        static CountdownEvent countdown;
        /// <summary>
        /// This list and successList are filled by callbacks under outputLock and written to disk
        /// by Main only once all callbacks have finished.
        /// </summary>
        static List<string> csvList = new List<string>();
        static List<string> successList = new List<string>();
        /// <summary>
        /// Receives one entry per successful reply, added inside outputLock in the callback.
        /// </summary>
        public static List<PingInfo> pingResponses = new List<PingInfo>();
        public static PingInfo pingResponse = new PingInfo();
        static string[] lines;
        static DateTime fileCreatedDate;
        static ConsoleColor defaultForegroundColor = ConsoleColor.Black;
        static ConsoleColor defaultBackgroundColor = ConsoleColor.Black;
        public static void DisplayPing(PingInfo thisping)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("{0} ({1}) is up: ({2} ms)", thisping.IPAddress, thisping.DNSName, thisping.ResponseTime);
            Console.ForegroundColor = ConsoleColor.White;
        }

        static void Main(string[] args)
        {
            // The console colours in effect at startup are captured before any output changes
            // them.
            defaultBackgroundColor = Console.BackgroundColor;
            defaultForegroundColor = Console.ForegroundColor;
            Console.BackgroundColor = defaultBackgroundColor;
            Console.ForegroundColor = defaultForegroundColor;


            // The relative path means the file is looked up in the process's current directory,
            // not necessarily next to the executable.
            if (!File.Exists(@"hosts.txt"))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\nError, hosts.txt does not exist.");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("\nPlease create a hosts.txt file int the current directory with the list of items to ping.");
                Console.WriteLine("\nPress [ENTER] to exit.");
                Console.ReadLine();
                Environment.Exit(0);
            }

            try
            {
                fileCreatedDate = File.GetCreationTime("hosts.txt");
                // Every line becomes one ping target, blank lines included, so the host count
                // shown below includes them too.
                lines = File.ReadAllLines(@"hosts.txt");
            }
            catch
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\nError reading hosts.txt!");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("\nPress [ENTER] to exit.");
                Console.ReadLine();
                Environment.Exit(0);
            }
            Console.WriteLine();
            Console.WriteLine("Background:" + Console.BackgroundColor.ToString());
            Console.WriteLine("Foreground:" + Console.ForegroundColor.ToString());
            Console.BackgroundColor = ConsoleColor.Black;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(" ########   ########   ########  #### ##    ##  ######   ####");
            Console.WriteLine(" ##     ##  ##     ##  ##     ##  ##  ###   ## ##    ##  ####");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(" ##     ##  ##     ##  ##     ##  ##  ####  ## ##        ####");
            Console.WriteLine(" ########   ########   ########   ##  ## ## ## ##   ####  ## ");
            Console.WriteLine(" ##         ##     ##  ##         ##  ##  #### ##    ##   ## ");
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine(" ##         ##     ##  ##         ##  ##   ### ##    ##  ####");
            Console.WriteLine(" ##         ########   ##        #### ##    ##  ######   ####");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("-------------------------------------------------------------");
            Console.WriteLine("----------- DalriVio! v1.4 - By John Example ------------------");
            Console.WriteLine("---------------- Brararo Denton Plant ---------------------");
            Console.WriteLine("-------------------------------------------------------------");
            Console.WriteLine();
            Console.WriteLine("              {0} Hosts detected in hosts.txt", lines.Length);
            Console.WriteLine("            File created: " + fileCreatedDate);
            Console.WriteLine();
            Console.WriteLine("-------------------------------------------------------------");
            Console.WriteLine("Press [Enter] to begin ping sweep.");
            Console.ReadLine();
            Console.Clear();
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("Parallel ping sweep of {0} hosts starting. Please wait.", lines.Length);

            // failure.txt is removed and then recreated empty below, so each run starts a fresh
            // failure list. A file that can't be removed is reported by that write.
            try { File.Delete(@"failure.txt"); } catch { }
            // Truncating success.csv fails if another program holds the file locked, which is why
            // the message mentions Excel.
            try { File.WriteAllText(@"success.csv", ""); }
            catch
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\nError accessing success.csv!");
                Console.WriteLine("\nMake sure you do not have it open in Excel.");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("\nPress [ENTER] to exit.");
                Console.ReadLine();
                Environment.Exit(0);
            }
            try { File.WriteAllText(@"success.txt", ""); }
            catch
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\nError accessing success.txt!");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("\nPress [ENTER] to exit.");
                Console.ReadLine();
                Environment.Exit(0);
            }
            try { File.WriteAllText(@"failure.txt", ""); }
            catch
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\nError accessing failure.txt!");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("\nPress [ENTER] to exit.");
                Console.ReadLine();
                Environment.Exit(0);
            }
            // The header is written without a trailing newline; the append just below adds one so
            // the first data row starts on its own line.
            try { File.WriteAllText(@"success.csv", "IP Address,Name,Response Time (ms)"); }
            catch
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\nError accessing success.csv!");
                Console.WriteLine("\nMake sure you do not have it open in Excel.");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("\nPress [ENTER] to exit.");
                Console.ReadLine();
                Environment.Exit(0);
            }

            using (StreamWriter sw = new StreamWriter(@"success.csv", true))
            {
                sw.WriteLine();
            }


            countdown = new CountdownEvent(1);
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            foreach (string hostname in lines)
            {
                // A separate Ping per host is needed because one Ping instance can run only one
                // asynchronous operation at a time.
                Ping p = new Ping();

                p.PingCompleted += p_PingCompleted;

                try
                {
                    // The count is added before sending, as the callback can signal before
                    // SendAsync returns. A host line that throws gets no callback, so the catch
                    // signals its count.
                    countdown.AddCount();
                    // The timeout is 50 ms, so slower hosts return a non-success reply and are
                    // reported down. The host line is passed as user state so the callback knows
                    // which line it is answering. An empty line throws here and is handled by the
                    // catch.
                    p.SendAsync(hostname, 50, hostname);
                }
                catch
                {
                    countdown.Signal();
                    p.Dispose();
                    Console.WriteLine("Encounted null or space in file!");
                }
            }

            Console.WriteLine("All pings have been sent!");

            // Drops Main's own hold. With three valid lines the count goes from 1 to 4, the three
            // callbacks bring it back to 1, and this signal takes it to 0 so Wait returns;
            // callbacks that finish early simply leave the count at 1 until this point.
            countdown.Signal();
            countdown.Wait();


            stopWatch.Stop();
            Console.WriteLine("\nTook {0} milliseconds. {1} hosts active.", stopWatch.ElapsedMilliseconds, upCount);


            // Done only after the wait, so no callback can still be adding to csvList or
            // successList while they are enumerated.
            using (StreamWriter sw = new StreamWriter(@"success.csv", true))
            {
                foreach (string row in csvList)
                    sw.WriteLine(row);
            }

            using (StreamWriter sw = new StreamWriter(@"success.txt", true))
            {
                foreach (string host in successList)
                    sw.WriteLine(host);
            }

            Thread.Sleep(500);
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\nPress [Enter] to exit.");
            Console.ReadLine();
        }

        static void p_PingCompleted(object sender, PingCompletedEventArgs e)
        {
            // UserState is the raw line from hosts.txt, so despite the variable name it may be a
            // host name rather than an address.
            string ip = (string)e.UserState;

            if (e.Reply != null && e.Reply.Status == IPStatus.Success)
            {
                string name;
                try
                {
                    // For a host name this returns its DNS host name; for an address it performs a
                    // reverse lookup. A SocketException falls back to the host line itself as the
                    // name.
                    IPHostEntry hostEntry = Dns.GetHostEntry(ip);
                    name = hostEntry.HostName;
                }
                catch (SocketException)
                {
                    name = ip;
                }
                // outputLock serialises console colour changes and file appends across concurrent
                // callbacks, so coloured lines and file writes from different hosts do not
                // interleave.
                lock (outputLock)
                {
                    foreach (PingInfo p in pingResponses)
                    {
                        if (p.IPAddress == ip)
                            if (p.SuccessfulPing != true)
                            {
                                p.DNSName = name;
                                p.SuccessfulPing = true;
                                p.ResponseTime = e.Reply.RoundtripTime;
                            }
                    }

                    // Last() is read inside the same lock, so it is the entry added on this line
                    // and never one added by another callback.
                    pingResponses.Add(new PingInfo(ip, name, true, e.Reply.RoundtripTime));
                    pingResponses.Last().DisplayPing();
                    csvList.Add(pingResponses.Last().ToCsv());
                    successList.Add(ip);
                }
                // upCountLock guards only the up counter. It is separate from outputLock.
                lock (upCountLock)
                {
                    upCount++;
                }
            }
            else if (e.Reply == null)
            {
                // Reply is null when the operation ended with an error instead of a reply, such as
                // a host name that cannot be resolved. These hosts are written to failure.txt and
                // also appended to nullfailure.txt, which Main does not reset, so that file
                // accumulates across runs.
                lock (outputLock)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Pinging {0} failed. (DNS Lookup Failed)", ip);
                    using (StreamWriter sw = new StreamWriter(@"failure.txt", true))
                    {
                        sw.WriteLine(ip);
                    }
                    using (StreamWriter sw = new StreamWriter(@"nullfailure.txt", true))
                    {
                        sw.WriteLine(ip);
                    }
                    Console.ForegroundColor = ConsoleColor.White;
                }
            }
            // Covers a reply with a non-success status, such as a timeout after 50 ms; this case
            // cannot overlap either branch above.
            if (e.Reply != null && e.Reply.Status != IPStatus.Success)
            {

                lock (outputLock)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("{0} is down", ip);
                    using (StreamWriter sw = new StreamWriter(@"failure.txt", true))
                    {
                        sw.WriteLine(ip);
                    }
                    Console.ForegroundColor = ConsoleColor.White;
                }
            }
            ((Ping)sender).Dispose();
            // Reached on every path through the callback, matching the AddCount made for this ping
            // in Main; Main's Wait returns only after all of these signals.
            countdown.Signal();
        }
    }
}
