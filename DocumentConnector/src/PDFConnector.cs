/*
 * Builds the report as HTML from a template and converts it to PDF with iText's HtmlConverter.
 * MakeHtml loads the template with HtmlAgilityPack and writes text into elements whose id equals a
 * marker such as {FIO}. It then repeats the element named rowItem once per ReportItem, cloning an
 * untouched copy of that element for each new row. MakeHtml is public, so it can also produce the
 * HTML on its own. A marker with no matching element is logged instead of stopping the report.
 */
using System;
using System.IO;
using System.Linq;
using DataConnector;
using iText.Html2pdf;
using HtmlAgilityPack;

namespace DocumentConnector
{
    public class PDFConnector
    {
        private FileInfo template;
        /// <summary>
        /// Relative to the process's current directory.
        /// </summary>
        private const string htmlTemplateFilePath = @"Templates/template.html";

        public PDFConnector()
        {
            template = new FileInfo(htmlTemplateFilePath);
            if (!template.Exists)
            {
                throw new FileNotFoundException(@"Не найден файл шаблона Templates\template.html");
            }
        }

        /// <summary>
        /// Overwrites reportFileName. The file is opened before the HTML is built, so an exception
        /// from MakeHtml leaves a created, empty file.
        /// </summary>
        public void MakeReport(string reportFileName, ReportData data)
        {
            using FileStream result = new FileStream(reportFileName, FileMode.Create);

            string body = MakeHtml(data);

            // HtmlConverter writes the PDF bytes into the open result stream.
            HtmlConverter.ConvertToPdf(body, result);

            result.Close();
        }

