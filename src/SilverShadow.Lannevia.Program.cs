/*
 * Moves CI-V frames between the form and a serial radio link, turns the radio's replies into the
 * form's radio state, and also holds the QSO recording, audio level and audio diagnostics helpers.
 * Writes go through TryWriteRadioFrame under sendLock. Incoming bytes reach PortDataReceived,
 * either from the port's event or from the polling pump, and are appended to the shared rx buffer
 * under rxLock, where ParseFramesLocked cuts out FE FE … FD frames and hands each one to
 * ProcessFrame. I/O, invalid-operation and disposed exceptions from either direction go to
 * HandleTransportLoss, which queues at most one UI-thread disconnect at a time and arms a timer
 * that reconnects once the port name is listed again. Frequencies travel as five BCD bytes, least
 * significant pair first, written by EncodeFreq and checked by TryDecodeFrequencyStrict.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public sealed partial class SilverShadowForm : Form
{
  /// <summary>
  /// Returns true only when the whole frame was handed to an open port. It returns false when the
  /// radio is not connected, the frame is null or empty, menu-quiet mode is on without
  /// allowDuringMenuQuiet, the port is closed, or the write throws.
  /// </summary>
  bool TryWriteRadioFrame(byte[] frame, bool allowDuringMenuQuiet)
  {
    if (!connected || frame == null || frame.Length == 0) return false;
    if (radioMenuQuietMode && !allowDuringMenuQuiet) return false;

    try
    {
      // sendLock keeps writes from this method from interleaving their bytes. The port field is
      // copied into a local so the open check and the write use the same object even if another
      // thread replaces the field.
      lock (sendLock)
      {
        SerialPort serialPort = port;
        if (!connected || serialPort == null || !serialPort.IsOpen) return false;
        serialPort.Write(frame, 0, frame.Length);
        RecordCivFrame("TX", frame);
        // Command 0x27 frames with sub 0x00 are left out of the diagnostic log, and every other
        // frame is logged as short hex. Frames of six bytes or fewer are always logged, which also
        // keeps the index checks in range.
        if (frame.Length <= 6 || frame[4] != 0x27 || frame[5] != 0x00) AddDiagLog("TX", HexShort(frame, 28));
      }
      return true;
    }
    catch (Exception ex)
    {
      HandleTransportException(ex);
      return false;
    }
  }

  void HandleTransportException(Exception ex)
  {
    if (ex == null) return;
    lastError = ex.Message;
    // Only IOException, InvalidOperationException and ObjectDisposedException count as a lost
    // link. Any other exception only leaves its message in lastError.
    bool transportLost = ex is IOException || ex is InvalidOperationException || ex is ObjectDisposedException;
    if (!transportLost) return;
    HandleTransportLoss(ex.Message);
  }

  void HandleTransportLoss(string reason)
  {
    if (!connected) return;
    if (string.IsNullOrWhiteSpace(reason)) reason = L("RADIO COM VERLOREN", "RADIO COM LOST");

    lastError = reason;
    // transportFaultQueued is a one-shot gate. The first caller swaps it from 0 to 1 and queues
    // the disconnect, and later callers return until the queued work, or a failure to queue it,
    // resets the gate to 0.
    if (Interlocked.Exchange(ref transportFaultQueued, 1) != 0) return;

    try
    {
      // Without a live window handle BeginInvoke cannot run, so the gate is reopened and nothing
      // is queued.
      if (IsDisposed || !IsHandleCreated)
      {
        Interlocked.Exchange(ref transportFaultQueued, 0);
        return;
      }

      MethodInvoker invoker = delegate()
      {
        try
        {
          // Checked again on the UI thread because an earlier queued action may already have
          // disconnected.
          if (!connected) return;
          // Uses the port already remembered for reconnect, and otherwise the one selected in the
          // UI.
          string failedPort = !string.IsNullOrEmpty(autoReconnectPort) ? autoReconnectPort : SelectedComName();
          DisconnectRadio(true);
          // Set again after DisconnectRadio so the loss reason is the value left behind, whatever
          // the disconnect wrote.
          lastError = reason;
          ArmAutoReconnect(failedPort);
          statusText = L("RADIOVERBINDING VERLOREN • AUTO RECONNECT", "RADIO CONNECTION LOST • AUTO RECONNECT");
          RefreshUi();
        }
        finally
        {
          Interlocked.Exchange(ref transportFaultQueued, 0);
        }
      };
      // BeginInvoke posts the work and returns at once, so the serial or pump thread that hit the
      // fault does not wait for the disconnect.
      BeginInvoke(invoker);
    }
    catch
    {
      // If posting throws, the gate is reopened so a later fault can try again.
      Interlocked.Exchange(ref transportFaultQueued, 0);
    }
  }

  void ArmAutoReconnect(string portName)
  {
    if (string.IsNullOrWhiteSpace(portName)) return;
    autoReconnectPort = portName;
    autoReconnectArmed = true;
    EnsureReconnectTimer();
    AddDiagLog("LINK", "Auto reconnect armed for " + portName);
  }

  void EnsureReconnectTimer()
  {
    if (reconnectTimer != null) return;
    // The first tick comes after 1.5 s, then one every 2 s, on a thread-pool thread. The timer is
    // created only once and keeps ticking after a successful reconnect; ReconnectTick simply
    // returns while connected or disarmed. Only StopReconnectTimer disposes it.
    reconnectTimer = new System.Threading.Timer(new TimerCallback(ReconnectTick), null, 1500, 2000);
  }

  void StopReconnectTimer()
  {
    try { if (reconnectTimer != null) reconnectTimer.Dispose(); } catch {}
    // Clearing the field lets the next ArmAutoReconnect create a fresh timer.
    reconnectTimer = null;
    autoReconnectArmed = false;
  }

  void ReconnectTick(object state)
  {
    if (!autoReconnectArmed || connected || string.IsNullOrWhiteSpace(autoReconnectPort)) return;
    // reconnectAttemptBusy keeps two overlapping ticks from running the port check at the same
    // time.
    if (Interlocked.Exchange(ref reconnectAttemptBusy, 1) != 0) return;
    try
    {
      bool available = false;
      try
      {
        // An attempt is made only when the system lists the remembered port name again, compared
        // without regard to case. An enumeration error counts as not available.
        foreach (string name in SerialPort.GetPortNames())
        {
          if (string.Equals(name, autoReconnectPort, StringComparison.OrdinalIgnoreCase)) { available = true; break; }
        }
      }
      catch { }
      if (!available) return;

      reconnectAttempts++;
      int attemptNumber = reconnectAttempts;
      if (!IsDisposed && IsHandleCreated)
      {
        // ConnectRadio runs on the UI thread. The busy flag is released as soon as the work is
        // posted, not when the connect finishes, so a later tick may post another attempt. The
        // armed and connected check inside the delegate drops attempts that arrive after a
        // success.
        BeginInvoke((MethodInvoker)delegate()
        {
          if (!autoReconnectArmed || connected) return;
          try
          {
            string targetPort = autoReconnectPort;
            ConnectRadio(targetPort);
            reconnectAttempts = attemptNumber;
            preferredCom = targetPort;
            autoReconnectArmed = false;
            lastReconnectSuccess = DateTime.UtcNow;
            statusText = L("AUTO RECONNECT • HERSTELD", "AUTO RECONNECT • RESTORED");
            AddDiagLog("LINK", "Auto reconnect restored " + targetPort);
          }
          catch (Exception ex)
          {
            lastError = ex.Message;
            // Stays armed, so the next tick that finds the port tries again.
            autoReconnectArmed = true;
            AddDiagLog("LINK", "Reconnect failed: " + ex.Message);
          }
        });
      }
    }
    finally
    {
      Interlocked.Exchange(ref reconnectAttemptBusy, 0);
    }
  }

  /// <summary>
  /// Feeds PortDataReceived from a thread while this port stays the connected one, for runtimes
  /// whose SerialPort raises no DataReceived.
  /// </summary>
  void StartSerialReadPump(SerialPort serialPort)
  {
    // The loop ends once the radio is disconnected or the port field refers to a different
    // SerialPort, so a pump for a replaced port stops by itself. Waiting bytes are handled at once
    // and the loop repeats without sleeping; otherwise it sleeps 5 ms. A transport exception is
    // reported and ends the thread.
    Thread pump = new Thread(delegate()
    {
      while (connected && ReferenceEquals(port, serialPort))
      {
        try
        {
          if (serialPort.IsOpen && serialPort.BytesToRead > 0) { PortDataReceived(serialPort, null); continue; }
        }
        catch (Exception ex) { HandleTransportException(ex); return; }
        Thread.Sleep(5);
      }
    });
    pump.IsBackground = true;
    pump.Name = "SilverShadow CI-V read pump";
    pump.Start();
  }

  /// <summary>
  /// Reads every byte reported as waiting, appends the bytes to rx under rxLock and parses. Bytes
  /// of an unfinished frame stay in rx for the next call, whether the event or the pump triggered
  /// it.
  /// </summary>
  void PortDataReceived(object sender, SerialDataReceivedEventArgs e)
  {
    try
    {
      SerialPort serialPort = port; // snapshot: port can be disposed/recreated by another control
      if (!connected || serialPort == null || !serialPort.IsOpen) return;
      int bytesToRead = serialPort.BytesToRead;
      if (bytesToRead <= 0) return;

      byte[] data = new byte[bytesToRead];
      // Read may return fewer bytes than requested, so only readCount bytes are appended.
      int readCount = serialPort.Read(data, 0, bytesToRead);
      if (readCount <= 0) return;

      lock (rxLock)
      {
        for (int i = 0; i < readCount; i++) rx.Add(data[i]);
        ParseFramesLocked();
      }
    }
    catch (Exception ex)
    {
      HandleTransportException(ex);
    }
  }

  /// <summary>
  /// The caller must hold rxLock. Each pass finds the first FE FE, drops the bytes before it, finds
  /// the first FD from index 2, then cuts the frame including the FD. For example, rx = 00 FE FE E0
  /// 94 03 FD FE: the 00 is removed, FE FE E0 94 03 FD is processed, and the lone FE stays because
  /// one byte cannot match the two-byte search.
  /// </summary>
  void ParseFramesLocked()
  {
    while (true)
    {
      int start = -1;
      for (int i = 0; i < rx.Count - 1; i++)
      {
        if (rx[i] == 254 && rx[i + 1] == 254)
        {
          start = i;
          break;
        }
      }

      if (start < 0)
      {
        if (rx.Count > MaxCivRxBuffer)
        {
          // When there is no preamble and the buffer is larger than MaxCivRxBuffer, everything is
          // discarded except a trailing FE, which may be the first half of a preamble split across
          // two reads.
          bool keepTail = rx.Count > 0 && rx[rx.Count - 1] == 254;
          rx.Clear();
          if (keepTail) rx.Add(254);
        }
        return;
      }

      if (start > 0) rx.RemoveRange(0, start);

      int end = -1;
      for (int i = 2; i < rx.Count; i++)
      {
        if (rx[i] == 253)
        {
          end = i;
          break;
        }
      }

      if (end < 0)
      {
        // With no terminator yet, the method normally waits for more bytes. If the buffer is
        // oversized, the leading FE is dropped and the scan repeats, so an unterminated frame is
        // abandoned in favour of the next preamble.
        if (rx.Count > MaxCivRxBuffer) rx.RemoveAt(0);
        else return;
        continue;
      }

      byte[] frame = rx.GetRange(0, end + 1).ToArray();
      rx.RemoveRange(0, end + 1);
      Interlocked.Increment(ref civRxFrameCount);
      RecordCivFrame("RX", frame);
      // ProcessFrame runs on the reading thread with rxLock still held. It therefore updates form
      // fields off the UI thread, and slow handling delays parsing.
      ProcessFrame(frame);
    }
  }

  /// <summary>
  /// Applies the same cutting rules as ParseFramesLocked to any buffer and limit. It changes the
  /// buffer in place and collects the frames into a list instead of processing them. A null buffer
  /// gives an empty list.
  /// </summary>
  List<byte[]> ExtractCivFramesLocked(List<byte> buffer, int maxBuffer)
  {
    List<byte[]> frames = new List<byte[]>();
    if (buffer == null) return frames;

    while (true)
    {
      int start = -1;
      for (int i = 0; i < buffer.Count - 1; i++)
      {
        if (buffer[i] == 254 && buffer[i + 1] == 254)
        {
          start = i;
          break;
        }
      }

      if (start < 0)
      {
        if (buffer.Count > maxBuffer)
        {
          bool keepTail = buffer.Count > 0 && buffer[buffer.Count - 1] == 254;
          buffer.Clear();
          if (keepTail) buffer.Add(254);
        }
        return frames;
      }

      if (start > 0) buffer.RemoveRange(0, start);

      int end = -1;
      for (int i = 2; i < buffer.Count; i++)
      {
        if (buffer[i] == 253)
        {
          end = i;
          break;
        }
      }

      if (end < 0)
      {
        if (buffer.Count > maxBuffer) buffer.RemoveAt(0);
        else return frames;
        continue;
      }

      frames.Add(buffer.GetRange(0, end + 1).ToArray());
      buffer.RemoveRange(0, end + 1);
    }
  }

  void ProcessFrame(byte[] f)
  {
    // Layout used: f[2] and f[3] are the two address bytes, with f[3] required to equal
    // RadioAddress, f[4] is the command, and the bytes from f[5] onward are the sub-command and
    // data.
    if (f == null || f.Length < 6 || f[0] != 0xFE || f[1] != 0xFE || f[3] != RadioAddress) return;
    int cmd = f[4];
    if (cmd != 0x27 || f.Length <= 5 || f[5] != 0x00) AddDiagLog("RX", HexShort(f, 28));

    bool normalReply = (f[2] == 0xE0);
    bool unsolicitedRadioState = (f[2] == 0x00)
      && (cmd == 0x00 || cmd == 0x01);
    // Frames are accepted when addressed to E0, or when addressed to 00 with command 00 or 01.
    // Everything else is dropped before bridgeLastTraffic or any state changes.
    if (!normalReply && !unsolicitedRadioState) return;
    bridgeLastTraffic = DateTime.UtcNow;
    ObserveCapabilityFrame(f);

    // A 0x27 0x00 frame goes only to AnalyzeBridgeFrame when f[6] is 00, or when f[6] is 01 on the
    // IC-7610 profile.
    if (cmd == 0x27 && f.Length >= 10 && f[5] == 0x00 && (f[6] == 0x00 || (IsIc7610Profile() && f[6] == 0x01)))
    {
      AnalyzeBridgeFrame(f);
      return;
    }

    // On the IC-7610 profile, f[5] 00 selects the main receiver and 01 the sub receiver, with the
    // BCD frequency at f[6]. Non-BCD values or values outside 30 kHz to 60 MHz are dropped. Only
    // the main receiver updates currentFreq, the engine and the band memory.
    if (IsIc7610Profile() && cmd == 0x25 && f.Length >= 12 && (f[5] == 0x00 || f[5] == 0x01))
    {
      long dualHz;
      if (!TryDecodeFrequencyStrict(f, 6, out dualHz) || dualHz < 30000 || dualHz > 60000000)
      {
        AddDiagLog("DROP", "IC-7610 invalid dual frequency frame ignored: " + HexShort(f, 28));
        return;
      }
      if (f[5] == 0x00)
      {
        ic7610MainFreq = dualHz;
        currentFreq = dualHz;
        if (radioEngine != null) radioEngine.ConfirmFrequency(dualHz);
        RememberCurrentBandState();
      }
      else
      {
        ic7610SubFreq = dualHz;
      }
      return;
    }

    if (IsIc7610Profile() && cmd == 0x26 && f.Length >= 9 && (f[5] == 0x00 || f[5] == 0x01))
    {
      int dualMode = f[6];
      int dualFilter = 1;
      // The filter comes from f[8] when that byte is 1 to 3, otherwise from f[7] when that byte is
      // 1 to 3, and otherwise defaults to 1.
      if (f.Length >= 10 && f[8] >= 1 && f[8] <= 3) dualFilter = f[8];
      else if (f.Length >= 9 && f[7] >= 1 && f[7] <= 3) dualFilter = f[7];
      if (f[5] == 0x00)
      {
        ic7610MainMode = dualMode;
        ic7610MainFilter = dualFilter;
        currentMode = dualMode;
        currentFilter = dualFilter;
        if (radioEngine != null) radioEngine.ConfirmModeFilter(currentMode, currentFilter);
        RememberCurrentBandState();
      }
      else
      {
        ic7610SubMode = dualMode;
        ic7610SubFilter = dualFilter;
      }
      return;
    }

    // A length of 11 means FE FE, two address bytes, the command, five BCD bytes and FD. For
    // example, the bytes 00 50 27 14 00 decode to 14,275,000 Hz. The IC-7610 profile ignores these
    // frames because it is handled through 0x25.
    if (cmd == 0x03 || cmd == 0x00)
    {
      if (f.Length >= 11)
      {
        if (IsIc7610Profile()) return;
        long hz;
        if (!TryDecodeFrequencyStrict(f, 5, out hz))
        {
          AddDiagLog("DROP", "Invalid CI-V BCD frequency frame ignored: " + HexShort(f, 28));
          return;
        }

        if (activeRadioProfile != null && activeRadioProfile.Model.Equals("IC-7600", StringComparison.OrdinalIgnoreCase))
        {
          if (hz < 30000 || hz > 60000000)
          {
            AddDiagLog("DROP", "IC-7600 out-of-range frequency ignored: " + hz.ToString(CultureInfo.InvariantCulture) + " Hz");
            return;
          }
        }

        currentFreq = hz;
        if (radioEngine != null) radioEngine.ConfirmFrequency(currentFreq);
        if (cmd == 0x00) Interlocked.Increment(ref civUnsolicitedStateCount);
        RememberCurrentBandState();
      }
    }
    else if (cmd == 0x04 || cmd == 0x01)
    {
      if (f.Length >= 7)
      {
        if (IsIc7610Profile()) return;
        currentMode = f[5];
        // Any mode other than 0x05 switches the auto squelch feature off and clears its stage and
        // learned levels.
        if (autoSqlMode != 0 && currentMode != 0x05)
        {
          autoSqlMode = 0;
          autoSqlStage = 0;
          autoSqlNoiseFloor = -1;
          autoSqlBoundaryRaw = -1;
          autoSqlLastApplied = -1;
          statusText = "AUTO SQL • OFF • MODE";
        }
        // The filter is taken only when f[6] is 1 to 3; otherwise the previous currentFilter is
        // kept.
        if (f.Length >= 8 && f[6] >= 1 && f[6] <= 3)
          currentFilter = f[6];
        if (radioEngine != null) radioEngine.ConfirmModeFilter(currentMode, currentFilter);
        if (cmd == 0x01) Interlocked.Increment(ref civUnsolicitedStateCount);
        RememberCurrentBandState();
      }
    }
    else if (cmd == 0x1C && f.Length >= 8)
    {
      if (f[5] == 0x00 && (f[6] == 0x00 || f[6] == 0x01))
      {
        HandleTx(f[6]);
        return;
      }
      if (f[5] == 0x01 && (f[6] == 0x00 || f[6] == 0x01)) // Tuner state (0x1C 0x01)
      {
        tunerOn = (f[6] == 0x01) ? 1 : 0;
        if (radioEngine != null) radioEngine.ConfirmTuner(tunerOn);
        return;
      }
    } // Read TX/RX state and tuner state; matching reply confirms the real rig state.
    else if (cmd == 0x11 && f.Length >= 7)
    {
      // Only 0x20 maps to 20 dB; any other value reads as 0.
      attDb = (f[5] == 0x20) ? 20 : 0;
    }
    else if (cmd == 0x14 && f.Length >= 9)
    {
      int sub = f[5];
      int val = DecodeMeter(f[6], f[7]);
      if (sub == 0x01) afRaw = val;
      else StoreRigLevel(sub, val);
    }
    else if (cmd == 0x16 && f.Length >= 8)
    {
      int sub = f[5];
      int val = f[6];
      // Values are clamped: preamp to 0..2 and AGC to 0..3. The on/off settings treat any nonzero
      // byte as on.
      if (sub == 0x02) preampMode = Math.Max(0, Math.Min(2, val));
      else if (sub == 0x12) agcMode = Math.Max(0, Math.Min(3, val));
      else if (sub == 0x22) nbOn = (val == 0x00) ? 0 : 1;
      else if (sub == 0x40) nrOn = (val == 0x00) ? 0 : 1;
      else if (sub == 0x41) autoNotchOn = (val == 0x00) ? 0 : 1;
      else if (sub == 0x44) compOn = (val == 0x00) ? 0 : 1;
      else if (sub == 0x45) moniOn = (val == 0x00) ? 0 : 1;
      else if (sub == 0x46) voxOn = (val == 0x00) ? 0 : 1;
    }
    else if (cmd == 0x15 && f.Length >= 8 && f[5] == 0x01)
    {
      // This branch must stay ahead of the general 0x15 branch below, because squelch frames would
      // otherwise also match that branch as meter sub 01.
      squelchOpen = (f[6] == 0x01) ? 1 : 0;
      lastSquelchUtc = DateTime.UtcNow;
      if (radioEngine != null) radioEngine.ConfirmSquelch(squelchOpen);
    }
    else if (cmd == 0x15 && f.Length >= 9)
    {
      int sub = f[5];
      int val = DecodeMeter(f[6], f[7]);
      if (radioEngine != null) radioEngine.ConfirmMeter((byte)sub, val);
      if (sub == 0x02) { sRaw = val; lastSRawUtc = DateTime.UtcNow; if (sMeter != null) sMeter.RawValue = val; }
      else if (sub == 0x11)
      {
        pwrRaw = val;
        // Power above 2, and ALC or compression above 1, stamp lastTxMeterActivityUtc, which
        // IsAudioTxActive reads as transmit activity for 650 ms.
        if (val > 2) lastTxMeterActivityUtc = DateTime.UtcNow;
        if (sMeter != null) sMeter.PowerRaw = val;
      }
      else if (sub == 0x12) { swrRaw = val; if (sMeter != null) sMeter.SwrRaw = val; }
      else if (sub == 0x13)
      {
        alcRaw = val;
        if (val > 1) lastTxMeterActivityUtc = DateTime.UtcNow;
      }
      else if (sub == 0x14)
      {
        compMeterRaw = val;
        if (val > 1) lastTxMeterActivityUtc = DateTime.UtcNow;
      }
    }
    else if (cmd == 0x1A && f.Length >= 8 && f[5] == 0x03)
    {
      filterWidthIndex = BcdByteToInt(f[6]);
    }
    else if (cmd == 0x1A && f.Length >= 10 && f[5] == 0x05)
    {
      // The two BCD bytes give hundreds and units, so 01 23 gives 123. The value comes from the
      // BCD byte at f[8].
      int raw = BcdByteToInt(f[6]) * 100 + BcdByteToInt(f[7]);
      int channel = BcdByteToInt(f[8]);
      StoreRecommendedRadioObserved(raw, channel);
      StoreVoiceSetting(raw, channel);
    }
  }

  /// <summary>
  /// Reads the two BCD bytes as a four-digit value, then clamps it to 0..255. For example, 01 28
  /// gives 128, and 03 00 gives 300, which is clamped to 255.
  /// </summary>
  int DecodeMeter(byte a, byte b)
  {
    int hi = BcdByteToInt(a);
    int lo = BcdByteToInt(b);
    int val = hi * 100 + lo;
    return Math.Max(0, Math.Min(255, val));
  }

  int BcdByteToInt(byte b)
  {
    // The nibbles are not checked, so 0x1A gives 1*10 + 10 = 20.
    return ((b >> 4) & 0x0F) * 10 + (b & 0x0F);
  }

  byte[] EncodeFreq(long hz)
  {
    // Pads hz to ten decimal digits and packs digit pairs from the right, with the low digit in
    // the low nibble. For example, 14,275,000 gives "0014275000", which becomes 00 50 27 14 00.
    string s = hz.ToString("0000000000", CultureInfo.InvariantCulture);
    byte[] b = new byte[5];
    for (int i = 0; i < 5; i++)
    {
      int hi = s[8 - i * 2] - '0';
      int lo = s[9 - i * 2] - '0';
      b[i] = (byte)((hi << 4) | lo);
    }
    return b;
  }

  /// <summary>
  /// Reverses EncodeFreq. It returns false for a short array, a negative offset or any nibble above
  /// 9.
  /// </summary>
  bool TryDecodeFrequencyStrict(byte[] f, int offset, out long hz)
  {
    hz = 0;
    if (f == null || offset < 0 || f.Length < offset + 5) return false;
    long multiplier = 1;
    for (int i = 0; i < 5; i++)
    {
      byte b = f[offset + i];
      int lo = b & 0x0F;
      int hi = (b >> 4) & 0x0F;
      if (lo > 9 || hi > 9) return false;
      hz += lo * multiplier; multiplier *= 10;
      hz += hi * multiplier; multiplier *= 10;
    }
    return true;
  }

  /// <summary>
  /// Returns 0 for invalid or short input, so that result cannot be told apart from a real 0 Hz.
  /// </summary>
  long DecodeFreq(byte[] f, int offset)
  {
    long hz;
    return TryDecodeFrequencyStrict(f, offset, out hz) ? hz : 0;
  }

  int CurrentChannel()
  {
    long f = currentFreq;
    // Channels are 1-based indexes into cbFreq. The first channel within 1200 Hz wins, so a lower
    // index also in range is returned before a higher one. A result of 0 means no channel matched.
    for (int i = 1; i <= 40; i++)
    {
      if (Math.Abs(f - cbFreq[i]) <= 1200) return i;
    }
    return 0;
  }

  bool OnFreeband()
  {
    return Math.Abs(currentFreq - FreebandFreq) <= 1200;
  }

  string GetQsoRecordingFolder()
  {
    string folder = qsoRecordingFolder;
    if (string.IsNullOrWhiteSpace(folder))
      folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recordings");

    try
    {
      Directory.CreateDirectory(folder);
      return folder;
    }
    catch
    {
      // The fallback is stored in qsoRecordingFolder, but a failure to create it is not caught and
      // reaches the caller.
      folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Silver Shadow", "Recordings");
      Directory.CreateDirectory(folder);
      qsoRecordingFolder = folder;
      return folder;
    }
  }

  static string SafeQsoToken(string value)
  {
    if (string.IsNullOrWhiteSpace(value)) return "UNKNOWN";
    StringBuilder sb = new StringBuilder(value.Length);
    foreach (char c in value)
    {
      // Letters, digits, '-' and '_' are kept, while space, '/' and '.' become '_' and all other
      // characters are dropped. For example, "AM/FM wide" gives "AM_FM_wide", and "***" gives
      // "UNKNOWN".
      if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
      else if (c == ' ' || c == '/' || c == '.') sb.Append('_');
    }

    if (sb.Length == 0) return "UNKNOWN";
    return sb.ToString();
  }

  string BuildQsoRecordingPath()
  {
    string folder = GetQsoRecordingFolder();
    string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
    // The frequency is written in MHz with six decimals and '.' replaced by '_', so 14,275,000 Hz
    // gives "14_275000". Because the stamp has one-second resolution, two starts in the same
    // second with the same frequency, mode and model get the same path.
    string freq = currentFreq > 0
      ? (currentFreq / 1000000.0).ToString("0.000000", CultureInfo.InvariantCulture).Replace('.', '_')
      : "NOFREQ";
    string mode = SafeQsoToken(ModeName(currentMode));
    string model = SafeQsoToken(RadioModelName);
    string file = "QSO_" + stamp + "_" + freq + "_" + mode + "_" + model + ".wav";
    return Path.Combine(folder, file);
  }

  void StopQsoLevelMonitor()
  {
    SilverShadowWaveLevelMonitor monitor = qsoLevelMonitor;
    // The field is cleared before Dispose so other code stops using the monitor. Dispose errors
    // are swallowed.
    qsoLevelMonitor = null;
    if (monitor != null)
    {
      try { monitor.Dispose(); } catch { }
    }
  }

  void EnsureQsoLevelMonitor()
  {
    if (!connected)
    {
      StopQsoLevelMonitor();
      qsoLevelMonitorError = L("RADIO NIET VERBONDEN", "RADIO NOT CONNECTED");
      // The retry wait is cleared on disconnect, so the next connected call can start a monitor at
      // once.
      qsoLevelMonitorNextRetryUtc = DateTime.MinValue;
      return;
    }

    // Nothing starts while a QSO recording is running, while a monitor is already running, or
    // before the retry time. A failed start sets a 5-second wait.
    if (qsoRecorder != null && qsoRecorder.IsRecording) return;
    if (qsoLevelMonitor != null && qsoLevelMonitor.IsRunning) return;
    if (DateTime.UtcNow < qsoLevelMonitorNextRetryUtc) return;

    StopQsoLevelMonitor();
    try
    {
      SilverShadowWaveLevelMonitor monitor = new SilverShadowWaveLevelMonitor();
      monitor.Start(qsoRecordingDevice);
      qsoLevelMonitor = monitor;
      qsoLevelMonitorError = "";
      qsoLevelMonitorNextRetryUtc = DateTime.MinValue;
      AddDiagLog("AUDIO", "LIVE RX METER • " + monitor.SourceName + " • " + monitor.SampleRate.ToString(CultureInfo.InvariantCulture) + " Hz • " + monitor.Channels.ToString(CultureInfo.InvariantCulture) + " ch");
    }
    catch (Exception ex)
    {
      qsoLevelMonitorError = ex.Message;
      qsoLevelMonitorNextRetryUtc = DateTime.UtcNow.AddSeconds(5);
      AddDiagLog("AUDIO", "LIVE RX METER RETRY • " + ex.Message);
      StopQsoLevelMonitor();
    }
  }

  bool IsAudioTxActive()
  {
    if (!connected) return false;
    // Transmit counts as active on the rig's TX state, any software PTT flag or self-voice.
    // Failing those, it counts as active for 650 ms after the last TX meter reading above its
    // threshold in ProcessFrame.
    if (lastTx == 1 || softwarePttHeld || softwarePttHoldLatched || softwarePttCommandedTx || selfVoice) return true;
    if (lastTxMeterActivityUtc != DateTime.MinValue) return (DateTime.UtcNow - lastTxMeterActivityUtc).TotalMilliseconds < 650;
    return false;
  }

  double CurrentMicAudioLevel()
  {
    if (!IsAudioTxActive()) return 0;
    // ALC is divided by 155 and compression by 185, the larger result wins, and the value is
    // clamped to 0..1. For example, alcRaw 93 gives 0.6 and compMeterRaw 37 gives 0.2, so the
    // result is 0.6.
    double alc = Math.Max(0, alcRaw) / 155.0;
    double comp = Math.Max(0, compMeterRaw) / 185.0;
    return Math.Max(0, Math.Min(1, Math.Max(alc, comp)));
  }

  void OpenAudioDiagnostics()
  {
    // Only one diagnostics window exists at a time; a second call brings the existing one forward.
    if (audioDiagForm != null && !audioDiagForm.IsDisposed)
    {
      audioDiagForm.BringToFront();
      audioDiagForm.Activate();
      return;
    }

    Form form = new Form();
    audioDiagForm = form;
    form.Text = L("Silver Shadow • Audio Scope", "Silver Shadow • Audio Scope");
    form.StartPosition = FormStartPosition.CenterParent;
    form.FormBorderStyle = FormBorderStyle.Sizable;
    form.MinimumSize = new Size(820, 620);
    form.ClientSize = new Size(930, 710);
    form.AutoScaleMode = AutoScaleMode.Dpi;
    form.BackColor = CBack;
    form.ForeColor = Color.FromArgb(220, 230, 232);
    try { form.Icon = Icon; } catch { }

    audioScopeDisplay = new AudioScopeDisplay();
    audioScopeDisplay.SetBounds(16, 14, 898, 454);
    audioScopeDisplay.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
    form.Controls.Add(audioScopeDisplay);

    Panel info = new Panel();
    info.BackColor = Color.FromArgb(9, 16, 20);
    info.SetBounds(16, 482, 898, 208);
    info.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
    form.Controls.Add(info);

    audioDiagInput = new Label();
    audioDiagInput.Font = new Font("Segoe UI", 9.3f, FontStyle.Regular);
    audioDiagInput.ForeColor = Color.FromArgb(190, 210, 212);
    audioDiagInput.SetBounds(12, 10, 600, 54);
    audioDiagInput.AutoEllipsis = true;
    info.Controls.Add(audioDiagInput);

    audioDiagFormat = new Label();
    audioDiagFormat.Font = new Font("Consolas", 8.8f, FontStyle.Regular);
    audioDiagFormat.ForeColor = CMuted;
    audioDiagFormat.SetBounds(12, 68, 600, 28);
    audioDiagFormat.AutoEllipsis = true;
    info.Controls.Add(audioDiagFormat);

    audioDiagRx = new Label();
    audioDiagRx.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
    audioDiagRx.ForeColor = CGreen;
    audioDiagRx.SetBounds(590, 10, 255, 27);
    info.Controls.Add(audioDiagRx);

    audioDiagMic = new Label();
    audioDiagMic.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
    audioDiagMic.ForeColor = Color.FromArgb(245, 191, 54);
    audioDiagMic.SetBounds(590, 42, 255, 27);
    info.Controls.Add(audioDiagMic);

    audioDiagNote = new Label();
    audioDiagNote.Font = new Font("Segoe UI", 8.7f, FontStyle.Regular);
    audioDiagNote.ForeColor = CMuted;
    audioDiagNote.SetBounds(12, 102, 720, 88);
    info.Controls.Add(audioDiagNote);

    Button close = new PillButton();
    close.Text = "OK";
    close.SetBounds(765, 158, 110, 34);
    close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
    close.Click += delegate { form.Close(); };
    info.Controls.Add(close);

    form.Resize += delegate
    {
      // The info panel stays 208 px high and the scope takes the remaining height, each within its
      // minimum size. For a 930×710 client area, topH is max(462, 710 − 208 − 18) = 484, so the
      // scope is 898×458 and the right-hand labels start at 898 − 290 = 608.
      int infoH = 208;
      int topH = Math.Max(462, form.ClientSize.Height - infoH - 18);
      audioScopeDisplay.SetBounds(16, 14, Math.Max(440, form.ClientSize.Width - 32), Math.Max(300, topH - 26));
      info.SetBounds(16, topH, Math.Max(440, form.ClientSize.Width - 32), infoH);
      int w = info.ClientSize.Width;
      audioDiagInput.SetBounds(12, 10, Math.Max(340, w - 320), 52);
      audioDiagFormat.SetBounds(12, 66, Math.Max(340, w - 320), 26);
      audioDiagRx.SetBounds(Math.Max(365, w - 290), 10, 270, 27);
      audioDiagMic.SetBounds(Math.Max(365, w - 290), 42, 270, 27);
      audioDiagNote.SetBounds(12, 102, Math.Max(400, w - 170), 88);
      close.SetBounds(Math.Max(12, w - 122), 158, 110, 34);
    };

    form.FormClosed += delegate
    {
      // Clearing these references makes the next call open a new window instead of reusing a
      // closed one.
      audioDiagForm = null;
      audioDiagInput = null;
      audioDiagFormat = null;
      audioDiagRx = null;
      audioDiagMic = null;
      audioDiagNote = null;
      audioScopeDisplay = null;
    };

    // The labels and scope are filled once before the window is shown.
    RefreshAudioDiagnostics();
    form.Show(this);
  }
}
