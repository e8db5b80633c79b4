/*
 * Declares the shared option sets (IPS_Mod, gas, load kind, pressure reference and measurement
 * unit) and the callback shapes used when a status changes or a test finishes.
 */
using Log;

namespace DataConnector
{
    public enum IPS_Mod
    {
        MPA0205,
        MPA14,
        MPA1025,
        MPA50100
    }

    public enum Gas
    {
        Air,
        Nitrous
    }

    public enum LoadType
    {
        Load,
        Plate,
        Cap,
        Bowl,
        Weight
    }


    public enum PressureMode
    {
        Absolute,
        Overpressure
    }

    public enum MeasureUnits
    {
        Pa,
        kPa,
        MPa,
        bar,
        kgs_cm2,
        gPa
    }

    public delegate void OnStatusUpdatedDelegate(Status status);

    public delegate void OnTestCompleteDelegate(bool isSuccess);
}
