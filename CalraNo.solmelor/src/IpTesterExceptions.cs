namespace CalraNo.solmelor;

/// <summary>
/// Base of every error the IP Tester client raises.
/// </summary>
public class IpTesterException(string message, Exception? innerException = null) : Exception(message, innerException);

/// <summary>
/// A frame or payload broke the protocol (header, length, CRC, transaction or command mismatch).
/// </summary>
public sealed class IpTesterProtocolException(string message) : IpTesterException(message);

/// <summary>
/// The serial port could not be opened, or the connection was lost.
/// </summary>
public sealed class IpTesterConnectionException(string message, Exception? innerException = null) : IpTesterException(message, innerException);

/// <summary>
/// No complete response arrived within the timeout.
/// </summary>
public sealed class IpTesterTimeoutException(string message) : IpTesterException(message);

/// <summary>
/// The device answered, but rejected a step of an operation.
/// </summary>
public sealed class IpTesterOperationFailedException(string message) : IpTesterException(message);

/// <summary>
/// The firmware image was transferred, but the finish request was not confirmed; the device may be
/// activating the image. <see cref="Exception.InnerException"/> holds the cause.
/// </summary>
public sealed class IpTesterFirmwareUpdateUnconfirmedException(string message, Exception innerException) : IpTesterException(message, innerException);
