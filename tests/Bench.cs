using DataConnector;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Settings.Load and Save work on config.xml and strings.xml in the working directory, and
    /// Settings.STR reads what Load read: tests that touch them run one at a time.
    /// </summary>
    [CollectionDefinition("Files", DisableParallelization = true)]
    public class FilesCollection
    {
    }

    /// <summary>
    /// Devices configured as the device page configures them, through Settings.GetDevice().
    /// </summary>
    public static class Bench
    {
        public static Settings Configured(IPS_Mod mod = IPS_Mod.MPA14)
        {
            Settings s = Settings.GetDefault();
            Device d = s.GetDevice();
            d.Name = "Эталон";
            d.ID = "17";
            d.g = 9.81m;
            d.precise_class = 0.005;
            d.AddLoad("1", 0.5m, 7900m, LoadType.Load);
            d.AddLoad("2", 0.2m, 7900m, LoadType.Load);
            d.AddLoad("3", 0.2m, 7900m, LoadType.Load);
            d.AddLoad("4", 0.1m, 7900m, LoadType.Load);
            d.AddLoad("Г", 0.01m, 7900m, LoadType.Weight);
            d.AddIPS(mod, "1", 0.5m, 0.2m, 7900m, 10m, 1m, 100m);
            for (int x = 1; x <= 5; x++)
            {
                d.T.Add(new Pair { A = x, B = x });
                d.P.Add(new Pair { A = x, B = x });
            }
            d.UpdateCoeff();
            return s;
        }

        public static Status Target(decimal p, MeasureUnits units, PressureMode mode)
        {
            return new Status { temp = 20, press = 5, P_target = p, Units = units, Mode = mode };
        }
    }
}
