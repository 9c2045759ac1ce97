using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
namespace UPG.Tests
{
    /// <summary>
    /// Drives the program as a user would: writes logs, opens the chart from the main window, answers
    /// the file dialogs and message boxes, holds modifier keys, and reads private state.
    /// </summary>
    internal static class Ui
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>The start time that the test logs named "…__14-12-2026-10-00.txt" carry.</summary>
        public static readonly DateTime Start = new DateTime(2026, 12, 14, 10, 0, 0);
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "upg-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Writes a log of the given lines, each ended by a newline, and returns its path.</summary>
        public static string Log(string name, IEnumerable<string> lines)
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, string.Concat(lines.Select(l => l + "\n")), new UTF8Encoding(false));
            return path;
        }

        /// <summary>A log line for the given elapsed minutes and values.</summary>
        public static string Line(double minutes, double t, double tk, double tn, double load, double move)
        {
            TimeSpan e = TimeSpan.FromMinutes(minutes);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:D2}:{1:D2}:{2:D2};{3};{4};{5};{6};{7}", (int)e.TotalHours, e.Minutes, e.Seconds, t, tk, tn, load, move);
        }

        /// <summary>
        /// Minute rows 0..39 and a second reading at 00:00:30: Тверх falls to its minimum at minute
        /// 5 and rises 1.0 by minute 6 and 2.0 from minute 7; the load turns negative at minute 3,
        /// bottoms at minute 5 and recovers 0.6 at minute 6; Тконтр is exactly 0 in minutes 10..35
        /// and -0.2 from 36; the displacement is 0.05 per minute.
        /// </summary>
        public static string MarkerLog(string name)
        {
            double[] top = { 2, 1, 0, -1, -2, -2.5, -1.5 };
            double[] load = { 10, 10, 10, -0.2, -1.0, -1.3, -0.7 };
            List<string> lines = new List<string> { "время;Тверх;Тконтр;Тниз;Усилие;Перемещение" };
            for (int i = 0; i < 40; i++)
            {
                double tk = i < 10 ? 1 : i < 36 ? 0 : -0.2;
                lines.Add(Line(i, i < 7 ? top[i] : -0.5, tk, 3, i < 7 ? load[i] : 5, 0.05 * i));
                if (i == 0) lines.Add(Line(0.5, 2, 1, 3, 10, 0));
            }
            return Log(name, lines);
        }

        /// <summary>Sets DS18b20.path, clicks the main window's button and returns the chart window.</summary>
        public static GraphForm Open(string logPath, out Form1 main)
        {
            DS18b20.path = logPath;
            main = new Form1();
            main.Show();
            Application.DoEvents();
            main.Controls.OfType<Button>().Single().PerformClick();
            Application.DoEvents();
            return Application.OpenForms.OfType<GraphForm>().Last();
        }

        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, Any).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            return o.GetType().GetMethod(method, Any).Invoke(o, args);
        }

        public static Chart Chart(GraphForm g)
        {
            return Get<Chart>(g, "_chart");
        }

        /// <summary>Raises a control's protected event method, as the user's input would.</summary>
        public static void Raise(object target, string method, EventArgs e)
        {
            MethodInfo m = null;
            for (Type t = target.GetType(); m == null; t = t.BaseType) m = t.GetMethod(method, Any | BindingFlags.DeclaredOnly);
            m.Invoke(target, new object[] { e });
        }

        /// <summary>Fires one tick of a chart window timer, such as the 20 s reload.</summary>
        public static void Tick(GraphForm g, string timer)
        {
            Raise(Get<Timer>(g, timer), "OnTick", EventArgs.Empty);
        }

        public static T Control<T>(GraphForm g, string text) where T : Control
        {
            return g.Controls[0].Controls.OfType<T>().Single(c => c.Text == text);
        }

        /// <summary>Holds the given modifier keys down for Control.ModifierKeys, or releases them with Keys.None.</summary>
        public static void Hold(Keys keys)
        {
            Type x11 = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            object keyboard = x11.GetField("Keyboard", Any).GetValue(null);
            byte[] state = (byte[])keyboard.GetType().GetField("key_state_table", Any).GetValue(keyboard);
            state[0x10] = (byte)((keys & Keys.Shift) != 0 ? 0x80 : 0);
            state[0x11] = (byte)((keys & Keys.Control) != 0 ? 0x80 : 0);
        }

        /// <summary>
        /// Runs the action that opens a file dialog and then perhaps a message box: the dialog gets
        /// the given path and is confirmed, each message box is confirmed with OK; returns the messages' texts.
        /// </summary>
        public static List<string> Answer(Action action, string path)
        {
            List<string> messages = new List<string>();
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += (s, e) =>
            {
                // Only the topmost form is answered, so a dialog under a message box is not confirmed twice.
                Form form = Application.OpenForms.Cast<Form>().Last();
                if (form.GetType().Name == "DialogForm")
                {
                    form.Controls.OfType<ComboBox>().Last(c => c.GetType() == typeof(ComboBox)).Text = path;
                    form.BeginInvoke((Action)form.Controls.OfType<Button>().ElementAt(1).PerformClick);
                }
                else if (form.GetType().Name == "MessageBoxForm")
                {
                    messages.Add(Get<string>(form, "msgbox_text"));
                    form.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            return messages;
        }
    }
}
