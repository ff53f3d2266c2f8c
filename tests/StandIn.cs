/*
 * Starts two PINsafeServer.exe processes under mono, on 18081 and 18082, both knowing alice and
 * bob. It gathers their console output into one log with each line prefixed by its port, which
 * tests search to see which requests arrived and to read registration keys. Through
 * StandInCollection, xUnit builds one instance for the StandIn collection and disposes it
 * afterwards, killing both processes. The assembly attribute turns off parallel runs, so tests
 * sharing the servers, log and stored settings don't interleave.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CydaLix.PINsafeTools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Two stand-in servers, on Port and BackupPort, knowing alice and bob; nothing listens on DeadPort.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const int Port = 18081, BackupPort = 18082, DeadPort = 18089;
        private readonly List<Process> servers = new List<Process>();
        /// <summary>
        /// Written from the processes' output threads and read by tests, so every access locks it.
        /// </summary>
        private readonly StringBuilder log = new StringBuilder();

        public StandIn()
        {
            foreach (int port in new[] { Port, BackupPort })
            {
                Process server = Mono("PINsafeServer.exe", port + " alice bob");
                // Each foreach iteration has its own port variable, so each line is tagged with
                // its own server; Data is null once the output ends.
                server.OutputDataReceived += (s, e) => { lock (log) { log.AppendLine(port + " " + e.Data); } };
                server.BeginOutputReadLine();
                servers.Add(server);
                // Waits up to 100 times 100 ms, so 10 s per server, for a TCP connect to succeed,
                // then goes on either way.
                for (int i = 0; i < 100 && !Listening(port); i++)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Log
        {
            get { lock (log) { return log.ToString(); } }
        }

        /// <summary>
        /// The last registration key the stand-in "sent" to the user.
        /// </summary>
        public string LastKey(string user)
        {
            // A logged line such as "18081 PositiveID registration key for alice: 12345678" yields
            // 12345678; with no match the indexer throws.
            MatchCollection keys = Regex.Matches(Log, "registration key for " + user + ": (\\d+)");
            return keys[keys.Count - 1].Groups[1].Value;
        }

        /// <summary>
        /// Settings for alice with one server per port, named S and the port.
        /// </summary>
        public static Settings For(params int[] ports)
        {
            Settings settings = new Settings();
            settings.Username = "alice";
            settings.UseTLS = true;
            foreach (int port in ports)
            {
                // Names such as S18082 are what tests pass to pick a server.
                settings.Servers.Add(new ServerSettings { Name = "S" + port, Server = "127.0.0.1", Port = port.ToString(), Path = "pinsafe", NoProxy = true });
            }
            return settings;
        }

        /// <summary>
        /// Starts an assembly of the test folder under mono, its output redirected.
        /// </summary>
        public static Process Mono(string exe, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        private static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            foreach (Process server in servers)
            {
                server.Kill();
            }
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}
