/*
 * Holds the newest schedule version seen and its result, ignoring reports for older versions. It
 * also holds a refresh flag that can be raised only while the result is "applied" and is consumed
 * once control is ready.
 */
namespace Bralazo.Runtime;

internal sealed class ScheduleApplicationState
{
    public long Version { get; private set; }

    public string Result { get; private set; } = "none";

    public bool RefreshPending { get; private set; }

    public void Reset()
    {
        Version = 0;
        Result = "none";
        RefreshPending = false;
    }

    public bool IsObsolete(long version) => version < Version;

    public void Record(long version, string result)
    {
        if (IsObsolete(version))
            return;
        Version = version;
        Result = result;
        RefreshPending = false;
    }

    public bool ReconcileCommitted(long appliedVersion)
    {
        // Versions below 1 are rejected and an equal version is accepted: with Version 3,
        // reconciling 3 or 4 marks it applied, while reconciling 2 returns false.
        if (appliedVersion < 1 || Version > appliedVersion)
            return false;
        Version = appliedVersion;
        Result = "applied";
        return true;
    }

    public void DeferRefresh()
    {
        if (Result == "applied")
            RefreshPending = true;
    }

    public bool CompleteRefresh(bool controlReady)
    {
        if (!controlReady || !RefreshPending || Result != "applied")
            return false;
        RefreshPending = false;
        return true;
    }
}
