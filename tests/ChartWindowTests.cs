/*
 * Drives the chart window end to end: each test opens a GraphForm over a log file, then works its
 * buttons, checkboxes, timers and mouse handlers. It asserts on the chart's series, axes, strip
 * lines and annotations, and on GraphForm members passed by name as strings, such as
 * "_logFilePath", "_userZoomed" and "_infoTimer". Renaming one of those members therefore breaks a
 * test when it runs, not when it compiles. Every call that holds Control or Shift is paired with a
 * reset to Keys.None in a finally block, so a failed assertion cannot leave a modifier set for the
 * raised events that follow.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;
namespace UPG.Tests
{
    /// <summary>The chart window's jobs, each through Form1 and GraphForm as the program joins them.</summary>
    public class ChartWindowTests : UiTest
    {
        /// <summary>The pixel of an axis value, found through the axis's own pixel-to-value mapping.</summary>
        private static int Pixel(Axis axis, double value)
        {
            // Samples the axis at pixels 0 and 1000 and interpolates linearly between them, so it
            // holds only for a linear axis. For example, if pixel 0 maps to 10 and pixel 1000 to
            // 20, the value 12.5 gives (12.5 - 10) / (20 - 10) * 1000 = 250.
            double at0 = axis.PixelPositionToValue(0), at1000 = axis.PixelPositionToValue(1000);
            return (int)Math.Round((value - at0) / (at1000 - at0) * 1000);
        }

        /// <summary>
        /// In these tests clicks is 1 for a click, 2 for a double click and 0 for moves and wheel
        /// turns; delta is the wheel amount, and one notch is 120.
        /// </summary>
        private static MouseEventArgs Mouse(int clicks, int x, int y, int delta)
        {
            return new MouseEventArgs(MouseButtons.Left, clicks, x, y, delta);
        }

        [Fact]
        public void MainButtonOpensChartAndClosingShowsMainAgain()
        {
            // Pressing "Закрыть" must bring the main form back. Pressing the main form's only
            // button must then reopen a chart on the same log.
            string log = Ui.MarkerLog("start__14-12-2026-10-00.txt");
            Form1 main;
            GraphForm g = Ui.Open(log, out main);
            Assert.True(g.Visible);
            Assert.False(main.Visible);
            Assert.Equal(log, Ui.Get<string>(g, "_logFilePath"));
            Ui.Control<Button>(g, "Закрыть").PerformClick();
            Assert.True(main.Visible);
            // With DS18b20.path cleared, the reopened chart can keep the same log path only if
            // that path does not come from this static field.
            DS18b20.path = "";
            main.Controls.OfType<Button>().Single().PerformClick();
            GraphForm again = Application.OpenForms.OfType<GraphForm>().Single();
            Assert.Equal(log, Ui.Get<string>(again, "_logFilePath"));
            again.Close();
            Assert.True(main.Visible);
        }

        [Fact]
        public void ChartPlotsEachLogRowAtStartPlusElapsed()
        {
            // Mixes decimal commas and points, negative values and an elapsed time past one hour,
            // so all of these must parse and be placed at Ui.Start plus the elapsed time.
            string log = Ui.Log("plot__14-12-2026-10-00.txt", new[] { "время;Тверх;Тконтр;Тниз;Усилие;Перемещение", "00:00:10;1,5;2.5;3;4;0,1", "00:01:00;-1;-2;-3;4;0,2", "01:30:00;5;6;7;4;0,3" });
            Form1 main;
            GraphForm g = Ui.Open(log, out main);
            Chart chart = Ui.Chart(g);
            Assert.Equal("График — plot__14-12-2026-10-00.txt", g.Text);
            // The Усилие column is parsed but not plotted, so only four series exist.
            Assert.Equal(new[] { "Тверх", "Тконтр", "Тниз", "Перемещение" }, chart.Series.Select(s => s.Name));
            Assert.All(chart.Series, s => Assert.Equal(3, s.Points.Count));
            // X values are OLE Automation dates counted in days. Comparing to nine decimals
            // absorbs floating error and still resolves far below one second, which is about
            // 1.16e-5 of a day.
            Assert.Equal(Ui.Start.AddSeconds(10).ToOADate(), chart.Series[0].Points[0].XValue, 9);
            // The third row, 01:30:00, is 90 minutes after the start.
            Assert.Equal(Ui.Start.AddMinutes(90).ToOADate(), chart.Series[3].Points[2].XValue, 9);
            // The first Y values, in column order, show that "1,5" and "2.5" both read as numbers.
            Assert.Equal(new[] { 1.5, 2.5, 3, 0.1 }, chart.Series.Select(s => s.Points[0].YValues[0]));
        }

        [Fact]
        public void LiveValuesFollowTheTailAndAppendedLinesComeAtReload()
        {
            string log = Ui.Log("live__14-12-2026-10-00.txt", new[] { Ui.Line(0, 1, 2, 3, 4, 0.5), Ui.Line(1, 1, 2, 3, 4, 0.5) });
            Form1 main;
            GraphForm g = Ui.Open(log, out main);
            // Appends one complete row and the unterminated fragment "00:03:00;9;9;".
            File.AppendAllText(log, Ui.Line(2, -1.25, 0, 7.5, 12.5, 1.25) + "\n" + "00:03:00;9;9;");
            Ui.Tick(g, "_infoTimer");
            // The labels format numbers with the current culture, so the expected text is built
            // with ToString as well: temperature uses "F1", movement and force use "F2".
            Assert.Equal("Тверх:   " + (-1.25).ToString("F1") + " °C", Ui.Get<string>(g, "_tVerhText"));
            Assert.Equal("Перем:  " + 1.25.ToString("F2") + " мм", Ui.Get<string>(g, "_moveText"));
            Assert.Equal("Усил:   " + 12.5.ToString("F2") + " кг", Ui.Get<string>(g, "_weightText"));
            // The elapsed time comes from the last complete row, 00:02:00, not from the half line.
            Assert.Equal("Начало: 14.12.2026 10:00:00   |   Прошло: 00:02:00", Ui.Get<Label>(g, "_infoLabel").Text);
            // An info tick updates only the labels; the chart keeps its two points until the next
            // reload.
            Assert.Equal(2, Ui.Chart(g).Series[0].Points.Count);
            // The reload takes the complete row but not the fragment, giving 3 points. After
            // "9;9;9\n" completes the fragment to six fields, the next reload adds a fourth point.
            Ui.Tick(g, "_updateTimer");
            Assert.Equal(3, Ui.Chart(g).Series[0].Points.Count);
            File.AppendAllText(log, "9;9;9\n");
            Ui.Tick(g, "_updateTimer");
            Assert.Equal(4, Ui.Chart(g).Series[0].Points.Count);
        }

        [Fact]
        public void CtrlClickTogglesPerformanceFigures()
        {
            Form1 main;
            GraphForm g = Ui.Open(Ui.MarkerLog("perf__14-12-2026-10-00.txt"), out main);
            Label info = Ui.Get<Label>(g, "_infoLabel");
            // A plain click leaves the info label without figures. Each click with Control held
            // turns the RAM and CPU figures on or off.
            Ui.Raise(Ui.Chart(g), "OnMouseClick", Mouse(1, 50, 50, 0));
            Assert.DoesNotContain("RAM:", info.Text);
            Ui.Hold(Keys.Control);
            try
            {
                Ui.Raise(Ui.Chart(g), "OnMouseClick", Mouse(1, 50, 50, 0));
                // The figures are appended after the "   |   " separator, which the expected text
                // includes.
                Assert.Contains("   |   RAM: ", info.Text);
                Assert.Contains("   |   CPU: ", info.Text);
                Ui.Raise(Ui.Chart(g), "OnMouseClick", Mouse(1, 50, 50, 0));
                Assert.DoesNotContain("RAM:", info.Text);
            }
            finally { Ui.Hold(Keys.None); }
        }

        [Fact]
        public void DeltaBoxSetsCrystallizationDeltaAndIgnoresBadText()
        {
            Form1 main;
            GraphForm g = Ui.Open(Ui.MarkerLog("delta__14-12-2026-10-00.txt"), out main);
            Ui.Control<CheckBox>(g, "Тконтр = 0").Checked = true;
            TextBox box = Ui.Get<TextBox>(g, "_deltaTextBox");
            // The DodgerBlue strip line is the crystallization marker. Whether it is drawn depends
            // on _crystallizationDelta and on the log's values.
            Func<bool> blueMarker = () => Ui.Chart(g).ChartAreas[0].AxisX.StripLines.Any(s => s.BorderColor == Color.DodgerBlue);
            Assert.True(blueMarker());
            // With a delta of 2,5 this log gets no crystallization marker once the update timer
            // redraws. With 1.5 the marker returns, so the threshold for this log lies between the
            // two.
            box.Text = "2,5";
            Ui.Tick(g, "_updateTimer");
            Assert.False(blueMarker());
            // Empty text, text that is not a number, and "150" must all leave the last accepted
            // delta, 2.5, in place.
            foreach (string bad in new[] { "", "abc", "150" })
            {
                box.Text = bad;
                Assert.Equal(2.5, Ui.Get<double>(g, "_crystallizationDelta"));
            }
            box.Text = "1.5";
            Ui.Tick(g, "_updateTimer");
            Assert.True(blueMarker());
        }

        [Fact]
        public void ZeroBoxDrawsAndRemovesTheMarkers()
        {
            Form1 main;
            GraphForm g = Ui.Open(Ui.MarkerLog("zero__14-12-2026-10-00.txt"), out main);
            Chart chart = Ui.Chart(g);
            Axis x = chart.ChartAreas[0].AxisX;
            // No markers are drawn until "Тконтр = 0" is checked.
            Assert.Empty(x.StripLines);
            Ui.Control<CheckBox>(g, "Тконтр = 0").Checked = true;
            // Checking the box draws three vertical strip lines in the order LimeGreen, Gold,
            // DodgerBlue.
            Assert.Equal(new[] { Color.LimeGreen, Color.Gold, Color.DodgerBlue }, x.StripLines.Select(s => s.BorderColor));
            // Offsets are OLE dates turned back into minutes after Ui.Start, giving 30, 36 and 5.
            // They are rounded to three decimals to absorb floating error.
            Assert.Equal(new[] { 30.0, 36, 5 }, x.StripLines.Select(s => Math.Round((DateTime.FromOADate(s.IntervalOffset) - Ui.Start).TotalMinutes, 3)));
            // The first two annotations give movement values in millimetres; the third is the
            // crystallization label.
            Assert.Equal(new[] { 1.5.ToString("F2") + " мм", 1.8.ToString("F2") + " мм", "Кристаллизация" }, chart.Annotations.Cast<TextAnnotation>().Select(a => a.Text));
            Ui.Control<CheckBox>(g, "Тконтр = 0").Checked = false;
            Assert.Empty(x.StripLines);
            Assert.Empty(chart.Annotations);
            // Unchecking clears the X strip lines and all annotations, but one Y-axis strip line
            // remains, so that line does not depend on the box.
            Assert.Single(chart.ChartAreas[0].AxisY.StripLines);
        }

        [Fact]
        public void ShowAllSpansAllDataWithAutomaticY()
        {
            Form1 main;
            GraphForm g = Ui.Open(Ui.MarkerLog("all__14-12-2026-10-00.txt"), out main);
            ChartArea area = Ui.Chart(g).ChartAreas[0];
            // Before any change this log gives a Y minimum of -4.
            Assert.Equal(-4, area.AxisY.Minimum);
            // A wheel notch zooms first, so checking "Показать всё" has to undo a user zoom.
            Ui.Raise(Ui.Chart(g), "OnMouseWheel", Mouse(0, 500, 100, 120));
            Ui.Control<CheckBox>(g, "Показать всё").Checked = true;
            Assert.False(Ui.Get<bool>(g, "_userZoomed"));
            Assert.Equal(Ui.Start.ToOADate(), area.AxisX.Minimum, 9);
            // Show-all fits X exactly to the first and last rows, 0 and 39 minutes, and fits Y to
            // -2.5 through 3.
            Assert.Equal(Ui.Start.AddMinutes(39).ToOADate(), area.AxisX.Maximum, 9);
            Assert.Equal(-2.5, area.AxisY.Minimum);
            Assert.Equal(3, area.AxisY.Maximum);
        }

        [Fact]
        public void WheelZoomsAndDoubleClickMovesTheView()
        {
            string log = Ui.MarkerLog("zoom.txt");
            // The name has no start stamp and the write time is moved five hours back. The
            // assertions use only X values read from the series, so they hold whatever start the
            // form picks.
            File.SetLastWriteTime(log, DateTime.Now.AddHours(-5));
            Form1 main;
            GraphForm g = Ui.Open(log, out main);
            Chart chart = Ui.Chart(g);
            ChartArea area = chart.ChartAreas[0];
            double first = chart.Series[0].Points[0].XValue, last = chart.Series[0].Points.Last().XValue;
            // One notch with the cursor a quarter of the way into the data must shrink the X span
            // to 70% and keep both ends inside the data; for example, a 40-minute span becomes 28
            // minutes.
            Ui.Raise(chart, "OnMouseWheel", Mouse(0, Pixel(area.AxisX, first + (last - first) / 4), 100, 120));
            Assert.True(Ui.Get<bool>(g, "_userZoomed"));
            Assert.Equal((last - first) * 0.7, area.AxisX.Maximum - area.AxisX.Minimum, 9);
            Assert.InRange(area.AxisX.Minimum, first, last);
            Assert.InRange(area.AxisX.Maximum, first, last);
            double yRange = area.AxisY.Maximum - area.AxisY.Minimum;
            Ui.Hold(Keys.Shift);
            // With Shift held the wheel zooms Y by the same 0.7 factor, with the cursor on the
            // pixel of value 0.
            try { Ui.Raise(chart, "OnMouseWheel", Mouse(0, 500, Pixel(area.AxisY, 0), 120)); }
            finally { Ui.Hold(Keys.None); }
            Assert.Equal(yRange * 0.7, area.AxisY.Maximum - area.AxisY.Minimum, 9);
            // A plain double click keeps the zoomed width but moves the view so that it ends at
            // the last point.
            Ui.Raise(chart, "OnMouseDoubleClick", Mouse(2, 500, 100, 0));
            Assert.Equal(last, area.AxisX.Maximum, 9);
            Assert.Equal((last - first) * 0.7, area.AxisX.Maximum - area.AxisX.Minimum, 9);
            Ui.Hold(Keys.Control);
            // A double click with Control held returns to the full data range and checks "Показать
            // всё".
            try { Ui.Raise(chart, "OnMouseDoubleClick", Mouse(2, 500, 100, 0)); }
            finally { Ui.Hold(Keys.None); }
            Assert.True(Ui.Control<CheckBox>(g, "Показать всё").Checked);
            Assert.Equal(first, area.AxisX.Minimum, 9);
            Assert.Equal(last, area.AxisX.Maximum, 9);
        }

        [Fact]
        public void HoveringAPointShowsItsTimeSeriesAndValue()
        {
            Form1 main;
            GraphForm g = Ui.Open(Ui.MarkerLog("tip__14-12-2026-10-00.txt"), out main);
            Chart chart = Ui.Chart(g);
            ChartArea area = chart.ChartAreas[0];
            Label tip = Ui.Get<Label>(g, "_tooltipLabel");
            // Hovering at the pixels of 5 minutes and -2.5 must hit the Тверх point there and show
            // its clock time and value. At -1 nothing is hit, and the label hides.
            Ui.Raise(chart, "OnMouseMove", Mouse(0, Pixel(area.AxisX, Ui.Start.AddMinutes(5).ToOADate()), Pixel(area.AxisY, -2.5), 0));
            Assert.True(tip.Visible);
            Assert.Equal("10:05:00   Тверх: " + (-2.5).ToString("F2"), tip.Text);
            Ui.Raise(chart, "OnMouseMove", Mouse(0, Pixel(area.AxisX, Ui.Start.AddMinutes(5).ToOADate()), Pixel(area.AxisY, -1), 0));
            Assert.False(tip.Visible);
        }

        [Fact]
        public void OpenLogPicksAnotherLogThroughTheDialog()
        {
            Form1 main;
            GraphForm g = Ui.Open(Ui.MarkerLog("first__14-12-2026-10-00.txt"), out main);
            // The new log's name carries a different stamp, and its first row, written with 1,
            // must land one minute after that stamp. This shows the start is read again from the
            // newly chosen file's name.
            string other = Ui.Log("other__01-02-2026-03-04.txt", new[] { Ui.Line(1, 1, 2, 3, 4, 5), Ui.Line(2, 1, 2, 3, 4, 5) });
            Ui.Answer(() => Ui.Control<Button>(g, "Открыть лог").PerformClick(), other);
            Assert.Equal("График — other__01-02-2026-03-04.txt", g.Text);
            // Opening a log through the button also sets the static DS18b20.path.
            Assert.Equal(other, DS18b20.path);
            Assert.Equal(2, Ui.Chart(g).Series[0].Points.Count);
            Assert.Equal(new DateTime(2026, 2, 1, 3, 5, 0).ToOADate(), Ui.Chart(g).Series[0].Points[0].XValue, 9);
        }

        [Fact]
        public void UsbLineReportsNoDeviceInOrangeRed()
        {
            Form1 main;
            GraphForm g = Ui.Open(Ui.MarkerLog("usb__14-12-2026-10-00.txt"), out main);
            // When no device is found, one info tick must report "нет подключения" in OrangeRed.
            Ui.Tick(g, "_infoTimer");
            Label usb = Ui.Get<Label>(g, "_usbLabel");
            Assert.Equal("USB: нет подключения", usb.Text);
            Assert.Equal(Color.OrangeRed, usb.ForeColor);
        }
    }
}
