/*
 * These tests drive the built DataCapture program end to end through Run. Each test docks pen
 * folders in a temporary dock, starts the program, and waits for its output. It then checks the
 * XML protocol files in Recolha, what is left in the pen folders, and registrations.txt. Only
 * HelperTests calls two of the program's static helpers directly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace DataCapture.Tests
{
    public class PullTests
    {
        [Fact]
        public void StartsWithAnEmptyDock()
        {
            using (Run run = new Run())
            {
                run.Start();
                // The Run constructor leaves the dock empty, so this message must appear, and the
                // program must still create Recolha under the temporary HOME.
                run.WaitFor("Please connect your pen to the dock.");
                Assert.True(Directory.Exists(run.Recolha));
            }
        }

        [Fact]
        public void WritesAFilePerProtocolWithItsMatchedStrokes()
        {
            using (Run run = new Run())
            {
                run.DockPen("PEN-1", Run.Data, Run.Strokes);
                run.Start();
                run.WaitFor(Run.Prompt);
                // Only the notebook titled HandSpy is read, since the Notes page, also at 1100,
                // adds nothing. The stroke at 5000 matches neither protocol time and yields no
                // point.
                Assert.Equal(Run.Protocols2, run.Protocols());
                // The pulled penlet zip is kept in Recolha, named after the pen id.
                Assert.True(File.Exists(Path.Combine(run.Recolha, "PEN-1_penletData")));
            }
        }

        [Fact]
        public void LeavesOutAStrokeThatMatchesNoTimeAndKeepsTheNext()
        {
            using (Run run = new Run())
            {
                // 5199 holds 3 points, but the one time in its window, 5000, has 2 offsets.
                run.DockPen("PEN-1", "#5000\n1:2\n##0:1:2\n", "5199 1,1 2,2 3,3\n5150 4,4 5,5\n");
                run.Start();
                run.WaitFor(Run.Prompt);
                // The 3-point stroke at 5199 is skipped, and 5150 gets the two offsets: 5150+1 and
                // 5150+2 give 5151 and 5152.
                Assert.Equal(new[] { "1_1.xml: Page 1 [1-2 5151@4,4 5152@5,5]" }, run.Protocols());
            }
        }

        [Fact]
        public void WritesEachProtocolOnceAcrossInstanceItems()
        {
            using (Run run = new Run())
            {
                // Run.Data is split over two instance items, i1 and i2, so the output must equal
                // Protocols2 with no protocol written twice.
                run.DockPen("PEN-1", "HWS/p/a/i1/data.txt", "#1000\n0:10:20\n##0:1:2\n", "HWS/p/a/i2/data.txt", "#2000\n0:15\n##1:3:4\n",
                    "h/title.txt", "HandSpy", "h/1_0.txt", Run.Strokes);
                run.Start();
                run.WaitFor(Run.Prompt);
                Assert.Equal(Run.Protocols2, run.Protocols());
            }
        }

        [Fact]
        public void PullsNewDataAfterARedock()
        {
            using (Run run = new Run())
            {
                string pen = run.DockPen("PEN-1", Run.Data, Run.Strokes);
                run.Start();
                run.WaitFor(Run.Prompt);
                string away = Path.Combine(run.Root, "away");
                Directory.Move(pen, away);
                // The stub polls the dock every 500 ms, so the test waits for the logged detach
                // before changing the files; otherwise the edit could be seen as the same docking.
                run.WaitForLog("detach PEN-1");
                File.WriteAllText(Path.Combine(away, "HWS/p/a/i/data.txt"), "#3000\n0\n##2:5:6\n");
                // The first pull deleted this HandSpy page, so this write creates it anew.
                File.WriteAllText(Path.Combine(away, "h/1_0.txt"), "3000 7,7\n");
                Directory.Move(away, pen);
                // The second prompt marks the second pull. The earlier XML files stay, and offset
                // 0 on the stroke at 3000 gives 3000@7,7.
                run.WaitFor(Run.Prompt, 2);
                Assert.Equal(Run.Protocols2.Concat(new[] { "3_3.xml: Page 3 [5-6 3000@7,7]" }), run.Protocols());
            }
        }

        [Fact]
        public void ReportsAPenWithNoPenletDataAndKeepsItsStrokes()
        {
            using (Run run = new Run())
            {
                string pen = run.DockPen("PEN-1", "h/title.txt", "HandSpy", "h/1_0.txt", Run.Strokes);
                run.Start();
                // Without an HWS folder, packing the penlet data fails. By the time the DataGet
                // frame shows in the output, an exception must have been printed, no XML written
                // and the strokes left on the pen.
                Assert.Contains("Exception: ", run.WaitFor("Smartpen.DataGet"));
                Assert.Empty(Directory.GetFiles(run.Recolha, "*.xml", SearchOption.AllDirectories));
                Assert.True(File.Exists(Path.Combine(pen, "h", "1_0.txt")));
            }
        }
    }

    public class ClearTests
    {
        [Fact]
        public void ClearsTheHandSpyStrokesAndRegistersAfterAPull()
        {
            using (Run run = new Run())
            {
                string pen = run.DockPen("PEN-1", Run.Data, Run.Strokes);
                run.Start();
                run.WaitFor(Run.Prompt);
                // After a pull only the HandSpy page is deleted; the Notes page stays.
                Assert.False(File.Exists(Path.Combine(pen, "h", "1_0.txt")));
                Assert.True(File.Exists(Path.Combine(pen, "n", "1_0.txt")));
                string registrations = File.ReadAllText(Path.Combine(run.Dock, "registrations.txt"));
                // The program must register itself as an app and HWS as a package.
                Assert.Contains("DataCapture.exe DataCapture 1.0 PAUTO_DESKTOP", registrations);
                Assert.Contains("package HWS", registrations);
            }
        }

        [Fact]
        public void KeepsTheStrokesOfASecondPenThatWasNotPulled()
        {
            using (Run run = new Run())
            {
                run.DockPen("PEN-1", Run.Data, Run.Strokes);
                string second = run.DockPen("PEN-2", Run.Data, Run.Strokes);
                run.Start();
                // Two prompts mean both docked pens were handled; PEN-2's HandSpy page must still
                // be there.
                run.WaitFor(Run.Prompt, 2);
                Assert.True(File.Exists(Path.Combine(second, "h", "1_0.txt")));
            }
        }

        // A time line that is no number in the penlet data, and a HandSpy page that can't be read.
        [Theory]
        [InlineData(Run.Data + "--\n#later\n", Run.Strokes)]
        [InlineData(Run.Data, Run.Strokes + "6000 x,1\n")]
        public void KeepsTheStrokesWhenThePullFails(string data, string strokes)
        {
            using (Run run = new Run())
            {
                string pen = run.DockPen("PEN-1", data, strokes);
                run.Start();
                // Either failure must be reported before the prompt and must leave the pen's
                // HandSpy page in place, so no strokes are lost.
                Assert.Contains("Exception: ", run.WaitFor(Run.Prompt));
                Assert.True(File.Exists(Path.Combine(pen, "h", "1_0.txt")));
            }
        }
    }

    public class HelperTests
    {
        [Fact]
        public void CompressFileWritesAGzipAndLeavesAGzipAlone()
        {
            using (Run run = new Run())
            {
                string text = Path.Combine(run.Root, "data.txt");
                File.WriteAllText(text, "protocol data");
                DataCapture.CompressFile(new FileInfo(text));
                string gz = Path.Combine(run.Root, "data.gz");
                using (StreamReader reader = new StreamReader(new GZipStream(File.OpenRead(gz), CompressionMode.Decompress)))
                    Assert.Equal("protocol data", reader.ReadToEnd());
                DataCapture.CompressFile(new FileInfo(gz));
                // A second call on the .gz file must add no file, so only the original and its
                // gzip remain.
                Assert.Equal(new[] { "data.gz", "data.txt" }, Directory.GetFiles(run.Root).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void FromEpochToHoursAddsSecondsToTheUnixEpoch()
        {
            // 90000 seconds are 25 hours, so the result is 1 January 1970 plus one day and one
            // hour, in UTC.
            Assert.Equal(new DateTime(1970, 1, 2, 1, 0, 0, DateTimeKind.Utc), DataCapture.FromEpochToHours(90000));
        }
    }
}
