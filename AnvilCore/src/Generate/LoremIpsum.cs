using System.Text;

namespace Anvil.Core.Generate;

/// <summary>
/// Filler text in the style of Lorem Ipsum: <c>Lorem ipsum dolor sit amet, consectetur adipiscing elit …</c>.
/// </summary>
/// <remarks>
/// Words are picked from a fixed list of Latin vocabulary. Output is deterministic for a given
/// seed so a gallery screenshot does not change on every launch.
/// </remarks>
public static class LoremIpsum
{
    /// <summary>Most units one call may produce, which keeps the output window responsive.</summary>
    public const int MaxCount = 100_000;

    // A small Latin word list. The opening of the classic generator is handled separately so the
    // familiar "Lorem ipsum dolor sit amet, consectetur adipiscing elit" is reproduced exactly
    // rather than approximated.
    private static readonly string[] Words = """
        lorem ipsum dolor sit amet consectetur adipiscing elit sed do eiusmod tempor incididunt ut
        labore et dolore magna aliqua enim ad minim veniam quis nostrud exercitation ullamco laboris
        nisi aliquip ex ea commodo consequat duis aute irure in reprehenderit voluptate velit esse
        cillum eu fugiat nulla pariatur excepteur sint occaecat cupidatat non proident sunt culpa qui
        officia deserunt mollit anim id est laborum at vero eos accusamus iusto odio dignissimos
        ducimus blanditiis praesentium voluptatum deleniti atque corrupti quos dolores quas molestias
        excepturi obcaecati cupiditate provident similique mollitia animi dolorum fuga harum quidem
        rerum facilis expedita distinctio nam libero tempore cum soluta nobis eligendi optio cumque
        nihil impedit quo minus quod maxime placeat facere possimus omnis voluptas assumenda
        repellendus temporibus autem quibusdam officiis debitis aut necessitatibus saepe eveniet
        voluptates repudiandae recusandae itaque earum hic tenetur sapiente delectus reiciendis
        voluptatibus maiores alias consequatur perferendis doloribus asperiores repellat perspiciatis
        unde iste natus error accusantium doloremque laudantium totam rem aperiam eaque ipsa quae ab
        illo inventore veritatis quasi architecto beatae vitae dicta explicabo nemo ipsam quia
        aspernatur odit fugit consequuntur magni ratione sequi nesciunt neque porro quisquam dolorem
        adipisci numquam eius modi tempora incidunt magnam aliquam quaerat
        """.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    private const string Classic = "Lorem ipsum dolor sit amet";

    private const string ClassicSentence = "Lorem ipsum dolor sit amet, consectetur adipiscing elit.";

    /// <summary>
    /// Produces <paramref name="count"/> units of filler text: single spaces between words,
    /// sentences end with ".", paragraphs are separated by a blank line.
    /// </summary>
    /// <exception cref="InputException"><paramref name="count"/> is negative or above <see cref="MaxCount"/>.</exception>
    public static string Generate(LoremUnit unit, int count, int seed = 0, bool classicStart = true)
    {
        if (count < 0 || count > MaxCount)
            throw new InputException($"The amount of text must be between 0 and {MaxCount}; {count} was asked for.");
        if (count == 0) return "";

        // Each call gets a fresh sequence, so the same unit, count, seed and classicStart always
        // give the same text.
        var random = new Sequence(seed);
        var sb = new StringBuilder();

        switch (unit)
        {
            case LoremUnit.Words:
            {
                int written = 0;
                if (classicStart)
                {
                    // A count below five cuts the classic opening short: count 3 gives "Lorem
                    // ipsum dolor".
                    foreach (string w in Classic.Split(' '))
                    {
                        if (written == count) break;
                        if (written++ > 0) sb.Append(' ');
                        sb.Append(w);
                    }
                }
                while (written < count)
                {
                    if (written > 0) sb.Append(' ');
                    sb.Append(Words[random.Below(Words.Length)]);
                    written++;
                }
                break;
            }
            case LoremUnit.Sentences:
            {
                for (int i = 0; i < count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    // The classic sentence draws no random numbers, so the sentences after it use
                    // the draws that would otherwise start the text.
                    if (i == 0 && classicStart) sb.Append(ClassicSentence);
                    else Sentence(sb, random);
                }
                break;
            }
            case LoremUnit.Paragraphs:
            {
                for (int p = 0; p < count; p++)
                {
                    if (p > 0) sb.Append("\n\n");
                    // 3 to 7 sentences. This draw happens even for the first paragraph, before the
                    // classic sentence.
                    int sentences = 3 + random.Below(5);
                    for (int s = 0; s < sentences; s++)
                    {
                        if (s > 0) sb.Append(' ');
                        if (p == 0 && s == 0 && classicStart) sb.Append(ClassicSentence);
                        else Sentence(sb, random);
                    }
                }
                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(unit));
        }

        return sb.ToString();
    }

    /// <summary>Appends one sentence: 6-14 words, capitalised, one optional comma, full stop.</summary>
    private static void Sentence(StringBuilder sb, Sequence random)
    {
        // 6 plus 0 to 8 gives 6 to 14 words.
        int words = 6 + random.Below(9);
        // One sentence in three gets a comma, after word index 2 through words - 2. It never
        // follows the first two words or the last one, so it cannot sit before the full stop. For
        // 6 words the comma follows index 2, 3 or 4.
        int comma = random.Below(3) == 0 ? 2 + random.Below(words - 3) : -1;
        for (int i = 0; i < words; i++)
        {
            string word = Words[random.Below(Words.Length)];
            // RemoveEmptyEntries guarantees no entry is empty, so word[0] always exists.
            if (i == 0) sb.Append(char.ToUpperInvariant(word[0])).Append(word, 1, word.Length - 1);
            else sb.Append(' ').Append(word);
            if (i == comma) sb.Append(',');
        }
        sb.Append('.');
    }

    /// <summary>A fixed seed produces the same start every time, which keeps the demo reproducible.</summary>
    /// <remarks>
    /// splitmix64 rather than <see cref="System.Random"/> so the same seed gives the same text on
    /// every .NET release.
    /// </remarks>
    private sealed class Sequence(int seed)
    {
        /// <summary>
        /// Casting to uint first keeps a negative seed from sign-extending: -1 starts at
        /// 4294967295, not 2^64 - 1.
        /// </summary>
        private ulong _state = (uint)seed;

        private ulong Next()
        {
            // splitmix64: 64 bits of state, no setup.
            ulong z = _state += 0x9E3779B97F4A7C15;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// count must be positive, since a zero modulus throws DivideByZeroException. Every caller
        /// passes 3 or more.
        /// </summary>
        public int Below(int count) => (int)(Next() % (ulong)count);
    }
}
