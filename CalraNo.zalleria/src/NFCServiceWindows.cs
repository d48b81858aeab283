using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PCSC;
using PCSC.Exceptions;

namespace CalraNo.zalleria
{
    /// <summary>
    /// PC/SC implementation of <see cref="INFCService"/> for desktop smart card readers.
    /// </summary>
    public class NFCServiceWindows : INFCService
    {
        public event EventHandler<string> OnLog;
        public event EventHandler<INFCService> OnConnection;
        public event EventHandler OnSessionStarted;
        public event EventHandler OnSessionClosed;

        /// <summary>
        /// Message shown while the app is waiting for a card.
        /// </summary>
        public string NFCScanMessage { get; set; } = string.Empty;

        private ISCardContext context;
        private string readerName;
        private ICardReader cardReader;
        private volatile bool nfcSessionActive = false;
        private System.Threading.CancellationTokenSource _pollCts;

        /// <summary>
        /// Lock guarding <see cref="cardReader"/> and the reader connection, so that transmissions
        /// from different threads do not overlap.
        /// </summary>
        private readonly object cardReaderLock = new();

        /// <summary>
        /// Dedicated <see cref="ISCardContext"/> for the card-monitor loop, so that <see cref="CancelMonitor"/>
        /// can cancel a pending status-change wait from another thread.
        /// </summary>
        private PCSC.ISCardContext monitorContext;

        public bool IsNfcAvailable
        {
            get
            {
                try
                {
                    using var ctx = PCSC.ContextFactory.Instance.Establish(PCSC.SCardScope.System);
                    var readers = ctx.GetReaders();
                    // This uses its own short-lived context, so it never touches the cached reader
                    // state.
                    return readers != null && readers.Any(r => r.Contains("PICC"));
                }
                catch
                {
                    return false;
                }
            }
        }

        private bool IsReaderConnected => context != null && !string.IsNullOrEmpty(readerName);

        /// <summary>Sends the reader's turn-on escape command.</summary>
        private void ReaderTurnOn() => TransmitControlCommand(new byte[] { 0xE0, 0x00, 0x00, 0x25, 0x01, 0x01 });

        /// <summary>Sends the reader's turn-off escape command.</summary>
        private void ReaderTurnOff() => TransmitControlCommand(new byte[] { 0xE0, 0x00, 0x00, 0x25, 0x01, 0x00 });

        /// <summary>Turns the reader's buzzer on.</summary>
        public void BuzzerTurnOn() => TransmitControlCommand(new byte[] { 0xE0, 0x00, 0x00, 0x21, 0x01, 0x0F });

        /// <summary>Turns the reader's buzzer off again.</summary>
        public void BuzzerTurnOff() => TransmitControlCommand(new byte[] { 0xE0, 0x00, 0x00, 0x21, 0x01, 0x07 });

        /// <summary>
        /// Reads the reader's current RF Power Setting (escape command 0x50).
        /// See <see cref="SetRfPowerSetting"/> for the set counterpart.
        /// </summary>
        /// <returns>The power setting reported by the reader (0x00 to 0x05).</returns>
        /// <exception cref="IOException">The Get command returned no data.</exception>
        public byte GetRfPowerSetting()
        {
            InitReaderDevice();
            byte[] response = TransmitControlCommand(new byte[] { 0xE0, 0x00, 0x00, 0x50, 0x00 });
            if (response == null || response.Length < 1)
            {
                throw new IOException("Get RF Power Setting returned no data.");
            }

            // The power value is the last byte of the reply, whatever comes before it.
            byte rfPower = response[response.Length - 1];
            Log($"Current RF Power Setting: 0x{rfPower:X2}");
            return rfPower;
        }

