using System.Text;
using System.Text.Json;

namespace Anvil.Core.Data;

/// <summary>The text a JSON verb wrote, with its report.</summary>
public sealed record JsonOutput( string Text, JsonReport Report );

/// <summary>One stop shop for JSON: check, minify, pretty print, sort the keys. Nothing runs. Nothing leaves.</summary>
public static class Json
{
    // ---------------------------------------------------------------------
    // The verbs
    // ---------------------------------------------------------------------

    /// <summary>Validate, pretty print, or both. Key order, duplicate keys and number text are kept as in the input.</summary>
    public static JsonOutput Format( string text, JsonIndent indent = JsonIndent.Two, bool lenient = false, Work? work = null )
        => Rewrite( text, JsonText.IndentText( indent ), lenient, work );

    /// <summary>Validate and write on one line.</summary>
    public static JsonOutput Minify( string text, bool lenient = false, Work? work = null )
        => Rewrite( text, null, lenient, work );

    /// <summary>Validate only. Nothing is written anywhere.</summary>
    public static JsonReport Validate( string text, bool lenient = false, Work? work = null )
    {
        using var input = new MemoryStream( JsonText.ToUtf8( text ), false );
        // No sink is passed, so tokens are only read and checked.
        return JsonEngine.Run( input, null, lenient, defaultMaxDepth: 10000, work, enforceSourceLimits: false );
    }

    /// <summary>Ordinal comparison of the key names, at every level. The numbers are written back as they were.</summary>
    public static JsonOutput SortKeys( string text, JsonIndent indent = JsonIndent.Two, bool lenient = false, Work? work = null )
    {
        // Raw text is kept so escaped names and strings come out byte for byte.
        var (root, report) = DataNodeJson.Parse( text, lenient, keepRaw: true, work );
        var stack = new Stack<DataNode>();
        stack.Push( root );
        while ( stack.Count > 0 )
        {
            var node = stack.Pop();
            if ( node.Kind == DataKind.Object )
            {
                // OrderBy is stable, so duplicate keys keep their order. The comparison uses
                // unescaped names, not raw text.
                var sorted = node.Members!.OrderBy( m => m.Name, StringComparer.Ordinal ).ToList();
                node.Members = sorted;
                // An explicit stack replaces recursion, so deep input cannot overflow the call
                // stack.
                foreach ( var m in sorted ) if ( !m.Value.IsScalar ) stack.Push( m.Value );
            }
            else if ( node.Kind == DataKind.Array )
            {
                foreach ( var item in node.Items! ) if ( !item.IsScalar ) stack.Push( item );
            }
        }
        return new JsonOutput( DataNodeJson.Write( root, JsonText.IndentText( indent ), work ), report );
    }

    // ---------------------------------------------------------------------
    // Byte level (same pipeline, no tree): bytes are copied, not understood.
    // ---------------------------------------------------------------------

    private static JsonOutput Rewrite( string text, string? indent, bool lenient, Work? work )
    {
        var bytes = JsonText.ToUtf8( text );
        using var input = new MemoryStream( bytes, false );
        // This is only an initial size: output is input size when minified, plus half when
        // indented; the stream grows past it.
        using var output = new MemoryStream( indent is null ? bytes.Length : bytes.Length + bytes.Length / 2 );
        var report = JsonEngine.Run( input, new WriterSink( output, indent ), lenient, defaultMaxDepth: 10000, work, enforceSourceLimits: true );
        // GetBuffer avoids a copy; only the first Length bytes are valid.
        return new JsonOutput( Encoding.UTF8.GetString( output.GetBuffer(), 0, (int) output.Length ), report );
    }

    /// <summary>Stream version: reads and writes in parts, keeps no tree.</summary>
    public static JsonReport Format( Stream input, Stream output, JsonIndent indent = JsonIndent.Two, bool lenient = false, Work? work = null )
    {
        ArgumentNullException.ThrowIfNull( output );
        return JsonEngine.Run( input, new WriterSink( output, JsonText.IndentText( indent ) ), lenient, 10000, work, enforceSourceLimits: true );
    }

    public static JsonReport Minify( Stream input, Stream output, bool lenient = false, Work? work = null )
    {
        ArgumentNullException.ThrowIfNull( output );
        return JsonEngine.Run( input, new WriterSink( output, null ), lenient, 10000, work, enforceSourceLimits: true );
    }

    public static JsonReport Validate( Stream input, bool lenient = false, Work? work = null )
        => JsonEngine.Run( input, null, lenient, 10000, work, enforceSourceLimits: false );

    // ---------------------------------------------------------------------
    // Escape / unescape a text snippet
    // ---------------------------------------------------------------------

    /// <summary>The text as a JSON string value (no quotes unless asked for). Nothing else is done.</summary>
    public static string Escape( string text, bool quotes = false, bool asciiOnly = false )
    {
        ArgumentNullException.ThrowIfNull( text );
        var sb = new StringBuilder( text.Length + 16 );
        if ( quotes ) sb.Append( '"' );
        JsonText.AppendEscaped( sb, text, asciiOnly );
        if ( quotes ) sb.Append( '"' );
        return sb.ToString();
    }

