/*
 * Defines the keys for sorting lines (text, natural numeric order or length) and which side of a
 * line to trim.
 */
using System.Numerics;

namespace Anvil.Core.Text;

public enum SortBy { Text, NaturalNumbers, Length }
public enum TrimSide { Both, Start, End }
