/*
 * Holds JSON as a mutable tree and converts it both ways. DataNodeJson.Parse runs the shared
 * JsonEngine with a DataNodeSink. The sink receives reader tokens one by one and hangs each value
 * under the container on top of its stack. DataNodeJson.Write walks the finished tree with its own
 * explicit stack and prints it. Number text is carried through unchanged, and so is the escaped
 * source text of strings and names when keepRaw is set, so the output spells them as the input
 * did. Members are a list, so key order and duplicate keys survive.
 */
using System.Text.Json;

namespace Anvil.Core.Data;

/// <summary>One node of the data tree. It keeps what JSON can say, and remembers the numeric text.</summary>
internal sealed class DataNode
{
    public DataKind Kind;
    public string Text = "";     // string/number text; bool: "true"/"false"; empty for null
    public string? Raw;          // Original escaped text of a string, written back as it was
    public bool IsDate;
    public long Size = 1;
    public List<DataNode>? Items;            // Array
    public List<DataMember>? Members;        // Object

    public static readonly DataNode NullNode = new() { Kind = DataKind.Null };
    public static DataNode Str( string s ) => new() { Kind = DataKind.String, Text = s };
    public static DataNode Num( string s ) => new() { Kind = DataKind.Number, Text = s };
    public static DataNode Bool( bool b ) => new() { Kind = DataKind.Bool, Text = b ? "true" : "false" };
    public static DataNode Arr() => new() { Kind = DataKind.Array, Items = new List<DataNode>() };
    public static DataNode Obj() => new() { Kind = DataKind.Object, Members = new List<DataMember>() };

    public bool IsScalar => Kind is not ( DataKind.Array or DataKind.Object );
    /// <summary>
    /// Matches number nodes whose text is inf, -inf or nan; Write prints these as quoted strings,
    /// since JSON has no literal for them.
    /// </summary>
    public bool IsSpecialNumber => Kind == DataKind.Number && Text is "inf" or "-inf" or "nan";
    /// <summary>
    /// Null reads as empty text; containers return Text, which their factory methods leave empty.
    /// </summary>
    public string ScalarText => Kind switch { DataKind.Null => "", _ => Text };

    /// <summary>
    /// Only for object nodes: Members is null on other kinds, so the call throws
    /// NullReferenceException.
    /// </summary>
    public void Add( string name, DataNode value ) => Members!.Add( new DataMember( name, value ) );
    /// <summary>
    /// Ordinal name match; with duplicate keys the first member wins, and a missing name gives
    /// null.
    /// </summary>
    public DataNode? Get( string name )
    {
        foreach ( var m in Members! ) if ( m.Name == name ) return m.Value;
        return null;
    }
}

internal sealed class DataMember
{
    public string Name;
    /// <summary>
    /// Source text of the key without its quotes, kept when the sink keeps raw text; Write prints
    /// it instead of escaping Name again.
    /// </summary>
    public string? RawName;
    public DataNode Value;
    public DataMember( string name, DataNode value, string? rawName = null ) { Name = name; Value = value; RawName = rawName; }
}

/// <summary>Very small sink that turns the read events into a node tree.</summary>
internal sealed class DataNodeSink : JsonSink
{
    /// <summary>
    /// Containers still being filled; the top one receives the next value.
    /// </summary>
    private readonly Stack<DataNode> _open = new();
    private readonly bool _keepRaw;
    /// <summary>
    /// Set by a PropertyName token and used by the value that follows it inside an object.
    /// </summary>
    private string? _name, _rawName;
    public DataNode? Root;

    public DataNodeSink( bool keepRaw ) { _keepRaw = keepRaw; }

    public override void Token( ref Utf8JsonReader r )
    {
        switch ( r.TokenType )
        {
            case JsonTokenType.PropertyName:
                _name = JsonText.UnescapeToken( r.ValueSpan, r.ValueIsEscaped );
                // Unlike string values, names keep their raw text even when they hold no escapes.
                _rawName = _keepRaw ? System.Text.Encoding.UTF8.GetString( r.ValueSpan ) : null;
                return;
            case JsonTokenType.EndObject:
            case JsonTokenType.EndArray:
                // The container is complete, so later values go to its parent.
                _open.Pop();
                return;
        }

        DataNode node;
        switch ( r.TokenType )
        {
            case JsonTokenType.StartObject: node = DataNode.Obj(); break;
            case JsonTokenType.StartArray: node = DataNode.Arr(); break;
            case JsonTokenType.String:
                node = DataNode.Str( JsonText.UnescapeToken( r.ValueSpan, r.ValueIsEscaped ) );
                // Raw includes the quotes and is kept only for escaped strings; for other strings
                // it stays null and Write escapes Text again.
                if ( _keepRaw ) node.Raw = r.ValueIsEscaped ? "\"" + System.Text.Encoding.UTF8.GetString( r.ValueSpan ) + "\"" : null;
                break;
            // JSON number text is ASCII and is stored as written, so 1.0e2 stays 1.0e2 rather than
            // being reformatted.
            case JsonTokenType.Number: node = DataNode.Num( System.Text.Encoding.ASCII.GetString( r.ValueSpan ) ); break;
            case JsonTokenType.True: node = DataNode.Bool( true ); break;
            case JsonTokenType.False: node = DataNode.Bool( false ); break;
            // Any token type not matched above, not only Null, becomes a null node.
            default: node = new DataNode { Kind = DataKind.Null }; break; // JsonTokenType.Null
        }

        // The first value seen while no container is open becomes the root.
        if ( _open.Count == 0 ) Root = node;
        else
        {
            var parent = _open.Peek();
            if ( parent.Kind == DataKind.Object ) parent.Members!.Add( new DataMember( _name!, node, _rawName ) );
            else parent.Items!.Add( node );
        }
        // Containers are pushed after being attached to their parent, so their own children go
        // into them until the matching end token pops them.
        if ( !node.IsScalar ) _open.Push( node );
    }
}

