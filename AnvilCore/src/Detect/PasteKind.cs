namespace Anvil.Core.Detect;

/// <summary>The kinds of text smart paste can recognise.</summary>
public enum PasteKind
{
    Json, Xml, Html, Yaml, Toml, Csv, Sql, Jwt, Base64, DataUrl, Hex, HtmlEntities, Url, UrlEncoded,
    IpAddress, Uuid, Ulid, UnixTimestamp, Number, Cron, PemCertificate, PemBlock, PrivateKey
}
