/*
 * Fills an Excel template with report data and saves the result as a new workbook. The constructor
 * only checks that the template file exists. MakeReport opens the template and replaces marker
 * cells in the first worksheet, whose whole text is a marker such as {FIO}, with text from
 * ReportStrings or Settings.STR. It then lays out one block of rows per ReportItem by filling a
 * block in the template and copying it downward. SetCellValue and GetCell find markers by
 * comparing each cell's text with the marker.
 */
using System;
using System.IO;
using OfficeOpenXml;
using System.Linq;
using DataConnector;
using System.Drawing;

namespace DocumentConnector
{
    public class ExcelConnector
    {
        /// <summary>
        /// Assigned at the start of each MakeReport call and disposed through openedPackage when
        /// that call ends, so it holds no usable package between calls.
        /// </summary>
        ExcelPackage package;
        FileInfo template;

        public ExcelConnector()
        {
            // A relative path, so it resolves against the process's current directory.
            template = new FileInfo(@"Templates/template.xlsx");
            // Checked only here; MakeReport opens the template again on each call, so a file
            // removed later surfaces as the IOException there.
            if (!template.Exists)
            {
                throw new FileNotFoundException(@"Не найден файл шаблона Templates\template.xlsx");
            }
        }

        /// <summary>
        /// Writes the report to reportFileName and overwrites any existing file. Throws if the
        /// template cannot be opened, if data has no items, or if a required layout marker is
        /// absent.
        /// </summary>
        public void MakeReport(string reportFileName, ReportData data)
        {
            try
            {
                package = new ExcelPackage(template);
            }
            catch (Exception ex)
            {
                // Any failure to open the template is rethrown as an IOException that carries only
                // the original message text; the inner exception is not attached.
                throw new IOException("Не удалось открыть файл шаблона. Ошибка системы: " + ex.Message);
            }
            using ExcelPackage openedPackage = package;

            // Checked before the output FileStream is created, so an empty report leaves no file
            // behind. A null list and an empty list are treated alike.
            if (data.reportItems == null || data.reportItems.Count == 0)
            {
                throw new Exception("Нет данных для отчета");
            }

            using FileStream result = new FileStream(reportFileName, FileMode.Create);

            package.Compatibility.IsWorksheets1Based = true;
            // Because 1-based indexing is set on the line above, index 1 is the template's first
            // worksheet.
            ExcelWorksheet worksheet = package.Workbook.Worksheets[1];

            // ReportStrings rounds the items' values in place when it is built, so every string
            // taken after this point uses rounded numbers.
            ReportStrings strings = new ReportStrings(data);

            //метки первой таблицы:
            SetCellValue(worksheet, "{report_title}", strings.GetStringFor("{report_title}"));
            SetCellValue(worksheet, "{check_date}", strings.GetStringFor("{check_date}"));
            SetCellValue(worksheet, "{FIO}", strings.GetStringFor("{FIO}"));
            // Label markers are used directly as Settings.STR keys, while value markers go through
            // ReportStrings, which adds the data and the formatting.
            SetCellValue(worksheet, "{device_name_label}", Settings.STR("{device_name_label}"));
            SetCellValue(worksheet, "{device_name}", strings.GetStringFor("{device_name}"));
            SetCellValue(worksheet, "{check_device_name_label}", Settings.STR("{check_device_name_label}"));
            SetCellValue(worksheet, "{check_device_name}", strings.GetStringFor("{check_device_name}"));
            SetCellValue(worksheet, "{check_conditions_label}", Settings.STR("{check_conditions_label}"));
            SetCellValue(worksheet, "{check_conditions}", strings.GetStringFor("{check_conditions}"));
            SetCellValue(worksheet, "{pressure_mode_label}", Settings.STR("{pressure_mode_label}"));
            // Only the first item's mode is shown. Its name is wrapped in braces to form the
            // lookup key, so PressureMode.Absolute reads the key {Absolute}.
            SetCellValue(worksheet, "{pressure_mode}", Settings.STR("{" + data.reportItems[0].Device_status.Mode.ToString() + "}"));
            
            //метки второй таблицы:
            SetCellValue(worksheet, "{device_data_label}", Settings.STR("{device_data_label}"));
            SetCellValue(worksheet, "{check_device_data_label}", Settings.STR("{check_device_data_label}"));
            SetCellValue(worksheet, "{data_difference_label}", Settings.STR("{data_difference_label}"));
            
            //вторая таблица - выборка еденичной строки:
            ExcelRangeBase itemStart = GetCell(worksheet, "{item_start}");
            // The corner markers are cleared so they do not reappear in the copies of the block
            // made below.
            itemStart.Value = "";
            int itemStartRow = itemStart.Start.Row, itemStartColumn = itemStart.Start.Column;
            ExcelRangeBase itemEnd = GetCell(worksheet, "{item_end}");
            itemEnd.Value = "";
            // The block spans itemRowHeight + 1 rows. Example: {item_start} at row 10, column 2
            // and {item_end} at row 12, column 7 give a height of 2 and a width of 5. The block
            // then covers rows 10 to 12, and the next block starts at row 13.
            int itemRowHeight = itemEnd.Start.Row - itemStartRow, itemColumnWidth = itemEnd.Start.Column - itemStartColumn;

            ExcelRangeBase itemNumber = GetCell(worksheet, "{item_number}");
            // Each field is kept as an offset from the block's top-left corner and is found only
            // once. The first pass overwrites the markers, and later blocks are reached only by
            // moving itemStartRow.
            int itemNumberLine = itemNumber.Start.Row - itemStartRow, itemNumberColumn = itemNumber.Start.Column - itemStartColumn;
            ExcelRangeBase itemDevicesDetails = GetCell(worksheet, "{device_details}");
            int itemDevicesDetailsLine = itemDevicesDetails.Start.Row - itemStartRow, itemDevicesDetailsColumn = itemDevicesDetails.Start.Column - itemStartColumn;
            ExcelRangeBase itemDeviceData = GetCell(worksheet, "{device_data}");
            int itemDeviceDataLine = itemDeviceData.Start.Row - itemStartRow, itemDeviceDataColumn = itemDeviceData.Start.Column - itemStartColumn;
            ExcelRangeBase itemCheckDeviceData = GetCell(worksheet, "{check_device_data}");
            int itemCheckDeviceDataLine = itemCheckDeviceData.Start.Row - itemStartRow, itemCheckDeviceDataColumn = itemCheckDeviceData.Start.Column - itemStartColumn;

            ExcelRangeBase itemDataDifference = GetCell(worksheet, "{data_difference}");
            int itemDataDifferenceLine = itemDataDifference.Start.Row - itemStartRow, itemDataDifferenceColumn = itemDataDifference.Start.Column - itemStartColumn;

            ExcelRangeBase itemWarningMessage = GetCell(worksheet, "{warning_message}");
            int itemWarningMessageLine = itemWarningMessage.Start.Row - itemStartRow, itemWarningMessageColumn = itemWarningMessage.Start.Column - itemStartColumn;


            // For each item, the loop writes the fields into the current block, copies the block
            // just below it unless this is the last item, and then highlights the current block if
            // it has a warning.
            for (int i = 0; i < data.reportItems.Count; i++)
            {
                string warning = strings.GetStringFor("{warning_message}", i);
                (worksheet.Cells[itemStartRow + itemNumberLine, itemStartColumn + itemNumberColumn]).Value = (i + 1).ToString();
                (worksheet.Cells[itemStartRow + itemWarningMessageLine, itemStartColumn + itemWarningMessageColumn]).Value = warning;
                (worksheet.Cells[itemStartRow + itemDeviceDataLine, itemStartColumn + itemDeviceDataColumn]).Value = strings.GetStringFor("{device_data}", i);
                (worksheet.Cells[itemStartRow + itemCheckDeviceDataLine, itemStartColumn + itemCheckDeviceDataColumn]).Value = strings.GetStringFor("{check_device_data}", i);
                (worksheet.Cells[itemStartRow + itemDataDifferenceLine, itemStartColumn + itemDataDifferenceColumn]).Value = strings.GetStringFor("{data_difference}", i);
                (worksheet.Cells[itemStartRow + itemDevicesDetailsLine, itemStartColumn + itemDevicesDetailsColumn]).Value = strings.GetStringFor("{device_details}", i);

                // The copy is taken after the values are written, so it carries them along, but
                // the next pass overwrites each field at the same offsets. Cells outside those
                // offsets, such as fixed text and formatting, carry over unchanged.
                if (i < data.reportItems.Count - 1)
                {
                    worksheet.Cells[itemStartRow, itemStartColumn, itemStartRow + itemRowHeight, itemStartColumn + itemColumnWidth].Copy(worksheet.Cells[itemStartRow + itemRowHeight + 1, itemStartColumn]);
                }
                // The fill is applied after the copy, so a highlighted block does not pass its
                // colour to the next item. An empty warning string means the target lies within
                // the limits.
                if (warning.Length > 0)
                {
                    worksheet.Cells[itemStartRow, itemStartColumn, itemStartRow + itemRowHeight, itemStartColumn + itemColumnWidth].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    worksheet.Cells[itemStartRow, itemStartColumn, itemStartRow + itemRowHeight, itemStartColumn + itemColumnWidth].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(255, 230, 185, 184));
                }

                // Moves to the block just pasted: with a height of 2, rows 10 to 12 are followed
                // by a block that starts at row 13.
                itemStartRow += itemRowHeight + 1;
            }
            

