namespace Anvil.Core.Data;

/// <summary>The indent written by pretty printing. Two spaces is the first member, so it is the default.</summary>
public enum JsonIndent { Two, Four, Tab }

/// <summary>The character between CSV fields; Auto works it out from the text.</summary>
public enum CsvDelimiter { Auto, Comma, Semicolon, Tab }

/// <summary>The formats the converter reads and writes.</summary>
public enum DataFormat { Json, Yaml, Xml, Toml, Csv }

/// <summary>The kind of value a <see cref="DataNode"/> holds.</summary>
public enum DataKind { Null, Bool, Number, String, Array, Object }

/// <summary>The kind of a JSON value.</summary>
public enum JsonKind { Null, Boolean, Number, String, Array, Object }
