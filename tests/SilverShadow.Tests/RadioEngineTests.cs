/*
 * Exercises SilverShadowRadioEngine without a window or radio. Its constructor takes a link-up
 * check and a send callback. The tests queue commands before calling Start, so ordering and
 * dropping are decided by the queue alone. Payloads collected by the callback are read only after
 * waiting on it or sleeping.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

public class RadioEngineTests
{
    [Fact]
    public void QueuedPttGoesOutBeforeAnEarlierQueuedFrequency()
    {
        var sent = new List<byte[]>();
        var allSent = new ManualResetEventSlim();
        // The event is set on the second payload, so Wait returns as soon as both frames are out.
        // The lock guards the list the callback fills.
        using (var engine = new SilverShadowRadioEngine(() => true, p => { lock (sent) { sent.Add(p); if (sent.Count == 2) allSent.Set(); } }, null))
        {
            Assert.True(engine.QueueFrequency(14074000, new byte[] { 0x05, 0x00, 0x40, 0x07, 0x14, 0x00 }));
            Assert.True(engine.QueuePtt(true, new byte[] { 0x1C, 0x00, 0x01 }));
            engine.Start();
            Assert.True(allSent.Wait(3000));
        }
        // The PTT, although queued second, is expected to go out first.
        Assert.Equal(0x1C, sent[0][0]);
        Assert.Equal(0x05, sent[1][0]);
    }

    [Fact]
    public void AStalePttIsDroppedAfterADirectSafetySend()
    {
        var sent = new List<byte[]>();
        using (var engine = new SilverShadowRadioEngine(() => true, p => { lock (sent) sent.Add(p); }, null))
        {
            engine.QueuePtt(true, new byte[] { 0x1C, 0x00, 0x01 });
            bool direct = false;
            // The direct safety send runs its callback and makes the queued key-up stale. After
            // Start, nothing is sent, one command counts as dropped and the requested TX reads 0.
            engine.ExecuteDirectPttSafety(false, () => direct = true);
            engine.Start();
            // A fixed sleep is used because the assertion is that nothing arrives.
            Thread.Sleep(300);
            Assert.True(direct);
            Assert.Empty(sent);
            Assert.Equal(1, engine.DroppedCommands);
            Assert.Equal(0, engine.Snapshot().RequestedTx);
        }
    }

    [Fact]
    public void RefusedWhenTheLinkIsDownAndNothingIsRequested()
    {
        using (var engine = new SilverShadowRadioEngine(() => false, p => { }, null))
        {
            // With the link check returning false, the queue refuses the command and no frequency
            // is recorded as requested.
            Assert.False(engine.QueueFrequency(7100000, new byte[] { 0x05 }));
            Assert.Equal(0, engine.Snapshot().RequestedFrequencyHz);
        }
    }

    [Fact]
    public void ConfirmedReadingsLandInTheSnapshotAndUnreadOnesStayUnknown()
    {
        using (var engine = new SilverShadowRadioEngine(() => true, p => { }, null))
        {
            Assert.Equal(-1, engine.Snapshot().ConfirmedSRaw);
            // 300 is expected to read back as 255. The 0x99 meter is ignored, so power stays -1
            // and the sequence counts one confirmation. For mode and filter the later call wins.
            engine.ConfirmMeter(0x02, 300);
            engine.ConfirmMeter(0x99, 10);
            engine.ConfirmModeFilter(1, 7);
            engine.ConfirmModeFilter(5, 2);
            SilverShadowEngineSnapshot s = engine.Snapshot();
            Assert.Equal(255, s.ConfirmedSRaw);
            Assert.Equal(-1, s.ConfirmedPowerRaw);
            Assert.Equal(1, s.MeterConfirmSequence);
            Assert.Equal(5, s.ConfirmedMode);
            Assert.Equal(2, s.ConfirmedFilter);
        }
    }
}