            package.SaveAs(result);
            // The stream is closed explicitly after saving; disposing a FileStream again at method
            // exit has no further effect.
            result.Close();
        }

        private void SetCellValue(ExcelWorksheet sheet, string cellName, string cellValue)
        {
            // Replaces every cell whose whole text equals the marker exactly. A marker inside
            // longer text is not matched, and a missing marker is skipped silently. Only columns A
            // to ZZ are searched.
            foreach (ExcelRangeBase cell in sheet.Cells["a:zz"].Where(cell => cell.Value?.ToString() == cellName))
            {
                cell.Value = cellValue;
            }
        }

        private ExcelRangeBase GetCell(ExcelWorksheet sheet, string cellName)
        {
            // Returns the first match in columns A to ZZ. First throws InvalidOperationException
            // when the marker is absent, which stops MakeReport before the workbook is written
            // into the output file.
            return sheet.Cells["a:zz"].Where(cell => cell.Value?.ToString() == cellName).First();
        }

        /// <summary>
        /// Gives the bottom-right corner of the merged range that contains the cell, or 0, 0 when
        /// the cell is not merged.
        /// </summary>
        private void CheckMergedRow(ExcelWorksheet sheet, ExcelRangeBase cell, out int row, out int column)
        {
            int Id = sheet.GetMergeCellId(cell.Start.Row, cell.Start.Column);
            if (Id > 0)
            {
                // A positive merge id is used as a 1-based position in MergedCells, hence Id - 1.
                string address = sheet.MergedCells[Id - 1];
                ExcelRange range = sheet.Cells[address];
                row = range.End.Row;
                column = range.End.Column;
            }
            else
            {
                row = 0;
                column = 0;
            }
        }
    }
}