        /// <summary>
        /// Sets the reader's RF Power Setting (escape command 0x50) and checks that the reader echoes
        /// the new value.
        /// </summary>
        /// <param name="rfPower">The power setting, 0x00 to 0x05.</param>
        public void SetRfPowerSetting(byte rfPower)
        {
            // Values above 0x05 are rejected before anything is sent to the reader.
            if (rfPower > 0x05)
            {
                throw new ArgumentOutOfRangeException(nameof(rfPower), "RF Power must be between 0x00 and 0x05.");
            }

            InitReaderDevice();
            byte[] response = TransmitControlCommand(new byte[] { 0xE0, 0x00, 0x00, 0x50, 0x01, rfPower });
            if (response == null || response.Length < 1)
            {
                throw new IOException("Set RF Power Setting returned no data.");
            }

            byte echoed = response[response.Length - 1];
            // The reader echoes the new value as the last byte. Any other value counts as a failed
            // set.
            if (echoed != rfPower)
            {
                throw new IOException($"Set RF Power Setting returned unexpected value 0x{echoed:X2}.");
            }

            Log($"RF Power Setting updated to 0x{rfPower:X2}");
        }

        private void InitReaderDevice()
        {
            // The context is created once and cached. Later calls do nothing until ResetContext
            // clears it.
            if (context == null)
            {
                context = PCSC.ContextFactory.Instance.Establish(PCSC.SCardScope.System);

                string[] readers;
                try
                {
                    readers = context.GetReaders();
                }
                catch
                {
                    ResetContext();
                    throw;
                }

                if (readers == null || !readers.Any())
                {
                    Log("Error: There are currently no readers installed.");
                    // Resetting leaves IsReaderConnected false, so the next caller tries the whole
                    // enumeration again.
                    ResetContext();
                    return;
                }

                // Only a contactless (PICC) reader is used; if none is found, the available readers are listed.
                readerName = readers.FirstOrDefault(r => r.Contains("PICC"));

                if (string.IsNullOrEmpty(readerName))
                {
                    Log("Could not find a reader with 'PICC' in its name. Available readers:");
                    foreach (string r in readers)
                    {
                        Log(r);
                    }

                    ResetContext();
                    return;
                }

                Log("Using reader: " + readerName);

                Log("Turning off reader");
            }
        }

        /// <summary>
        /// Releases the PCSC context and clears reader state, so the next call to
        /// <see cref="InitReaderDevice"/> starts from scratch. Required when the stack has lost its
        /// connection to the reader, otherwise the stale handle stays cached.
        /// </summary>
        private void ResetContext()
        {
            lock (cardReaderLock)
            {
                CloseCardReader();

                try
                {
                    context?.Dispose();
                }
                catch (Exception ex)
                {
                    Log("Error while releasing context: " + ex.Message);
                }

                context = null;
                readerName = null;
            }
        }

        /// <summary>True when the PCSC error means the context/reader handle itself is gone (stack restart), not just a transient card fault.</summary>
        private static bool IsContextError(SCardError error) => error switch
        {
            SCardError.InvalidHandle or
            SCardError.UnknownReader or
            SCardError.NoService or
            SCardError.ServiceStopped or
            SCardError.NoReadersAvailable => true,
            _ => false
        };

        /// <summary>
        /// Returns the currently held card reader connection, connecting a fresh one
        /// (shared mode, any protocol) if none is currently held. Used by <see cref="Transmit"/>.
        /// </summary>
        private ICardReader GetOrOpenCardReader()
        {
            lock (cardReaderLock)
            {
                if (cardReader == null)
                {
                    Log("Connecting to card on reader: " + readerName);
                    // Shared mode lets other applications use the reader at the same time.
                    cardReader = context.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any);
                }

                return cardReader;
            }
        }

        /// <summary>Disconnects and disposes the currently held card reader connection, if any.</summary>
        private void CloseCardReader()
        {
            lock (cardReaderLock)
            {
                if (cardReader == null)
                {
                    return;
                }

                try
                {
                    // Leave disposition ends the connection without resetting or powering down the
                    // card.
                    cardReader.Disconnect(SCardReaderDisposition.Leave);
                }
                catch (Exception ex)
                {
                    Log("Error while disconnecting card: " + ex.Message);
                }
                finally
                {
                    // Disposal and clearing happen even when Disconnect throws, so the next
                    // Transmit always reconnects.
                    cardReader?.Dispose();
                    cardReader = null;
                }
            }
        }

