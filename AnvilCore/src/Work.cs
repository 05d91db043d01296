namespace Anvil.Core;

using System;
using System.Threading;

/// <summary>Cooperative cancellation + progress for long-running work (hashing a large file, dense QR modules,
/// substituting a huge template). Callers check <see cref="Cancel"/> at natural boundaries and call
/// <see cref="Check"/>; the UI reports fractions through <see cref="Report(double)"/>.</summary>
public sealed class Work
{
    public static readonly Work None = new(CancellationToken.None, null);

    private readonly IProgress<double> _progress;
    /// <summary>
    /// Starting below zero lets the first report, even 0.0, reach the UI.
    /// </summary>
    private double _last = -1.0;

    public Work(CancellationToken cancel, IProgress<double> progress)
    {
        Cancel = cancel;
        _progress = progress;
    }

    public CancellationToken Cancel { get; }

    /// <summary>Throw OperationCanceledException if the user asked to stop.</summary>
    public void Check() => Cancel.ThrowIfCancellationRequested();

    /// <summary>Report a 0..1 fraction (coalesced — only meaningful changes reach the UI).</summary>
    public void Report(double fraction)
    {
        if (_progress == null)
        {
            return;
        }

        fraction = Math.Clamp(fraction, 0.0, 1.0);
        // Reports closer than one hundredth to the last sent value are dropped, but 1.0 always
        // passes so completion is never lost. Example: after 0.40, 0.405 is skipped and 0.41 is
        // sent.
        if (fraction - _last < 0.01 && fraction < 1.0)
        {
            return;
        }

        _last = fraction;
        _progress.Report(fraction);
    }

    /// <summary>Report bytes-done out of bytes-total.</summary>
    public void Report(long done, long total)
    {
        // A zero or negative total reports nothing rather than dividing by zero.
        if (total > 0)
        {
            Report(done / (double)total);
        }
    }
}
