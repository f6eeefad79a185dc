/*
 * Groups Pid, StartedTicks and ArmedUtc into one value-compared, init-only record.
 */
namespace NativeSaves;

public record GameGuard(int Pid, long StartedTicks, DateTime ArmedUtc);
