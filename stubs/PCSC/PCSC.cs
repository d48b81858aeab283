// Stands in for the PCSC package (pcsc-sharp, PC/SC smart-card API), which NuGet here does not serve.
// Only the members that CalraNo.zalleria's NFCServiceWindows calls. The reader and its tag are played by
// StandInReader.cs and StandInTag.cs.
namespace PCSC
{
    using PCSC.Exceptions;

    public enum SCardScope { User = 0, Terminal = 1, System = 2 }

    public enum SCardShareMode { Exclusive = 1, Shared = 2, Direct = 3 }

    public enum SCardProtocol { Unset = 0, T0 = 1, T1 = 2, Any = T0 | T1 }

    public enum SCardReaderDisposition { Leave = 0, Reset = 1, Unpower = 2, Eject = 3 }

    [Flags]
    public enum SCRState { Unaware = 0, Ignore = 0x1, Changed = 0x2, Unknown = 0x4, Unavailable = 0x8, Empty = 0x10, Present = 0x20, Mute = 0x200 }

    public enum SCardError : uint
    {
        Success = 0,
        Cancelled = 0x80100002,
        InvalidHandle = 0x80100003,
        InvalidParameter = 0x80100004,
        Timeout = 0x8010000A,
        UnknownReader = 0x80100009,
        NoService = 0x8010001D,
        ServiceStopped = 0x8010001E,
        NoReadersAvailable = 0x8010002E,
    }

    /// <summary>State of one reader, filled in place by <see cref="ISCardContext.GetStatusChange"/>.</summary>
    public class SCardReaderState
    {
        public string ReaderName { get; set; }
        public IntPtr CurrentStateValue { get; set; }
        public IntPtr EventStateValue { get; set; }
        public SCRState EventState => (SCRState)((long)EventStateValue & 0xFFFF);
    }

    public interface ICardReader : IDisposable
    {
        int Transmit(byte[] sendBuffer, byte[] receiveBuffer);
        int Control(IntPtr controlCode, byte[] sendBuffer, byte[] receiveBuffer);
        void Disconnect(SCardReaderDisposition disposition);
    }

    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();
        ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
        SCardError GetStatusChange(int timeout, SCardReaderState[] readerStates);
        void Cancel();
    }

    public class ContextFactory
    {
        public static ContextFactory Instance { get; } = new();

        /// <summary>
        /// This stub ignores the scope and contacts no PC/SC service, so it never fails. The real
        /// factory establishes a context at the given scope through the PC/SC service.
        /// </summary>
        public ISCardContext Establish(SCardScope scope) => new StandInContext();
    }

    /// <summary>A context on the one stand-in reader.</summary>
    internal sealed class StandInContext : ISCardContext
    {
        private readonly ManualResetEventSlim cancelled = new();
        private bool disposed;

        public string[] GetReaders() => Live() ? new[] { StandInReader.Name } : null;

        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            Live();
            if (readerName != StandInReader.Name) throw new PCSCException(SCardError.UnknownReader);
            return new StandInReader(mode);
        }

        public SCardError GetStatusChange(int timeout, SCardReaderState[] readerStates)
        {
            if (disposed) return SCardError.InvalidHandle;
            foreach (var state in readerStates)
            {
                // Upper 16 bits: event counter; lower bits: state. The tag lies on the reader all the time.
                long actual = state.ReaderName == StandInReader.Name
                    ? ((long)StandInTag.EventCount << 16) | (long)SCRState.Present
                    : (long)SCRState.Unknown;
                if (((long)state.CurrentStateValue & ~(long)SCRState.Changed) != actual)
                {
                    state.EventStateValue = (IntPtr)(actual | (long)SCRState.Changed);
                    return SCardError.Success;
                }
            }

            if (!cancelled.Wait(timeout)) return SCardError.Timeout;
            cancelled.Reset();
            return SCardError.Cancelled;
        }

        public void Cancel()
        {
            Live();
            cancelled.Set();
        }

        public void Dispose() => disposed = true;

        private bool Live() => disposed ? throw new PCSCException(SCardError.InvalidHandle) : true;
    }
}

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public PCSCException(SCardError error) : base($"PC/SC error {error}") => SCardError = error;

        public SCardError SCardError { get; }
    }
}