        /// <summary>
        /// Transceives a command APDU over the shared card reader connection and returns the response
        /// payload after checking for the 9000 status word. The connection is kept open for the whole
        /// session. A reply shorter than <paramref name="minimumResponseLength"/> bytes (status word
        /// included) throws an IOException.
        /// </summary>
        private byte[] Transmit(byte[] command, int minimumResponseLength = 2)
        {
            // This re-enumerates only once. If no PICC reader appears, the call fails at once with
            // an IOException.
            if (!IsReaderConnected)
            {
                // The context and/or reader were lost earlier — re-enumerate and reconnect once before giving up.
                InitReaderDevice();
                if (!IsReaderConnected)
                {
                    throw new IOException("NFC reader is not available.");
                }
            }

            Log("Sending APDU: " + BitConverter.ToString(command).Replace("-", " "));
            var response = new byte[1024];
            int receivedLength;
            // The lock is held across opening and transmitting, so no other thread can swap the
            // connection in between. Monitor locks are re-entrant, so the nested locks in
            // GetOrOpenCardReader, CloseCardReader and ResetContext do not deadlock.
            lock (cardReaderLock)
            {
                try
                {
                    receivedLength = GetOrOpenCardReader().Transmit(command, response);
                }
                catch (PCSCException ex)
                {
                    // A context-level error discards the whole context so the next call
                    // re-enumerates the readers. Any other error drops only the card connection.
                    if (IsContextError(ex.SCardError))
                    {
                        ResetContext();
                    }
                    else
                    {
                        // Connection in an unknown state (e.g. card removed mid-transmit) — drop it so
                        // the next call reconnects cleanly.
                        CloseCardReader();
                    }

                    throw new IOException($"Card connection was lost ({ex.SCardError}).", ex);
                }
            }

            // Any valid reply carries at least the two status bytes SW1 and SW2.
            if (receivedLength < Math.Max(2, minimumResponseLength))
            {
                throw new IOException($"Command failed: response too short ({receivedLength} byte(s)).");
            }

            // SW1/SW2 are always the last two bytes of the response.
            var sw1 = response[receivedLength - 2];
            var sw2 = response[receivedLength - 1];
            if (sw1 != 0x90 || sw2 != 0x00)
            {
                Log("Received APDU: " + BitConverter.ToString(response, 0, receivedLength).Replace("-", " "));
                throw new IOException(
                    $"Command failed with status word {sw1:X2}-{sw2:X2} ({DescribeStatusWord(sw1, sw2)}). " +
                    $"Sent APDU: {BitConverter.ToString(command).Replace("-", " ")}");
            }

            // The returned payload excludes SW1 and SW2. A reply of exactly 9000 yields an empty
            // array.
            var result = new byte[receivedLength - 2];
            Array.Copy(response, 0, result, 0, receivedLength - 2);

            return result;
        }

        private static string DescribeStatusWord(byte sw1, byte sw2) => (sw1, sw2) switch
        {
            (0x62, 0x82) => "End of file reached before reading Le bytes",
            (0x63, 0x00) => "Authentication / operation failed",
            (0x67, 0x00) => "Wrong length (Lc/Le)",
            (0x68, 0x00) => "CLA byte not supported",
            (0x69, 0x81) => "Command incompatible with file structure - card state does not allow this " +
                            "command (e.g. card not selected/authenticated or session was lost)",
            (0x69, 0x82) => "Security status not satisfied",
            (0x69, 0x85) => "Conditions of use not satisfied",
            (0x69, 0x86) => "Command not allowed (no current EF)",
            (0x6A, 0x81) => "Function not supported",
            (0x6A, 0x82) => "File or application not found",
            (0x6D, 0x00) => "INS byte not supported",
            (0x6E, 0x00) => "CLA not supported",
            _ => "unknown status word"
        };

