/*
 * Finds adb.exe (the copy extracted beside LunaQuest, then PATH, then the Android SDK) and runs it
 * hidden. Both streams are read asynchronously so a full pipe never blocks adb, and a command
 * that outlives its timeout is killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace LunaQuest
{
    /// <summary>Runs Android Debug Bridge commands.</summary>
    static class Adb
    {
        /// <summary>adb.exe in use, null when none was found.</summary>
        public static string Path;
        /// <summary>Where InstallAdb extracts Google's platform-tools.</summary>
        public static readonly string LocalDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "platform-tools");

        /// <summary>The first adb.exe found, or null.</summary>
        public static string Find()
        {
            var candidates = new List<string> { System.IO.Path.Combine(LocalDir, "adb.exe") };
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator))
            {
                string d = dir.Trim().Trim('"');
                if (d == "") continue;
                try { candidates.Add(System.IO.Path.Combine(d, "adb.exe")); } catch (ArgumentException) { }
            }
            candidates.Add(Environment.ExpandEnvironmentVariables("%LocalAppData%\\Android\\Sdk\\platform-tools\\adb.exe"));
            return candidates.Find(System.IO.File.Exists);
        }

        /// <summary>
        /// Runs adb with the arguments and waits at most timeoutMs. A timed-out adb is killed and
        /// the result is a failure holding what it printed so far.
        /// </summary>
        public static CmdResult Run(string args, int timeoutMs)
        {
            if (Path == null) return new CmdResult { All = "ADB introuvable." };
            var output = new StringBuilder();
            var errors = new StringBuilder();
            // Set when each stream reaches its end, so no late line is lost after the exit.
            var outDone = new ManualResetEvent(false);
            var errDone = new ManualResetEvent(false);
            using (var p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(Path, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                p.OutputDataReceived += (s, e) => { if (e.Data == null) outDone.Set(); else lock (output) output.Append(e.Data).Append('\n'); };
                p.ErrorDataReceived += (s, e) => { if (e.Data == null) errDone.Set(); else lock (errors) errors.Append(e.Data).Append('\n'); };
                try { p.Start(); }
                catch (Exception ex) { return new CmdResult { All = "ADB n'a pas pu démarrer : " + ex.Message }; }
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                bool exited = p.WaitForExit(timeoutMs);
                if (!exited) { try { p.Kill(); } catch { } }
                else
                {
                    // A server started by this command may inherit the pipes and keep them open,
                    // so the wait for their end is bounded (one handle at a time: WaitAll refuses
                    // STA threads).
                    var until = DateTime.UtcNow.AddSeconds(2);
                    outDone.WaitOne(2000);
                    errDone.WaitOne(TimeSpan.FromTicks(Math.Max(0, (until - DateTime.UtcNow).Ticks)));
                }
                string stdout, stderr;
                lock (output) stdout = output.ToString();
                lock (errors) stderr = errors.ToString();
                string all = (stdout + stderr).Trim();
                if (!exited) all = (all + "\nADB ne répond pas (délai dépassé).").Trim();
                return new CmdResult { Ok = exited && p.ExitCode == 0, Out = stdout, All = all };
            }
        }
    }
}
