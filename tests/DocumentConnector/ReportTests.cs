/*
 * Builds a two-item test protocol on a saved Bench device and checks its outputs: the ReportData
 * file round trip, the placeholder texts that ReportStrings fills in, an Excel workbook read back
 * with EPPlus, and a PDF whose HTML source is parsed with HtmlAgilityPack and whose text is
 * extracted with PdfPig. Protocol saves config.xml, so the class shares the Files collection. Each
 * item carries its own Settings, Status and loads, and ReportStrings derives per-item values, such
 * as range warnings, from them.
 */
using System;
using System.IO;
using System.Linq;
using DataConnector;
using DocumentConnector;
using HtmlAgilityPack;
using OfficeOpenXml;
using UglyToad.PdfPig;
using Xunit;

namespace Tests.DocumentConnector
{
    [Collection("Files")]
    public class ReportTests
    {
        /// <summary>
        /// Two measurements on a saved device: 5 MPa lies inside the IPS's range, 20 MPa above it.
        /// </summary>
        private static ReportData Protocol()
        {
            // Load first, then save the Bench settings, so config.xml holds the device the items
            // refer to.
            Settings.Load();
            Settings s = Bench.Configured();
            s.Save();
            ReportData data = new ReportData { check_device_name = "Манометр", check_device_number = "42", number = "7", FIO = "Иванов И. И." };
            // Actual minus target gives a difference of 0.01 MPa here and -0.1 MPa for the second
            // item.
            data.reportItems.Add(Item(s, 1, 5m, 5.01m));
            data.reportItems.Add(Item(s, 2, 20m, 19.9m));
            return data;
        }

        /// <summary>
        /// Builds one item for target p in MPa, absolute mode, with a fixed 1.5 kg load mass and
        /// the device's first two loads.
        /// </summary>
        private static ReportItem Item(Settings s, int id, decimal p, decimal actual)
        {
            Status status = Bench.Target(p, MeasureUnits.MPa, PressureMode.Absolute);
            return new ReportItem
            {
                RecordID = id,
                Pressure_mpa = p,
                Pressure_actual = actual,
                Loads_mass = 1.5m,
                Device_status = status,
                Settings = s,
                Loads = s.GetDevice().loads.Take(2).ToList()
            };
        }

        [Fact]
        public void SavedProtocolLoadsBack()
        {
            ReportData data = Protocol();
            string file = Path.GetTempFileName();

            // Saves to a temporary file and reads it back through ReportData.Load.
            data.Save(file);
            ReportData loaded = ReportData.Load(file);

            Assert.Equal("Манометр", loaded.check_device_name);
            Assert.Equal("Иванов И. И.", loaded.FIO);
            Assert.Equal(2, loaded.reportItems.Count);
            ReportItem item = loaded.reportItems[1];
            Assert.Equal(20m, item.Device_status.P_target);
            // Pressure_diff is actual minus target: 19.9 - 20 = -0.1.
            Assert.Equal(-0.1m, item.Pressure_diff);
            Assert.Equal(2, item.Loads.Count);
            // Loaded item settings hold the device in stored form; GetDevice is null until
            // DecryptDevice is called.
            Assert.Null(item.Settings.GetDevice());
            item.Settings.DecryptDevice();
            Assert.Equal("Эталон", item.Settings.GetDevice().Name);
        }

        [Fact]
        public void WarningComparesTargetWithIpsLimits()
        {
            ReportData data = Protocol();
            // The IPS (MPA14) spans 4 to 100 bar: 0.3 MPa lies below it, 3 MPa inside.
            data.reportItems.Add(Item(data.reportItems[0].Settings, 3, 0.3m, 0.3m));
            data.reportItems.Add(Item(data.reportItems[0].Settings, 4, 3m, 3m));
            ReportStrings strings = new ReportStrings(data);

            // Items by index are 5, 20, 0.3 and 3 MPa; only the ones outside the range get a
            // warning.
            Assert.Equal("", strings.GetStringFor("{warning_message}", 0));
            Assert.Contains(Settings.STR("{warning_greater_max}"), strings.GetStringFor("{warning_message}", 1));
            Assert.Contains(Settings.STR("{warning_lower_min}"), strings.GetStringFor("{warning_message}", 2));
            Assert.Equal("", strings.GetStringFor("{warning_message}", 3));
            Assert.Contains("(4.0...100 " + Settings.STR("MPa") + ")", strings.GetStringFor("{device_name}"));
        }

