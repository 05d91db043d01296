/*
 * Classifies a wall-clock time as normal, skipped or repeated, the cases that daylight-saving
 * transitions produce.
 */
using System.Collections.Frozen;

namespace Anvil.Core.Time;

public enum WallClockKind { Normal, Skipped, Repeated }
