/*
 * Turns ReportData into the display strings placed in the report templates. The constructor takes
 * the settings and device from the first item, throws when no device is configured, and rounds
 * every item's numbers in place. GetStringFor then maps a marker and an item index to text,
 * combining Settings.STR lookups with data fields. Device and conditions strings describe the
 * first item's settings, while per-item strings read each item.
 */
using DataConnector;
using System;
using System.Linq;
using Math = DataConnector.Math;

namespace DocumentConnector
{
    public class ReportStrings
    {
        private ReportData data;
        private Settings s;
        private Device device;

        /// <summary>
        /// Private, so code outside the class can only build an instance through the data
        /// constructor, which sets up s and device.
        /// </summary>
        private ReportStrings() { }

        public ReportStrings(ReportData data)
        {
            this.data = data;
            // The first item's settings and device serve all header strings and the IPS lookups in
            // WarningMessage; the constructor needs at least one item.
            s = data.reportItems[0].Settings;
            device = s.GetDevice();
            if (device == null)
            {
                throw new Exception("Прибор не сконфигурирован");
            }
            // Each item is rounded with its own device's precision class and extra digits. The
            // data passed in is changed, so building a second ReportStrings on the same data
            // rounds again.
            for (int i = 0; i < data.reportItems.Count; i++)
            {
                ReportItem item = data.reportItems[i];
                double class_precise = item.Settings.GetDevice().precise_class;
                int r = item.Settings.AdditionalRoundDigits;
                item.Loads_mass = Math.Round(item.Loads_mass, class_precise, r);
                item.Pressure_mpa = Math.Round(item.Pressure_mpa, class_precise, r);
                item.Pressure_actual = Math.Round(item.Pressure_actual, class_precise, r);
                // Pressure_diff is rounded last. Setting Pressure_mpa and then Pressure_actual
                // makes the setters recompute the difference as rounded actual minus rounded mpa,
                // and this line rounds that result.
                item.Pressure_diff = Math.Round(item.Pressure_diff, class_precise, r);
            }
        }

        /// <summary>
        /// itemIndex matters only for per-item markers; header markers ignore it. An unknown marker
        /// yields the literal text {Unknown marker}, which then appears in the report.
        /// </summary>
        public string GetStringFor(string marker, int itemIndex = 0)
        {
            // Dividing by 1.0m leaves every value as stored, and the unit label comes from the
            // item's Device_status.Units.
            decimal basicUnitsToMPaUnits = 1.0m;

            switch (marker)
            {
                case ("{report_title}"):
                    // The label and the value are joined: a number of 15 gives the label text
                    // followed by " №15".
                    return Settings.STR(marker) + " №" + data.number;
                case ("{check_date}"):
                    // Uses the local date at the time of generation, in dd.MM.yyyy form, rather
                    // than a date stored in the data.
                    return Settings.STR(marker) + ": " + DateTime.Now.ToString("dd.MM.yyyy");
                case ("{FIO}"):
                    return Settings.STR(marker) + ": " + data.FIO;
                case ("{device_name}"):
                    return DeviceNameString();
                case ("{check_device_name}"):
                    // &#8470; is an HTML character reference, so it shows as a sign only where the
                    // text is rendered as HTML.
                    return data.check_device_name + ", &#8470;" + data.check_device_number;
                case ("{check_conditions}"):
                    return CheckConditionsString();
                case ("{pressure_mode}"):
                    return DeviceNameString();
                case ("{device_details}"):
                    return ItemDeviceDetailsString(itemIndex);
                case ("{device_data}"):
                    return (data.reportItems[itemIndex].Pressure_mpa / basicUnitsToMPaUnits).ToString() + " " + Settings.STR(data.reportItems[itemIndex].Device_status.Units.ToString());
                case ("{check_device_data}"):
                    return (data.reportItems[itemIndex].Pressure_actual / basicUnitsToMPaUnits).ToString() + " " + Settings.STR(data.reportItems[itemIndex].Device_status.Units.ToString());
                case ("{data_difference}"):
                    return (data.reportItems[itemIndex].Pressure_diff / basicUnitsToMPaUnits).ToString() + " " + Settings.STR(data.reportItems[itemIndex].Device_status.Units.ToString());
                case ("{warning_message}"):
                    return WarningMessage(itemIndex);

                default:
                    return "{Unknown marker}";
            }
        }

       

