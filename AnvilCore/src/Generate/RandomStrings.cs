namespace Anvil.Core.Generate;

using System.Numerics;
using System.Text;

/// <summary>
/// Makes random strings out of a chosen set of characters.
/// </summary>
public static class RandomStrings
{
	public const string LowerSet = "abcdefghijklmnopqrstuvwxyz";
	public const string UpperSet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
	public const string DigitSet = "0123456789";
	public const string SymbolSet = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";
	public const string LookAlikes = "Il1|O0o";
	public const int MaxLength = 10_000;
	public const int MaxCount = 100_000;

	/// <summary>The source there is when no other is given: the operating system's secure one.</summary>
	public static IRandomSource DefaultSource => SecureRandomSource.Instance;

	/// <summary>
	/// Turns the options into what is needed, checking as it goes.
	/// </summary>
	static Plan Build(RandomStringOptions o)
	{
		ArgumentNullException.ThrowIfNull(o);
		if (o.Length < 1)
			throw new InputException($"The length must be at least 1; {o.Length} was asked for.", 0, 0);
		if (o.Length > MaxLength)
			throw new InputException($"The length can be at most {MaxLength}; {o.Length} was asked for.", 0, 0);
		List<HashSet<string>> sets = [];
		List<string> pool = [];
		HashSet<string> seen = new(StringComparer.Ordinal);
		void Add(string characters, string name)
		{
			HashSet<string> set = new(StringComparer.Ordinal);
			// Characters are whole ones. A half of a character would be a thing the program cannot print as it
			// stands, so it is not quietly allowed to come back later as half of something else.
			for (int i = 0; i < characters.Length; i++)
			{
				// This fails on a lone surrogate; the reported position counts from 1.
				if (!Rune.TryGetRuneAt(characters, i, out Rune rune))
					throw new InputException($"The custom characters include half of a surrogate pair at position {i + 1}, " +
						"which is not a complete character.", 1, i + 1);
				string text = rune.ToString();
				// This skips the low surrogate just read as part of the rune.
				i += rune.Utf16SequenceLength - 1;
				// Look-alikes are taken out of the custom characters too.
				if (o.ExcludeLookAlikes && LookAlikes.Contains(text, StringComparison.Ordinal))
					continue;
				set.Add(text);
				// The pool lists each character once across all sets, while each set keeps its own
				// copy, so one character can satisfy several sets.
				if (seen.Add(text))
					pool.Add(text);
			}
			if (set.Count == 0)
				throw new InputException($"Nothing is left of the {name} once the look-alike characters are taken out. " +
					"Add other characters or allow look-alikes.", 0, 0);
			sets.Add(set);
		}
		if (o.Lower) Add(LowerSet, "lower-case letters");
		if (o.Upper) Add(UpperSet, "upper-case letters");
		if (o.Digits) Add(DigitSet, "digits");
		if (o.Symbols) Add(SymbolSet, "symbols");
		if (!string.IsNullOrEmpty(o.Custom)) Add(o.Custom, "custom characters");
		if (sets.Count == 0)
			throw new InputException("Choose at least one kind of character (letters, digits, symbols or your own set).", 0, 0);
		// Without this, the redraw in Generate could never finish when the chosen sets share no
		// characters.
		if (o.RequireEachSet && o.Length < sets.Count)
			throw new InputException($"A length of {o.Length} is too short to hold one character from each of the " +
				$"{sets.Count} chosen sets. Make it at least {sets.Count}, or do not insist on every set.", 0, 0);
		return new Plan(sets, pool);
	}

	sealed record Plan(List<HashSet<string>> Sets, List<string> Pool);

	/// <summary>
	/// The characters which would be chosen from.
	/// </summary>
	/// <remarks>
	/// A character which is in more than one chosen set is only listed once.
	/// </remarks>
	public static IReadOnlyList<string> Alphabet(RandomStringOptions options) => Build(options).Pool;

	/// <summary>
	/// Makes the strings.
	/// </summary>
	/// <param name="options">The string to be made; how.</param>
	/// <param name="random">The source, or the system's own one if it is not given.</param>
	public static string[] Generate(RandomStringOptions options, int count = 1, IRandomSource? random = null,
			Work? work = null)
	{
		Plan plan = Build(options);
		if (count < 1 || count > MaxCount)
			throw new InputException($"The number to generate must be between 1 and {MaxCount}; {count} was asked for.", 0, 0);
		work ??= Work.None;
		RandomReader reader = new(random ?? DefaultSource);
		var results = new string[count];
		// One buffer of picks is reused for every string.
		string[] picked = new string[options.Length];
		StringBuilder builder = new(options.Length);
		// With one set, every draw already holds it, so the check is skipped.
		bool demand = options.RequireEachSet && plan.Sets.Count > 1;
		for (int i = 0; i < count; i++)
		{
			// Progress is reported once every 256 strings.
			if ((i & 0xFF) == 0)
				work.Report(i, count);
			do
			{
				// Each character is picked from the whole list of what has been asked for, not one set at a time,
				// so that every character is as likely as every other.
				work.Check();
				for (int j = 0; j < picked.Length; j++)
					picked[j] = plan.Pool[reader.Below(plan.Pool.Count)];
			}
			// Requiring every set means drawing again until each set is present, not placing one of each at
			// chosen positions, which would make the result less even.
			while (demand && !HasEverySet(picked, plan.Sets));
			builder.Clear();
			foreach (string piece in picked)
				builder.Append(piece);
			results[i] = builder.ToString();
		}
		work.Report(1d);
		return results;
	}

	static bool HasEverySet(string[] picks, List<HashSet<string>> sets)
	{
		foreach (HashSet<string> set in sets)
		{
			bool found = false;
			foreach (string pick in picks)
				if (set.Contains(pick)) { found = true; break; }
			if (!found) return false;
		}
		return true;
	}

	/// <summary>
	/// How many bits of randomness one of the strings has: the base-two logarithm of how many strings could
	/// come out.
	/// </summary>
	/// <remarks>
	/// When every set is required, the strings which miss a set are not counted.
	/// </remarks>
	public static double EntropyBits(RandomStringOptions options)
	{
		Plan plan = Build(options);
		int length = options.Length;
		int distinct = plan.Pool.Count;
		if (!options.RequireEachSet || plan.Sets.Count == 1)
			return length * Math.Log2(distinct);
		// Inclusion-exclusion: how many of the strings there could be contain every set.
		BigInteger count = BigInteger.Zero;
		int sets = plan.Sets.Count;
		// Inclusion-exclusion over every subset of the chosen sets: each term counts the strings
		// that avoid all sets in the mask, added for even subsets and taken away for odd ones.
		// With at most five sets this is 32 rounds. For lower case and digits at length 2: 36^2 -
		// 10^2 - 26^2 + 0^2 = 520.
		for (int mask = 0; mask < (1 << sets); mask++)
		{
			HashSet<string> union = new(StringComparer.Ordinal);
			int size = 0;
			for (int i = 0; i < sets; i++)
				if ((mask & (1 << i)) != 0) { union.UnionWith(plan.Sets[i]); size++; }
			// Mask zero leaves nothing out, so its term is every possible string, distinct^length.
			BigInteger term = BigInteger.Pow(distinct - union.Count, length);
			count += size % 2 == 0 ? term : -term;
		}
		// The count can be far beyond a double (95^10000), so the natural log is taken on the
		// BigInteger and turned into base two.
		return count.IsZero ? 0 : BigInteger.Log(count) / Math.Log(2);
	}
}