internal static class DataNodeJson
{
    /// <summary>Same pipeline as the byte-level JSON verbs, but the tree is kept.</summary>
    public static ( DataNode Root, JsonReport Report ) Parse( string text, bool lenient, bool keepRaw, Work? work )
    {
        var sink = new DataNodeSink( keepRaw );
        using var input = new MemoryStream( JsonText.ToUtf8( text ), false );
        // The depth limit here is 1000, lower than the 10000 passed by the byte-level verbs in
        // Json.
        var report = JsonEngine.Run( input, sink, lenient, defaultMaxDepth: 1000, work, enforceSourceLimits: true );
        return ( sink.Root!, report );
    }

    /// <summary>Writes the tree with indentation (null = one line). No recursion: the depth lives in heap objects.</summary>
    public static string Write( DataNode root, string? indent, Work? work = null, Notes? notes = null )
    {
        work ??= Work.None;
        var sb = new System.Text.StringBuilder();
        // Each entry is an open container and the index of its next child to print; its position
        // in the stack is its nesting depth.
        var stack = new Stack<(DataNode Node, int NextChild)>();
        bool special = false;
        long n = 0;
        // Adds a line break plus one indent per level, and does nothing for one-line output.
        void NewLine( int depth )
        {
            if ( indent is null ) return;
            sb.Append( '\n' );
            for ( int i = 0; i < depth; i++ ) sb.Append( indent );
        }
        // Prints a scalar completely. For a non-empty container it prints only the opening bracket
        // and pushes it, so the main loop prints its children next. Empty containers close at once
        // as {} or [].
        void Open( DataNode node )
        {
            switch ( node.Kind )
            {
                case DataKind.Null: sb.Append( "null" ); break;
                case DataKind.Bool: sb.Append( node.Text ); break;
                case DataKind.Number:
                    if ( node.IsSpecialNumber ) { special = true; sb.Append( '"' ).Append( node.Text ).Append( '"' ); }
                    else sb.Append( node.Text );
                    break;
                case DataKind.String:
                    // Raw already holds the surrounding quotes, unlike RawName below.
                    if ( node.Raw is not null ) sb.Append( node.Raw );
                    else { sb.Append( '"' ); JsonText.AppendEscaped( sb, node.Text ); sb.Append( '"' ); }
                    break;
                case DataKind.Object:
                    if ( node.Members!.Count == 0 ) { sb.Append( "{}" ); break; }
                    sb.Append( '{' );
                    stack.Push( ( node, 0 ) );
                    break;
                default: // array
                    if ( node.Items!.Count == 0 ) { sb.Append( "[]" ); break; }
                    sb.Append( '[' );
                    stack.Push( ( node, 0 ) );
                    break;
            }
        }

        Open( root );
        while ( stack.Count > 0 )
        {
            // Popping and then pushing back (node, child + 1) keeps the container on the stack
            // while its child is printed, so a child container lands on top and is finished first,
            // depth first without recursion.
            var ( node, child ) = stack.Pop();
            int count = node.Kind == DataKind.Object ? node.Members!.Count : node.Items!.Count;
            if ( child >= count )
            {
                // After the pop, stack.Count is this container's own indent level, so the closing
                // bracket lines up with the line that opened it.
                if ( indent is not null ) NewLine( stack.Count );
                sb.Append( node.Kind == DataKind.Object ? '}' : ']' );
                continue;
            }
            stack.Push( ( node, child + 1 ) );
            if ( child > 0 ) sb.Append( ',' );
            // The container is back on the stack here, so children sit one level deeper. With two
            // spaces, {"a":[1]} prints as {, then   "a": [, then     1, then   ], then }, each on
            // its own line.
            if ( indent is not null ) NewLine( stack.Count );
            // Cancellation is checked once every 4096 printed children.
            if ( ( ++n & 4095 ) == 0 ) work.Check();
            DataNode value;
            if ( node.Kind == DataKind.Object )
            {
                var m = node.Members![ child ];
                if ( m.RawName is not null ) sb.Append( '"' ).Append( m.RawName ).Append( '"' );
                else { sb.Append( '"' ); JsonText.AppendEscaped( sb, m.Name ); sb.Append( '"' ); }
                sb.Append( indent is null ? ":" : ": " );
                value = m.Value;
            }
            else value = node.Items![ child ];
            Open( value );
        }
        // The note is added once, after writing, however many special numbers were printed.
        if ( special ) notes?.Add( "Infinity and not-a-number have no JSON form. They were written as text (\"inf\", \"-inf\", \"nan\")." );
        return sb.ToString();
    }
}
