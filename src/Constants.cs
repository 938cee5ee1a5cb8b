/*
 * Shared constants and enums: a telemetry service name, the roles a machine can have, and the
 * states a PVS task can report.
 */
namespace ScoutUtil.Utils.Common
{
    public static class Constants
    {
        public const string OBROTRO_TELEMETRY_SERVICE = "ObrotroTelemetryService";
    }

    public enum InstallationType
    {
        None,
        XDDDC,
        XDVDA,
        StoreFront,
        PVS,
        XDConnector
    }

    public enum PVSCollectionState
    {
        Unknown,
        Started,
        Cancelled,
        Completed
    }
}
