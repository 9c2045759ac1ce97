/*
 * Runs the chart window's PDF and Excel saves to files in Ui.Dir, then opens the results with
 * PdfSharp and ClosedXML to check page sizes, sheet cells, fill colours, formulas, conditional
 * formats and the embedded picture. Each message check compares the whole sequence returned by
 * Ui.Answer. A folder created at the chosen path makes a save fail, so the error message can be
 * checked without locking a file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;
namespace UPG.Tests
{
    /// <summary>"Сохранить PDF" and "Сохранить Excel", their dialogs and messages answered as a user would.</summary>
    public class SaveTests : UiTest
    {
        [Fact]
        public void PdfHoldsTheChartOnOnePageWithTheCommentBandOrReportsAFailedWrite()
        {
            Form1 main;
            GraphForm g = Ui.Open(Ui.MarkerLog("pdf__14-12-2026-10-00.txt"), out main);
            string plain = Path.Combine(Ui.Dir, "plain.pdf"), commented = Path.Combine(Ui.Dir, "commented.pdf");
            // A successful save reports exactly one message: "Сохранено: " followed by the chosen
            // path.
            Assert.Equal(new[] { "Сохранено: " + plain }, Ui.Answer(() => Ui.Control<Button>(g, "Сохранить PDF").PerformClick(), plain));
            Ui.Get<TextBox>(g, "_pdfCommentBox").Text = "Образец 7, влажность 18 %";
            Ui.Answer(() => Ui.Control<Button>(g, "Сохранить PDF").PerformClick(), commented);
            using (PdfDocument first = PdfReader.Open(plain, PdfDocumentOpenMode.Import))
            using (PdfDocument second = PdfReader.Open(commented, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(1, first.PageCount);
                Assert.Equal(1, second.PageCount);
                // Page height matches the chart height in points without a comment and is 40
                // points taller with one, so the comment band is 40 points high.
                Assert.Equal(Ui.Chart(g).Height, first.Pages[0].Height.Point, 3);
                Assert.Equal(Ui.Chart(g).Height + 40, second.Pages[0].Height.Point, 3);
            }
            string blocked = Directory.CreateDirectory(Path.Combine(Ui.Dir, "blocked.pdf")).FullName;
            // The single message must begin with "Ошибка записи: ".
            Assert.StartsWith("Ошибка записи: ", Ui.Answer(() => Ui.Control<Button>(g, "Сохранить PDF").PerformClick(), blocked).Single());
        }

        [Fact]
        public void ExcelProtocolHoldsMinuteRowsMarksSummaryFormulasAndPicture()
        {
            Form1 main;
            GraphForm g = Ui.Open(Ui.MarkerLog("xlsx__14-12-2026-10-00.txt"), out main);
            string path = Path.Combine(Ui.Dir, "protocol.xlsx");
            // This log gives 40 one-minute rows: A4 holds 00:00:00 and A43 holds 00:39:00, and the
            // row count is reported in the message.
            Assert.Equal(new[] { "Сохранено 40 строк" }, Ui.Answer(() => Ui.Control<Button>(g, "Сохранить Excel").PerformClick(), path));
            // A successful save leaves no chart PNG beside the workbook.
            Assert.False(File.Exists(Path.Combine(Ui.Dir, "protocol_chart.png")));
            using (XLWorkbook wb = new XLWorkbook(path))
            {
                IXLWorksheet ws = wb.Worksheet("Данные");
                Assert.Equal("00:00:00", ws.Cell("A4").GetString());
                Assert.Equal("00:01:00", ws.Cell("A5").GetString());
                Assert.Equal("00:39:00", ws.Cell("A43").GetString());
                Assert.True(ws.Cell("A44").IsEmpty());
                Assert.Equal("00:39:00", ws.Cell("B45").GetString());
                // Fills are compared as ARGB hex strings. B9 and B10, C33 onward and F11 onward
                // are filled, while the cells just outside each range are not.
                System.Func<string, string> fill = a => ws.Cell(a).Style.Fill.BackgroundColor.Color.ToArgb().ToString("X8");
                Assert.Equal(new[] { "FFFF6666", "FFFF6666" }, new[] { fill("B9"), fill("B10") });
                Assert.NotEqual("FFFF6666", fill("B8"));
                Assert.NotEqual("FFFF6666", fill("B11"));
                Assert.NotEqual("FFB0E0E6", fill("C32"));
                Assert.Equal(new[] { "FFB0E0E6", "FFB0E0E6" }, new[] { fill("C33"), fill("C43") });
                Assert.NotEqual("FFFFFF99", fill("F10"));
                Assert.Equal(new[] { "FFFFFF99", "FFFFFF99" }, new[] { fill("F11"), fill("F43") });
                Assert.Equal("00:39:00", ws.Cell("K2").GetString());
                // The summary cells J3 through K5 hold three time-value pairs taken from the log.
                Assert.Equal(new object[] { "00:06:00", -0.5, "00:29:00", 1.45, "00:36:00", 1.8 },
                    new object[] { ws.Cell("J3").GetString(), ws.Cell("K3").GetDouble(), ws.Cell("J4").GetString(), ws.Cell("K4").GetDouble(), ws.Cell("J5").GetString(), ws.Cell("K5").GetDouble() });
                // The formulas are compared as text, so any change to their cell references must
                // be matched here.
                Assert.Equal(new[] { "(J40/2/1000)^2*3.14", "J43/(J41-J44)", "(J42*9.8)/M40/1000" }, new[] { "M40", "M41", "M42" }.Select(a => ws.Cell(a).FormulaA1));
                Assert.Equal("Степень пучинистости", ws.Cell("L44").GetString());
                Assert.Equal(5, ws.ConditionalFormats.Count());
                IXLPicture picture = ws.Pictures.Single();
                // The chart picture is anchored with its top-left corner at H7.
                Assert.Equal("H7", picture.TopLeftCell.Address.ToString());
            }
        }

        [Fact]
        public void ExcelReportsMissingLogLogWithoutDataAndFailedWrite()
        {
            Form1 main;
            GraphForm g = Ui.Open(Ui.Log("empty__14-12-2026-10-00.txt", new[] { "время;Тверх;Тконтр;Тниз;Усилие;Перемещение", "Конец опыта" }), out main);
            // A log with only its header and an end line must report "Нет данных" and write no
            // file.
            Assert.Equal(new[] { "Нет данных" }, Ui.Answer(() => Ui.Control<Button>(g, "Сохранить Excel").PerformClick(), Path.Combine(Ui.Dir, "none.xlsx")));
            Assert.False(File.Exists(Path.Combine(Ui.Dir, "none.xlsx")));
            // One appended row gives the log data, so the next failure comes from the write and
            // not from missing rows.
            File.AppendAllText(Ui.Get<string>(g, "_logFilePath"), Ui.Line(0, 2, 1, 3, 10, 0) + "\n");
            // A folder standing at the chosen path makes the write fail, as a workbook held open elsewhere does.
            string blocked = Directory.CreateDirectory(Path.Combine(Ui.Dir, "blocked.xlsx")).FullName;
            Assert.StartsWith("Ошибка записи: ", Ui.Answer(() => Ui.Control<Button>(g, "Сохранить Excel").PerformClick(), blocked).Single());
            // A failed write must also leave no chart PNG behind.
            Assert.False(File.Exists(Path.Combine(Ui.Dir, "blocked_chart.png")));
            // Deleting the log after it was opened must produce "Лог-файл не найден".
            File.Delete(Ui.Get<string>(g, "_logFilePath"));
            Assert.Equal(new[] { "Лог-файл не найден" }, Ui.Answer(() => Ui.Control<Button>(g, "Сохранить Excel").PerformClick(), Path.Combine(Ui.Dir, "gone.xlsx")));
        }
    }
}