        /// <summary>
        /// Lists only the IPS entries that at least one item selected, in index order.
        /// </summary>
        private string DeviceNameString()
        {
            string ips_name_list = "";
            for (int i = 0; i < device.ips.Count; i++)
            {
                if (data.reportItems.Where(x => x.Device_status.SelectedIPSindex == i).Count() > 0)
                {
                    IPS ips = device.ips[i];
                    // Each limit passes through GetBasicUnitsPressure with bar and false, and the
                    // result passes through it again with bar and true. k and l are the values
                    // printed next to the MPa label.
                    decimal a = Math.GetBasicUnitsPressure(ips.lower_limit, MeasureUnits.bar, false);
                    decimal b = Math.GetBasicUnitsPressure(ips.upper_limit, MeasureUnits.bar, false);
                    decimal k = Math.GetBasicUnitsPressure(a, MeasureUnits.bar, true);
                    decimal l = Math.GetBasicUnitsPressure(b, MeasureUnits.bar, true);

                    ips_name_list += Settings.STR(ips.mod.ToString()) + " №" + ips.number + " (" + k.ToString() + "..." + l.ToString() + " " + Settings.STR("MPa") + "), ";
                }
            }
            if (ips_name_list.Length > 0)
            {
                // Drops the trailing separator, so "A, B, " becomes "A, B". Nothing is trimmed
                // when no IPS was selected.
                ips_name_list = ips_name_list.Substring(0, ips_name_list.Length - 2);
            }
            return device.Name + ", &#8470;" + device.ID + ", " + Settings.STR("{precise_class}") + " " + device.precise_class.ToString() + ", " + Settings.STR("{ips_name_list}") + " " + ips_name_list;
        }

        private string CheckConditionsString()
        {
            // All values come from the first item's environment settings and from the device's g.
            return Settings.STR("{temperature}") + " " + s.Environment.Temp.ToString() + " " + Settings.STR("temp_units") + ", "
                + Settings.STR("{humidity}") + " " + s.Environment.Humidity.ToString() + "%, "
                + Settings.STR("{atmospheric_pressure}") + " " + s.Environment.Press.ToString() + Settings.STR("kPa") + ", "
                + Settings.STR("{level_diff}") + " " + s.Environment.Ips_gap.ToString() + " " + Settings.STR("mm") + ", "
                + Settings.STR("{working_gas}") + " " + Settings.STR(s.Environment.Gas.ToString()).ToLower() + ", "
                + Settings.STR("{g_accel}") + " " + device.g.ToString() + Settings.STR("m_s2");
        }

        private string ItemDeviceDetailsString(int i)
        {
            ReportItem item = data.reportItems[i];
            // Absolute mode puts the residual pressure and vacuum readings in front. The IPS
            // position is the count of set flags among ips1 to ips4; ips1 and ips3 set gives 2.
            // Load names come from item.Loads, or from all device loads when that is null. Each
            // name is followed by a comma, which leads into the mass part, whose label depends on
            // the mode.
            return (item.Device_status.Mode == PressureMode.Absolute ? Settings.STR("{pressure_remain}") + ": " + item.Device_status.press + " " + Settings.STR("Pa") + " / " + Settings.STR("vacumetr") + ": " + item.Device_status.vacuum + " " + Settings.STR("bar") + " / " : "")
                + Settings.STR("{ips_position}") + ": " + (
                (item.Device_status.ips1 ? 1 : 0) + (item.Device_status.ips2 ? 1 : 0) + (item.Device_status.ips3 ? 1 : 0) + (item.Device_status.ips4 ? 1 : 0)
                ).ToString() + " / " + Settings.STR("ips_temp") + ", " + Settings.STR("temp_units") + ": " + item.Device_status.temp + " / " + Settings.STR("{load_names}") + ": "
                + string.Concat((item.Loads ?? item.Settings.GetDevice().loads).Select(x => x.name + ", "))
                + (item.Device_status.Mode == PressureMode.Absolute ? Settings.STR("{summ_mass}") + ": " + item.Loads_mass + Settings.STR("kg") : Settings.STR("{summ_mass2}") + ": " + item.Loads_mass + Settings.STR("kg"));
        }

        /// <summary>
        /// Returns an empty string when the target lies within the selected IPS range. The
        /// connectors treat any non-empty result as a warning and highlight that row.
        /// </summary>
        private string WarningMessage(int i)
        {
            ReportItem item = data.reportItems[i];
            // Uses the first item's device together with this item's selected IPS index.
            IPS ips = device.ips[item.Device_status.SelectedIPSindex];
            decimal lowerlimit = Math.GetBasicUnitsPressure(ips.lower_limit, MeasureUnits.bar, false);
            decimal upperlimit = Math.GetBasicUnitsPressure(ips.upper_limit, MeasureUnits.bar, false);
            string VChechN = "";
            decimal target_value = item.Device_status.P_target;
            MeasureUnits target_unit = item.Device_status.Units;

            // The target is compared after conversion from its own unit to the basic units the bar
            // limits were converted into. Each message ends with <br/>, so the text is meant to be
            // rendered as HTML.
            if (Math.GetBasicUnitsPressure(target_value, target_unit) > upperlimit)
            {
                VChechN += Settings.STR("{warning_greater_max}");
                VChechN += "<br/>";
            }
            if (Math.GetBasicUnitsPressure(target_value, target_unit) < lowerlimit)
            {
                VChechN += Settings.STR("{warning_lower_min}");
                VChechN += "<br/>";
            }
            return VChechN;
        }
    }
}
