/*
 * Runs the app end to end against an in-process web server on a loopback port, whose address
 * reaches the app through two environment variables, and drives the phone through its console
 * entry points. Every line the phone prints is collected under a lock. Expect and Screen scan that
 * list forward from a shared cursor, so each wait only matches output newer than the last match. A
 * test constructs a Run, calls Boot or LogIn before other commands, and disposes it at the end.
 * Parallel tests are turned off because the environment variables and the static Android.Device
 * are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SmartDS.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartDS.Tests
{
    /// <summary>
    /// One run of the app: the server stand-in on a loopback port, and a new phone pointed at it.
    /// Commands go through the phone console, as a user types them.
    /// </summary>
    public sealed class Run : IDisposable
    {
        public const string Phone = "13800000000";
        /// <summary>
        /// A fresh GUID per run keeps phone and server files of different tests apart; the server's
        /// data goes in its "server" subfolder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "smartds-test-" + Guid.NewGuid().ToString("N"));
        public WebApplication Server;
        public State State;
        public string Url;
        readonly List<string> lines = new List<string>();
        /// <summary>
        /// Index of the first line a later Expect may match; Expect and Screen both move it
        /// forward.
        /// </summary>
        int cursor;

        public Run(params string[] serverArgs)
        {
            StartServer(serverArgs);
            // Console echo is discarded; the test sees output only through the Printed event.
            Android.Device.Out = TextWriter.Null;
            Android.Device.Reset(Root);
            Android.Device.Printed += Collect;
        }

        public void StartServer(params string[] serverArgs)
        {
            // Port 0 lets the OS pick a free port, and Server.Urls then gives the bound address.
            // Test arguments come after the defaults, so they can override those keys. Calling
            // this again after a stop builds a new server with new State and a new port, and
            // points both variables at it.
            Server = StandIn.Build(new[] { "--urls", "http://127.0.0.1:0", "--DataDir", Path.Combine(Root, "server") }.Concat(serverArgs).ToArray());
            Server.StartAsync().Wait();
            State = Server.Services.GetRequiredService<State>();
            Url = Server.Urls.First();
            Environment.SetEnvironmentVariable("SMARTDS_API_URL", Url);
            Environment.SetEnvironmentVariable("SMARTDS_FILE_URL", Url);
        }

        /// <summary>
        /// The lock guards the list, because Expect and Screen read it while lines are being added.
        /// </summary>
        void Collect(string line) { lock (lines) lines.Add(line); }

        public string Log { get { lock (lines) return string.Join("\n", lines); } }

        public void Boot() => SmartDS.Device.Phone.Boot();

        /// <summary>Quits the app and starts it again on the same phone.</summary>
        public void Restart()
        {
            // Resetting with the same Root keeps the phone's files, so saved settings survive into
            // the next Boot.
            Android.Device.Reset(Root);
            Boot();
        }

        public Run Do(params string[] commands)
        {
            foreach (var c in commands) SmartDS.Device.Phone.Run(c);
            return this;
        }

        /// <summary>Waits until a line after the last one waited for contains the text.</summary>
        public string Expect(string text, int ms = 15000)
        {
            string found = null;
            Until(() =>
            {
                lock (lines)
                {
                    // Searching starts at cursor. With 10 lines, cursor 4 and a match at 7, cursor
                    // becomes 8, so a second Expect for the same text needs a newer line.
                    var i = lines.FindIndex(cursor, l => l.Contains(text));
                    if (i >= 0) { cursor = i + 1; found = lines[i]; }
                }
                return found != null;
            }, $"\"{text}\"", ms);
            return found;
        }

        /// <summary>Waits until the condition holds.</summary>
        public void Until(Func<bool> condition, string what, int ms = 15000)
        {
            // The condition is checked before the deadline, so one that already holds returns at
            // once. Otherwise it polls every 100 ms, and on timeout the exception carries the
            // whole log.
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.Now > end) throw new Xunit.Sdk.XunitException($"{what} never happened; the phone printed:\n{Log}");
                Thread.Sleep(100);
            }
        }

        /// <summary>What `screen` shows, once it satisfies the condition.</summary>
        public string Screen(Func<string, bool> until = null, int ms = 15000)
        {
            string shown = null;
            Until(() =>
            {
                int from;
                // The count is taken before "screen" is sent, so only lines printed after this
                // point count as the screen. Each retry sends a new "screen" command and moves the
                // cursor to the end.
                lock (lines) from = lines.Count;
                Do("screen");
                lock (lines) { shown = string.Join("\n", lines.Skip(from)); cursor = lines.Count; }
                return until == null || until(shown);
            }, "the screen changing as expected", ms);
            return shown;
        }

        /// <summary>Logs in from the login screen and waits for the documents.</summary>
        public Run LogIn(string account = Phone)
        {
            // LogIn boots the app itself, so it suits a run that has not booted yet.
            Boot();
            Expect("activity: LoginActivity");
            Do("type edit_account " + account, "tap btnLogin");
            Expect("activity: CustomerActivity");
            return this;
        }

        public void Seat(string caseId, string method, string json = "")
        {
            using var http = new HttpClient();
            // Blocks on the request, and EnsureSuccessStatusCode throws on any non-success status,
            // so a failed setup fails the test.
            http.PostAsync($"{Url}/seat/{caseId}/{method}", new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        /// <summary>What the app sent the seat about the case.</summary>
        public JsonElement SeatLog(string caseId)
        {
            using var http = new HttpClient();
            return JsonDocument.Parse(http.GetStringAsync($"{Url}/seat/{caseId}").Result).RootElement;
        }

        public string File(string relative) => Path.Combine(Root, relative);

        public void Dispose()
        {
            // Points the phone at a subfolder before Root is deleted.
            Android.Device.Reset(Path.Combine(Root, "gone"));
            Android.Device.Printed -= Collect;
            Server.StopAsync().Wait();
            // An IOException, for example from a file still held open, does not fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
