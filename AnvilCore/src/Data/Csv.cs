/*
 * Reads and writes delimited text. Parse takes the delimiter as given or guessed by Detect from
 * the first data line. It then walks the text once, one cell per loop pass, and collects rows of
 * strings, a parallel per-cell flag saying whether each cell was quoted, and a list of
 * diagnostics. Write goes the other way and quotes only the cells that need it. It also forces
 * quotes on a lone empty cell, because Parse drops a line holding one unquoted empty cell as
 * blank.
 */
using System.Text;

namespace Anvil.Core.Data;

/// <summary>Comma/semicolon/tab separated files, with quotes.</summary>
public static class Csv
{
    /// <summary>
    /// Any value other than the three named ones, including Auto, yields the fallback; Parse passes
    /// Detect's guess for Auto and ',' otherwise.
    /// </summary>
    public static char Character( CsvDelimiter d, char auto = ',' )
        => d switch
        {
            CsvDelimiter.Comma     => ',',
            CsvDelimiter.Semicolon => ';',
            CsvDelimiter.Tab       => '\t',
            _                      => auto
        };

    /// <summary>Guesses the delimiter: the most common of (","),(";"),(tab) on the first non-empty line, outside quotes.</summary>
    public static char Detect( string text )
    {
        ArgumentNullException.ThrowIfNull( text );
        // Counts the three candidates outside quotes only; each quote toggles q, so a doubled
        // quote toggles twice and leaves the state unchanged.
        int c = 0, s = 0, t = 0;
        bool q = false, sawData = false;
        foreach ( char ch in text )
        {
            // Any character other than a line break counts as data, so leading blank lines are
            // skipped and the scan stops only at the first line break after some data.
            if ( ch is not '\n' and not '\r' ) sawData = true;
            if ( ch == '"' ) { q = !q; continue; }
            if ( q ) continue;
            if ( ch == ',' ) c++;
            else if ( ch == ';' ) s++;
            else if ( ch == '\t' ) t++;
            else if ( ch is '\n' or '\r' && sawData ) break;
        }
        // Comma wins ties. Tab needs strictly more than commas and at least as many as semicolons.
        // Example: 'a;b,c;d' gives 1 comma and 2 semicolons, so ';'. Empty text or no candidates
        // gives ','.
        return t > c && t >= s ? '\t' : s > c ? ';' : ',';
    }