        public string MakeHtml(ReportData data)
        {
            HtmlDocument htmlDoc = new HtmlDocument();
            try
            {
                // The whole template is read into htmlDoc, and the stream is closed before the
                // document is used further.
                using (FileStream file = new FileStream(template.FullName, FileMode.Open))
                {
                    htmlDoc.Load(file);
                }
            }
            catch (Exception ex)
            {
                throw new IOException("Не удалось открыть файл шаблона. Ошибка системы: " + ex.Message);
            }

            // The constructor reads the first item and rounds every item's values in place, so at
            // least one item is required.
            ReportStrings strings = new ReportStrings(data);

            //метки первой таблицы:
            SetCellValue(htmlDoc.DocumentNode, "{report_title}", strings.GetStringFor("{report_title}"));
            SetCellValue(htmlDoc.DocumentNode, "{check_date}", strings.GetStringFor("{check_date}"));
            SetCellValue(htmlDoc.DocumentNode, "{FIO}", strings.GetStringFor("{FIO}"));
            SetCellValue(htmlDoc.DocumentNode, "{device_name_label}", Settings.STR("{device_name_label}"));
            SetCellValue(htmlDoc.DocumentNode, "{device_name}", strings.GetStringFor("{device_name}"));
            SetCellValue(htmlDoc.DocumentNode, "{check_device_name_label}", Settings.STR("{check_device_name_label}"));
            SetCellValue(htmlDoc.DocumentNode, "{check_device_name}", strings.GetStringFor("{check_device_name}"));
            SetCellValue(htmlDoc.DocumentNode, "{check_conditions_label}", Settings.STR("{check_conditions_label}"));
            SetCellValue(htmlDoc.DocumentNode, "{check_conditions}", strings.GetStringFor("{check_conditions}"));
            SetCellValue(htmlDoc.DocumentNode, "{pressure_mode_label}", Settings.STR("{pressure_mode_label}"));
            // Only the first item's mode is shown, and its name in braces is the Settings.STR key,
            // for example {Absolute}.
            SetCellValue(htmlDoc.DocumentNode, "{pressure_mode}", Settings.STR("{" + data.reportItems[0].Device_status.Mode.ToString() + "}"));

            //метки второй таблицы:
            SetCellValue(htmlDoc.DocumentNode, "{device_data_label}", Settings.STR("{device_data_label}"));
            SetCellValue(htmlDoc.DocumentNode, "{check_device_data_label}", Settings.STR("{check_device_data_label}"));
            SetCellValue(htmlDoc.DocumentNode, "{data_difference_label}", Settings.STR("{data_difference_label}"));

            //вторая таблица - выборка еденичной строки:
            HtmlNode itemStart = GetNodeByName(htmlDoc.DocumentNode, "rowItem");
            // If there is not exactly one element named rowItem, the item section is skipped and
            // the template row stays as written.
            if (itemStart != null)
            {
                // The clone is taken before any marker is filled, so each new row starts from the
                // untouched placeholders.
                HtmlNode item = itemStart.Clone();
                for (int i = 0; i < data.reportItems.Count; i++)
                {
                    string warning = strings.GetStringFor("{warning_message}", i);
                    // The search is limited to the current row, so ids repeated in earlier rows by
                    // cloning do not make the lookup ambiguous. The row number goes to the
                    // {list_start} id.
                    SetCellValue(itemStart, "{list_start}", (i + 1).ToString());
                    SetCellValue(itemStart, "{warning_message}", warning);
                    SetCellValue(itemStart, "{device_data}", strings.GetStringFor("{device_data}", i));
                    SetCellValue(itemStart, "{check_device_data}", strings.GetStringFor("{check_device_data}", i));
                    SetCellValue(itemStart, "{data_difference}", strings.GetStringFor("{data_difference}", i));
                    SetCellValue(itemStart, "{device_details}", strings.GetStringFor("{device_details}", i));
                    // AppendChild adds the rule at the end of the parent, and the next clone is
                    // added after it. The result is row, rule, row, rule, with a rule after the
                    // last row as well.
                    itemStart.ParentNode.AppendChild(HtmlNode.CreateNode("<hr>"));

                    // Keeps a reference to the filled row, because itemStart moves on to the new
                    // clone and the warning class belongs to the row just filled.
                    HtmlNode node = itemStart;

                    if (i < data.reportItems.Count - 1)
                    {
                        HtmlNode newItem = item.Clone();
                        itemStart.ParentNode.ChildNodes.Add(newItem);
                        itemStart = newItem;
                    }
                    if (warning.Length > 0)
                    {
                        // Gives the row the class attribute warning, which the template's styles
                        // can target.
                        node.Attributes.Add("class", "warning");
                    }
                }
            }

            // Returns the whole document's markup, including the values that SetCellValue inserted
            // as raw HTML.
            return htmlDoc.DocumentNode.OuterHtml;
        }

        /// <summary>
        /// Uses InnerHtml, so values that contain markup, such as &lt;br/&gt; from warnings or
        /// &amp;#8470;, render as HTML. When GetNodeByID returns null, the assignment throws, and
        /// the catch logs the marker and value instead of failing the report.
        /// </summary>
        private void SetCellValue(HtmlNode parentNode, string cellName, string cellValue)
        {
            try
            {
                HtmlNode node = GetNodeByID(parentNode, cellName);
                node.InnerHtml = cellValue;
            }
            catch
            {
                Log.Logger.Log($"Не удалось установить значение '{cellValue}' для ячейки {cellName}");
            }
        }       

        private HtmlNode GetNodeByID(HtmlNode parentNode, string ID)
        {
            try
            {
                // Single requires exactly one descendant with that id; finding none or several
                // both end in null through the catch.
                return parentNode.Descendants().Single(x => x.Id == ID);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        private HtmlNode GetNodeByName(HtmlNode parentNode, string Name)
        {
            try
            {
                // Matches an element with exactly one name attribute equal to Name. If no element
                // or more than one element matches, null is returned.
                return parentNode.Descendants().Single(x => x.Attributes.Where(y => y.Name == "name" && y.Value == Name).Count() == 1);
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
