/*
 * Marks which items of two integer sequences fall outside a common subsequence, using a
 * bidirectional Myers diff that divides ranges at a middle point. Run fills the caller's changedA
 * and changedB flags, which must be at least as long as a and b and are only ever set to true, and
 * returns whether the result is exact. Solve keeps a stack of subranges, trims their shared ends
 * and asks Split where to divide each, and Split reuses the two diagonal arrays across calls. Past
 * a cost budget Split returns an approximate point, and any range with no usable point is marked
 * changed in full, clearing Exact.
 */
using System;
using System.Collections.Generic;
using Anvil.Core;

namespace Anvil.Core.Diff;

internal sealed class Myers
{
    /// <summary>
    /// Starts true and is cleared once any split is approximate or any range is marked changed as a
    /// whole.
    /// </summary>
    public bool Exact { get; private set; } = true;

    readonly int[] _a, _b, _vf, _vb;
    readonly bool[] _changedA, _changedB;
    readonly int _offset;
    readonly long _maxCost;
    readonly Work _work;

    Myers(int[] a, int[] b, bool[] changedA, bool[] changedB, Work work)
    {
        _a = a; _b = b; _changedA = changedA; _changedB = changedB; _work = work;
        // Indexed by diagonal k = x - y plus _offset; k runs from -b.Length to a.Length, and the
        // reads at k - 1 and k + 1 need one slot past each end, hence the extra 3.
        _vf = new int[a.Length + b.Length + 3];
        _vb = new int[a.Length + b.Length + 3];
        _offset = b.Length + 1;
        // Rounds of d that Split runs before giving up: at least 256, or the square root of the
        // total length, e.g. 1000 for 1,000,000 items.
        _maxCost = Math.Max(256, (long)Math.Sqrt(a.Length + b.Length));
    }

    public static bool Run(int[] a, int[] b, bool[] changedA, bool[] changedB, Work work)
    {
        var m = new Myers(a, b, changedA, changedB, work);
        m.Solve();
        return m.Exact;
    }

    void Solve()
    {
        // An explicit stack keeps split depth off the call stack; the left half is pushed last, so
        // it is taken first.
        var stack = new Stack<(int aLo, int aHi, int bLo, int bHi)>();
        stack.Push((0, _a.Length, 0, _b.Length));
        while (stack.Count > 0)
        {
            var (aLo, aHi, bLo, bHi) = stack.Pop();

            // Shared prefix and suffix are unchanged and need no search.
            while (aLo < aHi && bLo < bHi && _a[aLo] == _b[bLo]) { aLo++; bLo++; }
            while (aLo < aHi && bLo < bHi && _a[aHi - 1] == _b[bHi - 1]) { aHi--; bHi--; }

            if (aLo == aHi)
            {
                for (int j = bLo; j < bHi; j++) _changedB[j] = true;
                continue;
            }
            if (bLo == bHi)
            {
                for (int i = aLo; i < aHi; i++) _changedA[i] = true;
                continue;
            }

            _work.Check();
            var (sx, sy) = Split(aLo, aHi, bLo, bHi);
            // A split on a corner or outside the box (Split returns -1, -1 when it finds nothing)
            // would push the same range again and loop forever, so such a range is marked changed
            // in full.
            bool interior = sx >= aLo && sx <= aHi && sy >= bLo && sy <= bHi && !(sx == aLo && sy == bLo) && !(sx == aHi && sy == bHi);
            if (!interior)
            {
                Exact = false;
                for (int i = aLo; i < aHi; i++) _changedA[i] = true;
                for (int j = bLo; j < bHi; j++) _changedB[j] = true;
                continue;
            }
            stack.Push((sx, aHi, sy, bHi));
            stack.Push((aLo, sx, bLo, sy));
        }
    }

    // Bidirectional Myers: finds a point on the middle snake, or, past the cost budget, the furthest point reached.
    (int x, int y) Split(int aLo, int aHi, int bLo, int bHi)
    {
        int[] a = _a, b = _b, vf = _vf, vb = _vb;
        int off = _offset;
        // Diagonals touching the box run from kMin to kMax. The forward search starts on kf at the
        // top-left corner, the backward search on kb at the bottom-right.
        int kMin = aLo - bHi, kMax = aHi - bLo;
        int kf = aLo - bLo, kb = aHi - bHi;
        // When kf - kb is odd the frontiers can first meet in a forward round, otherwise in a
        // backward round, so only that round tests for overlap.
        bool odd = ((kf - kb) & 1) != 0;

        int fLo = kf, fHi = kf, backLo = kb, backHi = kb;
        vf[kf + off] = aLo;
        vb[kb + off] = aHi;

        for (long d = 1; ; d++)
        {
            if ((d & 255) == 0) _work.Check();

            // The active range widens by one on each side until it hits a bound, then steps
            // inward; the new outside slot gets a sentinel (-1 forward, int.MaxValue backward)
            // that the neighbour choice never prefers.
            if (fLo > kMin) vf[--fLo - 1 + off] = -1; else fLo++;
            if (fHi < kMax) vf[++fHi + 1 + off] = -1; else fHi--;

            for (int k = fHi; k >= fLo; k -= 2)
            {
                // Takes the farther of a move right from diagonal k - 1 (skipping an item of a) or
                // a move down from k + 1 (skipping an item of b), then follows equal items along
                // the diagonal.
                int x = (vf[k - 1 + off] >= vf[k + 1 + off]) ? vf[k - 1 + off] + 1 : vf[k + 1 + off];
                int y = x - k;
                while (x < aHi && y < bHi && a[x] == b[y]) { x++; y++; }
                vf[k + off] = x;
                if (odd && backLo <= k && k <= backHi && vb[k + off] <= x)
                    return (x, y);
            }

            if (backLo > kMin) vb[--backLo - 1 + off] = int.MaxValue; else backLo++;
            if (backHi < kMax) vb[++backHi + 1 + off] = int.MaxValue; else backHi--;

            for (int k = backHi; k >= backLo; k -= 2)
            {
                int x = (vb[k - 1 + off] < vb[k + 1 + off]) ? vb[k - 1 + off] : vb[k + 1 + off] - 1;
                int y = x - k;
                while (x > aLo && y > bLo && a[x - 1] == b[y - 1]) { x--; y--; }
                vb[k + off] = x;
                if (!odd && fLo <= k && k <= fHi && x <= vf[k + off])
                    return (x, y);
            }

            // Past the budget, the split is the point either frontier pushed furthest from its
            // start corner, counted in items consumed; far corners are excluded, and if no point
            // inside the box qualifies, -1, -1 is returned.
            if (d >= _maxCost)
            {
                Exact = false;
                long best = 0;
                int bx = -1, by = -1;
                for (int k = fHi; k >= fLo; k -= 2)
                {
                    int x = vf[k + off], y = x - k;
                    if (x < aLo || x > aHi || y < bLo || y > bHi) continue;
                    long progress = (x - aLo) + (y - bLo);
                    if (progress > best && (x != aHi || y != bHi)) { best = progress; bx = x; by = y; }
                }
                for (int k = backHi; k >= backLo; k -= 2)
                {
                    int x = vb[k + off], y = x - k;
                    if (x < aLo || x > aHi || y < bLo || y > bHi) continue;
                    long progress = (aHi - x) + (bHi - y);
                    if (progress > best && (x != aLo || y != bLo)) { best = progress; bx = x; by = y; }
                }
                return (bx, by);
            }
        }
    }
}
