/*
 * Shows a live chart of an experiment log and exports it to Excel and PDF. Each log line holds
 * elapsed time, three temperatures, a load and a displacement, separated by semicolons. A
 * 20-second timer calls UpdateData, which pulls newly appended whole lines through
 * ReadLogIncremental into six parallel cache lists, thins them to roughly MaxPoints points,
 * redraws four series and rebuilds the crystallization and zero-hold markers. A 1-second timer
 * calls UpdateInfoLite, which rereads only the file's tail to refresh the readings that PostPaint
 * draws over the chart. Wheel zoom sets _userZoomed and the view fields, which UpdateData keeps
 * across redraws, and _isUpdating keeps the two update paths from overlapping.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Text;
using ClosedXML.Excel;
using System.Drawing.Imaging;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using UPG;
using Microsoft.Win32;
namespace UPG
{
    /// <summary>
    /// The form owns the chart, its overlay labels and the incremental parse cache. Every read
    /// opens the log with FileShare.ReadWrite, so the program writing the log can keep appending
    /// while the chart reads it.
    /// </summary>
    public class GraphForm : Form
    {
        /// <summary>
        /// Static, so it is shared by every GraphForm in the process. A log picked in one window is
        /// reused by the next window whose constructor receives a path that does not exist.
        /// </summary>
        private static string _sessionLogPath = "";
        
        private Button _btnSaveExcel;
        private TextBox _pdfCommentBox;
        private CheckBox _zeroCrossCheckBox;
        private string _logFilePath;
        private DateTime _experimentStart;
        private Form1 _mainForm;
        private Timer _updateTimer;
        private TextBox _deltaTextBox;
        private Chart _chart;
        private ComboBox _timeWindowCombo;
        private CheckBox _showAllCheckBox;
        private Button _openLogButton;
        private Button _closeButton;
        private Label _infoLabel;
        private Label _usbLabel;
        private Label _tVerhLabel;
        private Label _tKontrLabel;
        private Label _tNizLabel;
        private Label _moveLabel;
        private Label _weightLabel;
        private Label _tooltipLabel;
        /// <summary>
        /// Above this many cached rows, UpdateData thins the rows before plotting. The plotted
        /// count can reach MaxPoints + 1 because the final row is always appended after the
        /// buckets.
        /// </summary>
        private const int MaxPoints = 5000;
        private Timer _infoTimer;
        private Timer _zoomTimer;
        private TimeSpan _prevCpuTime = TimeSpan.Zero;
        private DateTime _prevCpuCheck = DateTime.MinValue;
        private Process _selfProc;
        private Font _annFont;
        /// <summary>
        /// Re-entrancy flag. UpdateData sets it for its whole run and clears it in a finally block,
        /// and UpdateInfoLite returns at once while it is set, so the tail reader never overwrites
        /// overlay strings in the middle of a redraw.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// These five strings are the texts PostPaint draws at the right of the plot. Both
        /// UpdateData, which uses the last plotted row, and UpdateInfoLite, which uses the last
        /// parsable tail line, write them.
        /// </summary>
        private string _tVerhText = "Тверх:   --";
        private string _tKontrText = "Тконтр: --";
        private string _tNizText = "Тниз:   --";
        private string _moveText = "Перем:  --";
        private string _weightText = "Усил:   --";
        /// <summary>
        /// Rise above a running minimum that ends a crystallization search. The chart applies it to
        /// the upper temperature and the Excel export applies it to the load. It is set from the Δ
        /// box, which only accepts values between 0 and 100 exclusive.
        /// </summary>
        private double _crystallizationDelta = 0.5;
        /// <summary>
        /// Default window width in minutes. The double-click handler falls back to it when the axis
        /// has no usable range, and UpdateTimeWindow uses half of it on each side to widen a span
        /// shorter than one second.
        /// </summary>
        private int _timeWindowMinutes = 1440;
        /// <summary>
        /// Set by wheel zoom in either direction. The show-all checkbox handler and opening a new
        /// log clear it, and UpdateData keeps the saved axes only while it is set and show-all is
        /// off.
        /// </summary>
        private bool _userZoomed = false;
        private bool _showPerfInfo = false;
        private string _perfText = "";
        /// <summary>
        /// Signature of the last overlay state drawn. UpdateInfoLite compares against it so the
        /// chart is invalidated only when a reading or the info label width actually changes.
        /// </summary>
        private string _overlaySig = "";
        /// <summary>
        /// The six cache lists are parallel, so index i of each list belongs to the same log line.
        /// Only ReadLogIncremental fills them, and it resets them with Clear rather than new
        /// instances, so the references UpdateData takes before reading stay valid.
        /// </summary>
        private readonly List<TimeSpan> _cElapsed = new List<TimeSpan>();
        private readonly List<double> _cTVerh = new List<double>();
        private readonly List<double> _cTKontr = new List<double>();
        private readonly List<double> _cTNiz = new List<double>();
        private readonly List<double> _cLoad = new List<double>();
        private readonly List<double> _cMove = new List<double>();
        /// <summary>
        /// Path whose contents the cache currently holds. A mismatch with _logFilePath makes
        /// ReadLogIncremental start over from the beginning of the file.
        /// </summary>
        private string _cPath = "";
        /// <summary>
        /// Byte offset just past the last consumed newline, which is where the next incremental
        /// read starts. After the encoding is detected it begins at the BOM length rather than 0.
        /// </summary>
        private long _cPos = 0;
        /// <summary>
        /// File length recorded when the newest bytes held no newline, or -1. If the next call sees
        /// the same length, the file is taken as finished and the trailing partial line is
        /// consumed.
        /// </summary>
        private long _cSeenLen = -1;
        /// <summary>
        /// Length of the byte-order mark found at the start of the file: 3 for UTF-8, 2 for UTF-16,
        /// 0 for none.
        /// </summary>
        private int _cBom = 0;
        /// <summary>
        /// Encoding chosen from the BOM on the first read of a file, and null when the next read
        /// must detect it again.
        /// </summary>
        private System.Text.Encoding _cEnc = null;
        /// <summary>
        /// Forces the next UpdateData call to redraw even if no new lines arrived. The delta box,
        /// the zero-cross checkbox, the zoom timer and opening a log all set it.
        /// </summary>
        private bool _forceRender = true;
        /// <summary>
        /// OLE Automation date values, counted in days, of the window last chosen by the wheel or a
        /// double-click. NaN means no such window. UpdateData prefers these over the axis values,
        /// and UpdateTimeWindow resets them.
        /// </summary>
        private double _viewMinOA = double.NaN;
        private double _viewMaxOA = double.NaN;
        /// <summary>
        /// OLE Automation dates of the first and last cached rows, taken from all rows rather than
        /// only the plotted ones. They bound wheel zoom and give the right edge for double-click
        /// and the follow mode.
        /// </summary>
        private double _firstDataX = 0;
        private double _lastDataX = 0;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr hProcess, IntPtr dwMin, IntPtr dwMax);

        /// <summary>
        /// Resolves the log path, builds the UI and chart, then starts three timers: a 20-second
        /// data refresh, a 1-second overlay refresh and a 250 ms one-shot zoom redraw. The first
        /// UpdateData call comes last, once every control exists.
        /// </summary>
        public GraphForm(string logFilePath, DateTime experimentStart, Form1 mainForm)
        {
            // An existing path becomes the session path. A missing or empty path falls back to the
            // path stored by an earlier window. For example, a second window opened with an empty
            // string reopens the log the previous window had loaded.
            if (!string.IsNullOrEmpty(logFilePath) && File.Exists(logFilePath))
                _sessionLogPath = logFilePath;
            
            _logFilePath = !string.IsNullOrEmpty(_sessionLogPath) ? _sessionLogPath : logFilePath;
            _experimentStart = experimentStart;
            _mainForm = mainForm;
            // A timestamp in the file name overrides the experimentStart argument, because every
            // plotted X value is this start plus a row's elapsed time.
            DateTime nameStart = ParseStartTimeFromFileName(_logFilePath);
            if (nameStart != DateTime.MinValue)
                _experimentStart = nameStart;
            // SetupUI creates _chart, which SetupChart configures, so the two calls must stay in
            // this order.
            SetupUI();
            SetupChart();
            _selfProc = System.Diagnostics.Process.GetCurrentProcess();
            _annFont = new Font("Segoe UI", 11, FontStyle.Bold);
            // When the form is disposed, it stops and releases the three timers, the shared
            // annotation font and the process handle used for the CPU and RAM readout.
            this.Disposed += (s, e) =>
            {
                if (_infoTimer != null) { _infoTimer.Stop(); _infoTimer.Dispose(); }
                if (_zoomTimer != null) { _zoomTimer.Stop(); _zoomTimer.Dispose(); }
                if (_updateTimer != null) { _updateTimer.Stop(); _updateTimer.Dispose(); }
                if (_annFont != null) _annFont.Dispose();
                if (_selfProc != null) { _selfProc.Dispose(); _selfProc = null; }
            };
            // Full rereads of the log run only every 20 seconds. In between, the overlay numbers
            // come from the cheaper 1-second tail read.
            _updateTimer = new Timer();
            _updateTimer.Interval = 20000;
            // Applies the default time window once the form is visible, unless the user has
            // already zoomed, then paints at once.
            Shown += (s, e) =>
            {
                if (!_userZoomed) UpdateTimeWindow();
                _chart.Invalidate();
                _chart.Update();
            };
            _updateTimer.Tick += (s, e) => UpdateData();
            _updateTimer.Start();
            _infoTimer = new Timer();
            _infoTimer.Interval = 1000;
            _infoTimer.Tick += (s, e) => UpdateInfoLite();
            _infoTimer.Start();
            // Debounce timer for wheel zoom and double-click. Each zoom step restarts it, and 250
            // ms after the last step it stops itself and forces one full redraw that keeps the new
            // window.
            _zoomTimer = new Timer();
            _zoomTimer.Interval = 250;
            _zoomTimer.Tick += (s, e) => { _zoomTimer.Stop(); _forceRender = true; UpdateData(); };
            this.Text = "График — " + Path.GetFileName(_logFilePath);
            Size = new Size(1000, 350);
            this.MinimumSize = new Size(450, 350);
            StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.Black;
            this.DoubleBuffered = true;
            FormClosed += GraphForm_FormClosed;
            // Draws the first frame straight away instead of waiting 20 seconds for the update
            // timer. It returns early if the path is empty or missing.
            UpdateData();
        }

        /// <summary>
        /// Reads a start time from a file name whose part after the first "__" is dash-separated
        /// day, month, year, hour and minute. It returns DateTime.MinValue when there is no "__" or
        /// fewer than five parts.
        /// </summary>
        private DateTime ParseStartTimeFromFileName(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath)) return DateTime.MinValue;
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                int idx = fileName.IndexOf("__");
                if (idx < 0) return DateTime.MinValue;
                string stampPart = fileName.Substring(idx + 2);
                string[] parts = stampPart.Split('-');
                if (parts.Length < 5) return DateTime.MinValue;
                // Fields beyond the fifth are ignored. Non-numeric parts make int.Parse throw and
                // an impossible date makes the DateTime constructor throw; the catch turns both
                // into DateTime.MinValue.
                int day = int.Parse(parts[0]), month = int.Parse(parts[1]), year = int.Parse(parts[2]), hour = int.Parse(parts[3]), minute = int.Parse(parts[4]);
                return new DateTime(year, month, day, hour, minute, 0);
            }
            catch { }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Builds the dark top bar (delta box, show-all and zero-cross checkboxes, buttons, PDF
        /// comment box) and the chart with its mouse handlers, overlay labels and PostPaint
        /// painter.
        /// </summary>
        private void SetupUI()
        {
            Panel topPanel = new Panel();
            topPanel.Dock = DockStyle.Top;
            topPanel.Height = 42;
            topPanel.BackColor = Color.FromArgb(45, 45, 48);
            Label deltaLabel = new Label();
            deltaLabel.Text = "Δ крист.:";
            deltaLabel.ForeColor = Color.White;
            deltaLabel.Location = new Point(10, 12);
            deltaLabel.AutoSize = true;
            topPanel.Controls.Add(deltaLabel);
            _deltaTextBox = new TextBox();
            _deltaTextBox.Text = "0.5";
            _deltaTextBox.Location = new Point(65, 9);
            _deltaTextBox.Size = new Size(45, 23);
            _deltaTextBox.BackColor = Color.FromArgb(60, 60, 60);
            _deltaTextBox.ForeColor = Color.White;
            _deltaTextBox.BorderStyle = BorderStyle.FixedSingle;
            _deltaTextBox.Font = new Font("Segoe UI", 9);
            _deltaTextBox.TextAlign = HorizontalAlignment.Center;
            // The box accepts a comma or a point as decimal separator, so "0,8" becomes 0.8. A
            // value that does not parse, or lies outside 0 to 100 exclusive, leaves the previous
            // delta in place. Redrawing waits for the next UpdateData call.
            _deltaTextBox.TextChanged += (s, e) =>
            {
                double delta;
                if (double.TryParse(_deltaTextBox.Text.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out delta))
                    if (delta > 0 && delta < 100) { _crystallizationDelta = delta; _forceRender = true; }
            };
            topPanel.Controls.Add(_deltaTextBox);
            if (_timeWindowCombo != null) topPanel.Controls.Add(_timeWindowCombo);
            _showAllCheckBox = new CheckBox();
            _showAllCheckBox.Text = "Показать всё";
            _showAllCheckBox.ForeColor = Color.White;
            _showAllCheckBox.Location = new Point(140, 11);
            _showAllCheckBox.AutoSize = true;
            // Toggling show-all in either direction drops any user zoom and reapplies the time
            // window.
            _showAllCheckBox.CheckedChanged += (s, e) => { _userZoomed = false; UpdateTimeWindow(); };
            topPanel.Controls.Add(_showAllCheckBox);
            _zeroCrossCheckBox = new CheckBox();
            _zeroCrossCheckBox.Text = "Тконтр = 0";
            _zeroCrossCheckBox.ForeColor = Color.LimeGreen;
            _zeroCrossCheckBox.Location = new Point(250, 11);
            _zeroCrossCheckBox.AutoSize = true;
            // The zero-hold and crystallization markers are drawn only while this box is checked,
            // so toggling it forces an immediate redraw.
            _zeroCrossCheckBox.CheckedChanged += (s, e) =>
            {
                _forceRender = true;
                UpdateData();
            };
            topPanel.Controls.Add(_zeroCrossCheckBox);
            
            Button btnSavePdf = new Button();
            btnSavePdf.Text = "Сохранить PDF";
            btnSavePdf.Location = new Point(560, 7);
            btnSavePdf.Size = new Size(100, 28);
            btnSavePdf.BackColor = Color.FromArgb(60, 60, 60);
            btnSavePdf.ForeColor = Color.White;
            btnSavePdf.FlatStyle = FlatStyle.Flat;
            btnSavePdf.FlatAppearance.BorderSize = 1;
            btnSavePdf.Click += (s, e) => SaveChartToPdf();
            topPanel.Controls.Add(btnSavePdf);
            
            _pdfCommentBox = new TextBox();
            _pdfCommentBox.Location = new Point(670, 9);
            _pdfCommentBox.Size = new Size(200, 28);
            _pdfCommentBox.BackColor = Color.FromArgb(60, 60, 60);
            _pdfCommentBox.ForeColor = Color.White;
            _pdfCommentBox.BorderStyle = BorderStyle.FixedSingle;
            _pdfCommentBox.Font = new Font("Segoe UI", 9);
            // This exact placeholder text is treated as an empty comment by SaveChartToPdf, so
            // editing it here means editing the comparison there as well.
            _pdfCommentBox.Text = "Комментарий к графику...";
            topPanel.Controls.Add(_pdfCommentBox);
            
            _btnSaveExcel = new Button();
            _btnSaveExcel.Text = "Сохранить Excel";
            _btnSaveExcel.Location = new Point(880, 7);
            _btnSaveExcel.Size = new Size(100, 28);
            _btnSaveExcel.BackColor = Color.FromArgb(60, 60, 60);
            _btnSaveExcel.ForeColor = Color.White;
            _btnSaveExcel.FlatStyle = FlatStyle.Flat;
            _btnSaveExcel.FlatAppearance.BorderSize = 1;
            _btnSaveExcel.Click += (s, e) => SaveLogToExcel();
            topPanel.Controls.Add(_btnSaveExcel);
            _openLogButton = new Button();
            _openLogButton.Text = "Открыть лог";
            _openLogButton.Location = new Point(360, 7);
            _openLogButton.Size = new Size(100, 28);
            _openLogButton.BackColor = Color.FromArgb(60, 60, 60);
            _openLogButton.ForeColor = Color.White;
            _openLogButton.FlatStyle = FlatStyle.Flat;
            _openLogButton.FlatAppearance.BorderSize = 1;
            _openLogButton.Click += OpenLogButton_Click;
            topPanel.Controls.Add(_openLogButton);
            _closeButton = new Button();
            _closeButton.Text = "Закрыть";
            _closeButton.Location = new Point(470, 7);
            _closeButton.Size = new Size(80, 28);
            _closeButton.BackColor = Color.FromArgb(80, 30, 30);
            _closeButton.ForeColor = Color.White;
            _closeButton.FlatStyle = FlatStyle.Flat;
            _closeButton.FlatAppearance.BorderSize = 1;
            _closeButton.Click += (s, e) => Close();
            topPanel.Controls.Add(_closeButton);
            Controls.Add(topPanel);
            _chart = new Chart();
            _chart.Dock = DockStyle.Fill;
            Controls.Add(_chart);
            // Ctrl+click toggles the CPU and memory figures appended to the info label.
            _chart.MouseClick += (s, e) =>
            {
                if ((ModifierKeys & Keys.Control) == Keys.Control)
                {
                    _showPerfInfo = !_showPerfInfo;
                    UpdateInfoLite();
                }
            };
            // Double-click works only while zoomed. Ctrl+double-click switches to show-all; a
            // plain double-click jumps to the newest data and keeps the current window width.
            _chart.MouseDoubleClick += (s, e) =>
            {
                if (!_userZoomed || _chart.Series.Count == 0) return;
                ChartArea ca = _chart.ChartAreas[0];
                int cnt = _chart.Series[0].Points.Count;
                if (cnt == 0) return;
                // Axis limits are in days. An automatic axis reports NaN, in which case the width
                // falls back to _timeWindowMinutes / 1440, for example 1440 / 1440 = 1 day.
                double winDays = ca.AxisX.Maximum - ca.AxisX.Minimum;
                if (double.IsNaN(winDays) || winDays <= 0)
                    winDays = (_timeWindowMinutes > 0 ? _timeWindowMinutes : 1440) / 1440.0;
                if ((ModifierKeys & Keys.Control) == Keys.Control)
                {
                    // Checking the box runs its CheckedChanged handler, which clears the zoom and
                    // calls UpdateTimeWindow.
                    _showAllCheckBox.Checked = true;
                    _chart.Invalidate();
                }
                else
                {
                    // _lastDataX comes from the full cache, so the jump reaches the real last row
                    // even when thinning has moved the last plotted point.
                    double lastX = _lastDataX > 0 ? _lastDataX : _chart.Series[0].Points[cnt - 1].XValue;
                    ca.AxisX.Maximum = lastX;
                    ca.AxisX.Minimum = lastX - winDays;
                    _viewMinOA = lastX - winDays; _viewMaxOA = lastX;
                    // Restarting the debounce timer makes UpdateData redraw shortly afterwards
                    // with the new window, which it reads from _viewMinOA and _viewMaxOA.
                    if (_zoomTimer != null) { _zoomTimer.Stop(); _zoomTimer.Start(); }
                    _chart.Invalidate();
                }
            };
            _usbLabel = new Label();
            _usbLabel.Text = "USB: --";
            _usbLabel.Font = new Font("Consolas", 12, FontStyle.Bold);
            _usbLabel.BackColor = Color.Transparent;
            _usbLabel.TextAlign = ContentAlignment.MiddleLeft;
            _usbLabel.AutoSize = true;
            // The USB and info labels are child controls of the chart, so their coordinates are
            // relative to the chart's client area.
            _chart.Controls.Add(_usbLabel);
            _infoLabel = new Label();
            _infoLabel.Text = "Начало: --  |  Прошло: 00:00:00";
            _infoLabel.Font = new Font("Consolas", 10, FontStyle.Bold);
            _infoLabel.ForeColor = Color.FromArgb(200, 200, 200);
            _infoLabel.BackColor = Color.Transparent;
            _infoLabel.TextAlign = ContentAlignment.MiddleLeft;
            _infoLabel.AutoSize = true;
            _infoLabel.UseMnemonic = false;
            _infoLabel.AutoEllipsis = false;
            _chart.Controls.Add(_infoLabel);
            // These five labels are not added to any control. PostPaint uses them only for their
            // fonts, while the text it draws comes from the cached strings.
            _tVerhLabel = CreateValueLabel("Тверх:   --", Color.Red, 14f);
            _tKontrLabel = CreateValueLabel("Тконтр: --", Color.DeepSkyBlue, 14f);
            _tNizLabel = CreateValueLabel("Тниз:   --", Color.Orange, 14f);
            _moveLabel = CreateValueLabel("Перем:  --", Color.Yellow, 14f);
            _weightLabel = CreateValueLabel("Усил:   --", Color.LimeGreen, 14f);
            _tooltipLabel = new Label();
            _tooltipLabel.Font = new Font("Segoe UI", 18, FontStyle.Bold);
            _tooltipLabel.ForeColor = Color.White;
            _tooltipLabel.BackColor = Color.Black;
            _tooltipLabel.AutoSize = true;
            _tooltipLabel.Visible = false;
            _tooltipLabel.Padding = new Padding(8, 4, 8, 4);
            _chart.Controls.Add(_tooltipLabel);
            // Paints the five reading lines straight onto the chart after each render, so they
            // show up in DrawToBitmap snapshots for the PDF and Excel exports.
            _chart.PostPaint += (sender, e) =>
            {
                if (_tVerhLabel == null) return;
                Graphics g = e.ChartGraphics.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                int cw = _chart.ClientSize.Width;
                int ch = _chart.ClientSize.Height;
                ChartArea ca = _chart.ChartAreas[0];
                // ChartArea.Position holds percentages of the chart size. Example: with a client
                // size of 1000×300, Y = 5 and Height = 90, plotTop is 15, plotH is 270 and
                // groupBottom is 42. gapRight is 50, so x = 748, and the lines are drawn at y 42,
                // 64, 86, 108 and 130.
                int plotTop = (int)(ca.Position.Y / 100.0 * ch);
                int plotH = (int)(ca.Position.Height / 100.0 * ch);
                int groupBottom = plotTop + (int)(plotH * 0.10);
                int gapRight = (int)(cw * 0.05);
                int x = cw - 202 - gapRight;
                int lineH = 22;
                DrawInfoLine(g, x, groupBottom, _tVerhText, Color.Red, _tVerhLabel.Font);
                DrawInfoLine(g, x, groupBottom + lineH, _tKontrText, Color.DeepSkyBlue, _tKontrLabel.Font);
                DrawInfoLine(g, x, groupBottom + lineH * 2, _tNizText, Color.Orange, _tNizLabel.Font);
                DrawInfoLine(g, x, groupBottom + lineH * 3, _moveText, Color.Yellow, _moveLabel.Font);
                try { DrawInfoLine(g, x, groupBottom + lineH * 4, _weightText, Color.LimeGreen, _weightLabel.Font); } catch { }
            };
        }

        /// <summary>
        /// Splits a line on ';' into elapsed time, upper, control and lower temperature, load and
        /// displacement, in that order. Every field except the load must parse, or the line is
        /// rejected.
        /// </summary>
        private bool TryParseLine(string line, out TimeSpan elapsed, out double tVerh, out double tKontr, out double tNiz, out double load, out double move)
        {
            elapsed = TimeSpan.Zero;
            tVerh = tKontr = tNiz = load = move = 0;
            if (string.IsNullOrWhiteSpace(line)) return false;
            // Header, footer and separator lines are recognised by these markers and skipped
            // before the split.
            if (line.Contains("время;") || line.Contains("Конец") || line.Contains("Продолжительность") || line.Contains("___"))
                return false;
            string[] p = line.Split(';');
            // Six fields are required even when the load field is empty, so a line with only five
            // fields is dropped.
            if (p.Length < 6) return false;
            string[] timeParts = p[0].Trim().Split(':');
            if (timeParts.Length != 3) return false;
            int h, m, s;
            if (!int.TryParse(timeParts[0].Trim(), out h)) return false;
            if (!int.TryParse(timeParts[1].Trim(), out m)) return false;
            if (!int.TryParse(timeParts[2].Trim(), out s)) return false;
            // The three-int TimeSpan constructor takes hours, minutes and seconds in that order.
            // Values past 59 carry over, so "25:07:30" becomes 1 day 01:07:30. A value outside the
            // TimeSpan range throws, and the line is then rejected.
            try { elapsed = new TimeSpan(h, m, s); }
            catch { return false; }
            if (!TryParseDouble(p[1], out tVerh)) return false;
            if (!TryParseDouble(p[2], out tKontr)) return false;
            if (!TryParseDouble(p[3], out tNiz)) return false;
            // The load is optional. An empty or unparsable load becomes 0 instead of rejecting the
            // line.
            if (p.Length > 4 && !string.IsNullOrWhiteSpace(p[4])) { if (!TryParseDouble(p[4], out load)) load = 0; }
            // A CRLF line end leaves '\r' on this last field; TryParseDouble trims it before
            // parsing.
            if (!TryParseDouble(p[5], out move)) return false;
            return true;
        }

        /// <summary>
        /// Exports one row per minute of the log to an .xlsx file with highlighted phases, a
        /// summary block, a sample calculation block with a classification table, and a chart
        /// picture. The picture comes from a temporary PNG written next to the workbook.
        /// </summary>
        private void SaveLogToExcel()
        {
            if (string.IsNullOrEmpty(_logFilePath) || !File.Exists(_logFilePath))
            {
                MessageBox.Show("Лог-файл не найден", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "Excel файлы (*.xlsx)|*.xlsx|Все файлы (*.*)|*.*";
                // The suggested name carries the current local time, so repeated exports do not
                // collide.
                dialog.FileName = "График_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx";
                if (dialog.ShowDialog() != DialogResult.OK) return;
                string savePath = dialog.FileName;
                string directory = Path.GetDirectoryName(savePath);
                string filename = Path.GetFileNameWithoutExtension(savePath);
                // The chart image is written to disk first because AddPicture takes a file path.
                // The file is deleted after the workbook is saved, and also when saving fails.
                string pngPath = Path.Combine(directory, filename + "_chart.png");
                const int imgW = 1280;
                const int imgH = 680;
                // The on-screen chart, including the PostPaint overlay, is captured at its current
                // size and then scaled to a fixed 1280×680 with bicubic interpolation.
                using (Bitmap chartBitmap = new Bitmap(_chart.Width, _chart.Height))
                {
                    _chart.DrawToBitmap(chartBitmap, new Rectangle(0, 0, _chart.Width, _chart.Height));
                    using (Bitmap resizedBitmap = new Bitmap(imgW, imgH))
                    {
                        using (Graphics gfx = Graphics.FromImage(resizedBitmap))
                        {
                            gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            gfx.DrawImage(chartBitmap, 0, 0, imgW, imgH);
                            resizedBitmap.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
                // The file is read here in full with its own reader and does not use the
                // incremental cache, so the export is independent of the thinning and caching done
                // for the chart.
                var rows = new List<(TimeSpan elapsed, double t, double tk, double tn, double load, double move)>();
                // Keys on day, hour and minute, so the first valid line of each minute wins and
                // later lines of the same minute are dropped. Including Days keeps 00:05 and 1 day
                // 00:05 apart.
                var seenMins = new HashSet<(int, int, int)>();
                try
                {
                    using (var fs = new FileStream(_logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs, true))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            TimeSpan elapsed; double tvv, tkv, tnv, loadV, moveV;
                            if (!TryParseLine(line, out elapsed, out tvv, out tkv, out tnv, out loadV, out moveV))
                                continue;
                            // Drops the seconds so the exported time is the start of its minute.
                            // Example: 02:05:37 becomes 02:05:00. Sub-second parts do not occur,
                            // because TryParseLine builds whole seconds.
                            TimeSpan floor = elapsed - TimeSpan.FromSeconds(elapsed.Seconds);
                            if (!seenMins.Add((elapsed.Days, elapsed.Hours, elapsed.Minutes)))
                                continue;                           
                            rows.Add((floor, tvv, tkv, tnv, loadV, moveV));
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка чтения: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // Reports that there is nothing to write when no line parsed.
                if (rows.Count == 0)
                {
                    MessageBox.Show("Нет данных", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // In the export, the crystallization search runs over the load column. It starts
                // at the first negative load and needs at least three rows from that point on.
                int crystI = -1, crystEnd = -1, negIdx = -1;
                for (int i = 0; i < rows.Count; i++)
                    if (rows[i].load < 0) { negIdx = i; break; }
                if (negIdx >= 0 && rows.Count > negIdx + 2)
                {
                    double crMin = rows[negIdx].load;
                    int crMinIdx = negIdx;
                    for (int j = negIdx + 1; j < rows.Count; j++)
                    {
                        if (rows[j].load < crMin) { crMin = rows[j].load; crMinIdx = j; }
                        // Example with delta 0.5: loads -0.2, -1.0, -1.3, -0.7 give a minimum of
                        // -1.3. Then -0.7 - (-1.3) = 0.6 ≥ 0.5, so that row becomes crystEnd and
                        // the -1.3 row becomes crystI. If no rise reaches the delta, crystEnd
                        // stays -1 and nothing is marked.
                        if (rows[j].load - crMin >= _crystallizationDelta) { crystEnd = j; break; }
                    }
                    crystI = crMinIdx;
                }
                // Finds the first run of 20 consecutive rows whose control temperature is exactly
                // 0. With one row per minute, that is roughly 20 minutes.
                int cont0I = -1, cont0Start = -1, zc = 0;
                for (int i = 0; i < rows.Count; i++)
                {
                    // Example: if rows 10 to 29 all read 0, zc reaches 20 at i = 29, so cont0I is
                    // 29. A non-zero value resets the count.
                    if (rows[i].tk == 0) { zc++; if (zc >= 20) { cont0Start = i - 19; cont0I = i; break; } }
                    else zc = 0;
                }
                // First row after the crystallization end whose displacement magnitude exceeds
                // 0.01. It is only searched when crystEnd was found.
                int keyDispIdx = -1;
                if (crystEnd >= 0)
                {
                    for (int j = crystEnd + 1; j < rows.Count; j++)
                        if (Math.Abs(rows[j].move) > 0.01) { keyDispIdx = j; break; }
                }
                using (XLWorkbook wb = new XLWorkbook())
                {
                    IXLWorksheet ws = wb.Worksheets.Add("Данные");
                    XLColor colGray = XLColor.FromHtml("#D3D3D3");
                    XLColor colBlue = XLColor.FromHtml("#B0E0E6");
                    XLColor colRed = XLColor.FromHtml("#FF6666");
                    XLColor colYel = XLColor.FromHtml("#FFFF99");
                    ws.Cell(1, 1).Value = "Протокол работы ";
                    ws.Range(1, 1, 1, 6).Merge();
                    ws.Cell(1, 1).Style.Font.FontSize = 18;
                    ws.Cell(1, 1).Style.Font.Bold = true;
                    ws.Cell(1, 1).Style.Fill.BackgroundColor = colGray;
                    ws.Cell(1, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Row(1).Height = 18;
                    ws.Cell(2, 1).Style.Fill.BackgroundColor = colGray;
                    ws.Cell(2, 2).Style.Fill.BackgroundColor = colGray;
                    ws.Cell(2, 3).Style.Fill.BackgroundColor = colGray;
                    ws.Cell(2, 4).Style.Fill.BackgroundColor = colGray;
                    ws.Cell(2, 5).Style.Fill.BackgroundColor = colGray;
                    ws.Cell(2, 6).Style.Fill.BackgroundColor = colGray;
                    int hdrRow = 3, firstDataRow = 4;
                    string[] hdrs = { "Время", "Тверх, °C", "Тконтр, °C", "Тниз, °C", "Вес, кг", "Перемещение" };
                    for (int h = 0; h < hdrs.Length; h++)
                    {
                        var c = ws.Cell(hdrRow, h + 1);
                        c.Value = hdrs[h];
                        c.Style.Font.Bold = true;
                        c.Style.Fill.BackgroundColor = colGray;
                        c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        c.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    }
                    ws.Row(hdrRow).Height = 20;
                    // Each data row gets its own fill flags: red upper temperature inside the
                    // crystallization range, blue control temperature from the zero-run end
                    // onward, and yellow displacement from keyDispIdx onward.
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var rw = rows[i];
                        int r = i + firstDataRow;
                        bool isCrystRange = crystI >= 0 && crystEnd >= 0 && i >= crystI && i <= crystEnd;
                        bool isKey = keyDispIdx >= 0 && i >= keyDispIdx;
                        bool isContDisp = cont0I >= 0 && i >= cont0I;
                        var c1 = ws.Cell(r, 1);
                        c1.Value = rw.elapsed.ToString("hh\\:mm");
                        c1.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        var c2 = ws.Cell(r, 2);
                        c2.Value = rw.t;
                        c2.Style.NumberFormat.Format = "0.00";
                        c2.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        if (isCrystRange) c2.Style.Fill.BackgroundColor = colRed;
                        var c3 = ws.Cell(r, 3);
                        c3.Value = rw.tk;
                        c3.Style.NumberFormat.Format = "0.00";
                        c3.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        if (isContDisp) c3.Style.Fill.BackgroundColor = colBlue;
                        var c4 = ws.Cell(r, 4);
                        c4.Value = rw.tn;
                        c4.Style.NumberFormat.Format = "0.00";
                        c4.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        var c5 = ws.Cell(r, 5);
                        // A zero load is left blank, so missing loads, which TryParseLine turns
                        // into 0, do not show as measured zeros.
                        if (rw.load != 0) { c5.Value = rw.load; c5.Style.NumberFormat.Format = "0.00"; }
                        c5.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        var c6 = ws.Cell(r, 6);
                        c6.Value = rw.move;
                        c6.Style.NumberFormat.Format = "0.00";
                        c6.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        if (isKey) c6.Style.Fill.BackgroundColor = colYel;
                    }
                    // Leaves one empty row after the data. Example: 100 rows fill rows 4 to 103,
                    // and the total goes in row 105.
                    int totalRow = rows.Count + firstDataRow + 1;
                    var last = rows[rows.Count - 1].elapsed;
                    // Example: a last elapsed time of 1 day 02:30 has TotalHours 26.5 and gives
                    // "1д 02:30:00". A time of 05:07 gives "05:07:00". Seconds are always 00
                    // because of the per-minute flooring.
                    string totalTime = last.TotalHours >= 24 ? $"{(int)last.TotalDays}д {last.Hours:D2}:{last.Minutes:D2}:{last.Seconds:D2}" : $"{(int)last.TotalHours:D2}:{last.Minutes:D2}:{last.Seconds:D2}";
                    ws.Column(9).Width = 30; ws.Column(10).Width = 10; ws.Column(11).Width = 10;
                    try
                    {
                        // The notes area is a merged block M2:Q5 under a header in M1. The try
                        // keeps a merge failure from stopping the export.
                        int mc = 13;
                        ws.Cell(1, mc).Value = "Примечание:";
                        ws.Cell(1, mc).Style.Font.Bold = true;
                        ws.Cell(1, mc).Style.Font.FontSize = 16;
                        ws.Range(2, mc, 5, mc + 4).Merge();
                        ws.Cell(2, mc).Value = "Ваши заметки.";
                        ws.Cell(2, mc).Style.Font.Bold = true;
                        ws.Cell(2, mc).Style.Font.FontSize = 11;
                        ws.Cell(2, mc).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        ws.Cell(2, mc).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                    }
                    catch (Exception) { }
                    // Summary rows 2 to 5: labels in column I, times in column J, values in column
                    // K. A row whose event was not found keeps only its label.
                    int r2 = 2, c2L = 9, c2V = 10, c2X = 11;
                    XLColor yel = XLColor.FromHtml("#FFFF00");
                    XLColor blk = XLColor.Black;
                    XLColor timePastel = XLColor.FromHtml("#FFF2CC");
                    XLColor timeDispPastel = XLColor.FromHtml("#FCE4D6");
                    XLColor orgA = XLColor.FromHtml("#FFC000");
                    XLColor timeZeroPastel = XLColor.FromHtml("#E2EFDA");
                    XLColor dispZeroPastel = XLColor.FromHtml("#C6E0B4");
                    XLColor numGreen = XLColor.FromHtml("#375623");
                    var tc1 = ws.Cell(r2, c2L);
                    tc1.Value = "Время работы:";
                    tc1.Style.Font.Bold = true; tc1.Style.Font.FontColor = blk; tc1.Style.Font.FontSize = 16;
                    tc1.Style.Fill.BackgroundColor = yel;
                    tc1.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    tc1.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    var tv1 = ws.Cell(r2, c2X);
                    tv1.Value = totalTime;
                    tv1.Style.Font.Bold = true; tv1.Style.Font.FontSize = 16; tv1.Style.Font.FontColor = XLColor.FromHtml("#C00000");
                    tv1.Style.Fill.BackgroundColor = timeDispPastel; tv1.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    tv1.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    r2++;
                    tc1 = ws.Cell(r2, c2L);
                    tc1.Value = "Прошла кристализация:";
                    tc1.Style.Font.Bold = true; tc1.Style.Font.FontColor = blk; tc1.Style.Font.FontSize = 16;
                    tc1.Style.Fill.BackgroundColor = yel;
                    tc1.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    tc1.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    // Shows the time at which the load rose by the delta, plus the delta itself
                    // written as a negative number.
                    if (crystEnd >= 0)
                    {
                        var tv = ws.Cell(r2, c2V);
                        tv.Value = rows[crystEnd].elapsed.ToString("hh\\:mm");
                        tv.Style.Font.Bold = true; tv.Style.Font.FontSize = 16;
                        tv.Style.Fill.BackgroundColor = timePastel; tv.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        tv.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        var dv = ws.Cell(r2, c2X);
                        dv.Value = -_crystallizationDelta;
                        dv.Style.NumberFormat.Format = "0.00";
                        dv.Style.Font.Bold = true; dv.Style.Font.FontColor = numGreen; dv.Style.Font.FontSize = 16;
                        dv.Style.Fill.BackgroundColor = orgA; dv.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        dv.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    }
                    r2++;
                    tc1 = ws.Cell(r2, c2L);
                    tc1.Value = "Перемещение при Тконтр=0";
                    tc1.Style.Font.Bold = true; tc1.Style.Font.FontColor = blk; tc1.Style.Font.FontSize = 16;
                    tc1.Style.Fill.BackgroundColor = yel;
                    tc1.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    tc1.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    // Shows the time and displacement at the end of the 20-row zero run; row 43's
                    // deformation input reuses the same displacement.
                    if (cont0I >= 0)
                    {
                        var tv = ws.Cell(r2, c2V);
                        tv.Value = rows[cont0I].elapsed.ToString("hh\\:mm");
                        tv.Style.Font.Bold = true; tv.Style.Font.FontSize = 16;
                        tv.Style.Fill.BackgroundColor = timePastel; tv.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        tv.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        var dv = ws.Cell(r2, c2X);
                        dv.Value = rows[cont0I].move;
                        dv.Style.NumberFormat.Format = "0.00";
                        dv.Style.Font.Bold = true; dv.Style.Font.FontColor = numGreen; dv.Style.Font.FontSize = 16;
                        dv.Style.Fill.BackgroundColor = timeZeroPastel; dv.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        dv.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    }
                    r2++;
                    tc1 = ws.Cell(r2, c2L);
                    tc1.Value = "Перемещение при Тконтр=-0,1";
                    tc1.Style.Font.Bold = true; tc1.Style.Font.FontColor = blk; tc1.Style.Font.FontSize = 16;
                    tc1.Style.Fill.BackgroundColor = yel;
                    tc1.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    tc1.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    // Searches from the zero-run end for the first control temperature at or below
                    // -0.1, so it is found only if the zero run was found.
                    int minus01I = -1;
                    if (cont0I >= 0)
                        for (int j = cont0I; j < rows.Count; j++)
                            if (rows[j].tk <= -0.1) { minus01I = j; break; }
                    if (minus01I >= 0)
                    {
                        var tv = ws.Cell(r2, c2V);
                        tv.Value = rows[minus01I].elapsed.ToString("hh\\:mm");
                        tv.Style.Font.Bold = true; tv.Style.Font.FontSize = 16;
                        tv.Style.Fill.BackgroundColor = timePastel; tv.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        tv.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        var dv = ws.Cell(r2, c2X);
                        dv.Value = rows[minus01I].move;
                        dv.Style.NumberFormat.Format = "0.00";
                        dv.Style.Font.Bold = true; dv.Style.Font.FontColor = numGreen; dv.Style.Font.FontSize = 16;
                        dv.Style.Fill.BackgroundColor = dispZeroPastel; dv.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        dv.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    }
                    var extra = ws.Cell(38, 9);
                    extra.Value = "ГОСТ 28622-2012 «Грунты. Метод лабораторного определения степени пучинистости».";
                    extra.Style.Font.FontSize = 14; extra.Style.Font.Bold = true;
                    extra.Style.Font.FontColor = XLColor.FromHtml("#0070C0");
                    ws.Range("I38:O38").Merge();
                    // Sample block in rows 39 to 44. Column J holds the inputs (diameter, height,
                    // load, deformation, probe reading) and column M holds formulas that refer to
                    // them by fixed addresses. Moving a row breaks those formulas.
                    int fr = 39; // row 39
                    XLColor headerYel = XLColor.FromHtml("#FFC000");
                    XLColor inputYel = XLColor.FromHtml("#FFFF00");
                    XLColor calcBlue = XLColor.FromHtml("#DDEBF7");
                    ws.Cell(fr, 9).Value = "Данные образца:";
                    ws.Cell(fr, 9).Style.Font.FontSize = 16; ws.Cell(fr, 9).Style.Font.Bold = true;
                    ws.Cell(fr, 10).Value = "Введите"; ws.Cell(fr, 10).Style.Font.FontSize = 11;
                    ws.Cell(fr, 10).Style.Font.Bold = true;
                    ws.Cell(fr, 10).Style.Fill.BackgroundColor = headerYel;
                    ws.Cell(fr, 12).Value = "Расчёт:"; ws.Cell(fr, 12).Style.Font.FontSize = 11;
                    ws.Cell(fr, 12).Style.Font.Bold = true;
                    ws.Cell(fr, 12).Style.Fill.BackgroundColor = headerYel;
                    ws.Cell(fr + 1, 9).Value = "Диаметр (мм):";  // row 40
                    ws.Cell(fr + 1, 9).Style.Font.FontSize = 12; ws.Cell(fr + 1, 9).Style.Font.Bold = true;
                    ws.Cell(fr + 1, 10).Value = 80;
                    ws.Cell(fr + 1, 10).Style.Font.FontSize = 11;
                    ws.Cell(fr + 1, 10).Style.Fill.BackgroundColor = inputYel;
                    ws.Cell(fr + 1, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(fr + 1, 12).Value = "S ="; ws.Cell(fr + 1, 12).Style.Font.FontSize = 11;
                    ws.Cell(fr + 1, 12).Style.Font.Bold = true;
                    ws.Cell(fr + 1, 12).Style.Fill.BackgroundColor = calcBlue;
                    // Area in m² from a diameter in mm. Example: 80 → 80/2/1000 = 0.04 m, and
                    // 0.04² × 3.14 = 0.005024.
                    ws.Cell(fr + 1, 13).FormulaA1 = "=(J40/2/1000)^2*3.14";
                    ws.Cell(fr + 1, 13).Style.Font.FontSize = 11; ws.Cell(fr + 1, 13).Style.Font.Bold = true;
                    ws.Cell(fr + 1, 13).Style.Fill.BackgroundColor = calcBlue;
                    ws.Cell(fr + 1, 13).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(fr + 1, 14).Value = "м²"; ws.Cell(fr + 1, 14).Style.Font.FontSize = 11;
                    ws.Cell(fr + 1, 14).Style.Font.Bold = true;
                    ws.Cell(fr + 1, 14).Style.Fill.BackgroundColor = calcBlue;
                    ws.Cell(fr + 1, 15).Value = "площадь "; ws.Cell(fr + 1, 15).Style.Font.FontSize = 11;
                    ws.Cell(fr + 1, 15).Style.Font.Bold = true;
                    ws.Cell(fr + 1, 15).Style.Fill.BackgroundColor = calcBlue;
                    ws.Cell(fr + 2, 9).Value = "Высота (мм):"; // row 41
                    ws.Cell(fr + 2, 9).Style.Font.FontSize = 12; ws.Cell(fr + 2, 9).Style.Font.Bold = true;
                    ws.Cell(fr + 2, 10).Value = 150;
                    ws.Cell(fr + 2, 10).Style.Font.FontSize = 11;
                    ws.Cell(fr + 2, 10).Style.Fill.BackgroundColor = inputYel;
                    ws.Cell(fr + 2, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(fr + 2, 12).Value = "Eft="; ws.Cell(fr + 2, 12).Style.Font.FontSize = 11;
                    ws.Cell(fr + 2, 12).Style.Font.Bold = true;
                    ws.Cell(fr + 2, 12).Style.Fill.BackgroundColor = calcBlue;
                    // Ratio of deformation to height minus probe reading. Example: J43 = 3, J41 =
                    // 150, J44 = 0 gives 0.02, which the conditional formats mark in row 46.
                    ws.Cell(fr + 2, 13).FormulaA1 = "=J43/(J41-J44)";
                    ws.Cell(fr + 2, 13).Style.Font.FontSize = 11; ws.Cell(fr + 2, 13).Style.Font.Bold = true;
                    ws.Cell(fr + 2, 13).Style.Fill.BackgroundColor = calcBlue;
                    ws.Cell(fr + 2, 13).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(fr + 2, 14).Value = "εfh"; ws.Cell(fr + 2, 14).Style.Font.FontSize = 11;
                    ws.Cell(fr + 2, 14).Style.Font.Bold = true;
                    ws.Cell(fr + 2, 14).Style.Fill.BackgroundColor = calcBlue;
                    ws.Cell(fr + 2, 15).Value = "полученный коэф."; ws.Cell(fr + 2, 15).Style.Font.FontSize = 11;
                    ws.Cell(fr + 2, 15).Style.Font.Bold = true;
                    ws.Cell(fr + 2, 15).Style.Fill.BackgroundColor = calcBlue;
                    // The force input is filled with the load from the last exported minute.
                    double lastLoad = 0;
                    if (rows.Count > 0) lastLoad = rows[rows.Count - 1].load;
                    ws.Cell(fr + 3, 9).Value = "Сила Воздействия (кг):"; // row 42
                    ws.Cell(fr + 3, 9).Style.Font.FontSize = 12; ws.Cell(fr + 3, 9).Style.Font.Bold = true;
                    ws.Cell(fr + 3, 10).Value = lastLoad;
                    ws.Cell(fr + 3, 10).Style.Font.FontSize = 11;
                    ws.Cell(fr + 3, 10).Style.Fill.BackgroundColor = inputYel;
                    ws.Cell(fr + 3, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(fr + 3, 10).Style.NumberFormat.Format = "0.00";
                    ws.Cell(fr + 3, 12).Value = "P="; ws.Cell(fr + 3, 12).Style.Font.FontSize = 11;
                    ws.Cell(fr + 3, 12).Style.Font.Bold = true;
                    ws.Cell(fr + 3, 12).Style.Fill.BackgroundColor = calcBlue;
                    // Pressure in kPa from kilograms: the kg value times 9.8 gives newtons,
                    // divided by the area and by 1000. Example: 10 kg → 98 N / 0.005024 m² ≈ 19506
                    // Pa ≈ 19.51 kPa.
                    ws.Cell(fr + 3, 13).FormulaA1 = "=(J42*9.8)/M40/1000";
                    ws.Cell(fr + 3, 13).Style.Font.FontSize = 11; ws.Cell(fr + 3, 13).Style.Font.Bold = true;
                    ws.Cell(fr + 3, 13).Style.Fill.BackgroundColor = calcBlue;
                    ws.Cell(fr + 3, 13).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(fr + 3, 14).Value = "кПа"; ws.Cell(fr + 3, 14).Style.Font.FontSize = 11;
                    ws.Cell(fr + 3, 14).Style.Font.Bold = true;
                    ws.Cell(fr + 3, 14).Style.Fill.BackgroundColor = calcBlue;
                    ws.Cell(fr + 3, 15).Value = "приложенная сила"; ws.Cell(fr + 3, 15).Style.Font.FontSize = 11;
                    ws.Cell(fr + 3, 15).Style.Font.Bold = true;
                    ws.Cell(fr + 3, 15).Style.Fill.BackgroundColor = calcBlue;
                    // The deformation input defaults to the displacement at the end of the zero
                    // run, or 0 when there was no such run.
                    double keyMove = 0;
                    if (cont0I >= 0) keyMove = rows[cont0I].move;
                    ws.Cell(fr + 4, 9).Value = "Вертикальная деформация (мм) Hf:"; // row 43
                    ws.Cell(fr + 4, 9).Style.Font.FontSize = 12; ws.Cell(fr + 4, 9).Style.Font.Bold = true;
                    ws.Cell(fr + 4, 10).Value = keyMove;
                    ws.Cell(fr + 4, 10).Style.Font.FontSize = 11;
                    ws.Cell(fr + 4, 10).Style.Fill.BackgroundColor = inputYel;
                    ws.Cell(fr + 4, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(fr + 4, 10).Style.NumberFormat.Format = "0.00";
                    ws.Cell(fr + 5, 9).Value = "Показание щупа (мм) Di:"; // row 44
                    ws.Cell(fr + 5, 9).Style.Font.FontSize = 12; ws.Cell(fr + 5, 9).Style.Font.Bold = true;
                    ws.Cell(fr + 5, 10).Value = 0;
                    ws.Cell(fr + 5, 10).Style.Font.FontSize = 11;
                    ws.Cell(fr + 5, 10).Style.Fill.BackgroundColor = inputYel;
                    ws.Cell(fr + 5, 10).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    var linkCell = ws.Cell(50, 9);
                    linkCell.FormulaA1 = "=HYPERLINK(\"https://lab-site.example/\",\"ООО ЛАБОРАТОРИЯ посетите наш сайт\")";
                    linkCell.Style.Font.FontSize = 14;
                    linkCell.Style.Font.Bold = true;
                    linkCell.Style.Font.FontColor = XLColor.FromHtml("#0000CC");
                    linkCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    // Legend: the yellow swatch in column H marks the same fill as the input
                    // cells, and the blue swatch marks the fill of the formula cells.
                    ws.Cell(46, 9).Value = "менять только здесь";
                    ws.Cell(46, 9).Style.Font.FontSize = 14; ws.Cell(46, 9).Style.Font.Italic = true;
                    ws.Cell(46, 9).Style.Font.FontColor = XLColor.FromHtml("#FF0000");
                    ws.Cell(46, 8).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFFF00");
                    ws.Cell(47, 9).Value = "автоматические вычисления";
                    ws.Cell(47, 9).Style.Font.FontSize = 14; ws.Cell(47, 9).Style.Font.Italic = true;
                    ws.Cell(47, 9).Style.Font.FontColor = XLColor.FromHtml("#0070C0");
                    ws.Cell(47, 8).Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEBF7");
                    int tblHdrRow = 44;
                    int tblColL = 12;
                    XLBorderStyleValues thinBorder = XLBorderStyleValues.Thin;
                    XLColor hdrBlue = XLColor.FromHtml("#DDEBF7");
                    XLColor condYel = XLColor.FromHtml("#FFFF00");
                    // Resets L44:Q51 to blank, unbordered white cells before the class table is
                    // written over part of it.
                    for (int rr = tblHdrRow; rr <= 51; rr++)
                        for (int cc = tblColL; cc <= 17; cc++)
                        {
                            ws.Cell(rr, cc).Value = "";
                            ws.Cell(rr, cc).Style.Font.Bold = false;
                            ws.Cell(rr, cc).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFFFFF");
                            ws.Cell(rr, cc).Style.Border.TopBorder = XLBorderStyleValues.None;
                            ws.Cell(rr, cc).Style.Border.BottomBorder = XLBorderStyleValues.None;
                            ws.Cell(rr, cc).Style.Border.LeftBorder = XLBorderStyleValues.None;
                            ws.Cell(rr, cc).Style.Border.RightBorder = XLBorderStyleValues.None;
                        }
                    // The class table starts in L44 with its header, and five class rows follow in
                    // L45:M49.
                    ws.Cell(tblHdrRow, tblColL).Value = "Степень пучинистости";
                    ws.Cell(tblHdrRow, tblColL).Style.Font.FontSize = 11;
                    ws.Cell(tblHdrRow, tblColL).Style.Font.Bold = true;
                    ws.Cell(tblHdrRow, tblColL).Style.Fill.BackgroundColor = hdrBlue;
                    ws.Cell(tblHdrRow, tblColL).Style.Border.TopBorder = thinBorder;
                    ws.Cell(tblHdrRow, tblColL).Style.Border.BottomBorder = thinBorder;
                    ws.Cell(tblHdrRow, tblColL).Style.Border.LeftBorder = thinBorder;
                    ws.Cell(tblHdrRow, tblColL).Style.Border.RightBorder = thinBorder;
                    ws.Cell(tblHdrRow, tblColL + 1).Value = "εfh";
                    ws.Cell(tblHdrRow, tblColL + 1).Style.Font.FontSize = 11;
                    ws.Cell(tblHdrRow, tblColL + 1).Style.Font.Bold = true;
                    ws.Cell(tblHdrRow, tblColL + 1).Style.Fill.BackgroundColor = hdrBlue;
                    ws.Cell(tblHdrRow, tblColL + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(tblHdrRow, tblColL + 1).Style.Border.TopBorder = thinBorder;
                    ws.Cell(tblHdrRow, tblColL + 1).Style.Border.BottomBorder = thinBorder;
                    ws.Cell(tblHdrRow, tblColL + 1).Style.Border.LeftBorder = thinBorder;
                    ws.Cell(tblHdrRow, tblColL + 1).Style.Border.RightBorder = thinBorder;
                    // The names and ranges arrays must stay the same length and order, because
                    // rows 45 to 49 receive them by index and the conditional formats below are
                    // tied to those rows.
                    string[] heaveNames = { "Непучинистый", "Слабопучинистый", "Среднепучинистый", "Сильнопучинистый", "Чрезмернопучинистый" };
                    string[] heaveRanges = { "< 0,01", "0,01 – 0,035", "0,035 – 0,07", "0,07 – 0,10", "> 0,10" };
                    for (int hi = 0; hi < heaveNames.Length; hi++)
                    {
                        int rr = tblHdrRow + 1 + hi;
                        ws.Cell(rr, tblColL).Value = heaveNames[hi];
                        ws.Cell(rr, tblColL).Style.Font.FontSize = 11;
                        ws.Cell(rr, tblColL).Style.Border.TopBorder = thinBorder;
                        ws.Cell(rr, tblColL).Style.Border.BottomBorder = thinBorder;
                        ws.Cell(rr, tblColL).Style.Border.LeftBorder = thinBorder;
                        ws.Cell(rr, tblColL).Style.Border.RightBorder = thinBorder;
                        ws.Cell(rr, tblColL + 1).Value = heaveRanges[hi];
                        ws.Cell(rr, tblColL + 1).Style.Font.FontSize = 11;
                        ws.Cell(rr, tblColL + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        ws.Cell(rr, tblColL + 1).Style.Border.TopBorder = thinBorder;
                        ws.Cell(rr, tblColL + 1).Style.Border.BottomBorder = thinBorder;
                        ws.Cell(rr, tblColL + 1).Style.Border.LeftBorder = thinBorder;
                        ws.Cell(rr, tblColL + 1).Style.Border.RightBorder = thinBorder;
                    }
                    // Each class row is filled yellow when M41 is a number in that row's interval.
                    // Example: M41 = 0.05 satisfies only the row 47 rule (≥ 0.035 and < 0.07). Row
                    // 48 includes 0.10 exactly; row 49 starts above it.
                    var condTable = ws.Range(45, tblColL, 45, tblColL + 1);
                    condTable.AddConditionalFormat().WhenIsTrue("=AND(ISNUMBER($M$41),$M$41<0.01)").Fill.SetBackgroundColor(condYel);
                    var condTable2 = ws.Range(46, tblColL, 46, tblColL + 1);
                    condTable2.AddConditionalFormat().WhenIsTrue("=AND(ISNUMBER($M$41),$M$41>=0.01,$M$41<0.035)").Fill.SetBackgroundColor(condYel);
                    var condTable3 = ws.Range(47, tblColL, 47, tblColL + 1);
                    condTable3.AddConditionalFormat().WhenIsTrue("=AND(ISNUMBER($M$41),$M$41>=0.035,$M$41<0.07)").Fill.SetBackgroundColor(condYel);
                    var condTable4 = ws.Range(48, tblColL, 48, tblColL + 1);
                    condTable4.AddConditionalFormat().WhenIsTrue("=AND(ISNUMBER($M$41),$M$41>=0.07,$M$41<=0.10)").Fill.SetBackgroundColor(condYel);
                    var condTable5 = ws.Range(49, tblColL, 49, tblColL + 1);
                    condTable5.AddConditionalFormat().WhenIsTrue("=AND(ISNUMBER($M$41),$M$41>0.10)").Fill.SetBackgroundColor(condYel);
                    ws.Cell(totalRow, 1).Value = "Всего время работы:";
                    ws.Cell(totalRow, 1).Style.Font.Bold = true;
                    ws.Cell(totalRow, 2).Value = totalTime;
                    ws.Cell(totalRow, 2).Style.Font.Bold = true;
                    // The picture is anchored at H7 and scaled to 1152×600 pixels. A failure to
                    // insert it is ignored, and the workbook is still saved.
                    if (File.Exists(pngPath))
                    {
                        try
                        {
                            ws.AddPicture(pngPath).MoveTo(ws.Cell(7, 8), 0, 0).WithSize(1152, 600);
                        }
                        catch (Exception) { }
                    }
                    // Column widths are fitted to contents just before saving, after every cell
                    // has been written.
                    ws.Columns().AdjustToContents();
                    try { wb.SaveAs(savePath); }
                    catch (Exception ex)
                    {
                        // A workbook held open by another program cannot be overwritten. The
                        // temporary image is removed and the error is shown instead of success.
                        try { File.Delete(pngPath); } catch { }
                        MessageBox.Show("Ошибка записи: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                // Removes the temporary PNG once the workbook is safely on disk, then reports how
                // many minute rows were exported.
                try { File.Delete(pngPath); } catch { }
                MessageBox.Show(string.Format("Сохранено {0} строк", rows.Count), "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private string GetExcelVersion()
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("Excel.Application"))
            {
                if (key != null)
                {
                    RegistryKey curVer = key.OpenSubKey("CurVer");
                    if (curVer != null)
                    {
                        string cls = curVer.GetValue("") as string;
                        curVer.Close();
                        if (cls != null && cls.Contains("."))
                        {
                            int idx = cls.LastIndexOf('.');
                            string ver = cls.Substring(idx + 1);
                            return ver + ".0";
                        }
                    }
                }
                else return null;
            }
            for (int i = 20; i >= 8; i--)
            {
                RegistryKey ver = Registry.ClassesRoot.OpenSubKey(string.Format("Excel.Application.{0}", i));
                if (ver != null)
                {
                    ver.Close();
                    return i.ToString() + ".0";
                }
            }
            try
            {
                dynamic app = Activator.CreateInstance(Type.GetTypeFromProgID("Excel.Application"));
                string ver = app.Version;
                app.Quit();
                return ver;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Saves the current chart view as a one-page PDF. When a comment is entered, it is drawn
        /// in a 40-pixel white strip above the chart image.
        /// </summary>
        private void SaveChartToPdf()
        {
            string comment = _pdfCommentBox.Text.Trim();
            // The placeholder text left untouched counts as no comment, so no strip is added.
            if (comment == "Комментарий к графику...") comment = "";
            
            int padding = string.IsNullOrEmpty(comment) ? 0 : 40;
            
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "PDF файл|*.pdf";
                dialog.FileName = "График_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf";
                if (dialog.ShowDialog() != DialogResult.OK) return;
                
                using (Bitmap originalBitmap = new Bitmap(_chart.Width, _chart.Height))
                {
                    _chart.DrawToBitmap(originalBitmap, new Rectangle(0, 0, _chart.Width, _chart.Height));
                    
                    // The bitmap is taller than the chart by the padding, so a 1000×308 chart with
                    // a comment becomes 1000×348.
                    using (Bitmap finalBitmap = new Bitmap(_chart.Width, _chart.Height + padding))
                    {
                        using (Graphics g = Graphics.FromImage(finalBitmap))
                        {
                            g.Clear(Color.White);
                            
                            if (!string.IsNullOrEmpty(comment))
                            {
                                using (Font font = new Font("Arial", 11))
                                using (SolidBrush brush = new SolidBrush(Color.Black))
                                {
                                    // The comment is wrapped inside a rectangle 10 pixels from
                                    // each side and 35 pixels tall. Text that does not fit is cut
                                    // off by DrawString's layout rectangle.
                                    RectangleF textRect = new RectangleF(10, 5, _chart.Width - 20, padding - 5);
                                    g.DrawString(comment, font, brush, textRect);
                                }
                            }
                            
                            // The chart is drawn below the comment strip, or at the top edge when
                            // padding is 0.
                            g.DrawImage(originalBitmap, 0, padding);
                        }
                        
                        using (MemoryStream memStream = new MemoryStream())
                        using (PdfDocument pdf = new PdfDocument())
                        {
                            // The composed bitmap is encoded to PNG in memory so that
                            // XImage.FromStream can load it without a temporary file.
                            finalBitmap.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);
                            memStream.Position = 0;
                            PdfPage pdfPage = pdf.AddPage();
                            // One pixel maps to one PDF point, so the page has exactly the
                            // bitmap's proportions; 1000×348 pixels becomes a 1000×348 pt page.
                            pdfPage.Width = XUnit.FromPoint(finalBitmap.Width);
                            pdfPage.Height = XUnit.FromPoint(finalBitmap.Height);
                            using (XGraphics xgr = XGraphics.FromPdfPage(pdfPage))
                            using (XImage image = XImage.FromStream(memStream))
                                xgr.DrawImage(image, 0, 0, pdfPage.Width, pdfPage.Height);
                            // A file held open by another program cannot be overwritten, so the
                            // error is shown instead of success.
                            try { pdf.Save(dialog.FileName); }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Ошибка записи: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                            // Runs only after a successful save. The using blocks release the
                            // stream and document on both paths.
                            pdf.Close();
                        }
                    }
                }
                
                MessageBox.Show("Сохранено: " + dialog.FileName, "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Draws one reading with a black backdrop at alpha 160, padded 4 pixels left and right and
        /// 2 pixels above and below the measured text, so the reading stays readable over grid
        /// lines and series.
        /// </summary>
        private void DrawInfoLine(Graphics g, int x, int y, string text, Color color, Font font)
        {
            SizeF sz = g.MeasureString(text, font);
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
                g.FillRectangle(bg, x - 4, y - 2, sz.Width + 8, sz.Height + 4);
            using (SolidBrush b = new SolidBrush(color))
                g.DrawString(text, font, b, x, y);
        }

        /// <summary>
        /// Builds a fixed 200×34 black label in bold Segoe UI. The five labels created this way
        /// only supply fonts for PostPaint.
        /// </summary>
        private Label CreateValueLabel(string text, Color color, float fontSize)
        {
            Label lbl = new Label();
            lbl.Text = text;
            lbl.ForeColor = color;
            lbl.Font = new Font("Segoe UI", fontSize, FontStyle.Bold);
            lbl.BackColor = Color.Black;
            lbl.TextAlign = ContentAlignment.MiddleLeft;
            lbl.Size = new Size(200, 34);
            lbl.AutoSize = false;
            return lbl;
        }

        /// <summary>
        /// Places the USB label at a fixed point and the info label right after it. Because the USB
        /// label auto-sizes, a longer status pushes the info label to the right.
        /// </summary>
        private void UpdateOverlayPositions()
        {
            _usbLabel.Location = new Point(85, 44);
            _infoLabel.Location = new Point(_usbLabel.Width + 85, 44);
            _usbLabel.BringToFront();
            _infoLabel.BringToFront();
            _tooltipLabel.BringToFront();
        }

        /// <summary>
        /// Configures the single chart area "MainArea" and four line series. The Y range of -4 to
        /// 30 here is only a starting value, since UpdateData sets the limits on every redraw.
        /// </summary>
        private void SetupChart()
        {
            ChartArea chartArea = new ChartArea("MainArea");
            chartArea.BackColor = Color.Black;
            chartArea.BorderColor = Color.DimGray;
            chartArea.BorderDashStyle = ChartDashStyle.Solid;
            // Inner plot position in percent of the chart area: 3% from the left, 1% from the top,
            // 97% wide and 92% tall.
            chartArea.InnerPlotPosition = new ElementPosition(3, 1, 97, 92);
            chartArea.AxisX.Title = "Время";
            chartArea.AxisX.TitleForeColor = Color.White;
            chartArea.AxisX.TitleAlignment = StringAlignment.Center;
            chartArea.AxisX.LabelStyle.ForeColor = Color.White;
            chartArea.AxisX.LineColor = Color.White;
            chartArea.AxisX.MajorGrid.LineColor = Color.FromArgb(40, 40, 40);
            chartArea.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
            chartArea.AxisX.LabelStyle.Format = "HH:mm";
            chartArea.AxisX.IntervalType = DateTimeIntervalType.Auto;
            chartArea.AxisX.Interval = 0;
            chartArea.AxisX.MajorTickMark.LineColor = Color.White;
            chartArea.AxisX.MinorTickMark.LineColor = Color.White;
            chartArea.AxisX.ScrollBar.Enabled = false;
            chartArea.AxisY.Title = "Т, °C";
            chartArea.AxisY.TitleForeColor = Color.White;
            chartArea.AxisY.LabelStyle.ForeColor = Color.White;
            chartArea.AxisY.LabelStyle.Font = new Font("Segoe UI", 8);
            chartArea.AxisY.LineColor = Color.White;
            chartArea.AxisY.MajorGrid.LineColor = Color.FromArgb(40, 40, 40);
            chartArea.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
            chartArea.AxisY.Interval = 1;
            chartArea.AxisY.MajorTickMark.LineColor = Color.White;
            chartArea.AxisY.MinorTickMark.LineColor = Color.White;
            chartArea.AxisY.Minimum = -4;
            chartArea.AxisY.Maximum = 30;
            // With Interval 0 and StripWidth 0, the strip line is a single dashed border line at Y
            // = 0.
            StripLine zeroLine = new StripLine();
            zeroLine.Interval = 0;
            zeroLine.IntervalOffset = 0;
            zeroLine.StripWidth = 0;
            zeroLine.BorderColor = Color.White;
            zeroLine.BorderDashStyle = ChartDashStyle.Dash;
            zeroLine.BorderWidth = 1;
            chartArea.AxisY.StripLines.Add(zeroLine);
            chartArea.AxisY2.Enabled = AxisEnabled.False;
            // Enables the X cursor and drag selection.
            chartArea.CursorX.IsUserEnabled = true;
            chartArea.CursorX.IsUserSelectionEnabled = true;
            _chart.ChartAreas.Add(chartArea);
            // The series order is fixed: UpdateData fills and reads Series[0] to Series[3] by
            // index as upper temperature, control temperature, lower temperature and displacement.
            // Reordering these calls changes what each index means.
            AddSeries("Тверх", Color.Red, AxisType.Primary);
            AddSeries("Тконтр", Color.DeepSkyBlue, AxisType.Primary);
            AddSeries("Тниз", Color.Orange, AxisType.Primary);
            AddSeries("Перемещение", Color.Yellow, AxisType.Primary);
            _chart.MouseMove += Chart_MouseMove;
            _chart.MouseWheel += Chart_MouseWheel;
            _chart.BackColor = Color.Black;
            _chart.BorderlineColor = Color.DimGray;
        }

        /// <summary>
        /// Adds a 2-pixel line series with small circle markers and DateTime X values, bound to
        /// "MainArea".
        /// </summary>
        private void AddSeries(string name, Color color, AxisType axisType)
        {
            Series series = new Series(name);
            series.ChartType = SeriesChartType.Line;
            series.Color = color;
            series.BorderWidth = 2;
            series.XValueType = ChartValueType.DateTime;
            series.YAxisType = axisType;
            series.ChartArea = "MainArea";
            series.LegendText = name;
            series.MarkerStyle = System.Windows.Forms.DataVisualization.Charting.MarkerStyle.Circle;
            series.MarkerSize = 4;
            series.MarkerColor = color;
            series.MarkerBorderColor = color;
            _chart.Series.Add(series);
        }

        /// <summary>
        /// Shows the time and value of the data point under the cursor in a large label, and hides
        /// the label when the cursor is not over a point.
        /// </summary>
        private void Chart_MouseMove(object sender, MouseEventArgs e)
        {
            HitTestResult hit = _chart.HitTest(e.X, e.Y);
            if (hit != null && hit.ChartElementType == ChartElementType.DataPoint && hit.PointIndex >= 0 && hit.Series != null)
            {
                int idx = hit.PointIndex;
                double xValue = hit.Series.Points[idx].XValue;
                DateTime dt = DateTime.FromOADate(xValue);
                double yValue = hit.Series.Points[idx].YValues[0];
                _tooltipLabel.Text = dt.ToString("HH:mm:ss") + "   " + hit.Series.Name + ": " + yValue.ToString("F2");
                int tipX = e.X + 15;
                int chartWidth = _chart.ClientSize.Width;
                // The tooltip sits 15 pixels right of and below the cursor, and flips to the left
                // or above when it would run past the chart's right or bottom edge.
                if (tipX + _tooltipLabel.Width > chartWidth) tipX = e.X - _tooltipLabel.Width - 15;
                int tipY = e.Y + 15;
                int chartHeight = _chart.ClientSize.Height;
                if (tipY + _tooltipLabel.Height > chartHeight) tipY = e.Y - _tooltipLabel.Height - 15;
                _tooltipLabel.Location = new Point(tipX, tipY);
                _tooltipLabel.Visible = true;
                _tooltipLabel.BringToFront();
            }
            else
            {
                _tooltipLabel.Visible = false;
            }
        }

        /// <summary>
        /// The wheel zooms time by default and temperature while Shift is held. Nothing happens
        /// while the first series has no points.
        /// </summary>
        private void Chart_MouseWheel(object sender, MouseEventArgs e)
        {
            ChartArea ca = _chart.ChartAreas[0];
            if (ca == null || _chart.Series[0].Points.Count == 0) return;
            if ((ModifierKeys & Keys.Shift) == Keys.Shift) ZoomY(e, ca);
            else ZoomX(e, ca);
        }

        /// <summary>
        /// Zooms the time axis around the cursor while keeping the window inside the cached data
        /// span. It then restarts the debounce timer so a full redraw follows.
        /// </summary>
        private void ZoomX(MouseEventArgs e, ChartArea ca)
        {
            double curMin = ca.AxisX.Minimum;
            double curMax = ca.AxisX.Maximum;
            // An automatic axis reports NaN limits. The window is then the plotted points' span.
            if (double.IsNaN(curMin) || double.IsNaN(curMax)) { curMin = _chart.Series[0].Points[0].XValue; curMax = _chart.Series[0].Points[_chart.Series[0].Points.Count - 1].XValue; }
            double mouseX;
            try { mouseX = ca.AxisX.PixelPositionToValue(e.X); }
            catch { mouseX = (curMin + curMax) / 2; }
            // The limits come from the whole cache. They fall back to the first and last plotted
            // points when the cache limits are not yet set or are inverted.
            double dataMin = _firstDataX;
            double dataMax = _lastDataX;
            if (dataMax <= dataMin) { dataMin = _chart.Series[0].Points[0].XValue; dataMax = _chart.Series[0].Points[_chart.Series[0].Points.Count - 1].XValue; }
            if (mouseX < dataMin) mouseX = dataMin;
            if (mouseX > dataMax) mouseX = dataMax;
            // The OA limits are converted to a window width in minutes through DateTime, because
            // the zoom factors and limits below work in minutes.
            double curWindowMinutes = (DateTime.FromOADate(curMax) - DateTime.FromOADate(curMin)).TotalMinutes;
            // Share of the window to the left of the cursor. Keeping it unchanged after scaling
            // keeps the time under the cursor in place.
            double relPos = curMax > curMin ? (mouseX - curMin) / (curMax - curMin) : 0.5;
            double dataMinutes = (DateTime.FromOADate(dataMax) - DateTime.FromOADate(dataMin)).TotalMinutes;
            // Treats data shorter than 0.02 minutes as 0.02, so zooming out always has a non-zero
            // span to stop at.
            if (dataMinutes <= 0.02) dataMinutes = 0.02;
            double newWindowMinutes;
            // Zooming in shrinks the window to 70% per step, with a floor of 0.016 minutes, about
            // one second.
            if (e.Delta > 0)
            {
                curWindowMinutes *= 0.7;
                if (curWindowMinutes < 0.016) curWindowMinutes = 0.016;
            }
            else
            {
                // Zooming out grows faster the further in the view is. Example: a 60-minute window
                // over 600 minutes of data gives √10 ≈ 3.16 and a window of about 190 minutes. The
                // factor is kept between 1.4 and 40.
                double zf = Math.Sqrt(dataMinutes / (curWindowMinutes > 0 ? curWindowMinutes : 0.016));
                if (zf < 1.4) zf = 1.4;
                if (zf > 40) zf = 40;
                curWindowMinutes *= zf;
            }
            // The window can never be wider than the data span.
            if (curWindowMinutes > dataMinutes) curWindowMinutes = dataMinutes;
            newWindowMinutes = curWindowMinutes / 1440.0;
            // Example: a window over minutes 0 to 60 with the cursor at minute 45 has relPos 0.75.
            // Zooming in gives 42 minutes, so the new window runs from 45 - 31.5 = 13.5 to 55.5.
            double newMin = mouseX - relPos * newWindowMinutes;
            double newMax = newMin + newWindowMinutes;
            // Shifts a window that would cross a data edge back inside, keeping its width.
            if (newMin < dataMin) { newMin = dataMin; newMax = dataMin + newWindowMinutes; }
            if (newMax > dataMax) { newMax = dataMax; newMin = dataMax - newWindowMinutes; }
            // If show-all was checked, this assignment runs its handler, which clears _userZoomed
            // and resets the view. The zoom flag and view fields are therefore set after this
            // line, not before.
            _showAllCheckBox.Checked = false;
            ca.AxisX.Minimum = newMin;
            ca.AxisX.Maximum = newMax;
            _userZoomed = true;
            _viewMinOA = newMin; _viewMaxOA = newMax;
            if (_zoomTimer != null) { _zoomTimer.Stop(); _zoomTimer.Start(); }
            double winMin = (DateTime.FromOADate(newMax) - DateTime.FromOADate(newMin)).TotalMinutes;
            // Labels show seconds for windows of 30 minutes or less, the day and month above one
            // day, and hours and minutes otherwise.
            if (winMin <= 30) ca.AxisX.LabelStyle.Format = "HH:mm:ss";
            else if (winMin > 1440) ca.AxisX.LabelStyle.Format = "dd.MM HH:mm";
            else ca.AxisX.LabelStyle.Format = "HH:mm";
        }

        /// <summary>
        /// Zooms the temperature axis around the cursor by 0.7 or 1.4 per step, with the range kept
        /// between 0.1 and 1000 degrees. Example: -4 to 30 with the cursor at 0 gives relPos ≈
        /// 0.118 and a new range of 23.8, so the axis becomes about -2.8 to 21.0.
        /// </summary>
        private void ZoomY(MouseEventArgs e, ChartArea ca)
        {
            double curMin = ca.AxisY.Minimum;
            double curMax = ca.AxisY.Maximum;
            double mouseY;
            try { mouseY = ca.AxisY.PixelPositionToValue(e.Y); }
            catch { mouseY = (curMin + curMax) / 2; }
            if (mouseY < curMin) mouseY = curMin;
            if (mouseY > curMax) mouseY = curMax;
            double curRange = curMax - curMin;
            if (curRange < 0.1) curRange = 0.1;
            double relPos = curMax > curMin ? (mouseY - curMin) / (curMax - curMin) : 0.5;
            double newRange;
            if (e.Delta > 0) newRange = curRange * 0.7;
            else newRange = curRange * 1.4;
            if (newRange < 0.1) newRange = 0.1;
            if (newRange > 1000) newRange = 1000;
            double newMin = mouseY - relPos * newRange;
            double newMax = newMin + newRange;
            // Turns show-all off in the same way ZoomX does, then marks the view as zoomed so that
            // UpdateData restores these Y limits.
            _showAllCheckBox.Checked = false;
            ca.AxisY.Minimum = newMin;
            ca.AxisY.Maximum = newMax;
            _userZoomed = true;
        }

        private int GetWindowMinutes(int index)
        {
            switch (index)
            {
                case 0: return 10;
                case 1: return 30;
                case 2: return 60;
                case 3: return 120;
                case 4: return 300;
                case 5: return 600;
                case 6: return 1440;
                default: return 1440;
            }
        }

        /// <summary>
        /// Builds the USB status text by probing the main form through reflection, in order: a
        /// UsbDevice property, a usbDevice field, VID and PID properties, then vid and pid fields.
        /// The first member that exists decides which branch builds the text, and any exception
        /// keeps the default text.
        /// </summary>
        private void UpdateUsbInfo()
        {
            string usbText = "USB: нет подключения";
            if (_mainForm != null)
            {
                try
                {
                    Type t = _mainForm.GetType();
                    var prop = t.GetProperty("UsbDevice", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (prop != null)
                    {
                        var dev = prop.GetValue(_mainForm);
                        if (dev != null)
                        {
                            // Here the text is taken from HidUpg's static status, VID and PID,
                            // written in uppercase hexadecimal, and not from the returned device
                            // object.
                            usbText = hidupglib.HidUpg.status + " VID=0x" + hidupglib.HidUpg.VID.ToString("X") + "  PID=0x0" + hidupglib.HidUpg.PID.ToString("X") + "   ";
                        }
                    }
                    else
                    {
                        var field = t.GetField("usbDevice", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (field != null)
                        {
                            var dev = field.GetValue(_mainForm);
                            if (dev != null) usbText = "USB: " + dev.ToString();
                        }
                        else
                        {
                            var vidProp = t.GetProperty("VID", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            var pidProp = t.GetProperty("PID", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            if (vidProp != null && pidProp != null)
                            {
                                var vid = vidProp.GetValue(_mainForm);
                                var pid = pidProp.GetValue(_mainForm);
                                if (vid != null && pid != null) usbText = "USB  VID:" + vid.ToString() + "  PID:" + pid.ToString();
                            }
                            else
                            {
                                var vidField = t.GetField("vid", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                var pidField = t.GetField("pid", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                if (vidField != null && pidField != null)
                                {
                                    var vid = vidField.GetValue(_mainForm);
                                    var pid = pidField.GetValue(_mainForm);
                                    if (vid != null && pid != null) usbText = "USB  VID:" + vid.ToString() + "  PID:" + pid.ToString();
                                }
                            }
                        }
                    }
                    // The label turns orange-red when the HidUpg status contains either of these
                    // words, and lime otherwise.
                    if (hidupglib.HidUpg.status.Contains("отключен") || hidupglib.HidUpg.status.Contains("нет"))
                    {
                        _usbLabel.ForeColor = Color.OrangeRed;
                    }
                    else
                    {
                        _usbLabel.ForeColor = Color.Lime;
                    }
                    _usbLabel.Text = hidupglib.HidUpg.status + " VID=0x" + hidupglib.HidUpg.VID.ToString("X");
                }
                catch { }
            }
            _usbLabel.Text = usbText;
        }

        /// <summary>
        /// Parses a number with a comma or a point as decimal separator, an optional leading sign
        /// and surrounding whitespace. Exponents and thousands separators are rejected. Example: "
        /// -1,25 " becomes -1.25, and "1e3" fails.
        /// </summary>
        private bool TryParseDouble(string str, out double val)
        {
            val = 0;
            if (string.IsNullOrWhiteSpace(str)) return false;
            str = str.Trim().Replace(',', '.');
            var styles = System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint;
            return double.TryParse(str, styles, System.Globalization.CultureInfo.InvariantCulture, out val);
        }

        /// <summary>
        /// Appends the log lines written since the last call to the cache, reading at most 8 MiB
        /// each time. It returns true when the cache was rebuilt or gained lines, so UpdateData
        /// knows whether to redraw.
        /// </summary>
        private bool ReadLogIncremental()
        {
            bool rebuild = false;
            // The length is read before the stream opens. The stream's own length is then used for
            // the byte count, so bytes appended in between are still read.
            long fileLen = new FileInfo(_logFilePath).Length;
            // The cache starts over when another log is selected or when the file has become
            // shorter than the consumed offset, for example after it was replaced by a new,
            // smaller file.
            if (_cPath != _logFilePath || _cPos > fileLen)
            {
                _cPath = _logFilePath;
                _cPos = 0;
                _cBom = 0;
                _cEnc = null;
                _cSeenLen = -1;
                _cElapsed.Clear(); _cTVerh.Clear(); _cTKontr.Clear(); _cTNiz.Clear(); _cLoad.Clear(); _cMove.Clear();
                rebuild = true;
            }
            byte[] buf;
            using (var fs = new FileStream(_logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (_cEnc == null)
                {
                    // Up to four leading bytes decide the encoding. EF BB BF means UTF-8, FF FE
                    // UTF-16 LE, FE FF UTF-16 BE, and anything else is read as UTF-8 without a
                    // BOM.
                    byte[] head = new byte[(int)Math.Min(4L, fileLen)];
                    if (head.Length > 0) fs.Read(head, 0, head.Length);
                    if (head.Length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) { _cEnc = new System.Text.UTF8Encoding(false, false); _cBom = 3; }
                    else if (head.Length >= 2 && head[0] == 0xFF && head[1] == 0xFE) { _cEnc = System.Text.Encoding.Unicode; _cBom = 2; }
                    else if (head.Length >= 2 && head[0] == 0xFE && head[1] == 0xFF) { _cEnc = System.Text.Encoding.BigEndianUnicode; _cBom = 2; }
                    else { _cEnc = new System.Text.UTF8Encoding(false, false); _cBom = 0; }
                    fs.Seek(0, SeekOrigin.Begin);
                    // On a fresh start, reading begins after the BOM so its bytes are never
                    // decoded into the first line.
                    if (_cPos == 0) _cPos = _cBom;
                }
                long newBytes = fs.Length - _cPos;
                if (newBytes <= 0) return rebuild;
                // Caps one read at 8 MiB. Example: for a 20 MiB log, the first call consumes up to
                // the last newline in its first 8 MiB, and later calls continue from _cPos.
                const long kMaxRead = 8L * 1024 * 1024;
                if (newBytes > kMaxRead) newBytes = kMaxRead;
                fs.Seek(_cPos, SeekOrigin.Begin);
                buf = new byte[newBytes];
                int got = 0, r;
                while (got < newBytes && (r = fs.Read(buf, got, (int)(newBytes - got))) > 0) got += r;
                if (got < buf.Length) Array.Resize(ref buf, got);
            }
            int lastNl = -1;
            // Only whole lines up to the last '\n' byte are consumed. A half-written trailing line
            // stays in the file past _cPos and is re-read on the next call.
            // In UTF-16 LE the newline ends one byte after its 0x0A byte.
            int nlEnd = _cEnc == System.Text.Encoding.Unicode ? 1 : 0;
            for (int i = buf.Length - 1 - nlEnd; i >= 0; i--) if (buf[i] == 10) { lastNl = i + nlEnd; break; }
            // No newline in the new bytes: the first time a length is seen, it is recorded and
            // nothing is consumed.
            if (lastNl < 0)
            {
                // Example: the file ends in a 40-byte line with no newline. The call that sees
                // length L records L; if the next call still sees L, the 40 bytes are taken as a
                // finished line. If the file grew in between, the new length is recorded and the
                // call waits again.
                if (fileLen == _cSeenLen) lastNl = buf.Length - 1;
                else { _cSeenLen = fileLen; return rebuild; }
            }
            // Any consumed block clears the recorded length, so a later unterminated line has to
            // be seen twice again.
            _cSeenLen = -1;
            string text = _cEnc.GetString(buf, 0, lastNl + 1);
            _cPos += lastNl + 1;
            // Splitting on '\n' leaves an empty last element after the final newline; TryParseLine
            // rejects it as blank.
            string[] lines = text.Split('\n');
            for (int k = 0; k < lines.Length; k++)
            {
                TimeSpan e; double tVerh, tKontr, tNiz, load, move;
                if (!TryParseLine(lines[k], out e, out tVerh, out tKontr, out tNiz, out load, out move)) continue;
                _cElapsed.Add(e); _cTVerh.Add(tVerh); _cTKontr.Add(tKontr); _cTNiz.Add(tNiz); _cLoad.Add(load); _cMove.Add(move);
            }
            // Reaching this point means bytes were consumed, so the caller redraws even if every
            // consumed line was rejected.
            return true;
        }

        /// <summary>
        /// Refreshes the overlay readings, elapsed time, optional process figures and USB status
        /// once a second. It reads only the last 4 KiB of the log, so the cost stays the same as
        /// the file grows.
        /// </summary>
        private void UpdateInfoLite()
        {
            if (_isUpdating) return;
            if (string.IsNullOrEmpty(_logFilePath) || !File.Exists(_logFilePath)) return;
            TimeSpan curElapsed = TimeSpan.Zero;
            try
            {
                string tailText;
                using (var fs = new FileStream(_logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Starts 4096 bytes before the end, or at 0 for a shorter file.
                    long tail = fs.Length > 4096 ? fs.Length - 4096 : 0;
                    fs.Seek(tail, SeekOrigin.Begin);
                    using (var sr = new StreamReader(fs, true))
                    {
                        tailText = sr.ReadToEnd();
                    }
                }
                string[] lastRaw = tailText.Split('\n');
                // Walks backwards from the end so the newest valid line wins, and stops at the
                // first one that parses.
                for (int i = lastRaw.Length - 1; i >= 0; i--)
                {
                    TimeSpan e; double t, tk, tn, load, move;
                    if (!TryParseLine(lastRaw[i], out e, out t, out tk, out tn, out load, out move)) continue;
                    curElapsed = e;
                    _tVerhText = "Тверх:   " + t.ToString("F1") + " °C";
                    _tKontrText = "Тконтр: " + tk.ToString("F1") + " °C";
                    _tNizText = "Тниз:   " + tn.ToString("F1") + " °C";
                    _moveText = "Перем:  " + move.ToString("F2") + " мм";
                    // Loads outside ±100000 are shown as "--" instead of a number.
                    _weightText = (load > -100000 && load < 100000) ? "Усил:   " + load.ToString("F2") + " кг" : "Усил:   --";
                    break;
                }
            }
            catch { return; }
            // The process object is refreshed before reading, because Process caches its counters
            // until Refresh is called.
            if (_selfProc == null) _selfProc = Process.GetCurrentProcess();
            _selfProc.Refresh();
            long ramPrivate = _selfProc.PrivateMemorySize64 / 1024 / 1024;
            long ramWorking = _selfProc.WorkingSet64 / 1024 / 1024;
            long heap = GC.GetTotalMemory(false) / 1024 / 1024;
            string cpuText = "--";
            TimeSpan cpu = _selfProc.TotalProcessorTime;
            DateTime cpuNow = DateTime.Now;
            if (_prevCpuCheck != DateTime.MinValue)
            {
                double dt = (cpuNow - _prevCpuCheck).TotalMilliseconds;
                // CPU share is process CPU time over wall time, divided by the core count.
                // Example: 50 ms of CPU in 1000 ms on 4 cores gives 50 / 1000 × 100 / 4 = 1.25%.
                // The first call has no previous sample and shows "--".
                if (dt > 0) cpuText = ((cpu - _prevCpuTime).TotalMilliseconds / (dt) * 100.0 / Environment.ProcessorCount).ToString("F1") + "%";
            }
            _prevCpuTime = cpu;
            _prevCpuCheck = cpuNow;
            _perfText = "   |   RAM: " + ramPrivate.ToString() + " МБ   |   WS: " + ramWorking.ToString() + " МБ   |   Heap: " + heap.ToString() + " МБ   |   CPU: " + cpuText;
            // Example: 25 hours, 1 minute and 1 second is shown as "1д 01:01:01"; under 24 hours
            // it is shown as "HH:MM:SS" with total hours.
            string elapsedStr = curElapsed.TotalHours >= 24
                ? string.Format("{0}д {1:D2}:{2:D2}:{3:D2}", (int)curElapsed.TotalDays, curElapsed.Hours, curElapsed.Minutes, curElapsed.Seconds)
                : string.Format("{0:D2}:{1:D2}:{2:D2}", (int)curElapsed.TotalHours, curElapsed.Minutes, curElapsed.Seconds);
            _infoLabel.Text = "Начало: " + _experimentStart.ToString("dd.MM.yyyy HH:mm:ss") + "   |   Прошло: " + elapsedStr + (_showPerfInfo ? _perfText : "");
            UpdateUsbInfo();
            UpdateOverlayPositions();
            // The info label width is part of the signature because PostPaint positions depend on
            // the chart layout, which the label sits in.
            string sig = _tVerhText + "|" + _tKontrText + "|" + _tNizText + "|" + _moveText + "|" + _weightText + "|" + _infoLabel.Width.ToString();
            if (sig != _overlaySig) { _overlaySig = sig; _chart.Invalidate(); }
        }

        /// <summary>
        /// Main redraw. It reads new log lines, leaves the chart alone when nothing changed, then
        /// recomputes markers, thins the rows, repaints the four series, refreshes the overlay
        /// texts, and restores or resets the view.
        /// </summary>
        private void UpdateData()
        {
            if (_isUpdating) return;
            _isUpdating = true;
            try
            {
                if (string.IsNullOrEmpty(_logFilePath) || !File.Exists(_logFilePath)) return;

                // These locals point at the cache lists themselves, so the rows ReadLogIncremental
                // adds a few lines below are visible through them.
                List<TimeSpan> elapsedList = _cElapsed;
                List<double> v1 = _cTVerh;
                List<double> v2 = _cTKontr;
                List<double> v3 = _cTNiz;
                // v1..v4 follow the plotted series, so v4 is the displacement, plotted as series 3
                // "Перемещение", and v5 is the load shown as "Усил".
                List<double> v5 = _cLoad;
                List<double> v4 = _cMove;

                bool rebuilt;
                // A read failure, such as the file vanishing between checks, skips this redraw;
                // the finally block still clears _isUpdating.
                try { rebuilt = ReadLogIncremental(); } catch { return; }
                // Without new rows, a forced render or an empty chart, the redraw is skipped,
                // which is what the 20-second timer hits most of the time on an idle log.
                if (!rebuilt && !_forceRender && _chart.Series.Count > 0 && _chart.Series[0].Points.Count > 0) return;
                _forceRender = false;
                if (elapsedList.Count == 0) return;
                // The start time is set again on every redraw: from the file name if possible,
                // otherwise from the file's creation time.
                DateTime nameStart = ParseStartTimeFromFileName(_logFilePath);
                if (nameStart != DateTime.MinValue) _experimentStart = nameStart;
                else { try { _experimentStart = File.GetCreationTime(_logFilePath); } catch { } }
                // The cache limits use every cached row, so zoom and follow mode reach the true
                // first and last times regardless of thinning.
                if (_cElapsed.Count > 0)
                {
                    _firstDataX = (_experimentStart + _cElapsed[0]).ToOADate();
                    _lastDataX = (_experimentStart + _cElapsed[_cElapsed.Count - 1]).ToOADate();
                }
                TimeSpan curElapsed = elapsedList[elapsedList.Count - 1];
                int zeroHoldIdx = -1;
                double crystTempNorm = 0;
                // The zero-hold marker needs the control temperature to stay at 0 for at least 20
                // minutes of log time.
                TimeSpan crystRequired = TimeSpan.FromMinutes(20);
                if (_zeroCrossCheckBox.Checked)
                {
                    DateTime crystFirstCross = DateTime.MinValue;
                    bool crystInCross = false;

                    for (int i = 0; i < v2.Count; i++)
                    {
                        DateTime t = _experimentStart + elapsedList[i];
                        // With crystTempNorm at 0, only readings of exactly 0 count, so -0.01 or
                        // 0.01 breaks the run.
                        bool nearZero = Math.Abs(v2[i]) <= crystTempNorm;
                        if (nearZero)
                        {
                            if (!crystInCross)
                            {
                                crystInCross = true;
                                crystFirstCross = t;
                            }
                            // Example: control readings are 0 from elapsed 03:00 onward with no
                            // break. The run starts at 03:00, and the first row at or after 03:20
                            // becomes zeroHoldIdx. A single non-zero reading in between restarts
                            // the run at the next zero.
                            if (crystInCross && (t - crystFirstCross) >= crystRequired)
                            {
                                zeroHoldIdx = i;
                                break;
                            }
                        }
                        else
                        {
                            crystInCross = false;
                        }
                    }
                }
                // After the hold point, the first control temperature at or below -0.1 marks the
                // end of the zero stage.
                int crystEndIdx = -1;
                if (zeroHoldIdx >= 0)
                {
                    for (int i = zeroHoldIdx; i < v2.Count; i++)
                    {
                        if (v2[i] <= -0.1)
                        {
                            crystEndIdx = i;
                            break;
                        }
                    }
                }
                int crystStartIdx = -1;
                int negIdx = -1;
                // Crystallization start on the upper temperature: from the first negative value,
                // track the running minimum until a later value is at least the delta above it.
                // Example with delta 0.5: -0.5, -2.0, -2.4, -2.1, -1.8 has its minimum -2.4 at
                // index 2, and -1.8 is 0.6 above it, so crystStartIdx is 2.
                for (int i = 0; i < v1.Count; i++)
                    if (v1[i] < 0) { negIdx = i; break; }
                if (negIdx >= 0 && v1.Count > negIdx + 2)
                {
                    double minVal = v1[negIdx];
                    int minIdx = negIdx;
                    for (int i = negIdx + 1; i < v1.Count; i++)
                    {
                        if (v1[i] < minVal) { minVal = v1[i]; minIdx = i; }
                        else if (v1[i] - minVal >= _crystallizationDelta) { crystStartIdx = minIdx; break; }
                    }
                }
                int totalCount = elapsedList.Count;
                // Capacity is only a size hint. Thinning can add up to MaxPoints + 1 indices.
                List<int> drawableIdx = new List<int>(totalCount < MaxPoints ? totalCount : MaxPoints);
                if (totalCount <= MaxPoints)
                {
                    for (int i = 0; i < totalCount; i++) drawableIdx.Add(i);
                }
                else
                {
                    // Above MaxPoints rows, the rows are split into MaxPoints/2 = 2500 equal
                    // buckets. Each bucket keeps the indices of its lowest and highest first-series
                    // value in time order, one index if they coincide. Example: 12000 rows gives
                    // bStep 4.8, so bucket 0 covers rows 0..3 and bucket 1 covers rows 4..8. The
                    // other series are sampled at the same indices, so their own peaks inside a
                    // bucket can be skipped.
                    int buckets = MaxPoints / 2;
                    double bStep = (double)totalCount / buckets;
                    for (int b = 0; b < buckets; b++)
                    {
                        int a = (int)(b * bStep);
                        int e = (int)((b + 1) * bStep);
                        if (e > totalCount) e = totalCount;
                        if (a >= e) continue;
                        int mIdx = a, xIdx = a;
                        double mn = v1[a], mx = v1[a];
                        for (int i = a + 1; i < e; i++)
                        {
                            double vv = v1[i];
                            if (vv < mn) { mn = vv; mIdx = i; }
                            if (vv > mx) { mx = vv; xIdx = i; }
                        }
                        // Adding the two indices in ascending order keeps the plotted points in
                        // time order.
                        if (mIdx != xIdx) { drawableIdx.Add(Math.Min(mIdx, xIdx)); drawableIdx.Add(Math.Max(mIdx, xIdx)); }
                        else drawableIdx.Add(mIdx);
                    }
                    // The final cached row is always plotted, so the last point and the readings
                    // taken from lastIdx match the newest row.
                    if (drawableIdx.Count == 0 || drawableIdx[drawableIdx.Count - 1] != totalCount - 1)
                        drawableIdx.Add(totalCount - 1);
                }
                int ptCount = drawableIdx.Count;
                List<DateTime> dataTimes = new List<DateTime>(ptCount);
                List<double> dataV1 = new List<double>(ptCount);
                List<double> dataV2 = new List<double>(ptCount);
                List<double> dataV3 = new List<double>(ptCount);
                List<double> dataV4 = new List<double>(ptCount);
                List<double> dataV5 = new List<double>(ptCount);
                // Projects every series through the same index list, so thinned data stays aligned
                // across all five value lists and the times.
                for (int k = 0; k < ptCount; k++)
                {
                    int i = drawableIdx[k];
                    dataTimes.Add(_experimentStart + elapsedList[i]);
                    dataV1.Add(v1[i]);
                    dataV2.Add(v2[i]);
                    dataV3.Add(v3[i]);
                    dataV4.Add(v4[i]);
                    dataV5.Add(v5[i]);
                }
                v1 = dataV1;
                v2 = dataV2;
                v3 = dataV3;
                v4 = dataV4;
                v5 = dataV5;
                // Zoom is kept only while show-all is off; with show-all on, the full range wins.
                bool hasUserZoom = _userZoomed && !_showAllCheckBox.Checked;
                double saveMin = 0, saveMax = 0, saveMinY = 0, saveMaxY = 0, saveLastX = 0;
                bool savedHasWindow = false;
                // The current axis limits and the previous last X are saved before the points are
                // cleared, because ClearPoints and the re-plot replace the points they refer to.
                if (hasUserZoom)
                {
                    saveMin = _chart.ChartAreas[0].AxisX.Minimum;
                    saveMax = _chart.ChartAreas[0].AxisX.Maximum;
                    saveMinY = _chart.ChartAreas[0].AxisY.Minimum;
                    saveMaxY = _chart.ChartAreas[0].AxisY.Maximum;
                    int cnt = _chart.Series[0].Points.Count - 1;
                    if (cnt >= 0) saveLastX = _chart.Series[0].Points[cnt].XValue;
                    savedHasWindow = !double.IsNaN(saveMin) && !double.IsNaN(saveMax) && saveMax - saveMin > 0;
                    // A window set by the wheel or a double-click takes precedence over the axis
                    // limits read above.
                    if (!double.IsNaN(_viewMinOA) && _viewMaxOA > _viewMinOA) { saveMin = _viewMinOA; saveMax = _viewMaxOA; savedHasWindow = true; }
                }
                // Only the four plotted series are cleared and refilled. The load list is not
                // plotted and only feeds the load text.
                for (int si = 0; si < 4; si++) ClearPoints(_chart.Series[si]);
                for (int i = 0; i < dataTimes.Count; i++)
                {
                    _chart.Series[0].Points.AddXY(dataTimes[i], v1[i]);
                    _chart.Series[1].Points.AddXY(dataTimes[i], v2[i]);
                    _chart.Series[2].Points.AddXY(dataTimes[i], v3[i]);
                    _chart.Series[3].Points.AddXY(dataTimes[i], v4[i]);
                }
                // A single row would plot as a lone point with no width, so each series gets a
                // copy of that value 30 seconds later.
                if (dataTimes.Count == 1)
                {
                    DateTime dummyTime = dataTimes[0].AddSeconds(30);
                    for (int si = 0; si < 4; si++)
                    {
                        double val = _chart.Series[si].Points[0].YValues[0];
                        _chart.Series[si].Points.AddXY(dummyTime, val);
                    }
                }
                // The readings use the last plotted row, which thinning keeps equal to the last
                // cached row.
                int lastIdx = dataTimes.Count - 1;
                _tVerhText = "Тверх:   " + v1[lastIdx].ToString("F1") + " °C";
                _tKontrText = "Тконтр: " + v2[lastIdx].ToString("F1") + " °C";
                _tNizText = "Тниз:   " + v3[lastIdx].ToString("F1") + " °C";
                _moveText = "Перем:  " + v4[lastIdx].ToString("F2") + " мм";
                if (v5.Count > lastIdx && v5[lastIdx] > -100000 && v5[lastIdx] < 100000) _weightText = "Усил:   " + v5[lastIdx].ToString("F2") + " кг"; else _weightText = "Усил:   --";
                string elapsedStr = curElapsed.TotalHours >= 24
                    ? string.Format("{0}д {1:D2}:{2:D2}:{3:D2}", (int)curElapsed.TotalDays, curElapsed.Hours, curElapsed.Minutes, curElapsed.Seconds)
                    : string.Format("{0:D2}:{1:D2}:{2:D2}", (int)curElapsed.TotalHours, curElapsed.Minutes, curElapsed.Seconds);
                string expStart = _experimentStart.ToString("dd.MM.yyyy HH:mm:ss");
                string perfStr = _showPerfInfo ? _perfText : "";
                _infoLabel.Text = "Начало: " + expStart + "   |   Прошло: " + elapsedStr + perfStr;
                UpdateUsbInfo();
                // Y limits keep at least -4 at the bottom. The lower bound also takes the
                // displacement and is floored one unit below the smallest value; the upper bound
                // uses the three temperatures and is ceiled one unit above. Example: min -6.3 and
                // max 22.4 give -8 and 24.
                double minOfAll = -4.0, maxOfAll = -4.0;
                for (int i = 0; i < v1.Count; i++)
                {
                    double mn = Math.Min(Math.Min(v1[i], v2[i]), Math.Min(v3[i], v4[i]));
                    if (mn < minOfAll) minOfAll = Math.Floor(mn - 1);
                    double mx = Math.Max(Math.Max(v1[i], v2[i]), v3[i]);
                    if (mx > maxOfAll) maxOfAll = mx;
                }
                maxOfAll = Math.Ceiling(maxOfAll + 1);
                ChartArea ca = _chart.ChartAreas[0];
                if (hasUserZoom)
                {
                    ca.AxisY.Minimum = saveMinY;
                    ca.AxisY.Maximum = saveMaxY;
                }
                else
                {
                    ca.AxisY.Minimum = minOfAll;
                    ca.AxisY.Maximum = maxOfAll;
                }
                ca.AxisY.Interval = 1;
                // Сброс StripLines и Annotations в chart
                // Markers are rebuilt from scratch on every redraw, so stale lines and labels from
                // an earlier delta or checkbox state disappear.
                DisposeStripLines(ca);
                // Previous annotations are removed along with the strip lines, so only markers for
                // the current data and settings remain.
                DisposeAnnotations();
                // The zero-hold marker is a green dashed vertical line with the displacement at
                // that moment, anchored to the displacement series.
                if (_zeroCrossCheckBox.Checked && zeroHoldIdx >= 0)
                {
                    DateTime tExact = _experimentStart + elapsedList[zeroHoldIdx];
                    // Maps the exact row time to the first plotted point at or after it; the index
                    // stays 0 if every plotted point is earlier.
                    int closestIdx = 0;
                    for (int k = 0; k < dataTimes.Count; k++)
                        if (dataTimes[k] >= tExact) { closestIdx = k; break; }
                    StripLine sl = new StripLine();
                    sl.Interval = 0;
                    sl.StripWidth = 0;
                    sl.IntervalOffset = dataTimes[closestIdx].ToOADate();
                    sl.BorderColor = Color.LimeGreen;
                    sl.BorderDashStyle = ChartDashStyle.Dash;
                    sl.BorderWidth = 2;
                    ca.AxisX.StripLines.Add(sl);
                    TextAnnotation ann = new TextAnnotation();
                    ann.Text = v4[closestIdx].ToString("F2") + " мм";
                    ann.Font = _annFont;
                    ann.ForeColor = Color.LimeGreen;
                    ann.BackColor = Color.Black;
                    ann.Alignment = ContentAlignment.MiddleLeft;
                    ann.AnchorX = dataTimes[closestIdx].ToOADate();
                    ann.AnchorY = v4[closestIdx];
                    // Anchoring to the data point keeps the label attached to its point across
                    // zoom and scroll.
                    ann.AnchorDataPoint = _chart.Series[3].Points[closestIdx];
                    ann.AllowMoving = true;
                    ann.AxisX = ca.AxisX;
                    ann.AxisY = ca.AxisY;
                    _chart.Annotations.Add(ann);
                    // The end-of-zero-stage marker is a gold dashed line with the displacement at
                    // the first control reading of -0.1 or below.
                    if (crystEndIdx >= 0)
                    {
                        DateTime tEnd = _experimentStart + elapsedList[crystEndIdx];
                        int endClosestIdx = 0;
                        for (int k = 0; k < dataTimes.Count; k++)
                            if (dataTimes[k] >= tEnd) { endClosestIdx = k; break; }
                        StripLine slEnd = new StripLine();
                        slEnd.Interval = 0;
                        slEnd.StripWidth = 0;
                        slEnd.IntervalOffset = dataTimes[endClosestIdx].ToOADate();
                        slEnd.BorderColor = Color.Gold;
                        slEnd.BorderDashStyle = ChartDashStyle.Dash;
                        slEnd.BorderWidth = 2;
                        ca.AxisX.StripLines.Add(slEnd);
                        TextAnnotation annEnd = new TextAnnotation();
                        annEnd.Text = v4[endClosestIdx].ToString("F2") + " мм";
                        annEnd.Font = _annFont;
                        annEnd.ForeColor = Color.Gold;
                        annEnd.BackColor = Color.Black;
                        annEnd.Alignment = ContentAlignment.MiddleLeft;
                        annEnd.AnchorX = dataTimes[endClosestIdx].ToOADate();
                        annEnd.AnchorY = v4[endClosestIdx];
                        annEnd.AnchorDataPoint = _chart.Series[3].Points[endClosestIdx];
                        annEnd.AllowMoving = true;
                        annEnd.AxisX = ca.AxisX;
                        annEnd.AxisY = ca.AxisY;
                        _chart.Annotations.Add(annEnd);
                    }
                }
                // The crystallization start marker, a blue dashed line labelled on the
                // upper-temperature series, also appears only while the zero-cross box is checked.
                if (_zeroCrossCheckBox.Checked && crystStartIdx >= 0)
                {
                    DateTime tExact = _experimentStart + elapsedList[crystStartIdx];
                    int closestIdx = 0;
                    for (int k = 0; k < dataTimes.Count; k++)
                        if (dataTimes[k] >= tExact) { closestIdx = k; break; }
                    StripLine sl = new StripLine();
                    sl.Interval = 0;
                    sl.StripWidth = 0;
                    sl.IntervalOffset = dataTimes[closestIdx].ToOADate();
                    sl.BorderColor = Color.DodgerBlue;
                    sl.BorderDashStyle = ChartDashStyle.Dash;
                    sl.BorderWidth = 2;
                    ca.AxisX.StripLines.Add(sl);
                    TextAnnotation ann = new TextAnnotation();
                    ann.Text = "Кристаллизация";
                    ann.Font = _annFont;
                    ann.ForeColor = Color.DodgerBlue;
                    ann.BackColor = Color.Black;
                    ann.Alignment = ContentAlignment.TopLeft;
                    ann.AnchorX = dataTimes[closestIdx].ToOADate();
                    ann.AnchorY = v1[closestIdx];
                    ann.AnchorDataPoint = _chart.Series[0].Points[closestIdx];
                    ann.AllowMoving = true;
                    ann.AxisX = ca.AxisX;
                    ann.AxisY = ca.AxisY;
                    ann.AnchorOffsetX = 5;
                    ann.AnchorOffsetY = -25;
                    _chart.Annotations.Add(ann);
                }
                UpdateOverlayPositions();
                _usbLabel.BringToFront();
                _infoLabel.BringToFront();
                _tVerhLabel.BringToFront();
                _tKontrLabel.BringToFront();
                _tNizLabel.BringToFront();
                _moveLabel.BringToFront();
                _tooltipLabel.BringToFront();
                // Restores the zoomed window. If the saved right edge sat at the previous last
                // point and new data has arrived, the window slides to the new end instead.
                if (hasUserZoom && _chart.Series[0].Points.Count > 0)
                {
                    if (savedHasWindow)
                    {
                        double winDays = saveMax - saveMin;
                        double lastX = _lastDataX > 0 ? _lastDataX : _chart.Series[0].Points[_chart.Series[0].Points.Count - 1].XValue;
                        // The follow threshold is 2% of the window or two minutes, whichever is
                        // larger. Example: for a one-hour window, 2% is 1.2 minutes, so the
                        // two-minute value applies.
                        double threshX = Math.Max((winDays) * 0.02, (1.0 / 24.0 / 30.0));
                        // Example: the window ended at the old last point and a newer point has
                        // arrived, so the window shifts right by the same width. A window ending
                        // in the past stays where it is.
                        if (Math.Abs(saveMax - saveLastX) <= threshX && lastX > saveMax)
                        {
                            ca.AxisX.Maximum = lastX;
                            ca.AxisX.Minimum = lastX - winDays;
                        }
                        else
                        {
                            ca.AxisX.Minimum = saveMin;
                            ca.AxisX.Maximum = saveMax;
                        }
                    }
                    ca.AxisY.Minimum = saveMinY;
                    ca.AxisY.Maximum = saveMaxY;
                }
                else
                {
                    // Without a user zoom, the default window is applied again after every redraw.
                    UpdateTimeWindow();
                }
                _chart.Invalidate();
            }
            finally
            {
                _isUpdating = false;
            }
        }
        /// <summary>
        /// Copies the points, clears the collection, then disposes each removed point. If anything
        /// throws, it falls back to a plain Clear.
        /// </summary>
        private static void ClearPoints(Series s)
        {
            try
            {
                int cnt = s.Points.Count;
                if (cnt == 0) return;
                DataPoint[] arr = new DataPoint[cnt];
                s.Points.CopyTo(arr, 0);
                s.Points.Clear();
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] != null) arr[i].Dispose();
                }
            }
            catch
            {
                try { s.Points.Clear(); } catch { }
            }
        }

        /// <summary>
        /// Removes every annotation, then drops each removed annotation's Font reference. The same
        /// _annFont instance is given to every new annotation and is disposed only with the form.
        /// </summary>
        private void DisposeAnnotations()
        {
            try
            {
                int cnt = _chart.Annotations.Count;
                if (cnt == 0) return;
                Annotation[] arr = new Annotation[cnt];
                _chart.Annotations.CopyTo(arr, 0);
                _chart.Annotations.Clear();
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] == null) continue;
                    try { arr[i].Font = null; }
                    catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears and disposes only the X-axis strip lines, which are the event markers, so the
        /// Y-axis zero line from SetupChart stays.
        /// </summary>
        private static void DisposeStripLines(ChartArea ca)
        {
            try
            {
                int cnt = ca.AxisX.StripLines.Count;
                if (cnt == 0) return;
                StripLine[] arr = new StripLine[cnt];
                ca.AxisX.StripLines.CopyTo(arr, 0);
                ca.AxisX.StripLines.Clear();
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] != null) arr[i].Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the default view: show-all pins X to the first and last plotted times with
        /// automatic Y; otherwise X goes back to automatic scaling. Any stored zoom window is
        /// forgotten.
        /// </summary>
        private void UpdateTimeWindow()
        {
            if (_chart == null || _chart.Series.Count == 0 || _chart.Series[0].Points.Count == 0) return;
            _viewMinOA = double.NaN;
            _viewMaxOA = double.NaN;
            ChartArea chartArea = _chart.ChartAreas[0];
            DateTime firstTime = DateTime.FromOADate(_chart.Series[0].Points[0].XValue);
            DateTime lastTime = DateTime.FromOADate(_chart.Series[0].Points[_chart.Series[0].Points.Count - 1].XValue);
            // A span under one second is widened by half the window on each side. With 1440
            // minutes, that is 720 minutes before and after, so a single point does not collapse
            // the axis.
            if ((lastTime - firstTime).TotalSeconds < 1.0)
            {
                firstTime = firstTime.AddMinutes(-_timeWindowMinutes / 2.0);
                lastTime = lastTime.AddMinutes(_timeWindowMinutes / 2.0);
            }
            if (_showAllCheckBox.Checked)
            {
                chartArea.AxisX.Minimum = firstTime.ToOADate();
                chartArea.AxisX.Maximum = lastTime.ToOADate();
                chartArea.AxisY.Minimum = double.NaN;
                chartArea.AxisY.Maximum = double.NaN;
            }
            else
            {
                chartArea.AxisX.Minimum = double.NaN;
                chartArea.AxisX.Maximum = double.NaN;
            }
            double totalHours = (lastTime - firstTime).TotalHours;
            // Label format: day and month when show-all covers more than 24 hours, seconds when
            // the window is 30 minutes or less, and hours and minutes otherwise.
            if (_showAllCheckBox.Checked && totalHours > 24)
                chartArea.AxisX.LabelStyle.Format = "dd.MM HH:mm";
            else if (!_showAllCheckBox.Checked && _timeWindowMinutes <= 30)
                chartArea.AxisX.LabelStyle.Format = "HH:mm:ss";
            else
                chartArea.AxisX.LabelStyle.Format = "HH:mm";
        }

        /// <summary>
        /// Lets the user load another log. The dialog starts in the session log's folder, and the
        /// choice becomes the session path for this and later windows.
        /// </summary>
        private void OpenLogButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Выберите файл лога эксперимента";
                dialog.Filter = "Лог эксперимента (*.txt)|*.txt|Все файлы (*.*)|*.*";
                if (!string.IsNullOrEmpty(_sessionLogPath))
                {
                    try
                    {
                        string dir = Path.GetDirectoryName(_sessionLogPath);
                        if (Directory.Exists(dir)) dialog.InitialDirectory = dir;
                    }
                    catch
                    {
                    }
                }
                if (dialog.ShowDialog() != DialogResult.OK) return;
                _sessionLogPath = dialog.FileName;
                // A path that differs from _cPath makes ReadLogIncremental discard the cache and
                // read the new file from its start. Clearing the zoom and forcing a render then
                // redraws it with the default view.
                _logFilePath = _sessionLogPath;
                DS18b20.path = _logFilePath;
                DateTime nameStart = ParseStartTimeFromFileName(_logFilePath);
                if (nameStart != DateTime.MinValue) _experimentStart = nameStart;
                this.Text = "График — " + Path.GetFileName(_logFilePath);
                _userZoomed = false;
                _forceRender = true;
                UpdateData();
            }
        }

        /// <summary>
        /// Stops the data and overlay timers when the window closes and shows the main form again.
        /// </summary>
        private void GraphForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_infoTimer != null) { _infoTimer.Stop(); _infoTimer.Dispose(); }
            if (_updateTimer != null) { _updateTimer.Stop(); _updateTimer.Dispose(); }
            if (_mainForm != null) _mainForm.Show();
        }
    }
}
