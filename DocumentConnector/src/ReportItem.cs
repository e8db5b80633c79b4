using DataConnector;
using System.Collections.Generic;
using System.Linq;

namespace DocumentConnector
{
    /// <summary>
    /// Класс описывает одну запись в журнале из которых состоит протокол
    /// </summary>
    public class ReportItem
    {
        private decimal pressure_mpa;
        /// <summary>
        /// Показания эталонного датчика (проверяющего устройства)
        /// </summary>
        public decimal Pressure_mpa {
            get
            {
                return pressure_mpa;
            }
            set
            {
                pressure_mpa = value;
                Pressure_diff = pressure_actual - value;
            }
        }

        private decimal pressure_actual;
        /// <summary>
        /// Показания датчика проверяемого устройства
        /// </summary>
        public decimal Pressure_actual {
            get
            {
                return pressure_actual;
            }
            set
            {
                pressure_actual = value;
                Pressure_diff = value - pressure_mpa;
            }
        }

        /// <summary>
        /// время создания записи в миллисекундах
        /// </summary>
        public int RecordID { get; set; }

        /// <summary>
        /// Разность показаний проверяющего устройства с эталонным
        /// </summary>
        public decimal Pressure_diff { get; set; }
        /// <summary>
        /// Суммарная масса набранных грузов для создания нужного давления
        /// </summary>
        public decimal Loads_mass { get; set; }

        /// <summary>
        /// Состояние устройства на момент измерения
        /// </summary>
        public Status Device_status { get; set; }

        /// <summary>
        /// Пользовательские настройки на момент измерения
        /// </summary>
        public Settings Settings { get; set; }

        /// <summary>
        /// Список грузов, необходимых для создания давления. Если этот параметр равен null, то в отчете будет выводиться
        /// информация для всех грузов из Settings
        /// </summary>
        public List<Load> Loads { get; set; }

        public ReportItem Clone()
        {
            return new ReportItem()
            {
                RecordID = RecordID,
                Pressure_mpa = Pressure_mpa,
                Pressure_actual = Pressure_actual,
                Pressure_diff = Pressure_diff,
                Loads_mass = Loads_mass,
                Device_status = Device_status?.Clone(),
                Settings = Settings,
                Loads = Loads?.ToList()
            };
        }
    }
}
