/*
 * Runs the automatic squelch routine and two CI-V housekeeping routines for the form. StartAutoSql
 * arms a state machine in shared fields, and UpdateAutoSqlEngine advances it on each call from the
 * latest meter reading (sRaw), squelch state (squelchOpen) and level (sqlLevelRaw), writing new
 * levels through SetSqlRawAuto. QueryOneFeatureIfDue rotates through one read query per call.
 * ToggleRadioMenuQuiet pauses automatic polling by emptying the query queue and, when leaving
 * quiet mode, restarts polling from a thread-pool thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;

public sealed partial class SilverShadowForm : Form {
    void StartAutoSql(int mode) {
        // Out-of-range modes are clamped rather than rejected: 7 becomes 3 and -2 becomes 0, which
        // switches auto squelch off.
        mode = Math.Max(0, Math.Min(3, mode));

        if (mode == 0) {
            autoSqlMode = 0;
            autoSqlStage = 0;
            autoSqlNoiseFloor = -1;
            autoSqlBoundaryRaw = -1;
            statusText = "AUTO SQL • OFF";
            UpdateToolsMenuText();
            return;
        }

        if (!connected) {
            statusText = L("AUTO SQL • RADIO NIET VERBONDEN", "AUTO SQL • RADIO NOT CONNECTED");
            return;
        }

        if (currentMode != 5) {
            statusText = L("AUTO SQL • ALLEEN FM", "AUTO SQL • FM ONLY");
            return;
        }

        autoSqlMode = mode;
        autoSqlStage = 1;
        autoSqlNoiseFloor = -1;
        autoSqlBoundaryRaw = -1;
        autoSqlLastApplied = sqlLevelRaw;
        autoSqlStarted = DateTime.UtcNow;
        // MinValue lets the first adjustment skip the 260 ms spacing check in UpdateAutoSqlEngine.
        autoSqlLastAdjust = DateTime.MinValue;

        // Both queries refresh sqlLevelRaw and squelchOpen, which the engine reads before it
        // changes anything.
        QueueCivQuery(new byte[] { 0x14, 0x03 }, "SQL");
        QueueCivQuery(new byte[] { 0x15, 0x01 }, "SQL-STATUS");

        statusText = "AUTO SQL • " + AutoSqlModeName() + L(" • METEN...", " • SAMPLING...");
        UpdateToolsMenuText();
    }

    void SetSqlRawAuto(int raw) {
        if (!connected) return;

        raw = Math.Max(0, Math.Min(255, raw));
        // Sending is skipped only when the value matches both the last value written and the last
        // value the rig reported.
        if (raw == autoSqlLastApplied && raw == sqlLevelRaw) return;

        byte[] b = EncodeLevel(raw);
        SendCiv(new byte[] { 0x14, 0x03, b[0], b[1] });
        StoreRigLevel(0x03, raw);
        autoSqlLastApplied = raw;
    }

    void UpdateAutoSqlEngine() {
        if (autoSqlMode == 0 || !connected || lastTx == 1) return;
        if (currentMode != 5) return;

        int noiseNow = Math.Max(0, Math.Min(255, sRaw));
        DateTime now = DateTime.UtcNow;

        // A negative floor means "not yet measured", so the first sample seeds it. A drop pulls
        // the floor down quickly: floor 40 with reading 30 gives 40*0.55+30*0.45 = 35.5. A small
        // rise of up to 10 creeps it up by 3%, and anything higher is treated as a signal and
        // ignored.
        if (autoSqlNoiseFloor < 0) {
            autoSqlNoiseFloor = noiseNow;
        } else if (noiseNow < autoSqlNoiseFloor) {
            autoSqlNoiseFloor = autoSqlNoiseFloor * 0.55 + noiseNow * 0.45;
        } else if (noiseNow <= autoSqlNoiseFloor + 10) {
            autoSqlNoiseFloor = autoSqlNoiseFloor * 0.97 + noiseNow * 0.03;
        }

        if (autoSqlStage == 1) {
            TimeSpan age = now - autoSqlStarted;

            // Sampling lasts at least 900 ms so the floor can settle. Calibration then waits until
            // the floor is at most 100 and the current reading is within 14 of it.
            if (age.TotalMilliseconds < 900) return;

            if (autoSqlNoiseFloor > 100 || noiseNow > autoSqlNoiseFloor + 14) {
                statusText = "AUTO SQL • " + AutoSqlModeName() + L(" • WACHT OP VRIJ KANAAL", " • WAIT FOR CLEAR CHANNEL");
                return;
            }

            autoSqlStage = 2;
            statusText = "AUTO SQL • " + AutoSqlModeName() + L(" • KALIBREREN", " • CALIBRATING");
        }

        // A negative squelchOpen means the squelch state is unknown, so no step is taken. Each
        // step is at least 260 ms apart, which leaves room for the queued SQL-STATUS reply to
        // arrive.
        if (squelchOpen < 0) return;
        if ((now - autoSqlLastAdjust).TotalMilliseconds < 260) return;

        bool quiet = noiseNow <= autoSqlNoiseFloor + 12;
        if (!quiet) return;

        int current = sqlLevelRaw >= 0 ? sqlLevelRaw : (autoSqlLastApplied >= 0 ? autoSqlLastApplied : 0);

        if (autoSqlStage == 2) {
            // Stage 2 lowers the level by 6 per step while the squelch stays closed, and stops
            // once it opens or reaches 0. Setting the level to 3-6 is clamped to 0 in
            // SetSqlRawAuto.
            if (squelchOpen == 0 && current > 0) {
                autoSqlLastAdjust = now;
                SetSqlRawAuto(current - 6);
                QueueCivQuery(new byte[] { 0x15, 0x01 }, "SQL-STATUS");
                return;
            }

            autoSqlStage = 3;
            autoSqlLastAdjust = now;
            QueueCivQuery(new byte[] { 0x15, 0x01 }, "SQL-STATUS");
            return;
        }

        if (autoSqlStage == 3) {
            // Stage 3 raises the level by 3 per step until the squelch closes. That level becomes
            // the boundary, and the mode's margin is added on top, capped at 255.
            if (squelchOpen == 1 && current < 255) {
                autoSqlLastAdjust = now;
                SetSqlRawAuto(current + 3);
                QueueCivQuery(new byte[] { 0x15, 0x01 }, "SQL-STATUS");
                return;
            }

            autoSqlBoundaryRaw = current;
            int finalRaw = Math.Min(255, current + AutoSqlMarginRaw());
            autoSqlLastAdjust = now;
            SetSqlRawAuto(finalRaw);
            autoSqlStage = 4;

            // The percentage is taken from the 0-255 scale: a finalRaw of 128 gives 128/255*100 =
            // 50.2, which shows as 50%.
            statusText = "AUTO SQL • " + AutoSqlModeName() + " • " +
                ((int)Math.Round(finalRaw / 255.0 * 100.0)).ToString(CultureInfo.InvariantCulture) + "%";
            return;
        }

        // If the squelch reopens on a quiet channel after calibration, the level rises by 2 per
        // step until it closes again.
        if (autoSqlStage == 4 && squelchOpen == 1) {
            if (quiet && current < 255) {
                autoSqlLastAdjust = now;
                int refined = Math.Min(255, current + 2);
                SetSqlRawAuto(refined);
                statusText = "AUTO SQL • " + AutoSqlModeName() + " • " +
                    ((int)Math.Round(refined / 255.0 * 100.0)).ToString(CultureInfo.InvariantCulture) + "%";
            }
        }
    }

    void QueryOneFeatureIfDue() {
        DateTime now = DateTime.UtcNow;
        if ((now - lastFeatureQuery).TotalMilliseconds < 250) return;

        lastFeatureQuery = now;

        // Each call issues at most one query, and the phase advances only when the 250 ms spacing
        // has passed.
        int phase = featureQueryPhase++ % 11;
        if (phase == 0) QueueCivQuery(new byte[] { 0x11 }, "READ-11");
        else if (phase == 1) QueueCivQuery(new byte[] { 0x16, 0x22 }, "READ-16-22");
        else if (phase == 2) QueueCivQuery(new byte[] { 0x16, 0x12 }, "READ-16-12");
        else if (phase == 3) QueueCivQuery(new byte[] { 0x16, 0x40 }, "READ-16-40");
        else if (phase == 4) QueueCivQuery(new byte[] { 0x16, 0x41 }, "READ-16-41");
        else if (phase == 5) QueueCivQuery(new byte[] { 0x16, 0x02 }, "READ-16-02");
        else if (phase == 6) QueueCivQuery(new byte[] { 0x14, 0x01 }, "READ-14-01");
        else if (phase == 7) QueueCivQuery(new byte[] { 0x16, 0x44 }, "READ-16-44");
        else if (phase == 8) QueueCivQuery(new byte[] { 0x16, 0x45 }, "READ-16-45");
        else if (phase == 9) QueueCivQuery(new byte[] { 0x16, 0x46 }, "READ-16-46");
        else if (phase == CivPollInterFrameGapMs) QueryTuner();
    }

    void ToggleRadioMenuQuiet() {
        if (!connected) {
            statusText = L("RADIO MENU • VERBIND EERST DE RADIO", "RADIO MENU • CONNECT THE RADIO FIRST");
            return;
        }

        // Entering quiet mode is refused during any kind of transmit. Leaving it is always allowed
        // while connected.
        if (!radioMenuQuietMode && (lastTx == 1 || softwarePttHeld || softwarePttHoldLatched || softwarePttCommandedTx || selfVoice)) {
            statusText = L("RADIO MENU • NIET TIJDENS TX", "RADIO MENU • NOT DURING TX");
            return;
        }

        radioMenuQuietMode = !radioMenuQuietMode;

        if (radioMenuQuietMode) {
            // The queue and its key set are cleared together under the lock so no key remains for
            // a dropped query.
            lock (civQueueLock) {
                civQueryQueue.Clear();
                civQueryKeys.Clear();
            }
            AddDiagLog("MENU", "Smart quiet ON - automatic CI-V polling paused; manual UI commands allowed");
            statusText = L("RADIO MENU • QUIET AAN • AUTO POLLING UIT • SS BEDIENING ACTIEF", "RADIO MENU • QUIET ON • AUTO POLLING OFF • SS CONTROLS ACTIVE");
        } else {
            AddDiagLog("MENU", "Smart quiet OFF - automatic CI-V polling resumed");
            statusText = L("RADIO MENU • QUIET UIT • AUTO CI-V HERVAT", "RADIO MENU • QUIET OFF • AUTO CI-V RESUMED");

            lastDirectScopeKick = DateTime.UtcNow;
            // Resumed polling waits 120 ms and rechecks the connection and quiet flag before
            // sending. Each scope command is preceded by its own short wait and stops if quiet
            // mode was switched back on meanwhile.
            ThreadPool.QueueUserWorkItem(delegate(object param) {
                Thread.Sleep(120);
                if (!connected || radioMenuQuietMode) return;
                QueryFrequency();
                QueryMode();
                QueryTx();
                QueryMeter(0x02);
                if (activeRadioProfile != null && activeRadioProfile.DirectScope) {
                    Thread.Sleep(60);
                    if (radioMenuQuietMode) return;
                    SendScopeCiv(new byte[] { 0x27, 0x10, 0x01 });
                    Thread.Sleep(20);
                    if (radioMenuQuietMode) return;
                    SendScopeCiv(new byte[] { 0x27, 0x11, 0x01 });
                }
            });
        }

        UpdateToolsMenuText();
    }
}