        [Fact]
        public void ItemWithoutLoadListNamesAllLoads()
        {
            ReportData data = Protocol();
            // With no load list, device_details names every device load.
            data.reportItems[0].Loads = null;

            string details = new ReportStrings(data).GetStringFor("{device_details}", 0);

            // The five device loads appear by label, each followed by a comma and a space.
            Assert.Contains("1, 2, 3, 4, Г, ", details);
        }

        [Fact]
        public void ExcelReportHoldsOneBlockPerItem()
        {
            ReportData data = Protocol();
            // A GUID name keeps each run's workbook from clashing with earlier files.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");

            new ExcelConnector().MakeReport(file, data);

            ReportStrings strings = new ReportStrings(data);
            using (ExcelPackage package = new ExcelPackage(new FileInfo(file)))
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.First();
                Assert.Equal(strings.GetStringFor("{report_title}"), sheet.Cells["B1"].Text);
                Assert.Equal(strings.GetStringFor("{device_name}"), sheet.Cells["C5"].Text);
                Assert.Equal("абсолютное давление", sheet.Cells["C8"].Text);
                Assert.Equal(Settings.STR("{device_data_label}"), sheet.Cells["C10"].Text);
                // Each item takes three rows from row 11: data with its number and difference,
                // then details, then warning.
                for (int i = 0; i < 2; i++)
                {
                    int row = 11 + 3 * i;
                    Assert.Equal((i + 1).ToString(), sheet.Cells[row, 2].Text);
                    Assert.Equal(strings.GetStringFor("{device_data}", i), sheet.Cells[row, 3].Text);
                    Assert.Equal(strings.GetStringFor("{data_difference}", i), sheet.Cells[row, 5].Text);
                    Assert.Equal(strings.GetStringFor("{device_details}", i), sheet.Cells[row + 1, 3].Text);
                    Assert.Equal(strings.GetStringFor("{warning_message}", i), sheet.Cells[row + 2, 3].Text);
                }
                // Row 17, just after the second block, stays empty.
                Assert.Equal("", sheet.Cells[17, 3].Text);
                // Only the second item's block, checked on its details row 15, gets the
                // highlighted fill.
                Assert.NotEqual("FFE6B9B8", sheet.Cells[11, 3].Style.Fill.BackgroundColor.Rgb);
                Assert.Equal("FFE6B9B8", sheet.Cells[15, 3].Style.Fill.BackgroundColor.Rgb);
            }
        }

        [Fact]
        public void PdfReportHoldsTheFilledTemplate()
        {
            ReportData data = Protocol();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            PDFConnector connector = new PDFConnector();

            HtmlDocument html = new HtmlDocument();
            // MakeHtml gives the filled template; MakeReport renders the same data to the PDF
            // file.
            html.LoadHtml(connector.MakeHtml(data));
            connector.MakeReport(file, data);

            ReportStrings strings = new ReportStrings(data);
            // Each item becomes one element named rowItem.
            HtmlNode[] rows = html.DocumentNode.Descendants().Where(n => n.GetAttributeValue("name", "") == "rowItem").ToArray();
            Assert.Equal(2, rows.Length);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal((i + 1).ToString(), Cell(rows[i], "{list_start}"));
                Assert.Equal(strings.GetStringFor("{check_device_data}", i), Cell(rows[i], "{check_device_data}"));
                Assert.Equal(strings.GetStringFor("{device_details}", i), Cell(rows[i], "{device_details}"));
            }
            Assert.Equal("", rows[0].GetAttributeValue("class", ""));
            // The item above the IPS range gets the warning class; the one inside has none.
            Assert.Equal("warning", rows[1].GetAttributeValue("class", ""));

            string text;
            using (PdfDocument pdf = PdfDocument.Open(file))
            {
                // Spaces are stripped here and in each expected string, so spacing added during
                // extraction does not affect the match.
                text = string.Concat(pdf.GetPages().Select(p => p.Text)).Replace(" ", "");
            }
            Assert.Contains((Settings.STR("{report_title}") + "№7").Replace(" ", ""), text);
            Assert.Contains("Манометр,№42", text);
            Assert.Contains(strings.GetStringFor("{device_data}", 1).Replace(" ", ""), text);
            Assert.Contains(Settings.STR("{warning_greater_max}").Replace(" ", ""), text);
        }

        private static string Cell(HtmlNode row, string id)
        {
            // Single fails if the row lacks the id or holds it twice.
            return row.Descendants().Single(n => n.Id == id).InnerHtml;
        }
    }
}
