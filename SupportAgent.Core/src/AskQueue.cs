using System;
using System.Collections.Generic;

namespace SupportAgent.Core;

/// <summary>
/// The prompts the agent is asking and how long each waits for an answer.
///
/// When several are outstanding, a prompt may sit in line for a while, but a person only gets
/// its seconds once it is on the screen, and a prompt must not run down while the queue is
/// paused. One prompt is shown at a time; the next takes its place only when the current one
/// is removed.
/// </summary>
public sealed class AskQueue
{
    /// <summary>
    /// Waiting prompts in display order. Permissions come first, then the rest in the order added.
    /// The prompt on screen is never in this list.
    /// </summary>
    private readonly List<AskItem> _waiting = new List<AskItem>();
    /// <summary>
    /// Increases on every Add, so each item gets a distinct order number even when two are
    /// otherwise identical.
    /// </summary>
    private long _order;
    /// <summary>
    /// A count rather than a flag. Each Pause needs a matching Resume before the clock runs again.
    /// </summary>
    private int _pauses;
    /// <summary>
    /// Only meaningful while _pauses is above zero. It is set by the first of overlapping pauses.
    /// </summary>
    private DateTime _pausedSince;

    /// <summary>Permission always waits the same length, so the person has the same time to decide.</summary>
    public static readonly TimeSpan PermissionTimeout = TimeSpan.FromSeconds(60);

    /// <summary>How long the person gets to confirm an update.</summary>
    public static readonly TimeSpan UpdateTimeout = TimeSpan.FromMinutes(5);

    /// <summary>The prompt on the screen, or null.</summary>
    public AskItem Current { get; private set; }

    public int Waiting => _waiting.Count;

    public bool Paused => _pauses > 0;

    /// <summary>
    /// How long a prompt should time itself out in, given how long a client waits: a second
    /// shorter, so the prompt answers before the client stops listening. Never less than a second.
    /// </summary>
    public static TimeSpan PromptTimeout(int timeoutMs) =>
        TimeSpan.FromMilliseconds(Math.Max(1000, timeoutMs - 1000));

    /// <summary>
    /// The answer a prompt gives on expiry: permissions and notices give the safe option (never
    /// below 0); every other kind answers -1.
    /// </summary>
    public static int ExpiryAnswer(AskKind kind, int safe) =>
        kind == AskKind.Permission || kind == AskKind.Notice
            ? Math.Max(0, safe)
            : -1;

    public AskItem Add(AskKind kind, AgentPrinterSetup.AgentAsk ask, TimeSpan? timeout)
    {
        if (ask is null)
        {
            throw new ArgumentNullException(nameof(ask));
        }
        if (ask.Options.Count == 0)
        {
            throw new ArgumentException("A question needs at least one button.", nameof(ask));
        }
        // The item's clock has not started yet. ShownAt stays empty until MarkShown.
        var item = new AskItem(++_order, kind, ask, timeout);

        // Permissions jump the line, queued among themselves in the order asked.
        // Everything else keeps order.
        int at = _waiting.Count;
        // Step past the permissions already waiting, so a new permission goes after them but
        // before anything else. With [P1, N1] waiting, a new P2 makes [P1, P2, N1].
        if (kind == AskKind.Permission)
        {
            at = 0;
            while (at < _waiting.Count && _waiting[at].Kind == AskKind.Permission)
            {
                at++;
            }
        }

        _waiting.Insert(at, item);
        return item;
    }

    /// <summary>
    /// The next prompt to put on the screen, or null while one is already up, the queue is
    /// paused or nothing waits.
    /// </summary>
    public AskItem TakeNext()
    {
        // Whichever of the three holds, nothing is dequeued, so a caller can poll this freely.
        if (Current is not null || Paused || _waiting.Count == 0)
        {
            return null;
        }
        var next = _waiting[0];
        _waiting.RemoveAt(0);
        Current = next;
        return next;
    }

