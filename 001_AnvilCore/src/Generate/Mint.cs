using System.Security.Cryptography;
using Anvil.Core;

namespace Anvil.Core.Generate;

/// <summary>
/// Random-byte source contract; Fill is handed the whole span to write into.
/// </summary>
public interface IRandomSource
{
    void Fill(Span<byte> buffer);
}

public enum LoremUnit { Words, Sentences, Paragraphs }
