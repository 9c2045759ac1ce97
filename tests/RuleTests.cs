/*
 * Checks the rules beneath the chart window by naming private GraphForm methods as strings, such
 * as TryParseLine, ParseStartTimeFromFileName and ReadLogIncremental, and by reading the _cElapsed
 * cache. The rules cover line parsing, start time from the file name, incremental reading across
 * encodings, half-written lines and truncation, Y fit and point thinning on a long log, and zoom
 * behaviour as rows arrive. Forms built directly with an empty path and a null third argument only
 * host these calls and are disposed by their using blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;
namespace UPG.Tests
{
    /// <summary>The rules the chart window's jobs rest on: parsing, incremental reading, start time, Y fit, thinning and zoom following.</summary>
    public class RuleTests : UiTest
    {
        /// <summary>
        /// The line is followed by six empty slots for out values, and the boolean result is stored
        /// in slot 0. The array is then compared as: result, elapsed time, and the five numeric
        /// columns in order.
        /// </summary>
        private static object[] Parse(GraphForm g, string line)
        {
            object[] args = { line, null, null, null, null, null, null };
            args[0] = Ui.Call(g, "TryParseLine", args);
            return args;
        }

        [Fact]
        public void TryParseLineSkipsMarkedLinesAndRejectsBadFields()
        {
            using (GraphForm g = new GraphForm("", DateTime.Now, null))
            {
                // Rejected lines: the header; a last field followed by " Конец"; a first field of
                // "Продолжительность" or "___"; five fields; a two-part time; a non-numeric
                // Тконтр; and an empty last field.
                foreach (string skipped in new[] { "время;Тверх;Тконтр;Тниз;Усилие;Перемещение", "00:01:00;1;2;3;4;5 Конец", "Продолжительность;1;2;3;4;5", "___;1;2;3;4;5", "00:01:00;1;2;3;4", "00:01;1;2;3;4;5", "00:01:00;1;x;3;4;5", "00:01:00;1;2;3;4;" })
                    Assert.False((bool)Parse(g, skipped)[0], skipped);
                // Hours past 24 roll into days, so 25:07:30 becomes one day and 1:07:30. A leading
                // space and a trailing \r are accepted, and an empty Усилие reads as 0.
                Assert.Equal(new object[] { true, new TimeSpan(1, 1, 7, 30), 1.5, -2.25, 3.0, 0.0, 0.75 }, Parse(g, "25:07:30; 1,5;-2.25;3;;0,75\r"));
                // Minutes past 59 carry over, so 00:75:00 becomes 1:15:00. An unparsable Усилие,
                // "bad", becomes 0 instead of rejecting the row.
                Assert.Equal(new object[] { true, new TimeSpan(1, 15, 0), 1.0, 2.0, 3.0, 0.0, 5.0 }, Parse(g, "00:75:00;1;2;3;bad;5"));
            }
        }

        [Fact]
        public void ParseStartTimeFromFileNameReadsDayMonthYearHourMinute()
        {
            using (GraphForm g = new GraphForm("", DateTime.Now, null))
            {
                // The stamp after the double underscore is read as day-month-year-hour-minute, and
                // trailing text is ignored.
                Assert.Equal(new DateTime(2026, 2, 1, 3, 4, 0), Ui.Call(g, "ParseStartTimeFromFileName", "/logs/test__01-02-2026-03-04-extra.txt"));
                // No stamp, a stamp without a time, day 32, or an empty path all give
                // DateTime.MinValue.
                foreach (string name in new[] { "/logs/test.txt", "/logs/test__01-02-2026.txt", "/logs/test__32-02-2026-03-04.txt", "" })
                    Assert.Equal(DateTime.MinValue, Ui.Call(g, "ParseStartTimeFromFileName", name));
            }
        }

        [Fact]
        public void ReadLogIncrementalHandlesBomsHalfLinesAndTruncation()
        {
            string rows = "00:00:05;1;2;3;4;5\n00:00:10;1;2;3;4;5\n";
            // The same rows written with a UTF-8 byte order mark and as UTF-16 must both parse, so
            // the reader cannot assume a single encoding.
            foreach (Encoding encoding in new Encoding[] { new UTF8Encoding(true), Encoding.Unicode })
            {
                string path = Path.Combine(Ui.Dir, encoding.WebName + ".txt");
                Directory.CreateDirectory(Ui.Dir);
                File.WriteAllText(path, rows, encoding);
                using (GraphForm g = new GraphForm(path, DateTime.Now, null))
                    Assert.Equal(new[] { TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10) }, Ui.Get<List<TimeSpan>>(g, "_cElapsed"));
            }
            string log = Ui.Log("half.txt", new[] { "00:00:05;1;2;3;4;5" });
            // The unterminated "00:00:1" must stay out of the cache until its line is finished.
            File.AppendAllText(log, "00:00:1");
            using (GraphForm g = new GraphForm(log, DateTime.Now, null))
            {
                List<TimeSpan> cache = Ui.Get<List<TimeSpan>>(g, "_cElapsed");
                Assert.Single(cache);
                File.AppendAllText(log, "0;1;2;3;4;5\n00:00:15;1;2;3;4;5");
                // The finished 00:00:10 row enters, and the call returns true; the 00:00:15 row
                // after it still has no newline.
                Assert.True((bool)Ui.Call(g, "ReadLogIncremental"));
                Assert.Equal(2, cache.Count);
                // With the file unchanged, the first call returns false and the next one takes the
                // unterminated 00:00:15 row.
                Assert.False((bool)Ui.Call(g, "ReadLogIncremental"));
                Assert.True((bool)Ui.Call(g, "ReadLogIncremental"));
                Assert.Equal(TimeSpan.FromSeconds(15), cache.Last());
                // Rewriting the file shorter must reset the cache, leaving only the new 20-second
                // row.
                File.WriteAllText(log, "00:00:20;1;2;3;4;5\n");
                Assert.True((bool)Ui.Call(g, "ReadLogIncremental"));
                Assert.Equal(new[] { TimeSpan.FromSeconds(20) }, cache);
            }
        }

        [Fact]
        public void ChartFitsYAndThinsLongLogs()
        {
            // 6000 rows, ten seconds apart, with one Тверх dip to -6.3 at row 3000 and one Тниз
            // peak of 22.4 at row 100.
            IEnumerable<string> lines = Enumerable.Range(0, 6000).Select(i => Ui.Line(i / 6.0, i == 3000 ? -6.3 : 1, 2, i == 100 ? 22.4 : 3, 4, 0.5));
            Form1 main;
            GraphForm g = Ui.Open(Ui.Log("long__14-12-2026-10-00.txt", lines), out main);
            Chart chart = Ui.Chart(g);
            // The Y axis must open beyond the extremes, to -8 and 24.
            Assert.Equal(-8, chart.ChartAreas[0].AxisY.Minimum);
            Assert.Equal(24, chart.ChartAreas[0].AxisY.Maximum);
            // Thinning must cut 6000 rows to 2500 through 5001 points while keeping the last row,
            // at 5999 * 10 = 59990 seconds, and the -6.3 extreme.
            Assert.InRange(chart.Series[0].Points.Count, 2500, 5001);
            Assert.Equal(Ui.Start.AddSeconds(5999 * 10).ToOADate(), chart.Series[0].Points.Last().XValue, 9);
            Assert.Contains(chart.Series[0].Points, p => p.YValues[0] == -6.3);
        }

        [Fact]
        public void ZoomIsKeptAcrossReloadsAndFollowsNewDataFromTheEnd()
        {
            string log = Ui.MarkerLog("follow__14-12-2026-10-00.txt");
            Form1 main;
            GraphForm g = Ui.Open(log, out main);
            Chart chart = Ui.Chart(g);
            Axis x = chart.ChartAreas[0].AxisX;
            // A wheel notch at pixel x 0 zooms. Five new rows then arrive, and the reload must
            // leave the zoomed range untouched.
            Ui.Raise(chart, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 100, 120));
            double min = x.Minimum, max = x.Maximum;
            File.AppendAllLines(log, Enumerable.Range(40, 5).Select(i => Ui.Line(i, 1, 1, 1, 1, 1)));
            Ui.Tick(g, "_updateTimer");
            Assert.Equal(new[] { min, max }, new[] { x.Minimum, x.Maximum });
            // A double click moves the view to end at the last row, 44 minutes. From then on the
            // view follows new data, ending at 54 minutes with the same width.
            Ui.Raise(chart, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 0, 100, 0));
            Assert.Equal(Ui.Start.AddMinutes(44).ToOADate(), x.Maximum, 9);
            File.AppendAllLines(log, Enumerable.Range(45, 10).Select(i => Ui.Line(i, 1, 1, 1, 1, 1)));
            Ui.Tick(g, "_updateTimer");
            Assert.Equal(Ui.Start.AddMinutes(54).ToOADate(), x.Maximum, 9);
            Assert.Equal(max - min, x.Maximum - x.Minimum, 9);
        }
    }
}
