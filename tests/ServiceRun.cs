/*
 * Gives each service test a private, throw-away install of OMWatcher: a temp folder with the built
 * exe, a rewritten config, the RMS table and an event-log folder, with mono-service running it
 * until Dispose kills the host and deletes the folder. One SMTP listener, started when the class
 * is first used, collects mails into a shared list that each new run clears before starting its
 * host. Event-log reads and writes go through the MONO_EVENTLOG_TYPE environment variable, so
 * UseEventLog must point at a folder before an EventLog is touched. WaitFor polls a condition and
 * fails the test after 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// One port 25 and one event-log setting for the whole process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OMWatcher.Tests
{
    // Runs the built OMWatcher.exe under mono-service in a folder of its own, with the shipped
    // settings plus the test's, the RMS table of the stand-in in stubs/, an event-log folder and a
    // lock file; the mails it sends land in a listener on localhost:25.
    sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// Written into the service's PollInterval setting; tests sleep multiples of it, in
        /// milliseconds, to let several ticks pass.
        /// </summary>
        public const int PollInterval = 300;
        static readonly string Built = Path.GetDirectoryName(typeof(OMWacther_Service).Assembly.Location);
        /// <summary>
        /// A static initializer, so the listener binds port 25 once for the process and every run
        /// shares one list.
        /// </summary>
        static readonly List<string> Mails = StartMailListener();
        public readonly string Folder = NewFolder();
        readonly string tablePath;
        readonly Process host;

        public ServiceRun(string rms, string table, string enablePing)
        {
            File.Copy(Path.Combine(Built, "OMWatcher.exe"), Path.Combine(Folder, "OMWatcher.exe"));
            XDocument config = XDocument.Load(Path.Combine(Built, "OMWatcher.exe.config"));
            XElement appSettings = config.Root.Element("appSettings");
            // Each Subject or Body setting becomes its own key plus the four format slots joined
            // by "|", so a mail shows what was filled in, e.g. "StoppedSubject OMCFG|Stopped|..."
            // or, with only the fourth value set, "PingFailSubject |||rms.invalid".
            appSettings.Elements("add").Where(add => add.Attribute("key").Value.EndsWith("Subject") || add.Attribute("key").Value.EndsWith("Body"))
                .ToList().ForEach(add => add.SetAttributeValue("value", add.Attribute("key").Value + " {0}|{1}|{2}|{3}"));
            Set(appSettings, "RMS", rms);
            Set(appSettings, "EnablePing", enablePing);
            Set(appSettings, "PollInterval", PollInterval.ToString());
            config.Save(Path.Combine(Folder, "OMWatcher.exe.config"));

            // The path the service reads as rms/<machine>.txt beside the copied exe.
            tablePath = Path.Combine(Folder, "rms", rms + ".txt");
            Directory.CreateDirectory(Path.GetDirectoryName(tablePath));
            // With a null table the rms folder stays empty, so the service's first query of the
            // RMS throws.
            if (table != null)
            {
                File.WriteAllText(tablePath, table);
            }

            // As an installed service has it, the event source exists before the first event.
            UseEventLog(Folder);
            // Runs in the test process, so it relies on UseEventLog having just pointed the
            // variable at this run's events folder.
            EventLog.CreateEventSource("OMWatcher", "JALBEVIK");

            // Drops mails left by earlier runs, since the list is shared.
            lock (Mails) Mails.Clear();
            // --no-daemon keeps mono-service in the foreground, so host is the process Dispose
            // kills; the lock file lands in Folder.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:service.lock OMWatcher.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false
            };
            // Set explicitly on the child so it keeps this folder even after the test process
            // points the variable elsewhere.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Folder, "events");
            host = Process.Start(start);
        }

        static void Set(XElement appSettings, string key, string value)
        {
            // Single throws if the shipped config lacks the key or has it twice.
            appSettings.Elements("add").Single(add => add.Attribute("key").Value == key).SetAttributeValue("value", value);
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "omwatcher-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        // Mono keeps the event log in the folder that MONO_EVENTLOG_TYPE names.
        public static void UseEventLog(string folder)
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "events"));
        }

        // Read again while Mono is still writing an entry's file, which it cannot read yet.
        public static List<EventLogEntry> Events(string folder)
        {
            UseEventLog(folder);
            List<EventLogEntry> entries = null;
            // A NullReferenceException makes the condition false, so WaitFor retries until the
            // entry can be read or 30 seconds pass.
            WaitFor(() =>
            {
                try
                {
                    using (EventLog log = new EventLog("JALBEVIK"))
                    {
                        entries = log.Entries.Cast<EventLogEntry>().ToList();
                    }
                    return true;
                }
                catch (NullReferenceException)
                {
                    return false;
                }
            });
            return entries;
        }

        public List<EventLogEntry> Events()
        {
            return Events(Folder);
        }

        public long[] EventIds()
        {
            return Events().Select(entry => entry.InstanceId).ToArray();
        }

        public string[] Table()
        {
            return File.ReadAllLines(tablePath);
        }

        public List<string> ReceivedMails()
        {
            lock (Mails) return Mails.ToList();
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition())
            {
                // Checked only after a failed condition, so the last try can come up to one sleep
                // past 30 seconds.
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(30), "waited 30 s in vain");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Kill on a host that already exited would throw.
            if (!host.HasExited)
            {
                host.Kill();
            }
            // The service runs from Folder, so it must stop before the folder is deleted.
            host.WaitForExit(10000);
            Directory.Delete(Folder, true);
        }

        // A plain SMTP listener on localhost:25 that keeps the text of each mail.
        static List<string> StartMailListener()
        {
            List<string> mails = new List<string>();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (StreamReader reader = new StreamReader(client.GetStream()))
                    using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        writer.WriteLine("220 localhost");
                        string line, mail = null;
                        // Before DATA each line gets "250 OK"; after it lines build the mail until
                        // a lone "." stores it, e.g. "HELO x" 250, "DATA" 354, "Subject: s" kept,
                        // "." stored and 250.
                        while ((line = reader.ReadLine()) != null && line != "QUIT")
                        {
                            if (mail == null)
                            {
                                mail = line == "DATA" ? "" : null;
                                writer.WriteLine(mail == null ? "250 OK" : "354 go on");
                            }
                            else if (line != ".")
                            {
                                mail += line + "\n";
                            }
                            else
                            {
                                // Locked because tests read the list from their own thread.
                                lock (mails) mails.Add(mail);
                                mail = null;
                                writer.WriteLine("250 OK");
                            }
                        }
                        writer.WriteLine("221 bye");
                    }
                    }
                    catch (IOException) { }
                }
            }) { IsBackground = true }.Start();
            return mails;
        }
    }
}
