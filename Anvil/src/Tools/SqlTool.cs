/*
 * Formats or minifies SQL text through SqlFormatter, with two modes that reverse into each other.
 * Both read the shared keyword-case choice through Case and pass the args' Work along.
 */
using Anvil.Core;
using Anvil.Core.Format;

namespace Anvil.Tools;

/// <summary>
/// A pretty-printer for SQL. It lays the query out one clause per line or squeezes it onto
/// one; it does not check that the query is valid.
/// </summary>
public sealed class SqlTool : TextTool
{
	public override string Id => "sql";
	public override string Name => "SQL formatter";
	public override string Category => "Code";
	public override string Glyph => "\uE8FD";
	public override string Summary => "Lay a query out one clause per line, or squeeze it onto one";

	public override string[] Keywords =>
		["sql", "query", "format", "pretty", "beautify", "select", "minify", "mysql", "postgres", "tsql", "sqlite"];

	/// <summary>
	/// The sample holds a doubled quote inside a string literal, which has to stay inside the
	/// literal when laid out.
	/// </summary>
	private const string Example =
		"select o.id, c.name, sum(i.qty * i.price) as total from orders o join customers c on c.id = o.customer_id left join items i on i.order_id = o.id where o.created >= '2026-01-01' and c.country in ('IN','US') and c.name <> 'it''s' group by o.id, c.name having sum(i.qty) > 0 order by total desc limit 20;";

	/// <summary>
	/// One Choice instance serves both modes, so the keyword case option has the same id and values
	/// in each.
	/// </summary>
	private static readonly Choice KeywordCase = new("case", "Keywords",
		[("upper", "UPPER CASE"), ("lower", "lower case"), ("keep", "As written")]);

	/// <summary>
	/// Anything other than lower or keep, upper included, gives upper case.
	/// </summary>
	private static SqlKeywordCase Case(Args a) => a.Choice("case") switch
	{
		"lower" => SqlKeywordCase.Lower,
		"keep" => SqlKeywordCase.Preserve,
		_ => SqlKeywordCase.Upper
	};

	protected override Spec Build() => new()
	{
		Sample = Example, InputSyntax = "sql", OutputSyntax = "sql",
		Notice = "A pretty-printer for any SQL dialect. It lays the query out; it does not check that the query is valid.",
		Modes =
		[
			new Mode
			{
				// Indent "4" gives four spaces, "tab" gives tabs and any other value two. The
				// single mysql flag feeds both BackslashEscapes and HashComments, here and in
				// minify.
				Id = "format", Label = "Format", Reverse = "minify", SaveExt = "sql",
				Options = [KeywordCase, new Choice("indent", "Indent", JsonTool.Indents),
					new Flag("mysql", "MySQL (backslash escapes and # comments)", false)],
				Run = a => Result.Of(SqlFormatter.Format(a.Text, new SqlFormatOptions
				{
					KeywordCase = Case(a),
					IndentSize = a.Choice("indent") == "4" ? 4 : 2,
					UseTabs = a.Choice("indent") == "tab",
					BackslashEscapes = a.Flag("mysql"),
					HashComments = a.Flag("mysql")
				}, a.Work))
			},
			new Mode
			{
				Id = "minify", Label = "One line", Reverse = "format", SaveExt = "sql",
				Options = [KeywordCase, new Flag("comments", "Remove comments", false),
					new Flag("mysql", "MySQL (backslash escapes and # comments)", false)],
				Run = a => Result.Of(SqlFormatter.Minify(a.Text, a.Flag("comments"), Case(a),
					a.Flag("mysql"), a.Flag("mysql"), a.Work))
			}
		]
	};
}
