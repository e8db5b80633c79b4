/*
 * Holds state shared across the application's windows: the loaded settings, the selected pressure
 * mode and units, worker and thread references, and notifying flags for the out-of-limit and
 * password states. The static Init fills the display-name tables for modes and units through
 * Settings.STR, and it must run before those dictionaries are read, since they are null until
 * then. TextBox_CheckDecimal takes TextCompositionEventArgs, so it fits preview-text-input
 * handlers; it rejects keystrokes that would leave the box holding something other than a decimal
 * number.
 */
using DataConnector;
using Xceed.Wpf.Toolkit;

using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WpfApplication1
{
    public class SharedResources : INotifyPropertyChanged
    {
        /// <summary>
        /// WorkMode selected by user
        /// </summary>
        public PressureMode mode;
        /// <summary>
        /// Измерительная единица. Выбирается при клике на ячейку плюс-минус
        /// </summary>
        public MeasureUnits selectedUnits = MeasureUnits.kPa;

        public Settings settings;
        public Worker worker;
        public bool saveCommited;

        public static Dictionary<PressureMode, string> WorkModeList;
        public static Dictionary<MeasureUnits, string> MeasureUnitsList;

        public SharedResources()
        {
            // Settings are loaded once per instance at construction, so every window using the
            // same instance sees the same Settings object.
            this.settings = Settings.Load();
        }

        private bool isOutLimit;
        public bool IsOutLimit
        {
            get => isOutLimit;
            set
            {
                isOutLimit = value;
                OnPropertyChanged("IsOutLimit");
            }
        }




        /// <summary>
        /// Should be reset to false every time we close or open settings window
        /// </summary>
        private bool isPasswordEntered;
        public bool IsPasswordEntered
        {
            get => isPasswordEntered;
            set
            {
                isPasswordEntered = value;
                OnPropertyChanged("IsPasswordEntered");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        // Validating(text inputer)
        string signedDecimalPattern = @"^\-?\d*(\.\d*)?$";
        /// <summary>
        /// The unsigned pattern must start with a digit, so "." or "-" typed first is rejected. The
        /// signed pattern above also accepts empty text, "-" and ".", so a number can be typed one
        /// character at a time.
        /// </summary>
        string unsignedDecimalPattern = @"^[0-9]\d*(\.\d*)?$";
        public void TextBox_CheckDecimal(object sender, TextCompositionEventArgs e, bool isSigned)
        {
            TextBox txtBox = (TextBox)sender;
            // Builds the text as it would be after the keystroke: the part before the selection,
            // then the typed text, then the part after the selection, so selected text counts as
            // replaced. For example, "12.5" with "2" selected and "." typed gives "1..5", which
            // fails.
            string fullText = txtBox.Text.Substring(0, txtBox.SelectionStart)
                + e.Text
                + txtBox.Text.Substring(txtBox.SelectionStart + txtBox.SelectionLength);
            Regex rgx = new Regex(isSigned ? signedDecimalPattern : unsignedDecimalPattern);
            // Setting Handled to true cancels the input, so only keystrokes that produce a match
            // reach the box.
            e.Handled = (!(rgx.IsMatch(fullText)));
        }

        public static bool IsDebugMode = false;
        public static bool UseFakeThread = false;
        public OnStatusUpdatedDelegate statusUpdate;
        public Thread UIthread;

        public static void Init()
        {
            // Display names come from Settings.STR keyed by the enum name, so a mode or unit
            // missing here has no display name in these tables.
            WorkModeList = new Dictionary<PressureMode, string>
            {
                {PressureMode.Absolute,      Settings.STR(PressureMode.Absolute.ToString())       },
                {PressureMode.Overpressure,  Settings.STR(PressureMode.Overpressure.ToString())   }
            };
            MeasureUnitsList = new Dictionary<MeasureUnits, string>
            {
                // Отображаемые измерительные единицы (в главном окне - уровень 2 вкладки АПМХ Поверка на эталонах)
                {MeasureUnits.Pa,            Settings.STR("Pa")         },
                {MeasureUnits.gPa,           Settings.STR("gPa")        },
                {MeasureUnits.kPa,           Settings.STR("kPa")        },
                {MeasureUnits.MPa,           Settings.STR("MPa")        },
                {MeasureUnits.bar,           Settings.STR("bar")        },
                {MeasureUnits.kgs_cm2,       Settings.STR("kgs_cm2")    }
            };
        }

        /// <summary>
        /// Static instance slot; nothing in this class assigns it.
        /// </summary>
        public static SharedResources res;
    }
}