    /// <summary>Parses CSV. A stray quote is kept and reported; an unterminated quote is an error.</summary>
    public static CsvTable Parse( string text, CsvDelimiter delimiter = CsvDelimiter.Auto, Work? work = null )
    {
        ArgumentNullException.ThrowIfNull( text );
        work ??= Work.None;
        // A leading byte order mark is dropped before detection so it does not become part of the
        // first cell.
        if ( text.Length > 0 && text[ 0 ] == '\uFEFF' ) text = text[ 1.. ];
        char d = Character( delimiter, delimiter == CsvDelimiter.Auto ? Detect( text ) : ',' );

        var rows      = new List<IReadOnlyList<string>>();
        // One bool[] per kept row, at the same index as rows, marking which cells were written in
        // quotes.
        var quotedRow = new List<bool[]>();
        var diag      = new List<string>();
        var row       = new List<string>();
        var rowQ      = new List<bool>();
        var sb        = new StringBuilder();
        int i = 0, n = text.Length, line = 1, lineStart = 0;
        // Never reset, so only the first stray quote in unquoted text is reported in a whole
        // parse.
        bool strayQuote = false;

        void EndRow( bool sawSomething )
        {
            if ( sawSomething || row.Count > 0 )
            {
                rows.Add( row.ToArray() );
                quotedRow.Add( rowQ.ToArray() );
            }
            row.Clear();
            rowQ.Clear();
            // Cancellation and progress run once every 1024 kept rows, since rows.Count only grows
            // here.
            if ( ( rows.Count & 1023 ) == 0 ) { work.Check(); work.Report( i, n ); }
        }

        while ( i < n )
        {
            bool isQuoted = false;
            sb.Clear();

            if ( text[ i ] == '"' )
            {
                isQuoted = true;
                int qLine = line, qCol = i - lineStart + 1;
                i++;
                while ( true )
                {
                    // The error points at the opening quote, saved in qLine and qCol before line
                    // counting inside the value moves on.
                    if ( i >= n ) throw new InputException( "A value that starts with a double quote here is never closed.", line: qLine, column: qCol );
                    char ch = text[ i ];
                    if ( ch == '"' )
                    {
                        // A doubled quote inside quotes stands for one quote: "a""b" gives a"b.
                        if ( i + 1 < n && text[ i + 1 ] == '"' ) { sb.Append( '"' ); i += 2; continue; }
                        i++;
                        break;
                    }
                    // Line breaks inside a quoted value still advance the line count; CR LF counts
                    // once, because a CR is counted only when no LF follows it.
                    if ( ch == '\n' || ( ch == '\r' && ( i + 1 >= n || text[ i + 1 ] != '\n' ) ) ) { line++; lineStart = i + 1; }
                    sb.Append( ch ); i++;
                }
                // After the closing quote only a delimiter, a line break or the end of text may
                // follow.
                if ( i < n && text[ i ] != d && text[ i ] != '\n' && text[ i ] != '\r' )
                    throw new InputException( "There is text right after a closing double quote. A quote inside a quoted value must be doubled (\"\").",
                                              line: line, column: i - lineStart + 1 );
            }
            else
            {
                int start = i;
                while ( i < n && text[ i ] != d && text[ i ] != '\n' && text[ i ] != '\r' )
                {
                    if ( text[ i ] == '"' && !strayQuote )
                    {
                        strayQuote = true;
                        diag.Add( $"Line {line}, column {i - lineStart + 1}: a double quote appears inside a value that is not in quotes. It was kept as it is." );
                    }
                    i++;
                }
                sb.Append( text, start, i - start );
            }

            row.Add( sb.ToString() );
            rowQ.Add( isQuoted );

            if ( i >= n ) break;
            if ( text[ i ] == d )
            {
                i++;
                // A delimiter as the very last character means one more, empty cell: 'a,' ends as
                // ['a', ''].
                if ( i >= n ) { row.Add( "" ); rowQ.Add( false ); }
                continue;
            }

            // end of line
            bool blank = row.Count == 1 && !isQuoted && sb.Length == 0;
            // CR LF is consumed as one line break; a lone CR or LF also ends the row.
            if ( text[ i ] == '\r' && i + 1 < n && text[ i + 1 ] == '\n' ) i++;
            i++;
            line++;
            lineStart = i;
            // A line holding one unquoted empty cell is a blank line and yields no row, while a
            // line holding just "" is a row with one empty cell.
            if ( blank ) { row.Clear(); rowQ.Clear(); continue; }
            EndRow( true );
        }
        // Text without a final line break leaves its last row here, under the same blank-line
        // rule.
        if ( row.Count > 0 && !( row.Count == 1 && row[ 0 ].Length == 0 && !rowQ[ 0 ] ) ) EndRow( true );
        work.Report( 1 );

        return new CsvTable( rows, d, diag ) { Quoted = quotedRow };
    }

    /// <summary>Writes a table back out as CSV (a value gets quotes if it contains the delimiter, a quote or a line break).</summary>
    public static string Write( IEnumerable<IReadOnlyList<string>> rows, char delimiter = ',', string newLine = "\r\n", Work? work = null )
    {
        ArgumentNullException.ThrowIfNull( rows );
        work ??= Work.None;
        var sb = new StringBuilder();
        int k = 0;
        foreach ( var row in rows )
        {
            // Cancellation is checked once per 1024 rows.
            if ( ( ++k & 1023 ) == 0 ) work.Check();
            for ( int j = 0; j < row.Count; j++ )
            {
                if ( j > 0 ) sb.Append( delimiter );
                // A null cell is written as empty.
                // A lone empty cell is quoted so the row is not read back as a blank line.
                AppendCell( sb, row[ j ] ?? "", delimiter, row.Count == 1 && string.IsNullOrEmpty( row[ j ] ) );
            }
            // An empty row becomes one quoted empty cell so it is not dropped as a blank line; it
            // reads back as a row with one empty cell.
            if ( row.Count == 0 ) sb.Append( "\"\"" );
            sb.Append( newLine );
        }
        return sb.ToString();
    }

    internal static void AppendCell( StringBuilder sb, string value, char delimiter, bool forceQuotes )
    {
        if ( !( forceQuotes || NeedsQuotes( value, delimiter ) ) ) { sb.Append( value ); return; }
        // Inner quotes are doubled, so say "hi" becomes "say ""hi""".
        sb.Append( '"' ).Append( value.Replace( "\"", "\"\"" ) ).Append( '"' );
    }

    private static bool NeedsQuotes( string v, char delimiter )
    {
        // An empty value needs quotes only when Write forces them for a lone cell.
        if ( v.Length == 0 ) return false;
        // Leading or trailing spaces also trigger quotes.
        if ( v[ 0 ] == ' ' || v[ ^1 ] == ' ' ) return true;
        foreach ( char c in v ) if ( c == delimiter || c == '"' || c == '\n' || c == '\r' ) return true;
        return false;
    }
}