    /// <summary>
    /// Starts the prompt's time at the moment it was put up, not at construction, so a prompt
    /// that sat in the queue behind others still gets its full time once it is shown.
    /// </summary>
    /// <remarks>
    /// An item that has already been marked keeps its first start.
    /// </remarks>
    public void MarkShown(AskItem item, DateTime now)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }
        // A second call would restart the clock and wipe the paused total, giving the person extra
        // time.
        if (item.ShownAt.HasValue)
        {
            return;
        }
        item.ShownAt = now;
        // Any pause before the prompt was shown is irrelevant, because its clock had not started.
        item.PausedTotal = TimeSpan.Zero;
    }

    /// <summary>
    /// TakeNext and the start of the prompt's time, for callers that show the prompt the moment
    /// it is taken.
    /// </summary>
    public AskItem ShowNext(DateTime now)
    {
        var next = TakeNext();
        if (next is not null)
        {
            MarkShown(next, now);
        }
        return next;
    }

    /// <summary>
    /// Takes a prompt out of the queue, whether it is on the screen or still waiting.
    /// Returns whether the prompt was the one on the screen rather than waiting behind it, so the
    /// caller knows whether there is a window to take down.
    /// </summary>
    public bool Remove(AskItem item)
    {
        if (item is null)
        {
            return false;
        }
        // Compares by reference, so a different item with equal contents is never taken for the
        // one on screen.
        if (ReferenceEquals(Current, item))
        {
            Current = null;
            return true;
        }
        // Does nothing if the item is not queued, for example when it was already removed.
        _waiting.Remove(item);
        return false;
    }

    /// <summary>What is queued behind the prompt on the screen.</summary>
    /// <remarks>
    /// A copy: someone reading the list while the queue is being changed must not be reading the
    /// queue.
    /// </remarks>
    public IReadOnlyList<AskItem> WaitingItems => _waiting.ToArray();

    /// <summary>
    /// Stops the clock on the prompt on screen and holds back the next one, so time does not pass
    /// in a dialog the person cannot read. Counted, because callers may overlap.
    /// </summary>
    public void Pause(DateTime now)
    {
        // Only the first of overlapping pauses records the start. Later ones would otherwise push
        // it forward and lose time from the total.
        if (_pauses++ == 0)
        {
            _pausedSince = now;
        }
    }

    /// <summary>Starts the clock again once the last pause is lifted.</summary>
    /// <remarks>
    /// The prompt on the screen has the paused time, counted from when it was shown or paused,
    /// whichever is later, added to its paused total. Waiting prompts have not started their
    /// clocks yet.
    /// </remarks>
    public void Resume(DateTime now)
    {
        // An unmatched Resume is ignored, so the count never goes negative.
        if (_pauses == 0)
        {
            return;
        }
        // Inner pauses lifting leave the clock stopped. Only the last one adds time.
        if (--_pauses > 0)
        {
            return;
        }

        var item = Current;
        if (item?.ShownAt is DateTime shown)
        {
            // A prompt shown during the pause has been paused only since it was shown, not since
            // the pause began.
            var from = shown > _pausedSince ? shown : _pausedSince;
            // Guards against a clock that went backwards, so a negative span is never added.
            if (now > from)
            {
                item.PausedTotal += now - from;
            }
        }
    }

    /// <summary>How long the person has actually had an item for - not how long ago it was asked.</summary>
    /// <remarks>
    /// Nothing before it reaches the screen, and paused time comes off.
    /// </remarks>
    public TimeSpan Elapsed(AskItem item, DateTime now)
    {
        if (item?.ShownAt is not DateTime shown)
        {
            return TimeSpan.Zero;
        }
        // Covers pauses already resumed. A pause still running is taken off below.
        var elapsed = now - shown - item.PausedTotal;

        // Counting on through the pause would run the person down in a dialog they are not
        // looking at, which is what the pause exists to stop.
        if (Paused && ReferenceEquals(item, Current))
        {
            // Same start rule as Resume. Shown at 0, paused at 10, now 15: 15 - 0 - 0 - (15 - 10)
            // = 10 seconds.
            var from = shown > _pausedSince ? shown : _pausedSince;
            if (now > from)
            {
                elapsed -= now - from;
            }
        }
        // Clamped, so a clock moving backwards never reports negative time.
        return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }

    /// <summary>Time left on the prompt's clock, or null for an item that never expires.</summary>
    public TimeSpan? Remaining(AskItem item, DateTime now)
    {
        if (item?.Timeout is not TimeSpan timeout)
        {
            return null;
        }
        // An item not yet shown has full time left, because Elapsed is zero for it.
        var left = timeout - Elapsed(item, now);
        return left < TimeSpan.Zero ? TimeSpan.Zero : left;
    }

    /// <summary>True once the person has had the prompt for its whole time.</summary>
    public bool IsExpired(AskItem item, DateTime now)
    {
        // A prompt not yet on screen never expires, however long it has waited.
        return item is not null
            && item.Timeout is not null
            && item.ShownAt is not null
            && Elapsed(item, now) >= item.Timeout.Value;
    }

    /// <summary>
    /// Whole seconds left to show, rounded up so the count never reads 0 while there is still
    /// time to answer - and so it lands on 0 at the moment the prompt stops taking answers.
    /// </summary>
    public static int CountdownSeconds(TimeSpan left)
    {
        if (left <= TimeSpan.Zero)
        {
            return 0;
        }
        // The tiny subtraction keeps a floating-point excess over a whole second from adding one.
        // 2.0 s reads 2, 1.2 s reads 2, 0.3 s reads 1.
        return (int)Math.Ceiling(left.TotalSeconds - 1e-9);
    }
}
