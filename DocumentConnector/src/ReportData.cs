/*
 * Holds the report's header fields and its list of ReportItems. It can store or restore the whole
 * object as XML with XmlSerializer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DocumentConnector
{
    public class ReportData
    {
        public string check_device_name { get; set; }
        public string check_device_number { get; set; }
        public string number { get; set; }
        public string FIO { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, and code outside this class cannot replace the
        /// list itself.
        /// </summary>
        public List<ReportItem> reportItems { get; private set; } = new List<ReportItem>();      

        /// <summary>
        /// Делает копию экземпляра ReportData
        /// </summary>
        public ReportData Clone()
        {
            // The list is new but holds the same ReportItem objects. Rounding done by
            // ReportStrings on a clone therefore also changes the source's items.
            ReportData result = new ReportData()
            {
                check_device_name = check_device_name,
                check_device_number = check_device_number,
                number = number,
                FIO = FIO,
                reportItems = reportItems.ToList()
            };            

            return result;
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file.
        /// </summary>
        public void Save(string fileName)
        {
            XmlSerializer xml = new XmlSerializer(typeof(ReportData));
            using (FileStream file = new FileStream(fileName, FileMode.Create))
            {
                xml.Serialize(file, this);
            }
        }
        public static ReportData Load(string fileName)
        {
            XmlSerializer xml = new XmlSerializer(typeof(ReportData));
            using (FileStream file = new FileStream(fileName, FileMode.Open))
            {
                return (ReportData)xml.Deserialize(file);
            }
        }
    }
}