        /// <summary>
        /// Sends a reader escape command (direct control) over a separate direct connection to the
        /// reader and returns the reader's response.
        /// </summary>
        private byte[] TransmitControlCommand(byte[] command)
        {
            // This returns null without a reader. ReaderTurnOn and the buzzer methods ignore that,
            // while the RF power methods turn it into an IOException.
            if (!IsReaderConnected)
            {
                return null;
            }

            lock (cardReaderLock)
            {
                Log("Sending APDU: " + BitConverter.ToString(command).Replace("-", " "));
                var response = new byte[1024];
                int receivedLength;
                try
                {
                    // Direct mode needs no card on the reader, so escape commands work with the
                    // field empty. A new connection is opened per command and disposed by the
                    // using declaration.
                    using var reader = context.ConnectReader(readerName, SCardShareMode.Direct, SCardProtocol.Unset);
                    // SCARD_CTL_CODE(3500)
                    const int IOCTL_CCID_ESCAPE = 0x003136B0;

                    // The escape code is 0x310000 + 3500 * 4 = 0x3136B0.
                    receivedLength = reader.Control((IntPtr)IOCTL_CCID_ESCAPE, command, response);
                }
                catch (PCSCException ex) when (IsContextError(ex.SCardError))
                {
                    ResetContext();
                    throw new IOException($"Reader connection was lost ({ex.SCardError}).", ex);
                }

                Log($"Received Length: {receivedLength} bytes");
                if (receivedLength < 1)
                {
                    throw new IOException("Control Command failed");
                }

                var result = new byte[receivedLength];
                Array.Copy(response, 0, result, 0, receivedLength);
                return result;
            }
        }

