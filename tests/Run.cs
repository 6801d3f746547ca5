/*
 * Run gives each test its own temporary Root, holding the dock, the staging folder, HOME and the
 * working directory. It starts DataCapture.exe under Mono and merges stderr and stdout into one
 * buffer, filled from two threads. WaitFor and WaitForLog poll that buffer or the program's log
 * until a text appears often enough. Protocols condenses the written XML into comparable strings,
 * and Dispose kills the process and deletes Root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace DataCapture.Tests
{
    /// <summary>
    /// Runs the built DataCapture.exe as a user does, under Mono, with HOME, the dock and the
    /// working directory in a fresh temporary folder; ended on Dispose.
    /// </summary>
    class Run : IDisposable
    {
        /// <summary>
        /// Tests count how often this prompt appears to know how many pens the program has handled.
        /// </summary>
        public const string Prompt = "Connect new pen or press ENTER key to exit.";
        // Two protocols, and HandSpy strokes of which the first two match their times.
        public const string Data = "#1000\n0:10:20\n##0:1:2\n--\n#2000\n0:15\n##1:3:4\n";
        public const string Strokes = "1100 10,11 12,13 14,15\n2050 20,21 22,23\n5000 1,1\n";
        /// <summary>
        /// Worked from Data and Strokes: the stroke at 1100 with offsets 0, 10 and 20 gives 1100,
        /// 1110 and 1120. The stroke at 2050 with offsets 0 and 15 gives 2050 and 2065.
        /// </summary>
        public static readonly string[] Protocols2 =
        {
            "1_1.xml: Page 1 [1-2 1100@10,11 1110@12,13 1120@14,15]",
            "2_2.xml: Page 2 [3-4 2050@20,21 2065@22,23]"
        };
        /// <summary>
        /// A random folder per Run keeps tests from sharing a dock, a log or Recolha.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Written by the stderr event and the stdout thread, so every access locks on it.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        public Run()
        {
            // Creates Root as well, so the program finds an existing, empty dock; Recolha is left
            // for the program to create.
            Directory.CreateDirectory(Dock);
        }

        public string Dock => Path.Combine(Root, "dock");
        public string Recolha => Path.Combine(Root, "Desktop", "Recolha");

        /// <summary>Writes a pen's files (path, content, path, content ...) and puts it in the dock at once.</summary>
        public string DockPen(string id, params string[] files)
        {
            // The pen is written here first and then moved into the dock in one step, so the
            // stub's 500 ms scan never attaches a half-written pen. After the move the staging
            // folder is gone, so the next call starts empty.
            string staging = Path.Combine(Root, "staging");
            for (int i = 0; i < files.Length; i += 2)
            {
                string path = Path.Combine(staging, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Files come in path and content pairs; an odd count makes files[i + 1] throw.
                File.WriteAllText(path, files[i + 1]);
            }
            string pen = Path.Combine(Dock, id);
            Directory.Move(staging, pen);
            return pen;
        }

        /// <summary>A pen with HWS data, a HandSpy notebook page and a page of another notebook.</summary>
        public string DockPen(string id, string data, string handSpyStrokes)
        {
            // HWS/p/a/i/data.txt has the four levels (pen, app, instance, file) that the penlet
            // data reader groups by. The Notes page shares time 1100 with the first protocol.
            return DockPen(id, "HWS/p/a/i/data.txt", data, "h/title.txt", "HandSpy", "h/1_0.txt", handSpyStrokes,
                "n/title.txt", "Notes", "n/1_0.txt", "1100 30,31 32,33 34,35");
        }

        public void Start()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataCapture.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Root
            };
            // Lets Mono resolve Windows-style paths, with backslashes or other letter case.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The program's Desktop folder, and so Recolha, resolves under Root.
            info.EnvironmentVariables["HOME"] = Root;
            info.EnvironmentVariables["SMARTPEN_DOCK"] = Dock;
            process = Process.Start(info);
            // At end of stream e.Data is null, which appends an empty line.
            process.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            // Stdout is read a character at a time, so a prompt with no trailing newline shows up
            // at once.
            new Thread(() =>
            {
                int c;
                while ((c = process.StandardOutput.Read()) >= 0)
                    lock (output) output.Append((char)c);
            }) { IsBackground = true }.Start();
        }

        /// <summary>Waits until the output holds the text that many times; returns the output.</summary>
        public string WaitFor(string text, int times = 1)
        {
            return Until(() => { lock (output) return output.ToString(); }, text, times);
        }

        public void WaitForLog(string text)
        {
            // The log must already exist, since File.ReadAllText throws otherwise and that
            // exception ends the wait.
            Until(() => File.ReadAllText(Path.Combine(Root, "DataCapture.log")), text, 1);
        }

        private static string Until(Func<string> read, string text, int times)
        {
            // Polls every 100 ms. The deadline is checked only after a read, so one read always
            // happens past 60 seconds before the throw.
            for (DateTime end = DateTime.Now.AddSeconds(60); ; Thread.Sleep(100))
            {
                string s = read();
                // Counts non-overlapping occurrences by the length the text removes: "ab ab"
                // without "ab" goes from 5 to 1 character, and 4 / 2 gives 2. The text must not be
                // empty, as the count divides by its length.
                if ((s.Length - s.Replace(text, "").Length) / text.Length >= times)
                    return s;
                if (DateTime.Now > end)
                    throw new TimeoutException("No \"" + text + "\" in: " + s);
            }
        }

        /// <summary>Each XML file in Recolha as "name: Page p [start-end time@x,y ...] ...".</summary>
        public string[] Protocols()
        {
            // Each file must hold exactly one layout element, or Single throws. Every strokes
            // element becomes "[start-end" followed by its strokes as Time@X,Y, which yields the
            // strings of Protocols2.
            return Directory.GetFiles(Recolha, "*.xml", SearchOption.AllDirectories).OrderBy(f => f).Select(f =>
            {
                XDocument doc = XDocument.Load(f);
                return Path.GetFileName(f) + ": Page " + doc.Descendants("layout").Single().Attribute("Page").Value +
                    string.Concat(doc.Descendants("strokes").Select(s => " [" + s.Attribute("start").Value + "-" + s.Attribute("end").Value +
                        string.Concat(s.Elements("stroke").Select(p => " " + p.Attribute("Time").Value + "@" + p.Attribute("X").Value + "," + p.Attribute("Y").Value)) + "]"));
            }).ToArray();
        }

        public void Dispose()
        {
            // Kills the program only if it was started and is still running. Deleting Root then
            // removes the dock, the log and Recolha together.
            if (process != null && !process.HasExited)
                process.Kill();
            Directory.Delete(Root, true);
        }
    }
}
