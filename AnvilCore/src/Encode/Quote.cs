/*
 * Lists target languages for quoting, Unicode escape notations, and whether URL encoding covers
 * one component or a whole URL.
 */
namespace Anvil.Core.Encode;

public enum QuoteLanguage { Json, JavaScript, CSharp, Java, Python, Go, C, Sql, PowerShell, Bash }
public enum UnicodeEscapeStyle { BackslashU4, BackslashUBraces, BackslashU8, UPlus, HtmlHex }
public enum UrlForm { Component, WholeUrl }
