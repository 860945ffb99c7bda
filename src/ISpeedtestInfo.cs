/*
 * Exposes a read-only SpeedtestInfo object that implementing types must supply.
 */
using PMPractice.Db;

namespace GALTARIA {
    public interface ISpeedtestInfo {
        SpeedtestInfo speedtestInfo { get; }
    }
}
