/*
 * Lists two scan directions and five text encodings, including both UTF-16 byte orders, for a hex
 * view.
 */
namespace Anvil.Core.View;

public enum HexDirection { Forward, Backward }
public enum HexTextEncoding { Utf8, Utf16LE, Utf16BE, Latin1, Windows1252 }
