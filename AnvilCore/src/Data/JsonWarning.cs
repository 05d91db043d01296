using System.Buffers.Binary;
using System.Text.Json;

namespace Anvil.Core.Data;

/// <summary>One finding. Line and column are 1 based; 0 means not known.</summary>
public sealed record JsonWarning( string Message, int Line = 0, int Column = 0 );
