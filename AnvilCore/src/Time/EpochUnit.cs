/*
 * Lists epoch timestamp units from seconds down to nanoseconds, plus an Auto choice.
 */
namespace Anvil.Core.Time;

public enum EpochUnit { Auto, Seconds, Milliseconds, Microseconds, Nanoseconds }
