/*
 * Reports whether a regular expression run finished or stopped on its time limit.
 */
namespace Anvil.Core.Regexp;

public enum RegexStatus { Completed, TimedOut }
