using utils;

namespace mpa
{
    public enum AxisType
    {
        Time,
        Current
    }

    /// <summary>
    /// The chart's axis, labelling its ticks as times (ms) or as currents (mA).
    /// </summary>
    public class PlotAxis : InteractiveDataDisplay.WPF.PlotAxis
    {
        private AxisType m_AxisType;

        public AxisType AxisType
        {
            get { return m_AxisType; }
            set
            {
                m_AxisType = value;
                InvalidateVisual();
            }
        }

        protected override string FormatTick(double value)
        {
            return m_AxisType == AxisType.Time ? Utils.FormatTime(value) : Utils.FormatCurrent(value);
        }
    }
}