        /// <summary>
        /// Background loop that watches for a card arriving/leaving by polling the reader state
        /// every 500ms, and reinitializes the reader when it was lost.
        /// </summary>
        private async Task MonitorCardLoop(System.Threading.CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (!IsReaderConnected)
                    {
                        // The context/reader were lost — reinitialize before watching for card state changes again.
                        InitReaderDevice();
                        if (!IsReaderConnected)
                        {
                            // With no reader found, this waits a second before enumerating again.
                            await Task.Delay(1000, token);
                            continue;
                        }
                    }

                    // Each pass gets a fresh context, which the using declaration disposes when
                    // the try block ends.
                    using var ctx = PCSC.ContextFactory.Instance.Establish(PCSC.SCardScope.System);
                    // Expose this context so CancelMonitor() can cancel a pending GetStatusChange wait from another thread.
                    monitorContext = ctx;
                    // This takes a snapshot of the reader name, so a ResetContext on another
                    // thread does not change the name used in this pass.
                    string readerName = this.readerName;

                    var readerState = new PCSC.SCardReaderState
                    {
                        ReaderName = readerName,
                        CurrentStateValue = IntPtr.Zero
                    };
                    // This stays null until the first observed state, so the first reading can
                    // never look like a card swap.
                    int? lastEventCount = null;

                    while (!token.IsCancellationRequested)
                    {
                        // Block up to 500ms waiting for the reader state to change.
                        var ret = ctx.GetStatusChange(500, new[] { readerState });

                        // A timeout just loops, so the token is checked at least every 500 ms.
                        if (ret == PCSC.SCardError.Timeout)
                        {
                            continue;
                        }

                        // Cancelled comes from CancelMonitor. Breaking out lets the outer loop
                        // re-check the token.
                        if (ret == PCSC.SCardError.Cancelled)
                        {
                            break;
                        }

                        if (ret != PCSC.SCardError.Success)
                        {
                            // Other errors are thrown so the catch below can classify them as
                            // context or card errors.
                            throw new PCSC.Exceptions.PCSCException(ret);
                        }

                        var currentState = readerState.EventState;
                        // The upper 16 bits of EventStateValue hold the reader's event counter;
                        // for example, 0x00030122 gives eventCount 3. It changes when a card is
                        // swapped, even if both states look like "present".
                        uint eventCount = (uint)(((long)readerState.EventStateValue >> 16) & 65535);
                        // Feeding the observed state back as the current state makes the next
                        // GetStatusChange wait for a real change. Without it, every call would
                        // return at once.
                        readerState.CurrentStateValue = readerState.EventStateValue;

                        if (currentState.HasFlag(SCRState.Unknown))
                        {
                            // The reader disappeared (e.g. USB unplug) — let the catch block below reinitialize it.
                            throw new PCSC.Exceptions.PCSCException(SCardError.UnknownReader);
                        }

                        // Unavailable states are skipped, and lastEventCount is left unchanged
                        // because the update at the end is not reached.
                        if (currentState.HasFlag(SCRState.Unavailable))
                        {
                            continue;
                        }

                        // A card is present and responding.
                        bool readyToCommunicate = currentState.HasFlag(SCRState.Present)
                                                  && !currentState.HasFlag(SCRState.Mute);

                        // A card being swapped changes the event count.
                        bool cardMayHaveChanged = lastEventCount != null && eventCount != lastEventCount.Value;
                        // This ends the current session when the card stops responding or the
                        // event count shows a different card.
                        if (nfcSessionActive && (!readyToCommunicate || cardMayHaveChanged))
                        {
                            Log("Card removed");
                            nfcSessionActive = false;
                            CloseCardReader();
                        }

                        // This runs after the removal check above, so a swapped card that is
                        // already responding is closed and re-detected in the same pass.
                        if (!nfcSessionActive && readyToCommunicate)
                        {
                            Log("Card detected");
                            // Previous connection (if any) was opened against an older card — drop it so
                            // Transmit() opens a fresh one for this detection.
                            CloseCardReader();
                            nfcSessionActive = true;
                            try
                            {
                                // Handler exceptions are logged and swallowed so that a faulty
                                // subscriber cannot stop the monitor. The handler runs on the
                                // monitor's thread-pool thread.
                                OnConnection?.Invoke(this, this);
                            }
                            catch (Exception ex)
                            {
                                Log("Error in OnConnection handler: " + ex.Message);
                            }
                        }

                        lastEventCount = (int)eventCount;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancelled; loop and re-check token.IsCancellationRequested.
                }
                catch (Exception ex)
                {
                    Log("Card monitor error: " + ex.Message + ". Reinitializing reader...");
                    // After any failure the session counts as ended, so a card still present is
                    // reported as newly detected once monitoring resumes.
                    nfcSessionActive = false;
                    if (ex is PCSC.Exceptions.PCSCException pcscEx && IsContextError(pcscEx.SCardError))
                    {
                        ResetContext();
                    }
                    else
                    {
                        CloseCardReader();
                    }

                    // The pause keeps a failing reader from being retried in a tight loop.
                    // Cancellation during the pause only ends the wait.
                    try
                    {
                        await Task.Delay(500, token);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
                finally
                {
                    monitorContext = null;
                }
            }
        }

        /// <summary>
        /// Starts a new NFC session: initializes the reader device, turns it on,
        /// and starts watching for a card arriving/leaving (<see cref="OnConnection"/>).
        /// </summary>
        public void StartSession()
        {
            // The token must be cancelled before CancelMonitor. The cancelled wait only breaks the
            // inner loop, and the outer loop exits only if the token is already cancelled.
            _pollCts?.Cancel();
            CancelMonitor();
            _pollCts?.Dispose();
            _pollCts = new System.Threading.CancellationTokenSource();
            var token = _pollCts.Token;

            // Clearing this lets the new monitor loop raise OnConnection for a card that is
            // already lying on the reader.
            nfcSessionActive = false;
            Log("Starting Session");

            InitReaderDevice();
            if (!IsReaderConnected)
            {
                return;
            }

            ReaderTurnOn();

            Log("Waiting for ISO15693 tag on the reader...");
            OnSessionStarted?.Invoke(this, EventArgs.Empty);

            // Each loop owns its own token, so a loop from an earlier session stops once its token
            // is cancelled, even while this one starts.
            _ = Task.Run(() => MonitorCardLoop(token), token);
        }

        /// <summary>Ends the current NFC session: releases any held card connection and turns the reader off.</summary>
        public void CloseSession()
        {
            _pollCts?.Cancel();
            CancelMonitor();
            _pollCts?.Dispose();
            _pollCts = null;

            nfcSessionActive = false;
            Log("Closing Session");

            // This drops the card connection first so that no open connection is left once the
            // session is closed.
            CloseCardReader();

            try
            {
                // A failed turn-off is only logged, so OnSessionClosed is always raised.
                ReaderTurnOff();
            }
            catch (Exception ex)
            {
                Log("Error turning off reader: " + ex.Message);
            }

            OnSessionClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cancels a <see cref="MonitorCardLoop"/> iteration that is currently blocked waiting for a
        /// status change on <see cref="monitorContext"/>, from a different thread.
        /// </summary>
        private void CancelMonitor()
        {
            try
            {
                monitorContext?.Cancel();
            }
            catch
            {
                // Context may already be gone/cancelled — nothing to do.
            }
        }

        /// <inheritdoc />
        public async Task<byte[]> Read(ushort startAddress, ushort length)
        {
            InitReaderDevice();

            // Both checks only accept whole 4-byte blocks.
            if (startAddress % 4 != 0)
            {
                throw new IOException("Start Address needs to be a multiple of 4 for now");
            }

            if (length % 4 != 0)
            {
                throw new IOException("Length needs to be a multiple of 4 for now");
            }

            List<byte> res = new List<byte>();
            // Addresses are byte offsets into 4-byte blocks. For example, startAddress 8 and
            // length 200 give blocks 2 up to 52 (exclusive), read as 32 blocks and then 18. Even
            // the largest ushort inputs give at most block 32767, which fits in a short.
            var startBlockNumber = (short)(startAddress / 4);
            var lastBlockNumber = (short)((startAddress + length) / 4);
            short currBlockNumber = startBlockNumber;

            while (currBlockNumber < lastBlockNumber)
            {
                //The Read command of the PN5190 reads maximally 128 bytes (from 32 consecutive
                //blocks). If you need to read more bytes, you need to issue the Read command more than once.
                int distance = lastBlockNumber - currBlockNumber;
                // One Read command covers at most 32 blocks, so larger ranges take several round
                // trips.
                byte blocksToRead = (byte)Math.Min(distance, 32);
                byte[] cmdStart = { 0xFF, 0xFB, 0x00, 0x02, 0x05, 0x33 };
                // concat currBlockNumber
                var cmdWithBlockNumber = cmdStart.Concat(BitConverter.GetBytes(currBlockNumber)).ToArray();
                // concat blocksToRead
                cmdWithBlockNumber = cmdWithBlockNumber.Concat(new[] { (byte)(blocksToRead - 1) }).ToArray();
                // concat 0x00
                cmdWithBlockNumber = cmdWithBlockNumber.Concat(new[] { (byte)(0) }).ToArray();
                Log($"Reading {blocksToRead} blocks starting at block {currBlockNumber} ({currBlockNumber * 4})");
                byte[] retrievedBytes;
                try
                {
                    retrievedBytes = await Task.Run(() => Transmit(cmdWithBlockNumber));
                }
                catch (Exception ex)
                {
                    throw new IOException($"Error during transceive of Block {currBlockNumber}", ex);
                }

                if (retrievedBytes == null)
                {
                    throw new IOException($"Error reading Block {currBlockNumber}. Retrieved bytes is null");
                }

                // The reply holds one leading status byte followed by the block data. For example,
                // 32 blocks gives 129 bytes.
                if (retrievedBytes.Length != (blocksToRead * 4 + 1))
                {
                    throw new IOException(
                        $"Error reading Block {currBlockNumber}. Expected length mismatch");
                }

                if (retrievedBytes[0] != 0x00)
                {
                    throw new IOException(
                        $"Error reading Block {currBlockNumber}. Error code {retrievedBytes[0]}");
                }

                // This drops the leading status byte, which was checked as 0x00 above.
                res.AddRange(retrievedBytes.Skip(1));
                currBlockNumber += blocksToRead;
            }

            return res.ToArray();
        }

        /// <inheritdoc />
        public async Task Write(ushort startAddress, byte[] payload)
        {
            InitReaderDevice();

            if (startAddress % 4 != 0)
            {
                throw new IOException("Start Address needs to be a multiple of 4 for now");
            }

            if ((payload.Length % 4) != 0)
            {
                throw new IOException("Payload length needs to be a multiple of 4 for now");
            }

            var startBlockNumber = (short)(startAddress / 4);
            var lastBlockNumber = (short)((startAddress + payload.Length) / 4);
            short currBlockNumber = startBlockNumber;
            short payloadBlockOffset = 0;

            while (currBlockNumber < lastBlockNumber)
            {
                //The Write command of the PN5190 allows writing 16 bytes (4 blocks). If you need
                //to write more bytes, you need to issue the Write as many times as necessary.
                //Be careful on the last block.
                int distance = lastBlockNumber - currBlockNumber;
                // One Write command carries at most 4 blocks (16 bytes).
                byte blocksToWrite = (byte)Math.Min(distance, 4);
                // Lc counts the command code, the two block-number bytes, the count byte, the 0x00
                // byte and the data: 5 + 4 * blocks. For example, 4 blocks gives 21 (0x15).
                byte[] cmdStart = { 0xFF, 0xFB, 0x00, 0x02, (byte)(blocksToWrite * 4 + 5), 0x34 };
                // concat currBlockNumber
                var cmdWithBlockNumber = cmdStart.Concat(BitConverter.GetBytes(currBlockNumber)).ToArray();
                // concat blocksToWrite
                cmdWithBlockNumber = cmdWithBlockNumber.Concat(new byte[] { (byte)(blocksToWrite - 1), 0x00 })
                    .ToArray();
                // concat payload
                var chunkOfPayload = payload
                    .Skip(payloadBlockOffset * 4)
                    .Take(blocksToWrite * 4);
                cmdWithBlockNumber = cmdWithBlockNumber.Concat(chunkOfPayload).ToArray();
                Log($"Writing {blocksToWrite} blocks starting at {currBlockNumber}");
                var retrievedBytes = new byte[] { };

                try
                {
                    retrievedBytes = await Task.Run(() => Transmit(cmdWithBlockNumber));
                }
                catch (Exception ex)
                {
                    throw new IOException($"Error during Transceive of Block {currBlockNumber}", ex);
                }

                if (retrievedBytes == null)
                {
                    throw new IOException($"Error writing Block {currBlockNumber}. Retrieved bytes is null");
                }

                // A write reply is only checked for a leading 0x00 status byte; its length is not
                // checked.
                if (retrievedBytes[0] != 0x00)
                {
                    throw new IOException($"Error writing Block {currBlockNumber}. Error code {retrievedBytes[0]}");
                }

                currBlockNumber += blocksToWrite;
                payloadBlockOffset += blocksToWrite;
            }
        }

        /// <summary>
        /// Transmits a custom command in the same frame format as <see cref="Read"/>/<see cref="Write"/>
        /// (FF FB 00, flags, length, command code, data) and returns the response without the status word.
        /// </summary>
        public async Task<byte[]> CustomCommand(byte commandCode, byte[] commandData, byte flags = 0x02, int minimumResponseLength = 0)
        {
            InitReaderDevice();

            // Lc is the data length plus the command code byte. Because of unchecked, data longer
            // than 254 bytes wraps the length byte modulo 256.
            byte[] cmd = new byte[] { 0xFF, 0xFB, 0x00, flags, unchecked((byte)(commandData.Length + 1)), commandCode };
            cmd = cmd.Concat(commandData).ToArray();
            Log("Transmitting custom command " + string.Join(':', cmd.Select(b => b.ToString("X2"))));

            byte[] retrievedBytes;
            try
            {
                retrievedBytes = await Task.Run(() => Transmit(cmd, minimumResponseLength));
            }
            catch (Exception ex)
            {
                throw new IOException($"Error during Transceive", ex);
            }

            if (retrievedBytes == null)
            {
                throw new IOException("Error. Retrieved bytes is null");
            }

            return retrievedBytes;
        }

        public void LastCommand()
        {
            Log("Last Command no turn off");
        }

        /// <summary>
        /// Transmits an already fully framed raw APDU to the current card.
        /// </summary>
        /// <param name="commandData">The complete APDU: CLA INS P1 P2 Lc [Data...] Le</param>
        /// <returns>The response without the 2 status bytes (SW1 SW2)</returns>
        public async Task<byte[]> RawCommand(byte[] commandData)
        {
            InitReaderDevice();
            Log("Transmitting raw command " + string.Join(':', commandData.Select(b => b.ToString("X2"))));

            byte[] retrievedBytes;
            try
            {
                retrievedBytes = await Task.Run(() => Transmit(commandData));
            }
            catch (Exception ex)
            {
                throw new IOException($"Error during Transceive", ex);
            }

            if (retrievedBytes == null)
            {
                throw new IOException("Error. Retrieved bytes is null");
            }

            return retrievedBytes;
        }

        private void Log(string msg)
        {
            OnLog?.Invoke(this, msg);
        }
    }
}
