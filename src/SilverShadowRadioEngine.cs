/*
 * Sends outgoing radio frames one at a time from a single background worker thread. Each Queue
 * method copies a payload, records the requested value, enqueues a command and wakes the worker,
 * which passes the frames to sendUserFrame. PTT commands go to a separate queue that the worker
 * empties first, and only the most recently queued PTT is sent. ExecuteDirectPttSafety sends
 * outside the queues and cancels any queued PTT. Start must run before anything is sent, and Stop
 * or Dispose ends the worker and discards pending commands.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Threading;

public sealed class SilverShadowRadioEngine : IDisposable
{
    private readonly Func<bool> canSend;
    private readonly Action<byte[]> sendUserFrame;
    private readonly Action<string> log;
    private readonly object sync = new object();
    private readonly Queue<SilverShadowEngineCommand> queue = new Queue<SilverShadowEngineCommand>();
    private readonly Queue<SilverShadowEngineCommand> priorityQueue = new Queue<SilverShadowEngineCommand>();
    private readonly AutoResetEvent signal = new AutoResetEvent(false);
    /// <summary>
    /// Both the worker and ExecuteDirectPttSafety hold this lock while sending, so a direct safety
    /// send never interleaves with a queued frame.
    /// </summary>
    private readonly object sendGate = new object();
    private readonly SilverShadowEngineSnapshot state = new SilverShadowEngineSnapshot();
    private Thread worker;
    private volatile bool running;
    private long nextSequence;
    /// <summary>
    /// Every QueuePtt and every direct safety send bumps this counter. A queued PTT is sent only if
    /// the value stamped on it still equals this counter.
    /// </summary>
    private long pttGeneration;
    private int droppedCommands;

    public SilverShadowRadioEngine(Func<bool> canSend, Action<byte[]> sendUserFrame, Action<string> log)
    {
        this.canSend = canSend;
        this.sendUserFrame = sendUserFrame;
        this.log = log;
    }

    public void Start()
    {
        // A second Start while the engine is running does nothing.
        if (running) return;
        running = true;
        worker = new Thread(CommandLoop);
        worker.IsBackground = true;
        worker.Name = "SilverShadow Radio Engine V4";
        worker.Start();
        SafeLog("V4 START");
    }

    public void Stop()
    {
        running = false;
        try { signal.Set(); } catch { }
        // The join waits at most 300 ms. Commands still queued after that are discarded, not sent.
        try { if (worker != null && worker.IsAlive) worker.Join(300); } catch { }
        worker = null;
        lock (sync) { queue.Clear(); priorityQueue.Clear(); }
        SafeLog("V4 STOP");
    }

    public bool QueueFrequency(long hz, byte[] payload)
    {
        if (payload == null || payload.Length == 0) return false;
        // A command is refused up front when canSend reports false. The worker checks again before
        // sending, because the result can change while a command waits.
        if (canSend != null && !canSend.Invoke()) return false;
        SilverShadowEngineCommand c = NewCommand(SilverShadowEngineCommandKind.Frequency, payload);
        c.FrequencyHz = hz;
        lock (sync)
        {
            // Requested values are recorded when a command is enqueued, before its frame is sent.
            // The Confirm methods fill in the matching confirmed values.
            state.RequestedFrequencyHz = hz;
            state.LastQueuedSequence = c.Sequence;
            state.LastCommandUtc = DateTime.UtcNow;
            queue.Enqueue(c);
        }
        signal.Set();
        return true;
    }

    public bool QueueModeFilter(byte mode, byte filter, byte[] payload)
    {
        if (payload == null || payload.Length == 0) return false;
        if (canSend != null && !canSend.Invoke()) return false;
        SilverShadowEngineCommand c = NewCommand(SilverShadowEngineCommandKind.ModeFilter, payload);
        c.Mode = mode;
        c.Filter = filter;
        lock (sync)
        {
            state.RequestedMode = mode;
            state.RequestedFilter = filter;
            state.LastQueuedSequence = c.Sequence;
            state.LastCommandUtc = DateTime.UtcNow;
            queue.Enqueue(c);
        }
        signal.Set();
        return true;
    }

    public bool QueuePtt(bool tx, byte[] payload)
    {
        if (payload == null || payload.Length == 0) return false;
        if (canSend != null && !canSend.Invoke()) return false;
        SilverShadowEngineCommand c = NewCommand(SilverShadowEngineCommandKind.Ptt, payload);
        c.StateValue = tx ? 1 : 0;
        lock (sync)
        {
            // Stamping under the lock ties the command to the current count. If QueuePtt(true)
            // gets 1 and QueuePtt(false) gets 2 before the worker reaches them, the first is
            // dropped as stale and only the second is sent.
            c.PttGeneration = ++pttGeneration;
            state.RequestedTx = c.StateValue;
            state.LastQueuedSequence = c.Sequence;
            state.LastCommandUtc = DateTime.UtcNow;
            priorityQueue.Enqueue(c);
        }
        signal.Set();
        return true;
    }

    public bool QueueTuner(bool on, byte[] payload)
    {
        if (payload == null || payload.Length == 0) return false;
        if (canSend != null && !canSend.Invoke()) return false;
        SilverShadowEngineCommand c = NewCommand(SilverShadowEngineCommandKind.Tuner, payload);
        c.StateValue = on ? 1 : 0;
        lock (sync)
        {
            state.RequestedTuner = c.StateValue;
            state.LastQueuedSequence = c.Sequence;
            state.LastCommandUtc = DateTime.UtcNow;
            queue.Enqueue(c);
        }
        signal.Set();
        return true;
    }

    public bool QueueTune(byte[] payload)
    {
        if (payload == null || payload.Length == 0) return false;
        if (canSend != null && !canSend.Invoke()) return false;
        SilverShadowEngineCommand c = NewCommand(SilverShadowEngineCommandKind.Tune, payload);
        lock (sync)
        {
            state.LastQueuedSequence = c.Sequence;
            state.LastCommandUtc = DateTime.UtcNow;
            queue.Enqueue(c);
        }
        signal.Set();
        return true;
    }

    public void ExecuteDirectPttSafety(bool tx, Action directSend)
    {
        lock (sendGate)
        {
            lock (sync)
            {
                // Bumping the counter makes every PTT still in the queue stale, so none of them
                // can follow and override this direct send. Because sendGate is held, the call
                // first waits for any frame already being sent.
                pttGeneration++;
                state.RequestedTx = tx ? 1 : 0;
                state.LastCommandUtc = DateTime.UtcNow;
            }
            // Exceptions from directSend are logged, not rethrown. This path does not consult
            // canSend.
            try { if (directSend != null) directSend(); } catch (Exception ex) { SafeLog("SAFETY ERROR " + ex.Message); }
        }
    }

    public void ConfirmTx(int tx)
    {
        lock (sync) { state.ConfirmedTx = tx == 1 ? 1 : 0; state.LastConfirmUtc = DateTime.UtcNow; }
    }

    public void ConfirmTuner(int on)
    {
        lock (sync) { state.ConfirmedTuner = on == 1 ? 1 : 0; state.LastConfirmUtc = DateTime.UtcNow; }
    }

    public void ConfirmFrequency(long hz)
    {
        lock (sync) { state.ConfirmedFrequencyHz = hz; state.LastConfirmUtc = DateTime.UtcNow; }
    }

    public void ConfirmModeFilter(int mode, int filter)
    {
        // Mode is always stored, but a filter outside 1..3 leaves the previous confirmed filter in
        // place.
        lock (sync) { state.ConfirmedMode = mode; if (filter >= 1 && filter <= 3) state.ConfirmedFilter = filter; state.LastConfirmUtc = DateTime.UtcNow; }
    }

    public void ConfirmMeter(byte sub, int raw)
    {
        // Raw readings are clamped to 0..255 before they are stored.
        raw = Math.Max(0, Math.Min(255, raw));
        lock (sync)
        {
            // Only subcodes 0x02 and 0x11..0x14 are stored. Any other subcode returns early
            // without bumping MeterConfirmSequence or the timestamps, so the sequence rises once
            // per accepted reading.
            if (sub == 0x02) state.ConfirmedSRaw = raw;
            else if (sub == 0x11) state.ConfirmedPowerRaw = raw;
            else if (sub == 0x12) state.ConfirmedSwrRaw = raw;
            else if (sub == 0x13) state.ConfirmedAlcRaw = raw;
            else if (sub == 0x14) state.ConfirmedCompRaw = raw;
            else return;
            state.MeterConfirmSequence++;
            state.LastMeterConfirmUtc = DateTime.UtcNow;
            state.LastConfirmUtc = state.LastMeterConfirmUtc;
        }
    }

    public void ConfirmSquelch(int open)
    {
        // Squelch updates the meter timestamp but does not bump MeterConfirmSequence.
        lock (sync) { state.ConfirmedSquelchOpen = open == 1 ? 1 : 0; state.LastMeterConfirmUtc = DateTime.UtcNow; state.LastConfirmUtc = state.LastMeterConfirmUtc; }
    }

    public SilverShadowEngineSnapshot Snapshot()
    {
        lock (sync)
        {
            return new SilverShadowEngineSnapshot {
                RequestedFrequencyHz = state.RequestedFrequencyHz, ConfirmedFrequencyHz = state.ConfirmedFrequencyHz,
                RequestedMode = state.RequestedMode, RequestedFilter = state.RequestedFilter, ConfirmedMode = state.ConfirmedMode, ConfirmedFilter = state.ConfirmedFilter,
                RequestedTx = state.RequestedTx, ConfirmedTx = state.ConfirmedTx, RequestedTuner = state.RequestedTuner, ConfirmedTuner = state.ConfirmedTuner,
                ConfirmedSRaw = state.ConfirmedSRaw, ConfirmedPowerRaw = state.ConfirmedPowerRaw, ConfirmedSwrRaw = state.ConfirmedSwrRaw, ConfirmedAlcRaw = state.ConfirmedAlcRaw, ConfirmedCompRaw = state.ConfirmedCompRaw, ConfirmedSquelchOpen = state.ConfirmedSquelchOpen, MeterConfirmSequence = state.MeterConfirmSequence, LastMeterConfirmUtc = state.LastMeterConfirmUtc,
                LastQueuedSequence = state.LastQueuedSequence, LastSentSequence = state.LastSentSequence,
                LastCommandUtc = state.LastCommandUtc, LastConfirmUtc = state.LastConfirmUtc
            };
        }
    }

    public int PendingCount { get { lock (sync) { return queue.Count + priorityQueue.Count; } } }
    public int DroppedCommands { get { return droppedCommands; } }

    private SilverShadowEngineCommand NewCommand(SilverShadowEngineCommandKind kind, byte[] payload)
    {
        // Sequence numbers start at 1 and are unique across all command kinds. The payload is
        // cloned so later changes to the caller's array cannot alter the queued frame.
        long seq = Interlocked.Increment(ref nextSequence);
        return new SilverShadowEngineCommand(kind, (byte[])payload.Clone(), seq);
    }

    private void CommandLoop()
    {
        while (running)
        {
            SilverShadowEngineCommand c = null;
            lock (sync)
            {
                // The priority queue is emptied first, so a PTT queued behind frequency or mode
                // commands is sent before them.
                if (priorityQueue.Count > 0) c = priorityQueue.Dequeue();
                else if (queue.Count > 0) c = queue.Dequeue();
            }
            if (c == null)
            {
                // The 100 ms timeout lets the loop notice that running has gone false even without
                // a signal.
                signal.WaitOne(100);
                continue;
            }
            if (canSend != null && !canSend.Invoke())
            {
                Interlocked.Increment(ref droppedCommands);
                SafeLog("DROP #" + c.Sequence.ToString(CultureInfo.InvariantCulture) + " DISCONNECTED");
                continue;
            }
            try
            {
                lock (sendGate)
                {
                    if (c.Kind == SilverShadowEngineCommandKind.Ptt)
                    {
                        bool stale;
                        lock (sync) { stale = c.PttGeneration != pttGeneration; }
                        // Continuing here leaves the sendGate lock and skips the LastSentSequence
                        // update, so a stale PTT never counts as sent.
                        if (stale) { Interlocked.Increment(ref droppedCommands); SafeLog("DROP #" + c.Sequence.ToString(CultureInfo.InvariantCulture) + " STALE PTT"); continue; }
                    }
                    if (sendUserFrame != null) sendUserFrame(c.Payload);
                    lock (sync) { state.LastSentSequence = c.Sequence; }
                }
                SafeLog("SEND #" + c.Sequence.ToString(CultureInfo.InvariantCulture) + " " + c.Kind.ToString());
                // The worker pauses 12 ms after each frame it sends, so frames go out at least
                // that far apart.
                Thread.Sleep(12);
            }
            catch (Exception ex)
            {
                // A send that throws counts as dropped, and the loop carries on with the next
                // command.
                Interlocked.Increment(ref droppedCommands);
                SafeLog("ERROR #" + c.Sequence.ToString(CultureInfo.InvariantCulture) + " " + ex.Message);
            }
        }
    }

    private void SafeLog(string text)
    {
        try { if (log != null) log(text); } catch { }
    }

    public void Dispose()
    {
        Stop();
        // Stop runs first, so the worker is signalled before the event is closed.
        try { signal.Close(); } catch { }
    }
}