    /// <summary>The text a JSON string value holds.
    /// If the part in the middle is itself a JSON string, it is opened; otherwise the whole thing is the string's content.</summary>
    public static string Unescape( string text )
    {
        ArgumentNullException.ThrowIfNull( text );
        int a = 0, b = text.Length;
        while ( a < b && char.IsWhiteSpace( text[ a ] ) ) a++;
        while ( b > a && char.IsWhiteSpace( text[ b - 1 ] ) ) b--;
        // The last quote is a closing quote only if an even number of backslashes come before it.
        // For "ab\", one backslash escapes it.
        if ( b - a >= 2 && text[ a ] == '"' && text[ b - 1 ] == '"' && !EndsInOddBackslashes( text, a + 1, b - 1 ) )
        {
            // Is the inside itself a valid JSON string? Then that is what the user meant.
            bool clean = true;
            for ( int i = a + 1; i < b - 1; i++ )
            {
                // The escaped character is skipped so an escaped quote does not end the string.
                if ( text[ i ] == '\\' ) { i++; continue; }
                // An unescaped quote inside means the middle is not one string.
                if ( text[ i ] == '"' ) { clean = false; break; }
            }
            if ( clean ) return JsonText.Unescape( text, a + 1, b - 1, text );
        }
        // Whole content (plus its outer quotes, if any): it stops at a quote that is not escaped.
        return JsonText.Unescape( text, 0, text.Length, text, stopAtQuote: true );
    }

    private static bool EndsInOddBackslashes( string text, int start, int end )
    {
        int n = 0;
        // Counts the backslashes just before end. Two backslashes leave the quote free; three
        // escape it.
        for ( int i = end - 1; i >= start && text[ i ] == '\\'; i-- ) n++;
        return ( n & 1 ) == 1;
    }

    internal static JsonSink NewWriter( Stream output, string? indent ) => new WriterSink( output, indent );

    /// <summary>Writes tokens straight back to the stream: nothing extra, nothing bigger, nothing smaller.
    /// A closing bracket goes on a new line only if something was inside it.</summary>
    private sealed class WriterSink : JsonSink
    {
        private readonly Stream _out;
        private readonly byte[]? _indent;
        private readonly byte[] _buf = new byte[ 65536 ];
        private int _len, _depth;
        /// <summary>
        /// One flag per depth says whether that level has written an item yet; index 0 is top
        /// level.
        /// </summary>
        private bool[] _hasItems = new bool[ 64 ];
        private bool _afterName;

        public WriterSink( Stream output, string? indent )
        {
            _out = output;
            _indent = indent is null ? null : System.Text.Encoding.ASCII.GetBytes( indent );
        }

        public override void Token( ref Utf8JsonReader r )
        {
            var type = r.TokenType;
            if ( type is JsonTokenType.EndObject or JsonTokenType.EndArray )
            {
                // The flag of the level being closed is read before the depth drops.
                bool any = _hasItems[ _depth-- ];
                if ( any ) NewLine();
                Put( type == JsonTokenType.EndObject ? (byte) '}' : (byte) ']' );
                return;
            }
            // A value right after its name takes no comma or line break.
            if ( _afterName ) _afterName = false;
            else if ( _depth > 0 )
            {
                // Every item but the first at a level gets a comma before it.
                if ( _hasItems[ _depth ] ) Put( (byte) ',' );
                _hasItems[ _depth ] = true;
                NewLine();
            }
            switch ( type )
            {
                case JsonTokenType.StartObject:
                case JsonTokenType.StartArray:
                    Put( type == JsonTokenType.StartObject ? (byte) '{' : (byte) '[' );
                    // Grows when depth reaches the array length so _hasItems[_depth] stays in
                    // range.
                    if ( ++_depth == _hasItems.Length ) Array.Resize( ref _hasItems, _hasItems.Length * 2 );
                    _hasItems[ _depth ] = false;
                    break;
                case JsonTokenType.PropertyName:
                    // ValueSpan holds the bytes between the quotes, escapes unchanged, so names
                    // and strings are copied back exactly.
                    Put( (byte) '"' ); Put( r.ValueSpan ); Put( (byte) '"' ); Put( (byte) ':' );
                    if ( _indent is not null ) Put( (byte) ' ' );
                    _afterName = true;
                    break;
                case JsonTokenType.String:
                    Put( (byte) '"' ); Put( r.ValueSpan ); Put( (byte) '"' );
                    break;
                default:
                    // Numbers, true, false and null are copied byte for byte, so number text never
                    // changes.
                    Put( r.ValueSpan );
                    break;
            }
        }

        public override void Finish()
        {
            // Bytes stay in the buffer until Finish; without it the stream is incomplete.
            if ( _len > 0 ) _out.Write( _buf, 0, _len );
            _len = 0;
            _out.Flush();
        }

        private void NewLine()
        {
            if ( _indent is null ) return;
            Put( (byte) '\n' );
            for ( int i = 0; i < _depth; i++ ) Put( _indent );
        }

        private void Put( byte b )
        {
            if ( _len == _buf.Length ) { _out.Write( _buf, 0, _len ); _len = 0; }
            _buf[ _len++ ] = b;
        }

        private void Put( ReadOnlySpan<byte> s )
        {
            // Buffered bytes are written first so output order is kept.
            if ( s.Length > _buf.Length - _len )
            {
                _out.Write( _buf, 0, _len );
                _len = 0;
                // A span larger than the whole buffer bypasses it.
                if ( s.Length > _buf.Length ) { _out.Write( s ); return; }
            }
            s.CopyTo( _buf.AsSpan( _len ) );
            _len += s.Length;
        }
    }
}
