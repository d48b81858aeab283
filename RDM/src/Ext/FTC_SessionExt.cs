/*
 * Runs the controller side of a file transfer over RDM parameter requests: listing file slots,
 * initiating a session, moving packets up or down, then committing or cancelling. Each step builds
 * a request from the PID that the directory's API assigns to it. It sends the request on the
 * device's RDM line with the module's FTC timeout and checks the response status. Session ids come
 * from one static counter shared by every caller. The directory's test switches can deliberately
 * corrupt the whole-file or packet CRCs so that the device's error replies can be checked.
 */
using ArtNet.Ext;
using Core;
using Core.Ext;
using Core.Misc;
using Core.Net.Misc;
using RDM.DeviceComponents.FTC;
using RDM.FTC;
using RDM.PID.PD;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RDM.Ext;

public static class FTC_SessionExt
{
    public const byte TransferFlags = 0x00;
    public const byte VersionMajor = 0x00;
    public const byte VersionMinor = 0x03;
    /// <summary>
    /// This one value serves both as the retry argument passed to the RDM line and as the loop
    /// limit in upload and download.
    /// </summary>
    public const int FTC_RETRIES = 3;
	public static ushort VersionNumber
	{
		get
		{
			// The major version goes in the high byte and the minor in the low byte, so 0.3 gives
			// 0x0003.
			return ( ushort ) ( ( int ) VersionMajor << 8 | VersionMinor );
		}
	}
	private static byte LastSessionId = 0x00;

	/// <summary>
	/// The counter increments first and wraps to 1 on reaching 254. Ids therefore run from 1 to
	/// 253: after 253 the counter hits 254 and yields 1, and 0 is never returned.
	/// </summary>
	public static byte CreateNewSessionId ()
	{
		LastSessionId++;
		if (LastSessionId >= 254)
		{
			LastSessionId = 1;
		}
		return LastSessionId;
	}

	public static async Task<IEnumerable<FileSlot>> GetFileList ( this FTC_Directory ftc_dir, CancellationToken c = default )
	{
		var fileDirectory = new List<FileSlot>();

		uint time = CModules.Get<RDMModule>().Settings.FTCTimeoutInterval;

		// The whole list comes back in one GET request.
		PDSection ftc_filelist = PIDDefinition.Get( ftc_dir.API.FTC_FILELIST ).CreateGetRequest();
		var get_response = await ftc_dir.Device.RDMRequest( ftc_filelist, time, FTC_RETRIES, c );
		var files = get_response[ "FileList" ] as List<FileEntry>;
		// If the field is not a List<FileEntry>, the as-cast gives null and the loop throws.
		foreach (FileEntry fl in files! )
		{
			fileDirectory.Add( CObject.Create<FileSlot>( fl.FileId, fl.Description, fl.Suffix, ( FTC_Responder_Capabilities ) fl.Capabilities, 0u ) );
		}


		return fileDirectory;
	}

    /// <summary>
    /// Sends the GET form of initiate with no session id offered, and returns the raw response
    /// without checking its status.
    /// </summary>
    public static async Task<PDSection> GetInitiate ( this FTC_Session session, FTC_TransferFlags tflags, byte fileId = 0, CancellationToken c = default )
	{
		var ftc_initiate = PIDDefinition.Get( session.FTCDirectory.API.FTC_INITIATE ).CreateGetRequest();
		ftc_initiate[ "SessionId" ] = FTC_SessionId.FTC_DEF_NO_SESSIONID_OFFERED;
		ftc_initiate[ "FileId" ] = fileId;
		ftc_initiate[ "FTCVersion" ] = VersionNumber;
		ftc_initiate[ "TransferFlags" ] = tflags;

		var TransferUploadTimeout = CModules.Get<RDMModule>().Settings.FTCTimeoutInterval;
		return await session.Device.GetComponent<IRDMDeviceLine>().RDMRequest( ftc_initiate, TransferUploadTimeout, FTC_RETRIES, c );
	}

	public static async Task<PDSection> SetInitiate ( this FTC_Session session, BinaryReader headerReader, FTC_TransferFlags tflags, byte fileId, CancellationToken c = default )
	{
		var ftc_initiate = PIDDefinition.Get( session.FTCDirectory.API.FTC_INITIATE ).CreateSetRequest();
		// Every SET initiate takes a new id, which the device must echo back below.
		byte sessionId = CreateNewSessionId();
		ftc_initiate[ "SessionId" ] = sessionId;
		ftc_initiate[ "FileId" ] = fileId;
		ftc_initiate[ "FTCVersion" ] = VersionNumber;
		ftc_initiate[ "TransferFlags" ] = tflags;

		//to make it simple, we always read 16 bytes at once. if the file is shorter than 16 bytes, we simply use whatever is there
		headerReader.BaseStream.Seek( 0, SeekOrigin.Begin );
		// Seeking to 0 makes the 16-byte header come from the file start, wherever the caller left
		// the stream.
		ftc_initiate[ "FileData" ] = new ByteData( headerReader.ReadBytes( 16 ) );
		// Uploads send the stream length and whole-file CRC. Downloads send zero for both.
		if ( !tflags.HasFlag( FTC_TransferFlags.FTC_TF_DOWNLOAD ) )
		{
			ftc_initiate[ "FileSize" ] = headerReader.BaseStream.Length;
			var crc = headerReader.GetCRC();
			// With the test switch on, the scrambled CRC is expected to surface at commit, where
			// SetCommit and GetCommit accept FTC_RS_FILE_CRC_ERROR under the same switch.
			if ( session.FTCDirectory.Tests.InvalidFileCrcTest )
			{
				ushort wrongcrc = Misc.Scramble( crc );
				Log.Warning( $"Altering whole file crc from {crc} to {wrongcrc}." );
				ftc_initiate[ "FileCRC" ] = wrongcrc;
			}
			else
			{
				ftc_initiate[ "FileCRC" ] = crc;

			}
		}
		else
		{
			ftc_initiate[ "FileSize" ] = 0;
			ftc_initiate[ "FileCRC" ] = 0;
		}



		// The packet CRC is computed after all other fields are assigned, so a field set later
		// would not be covered.
		ftc_initiate[ "PacketCRC" ] = ftc_initiate.CalculateCRC();

		var TransferUploadTimeout = CModules.Get<RDMModule>().Settings.FTCTimeoutInterval;
		var ftc_response = await session.Device.GetComponent<IRDMDeviceLine>().RDMRequest( ftc_initiate, TransferUploadTimeout, FTC_RETRIES, c );
		FTC_ResponseStatus responseStatus = (FTC_ResponseStatus)ftc_response[ "ResponseStatus" ];

		// An upload must answer INITOK_UL, and a plain download must answer INITOK_DL. Download
		// combined with other flags satisfies neither clause, so its status is not checked.
		if ( ( !tflags.HasFlag( FTC_TransferFlags.FTC_TF_DOWNLOAD ) && responseStatus != FTC_ResponseStatus.FTC_RS_INITOK_UL ) ||
			( tflags == FTC_TransferFlags.FTC_TF_DOWNLOAD && responseStatus != FTC_ResponseStatus.FTC_RS_INITOK_DL ) )
		{
			// STATUSOK only logs a warning; any other wrong status aborts the initiate.
			if ( responseStatus == FTC_ResponseStatus.FTC_RS_STATUSOK )
			{
				Log.Warning( $"SET:FTC_INITIATE {tflags} returned FTC_RS_STATUSOK, but expected FTC_RS_INITOK_UL or FTC_RS_INITOK_DL." );
			}
			else
			{
				throw new Exception( $"SET:FTC_INITIATE {tflags} failed. Reason: Unexpected response status {responseStatus}." );
			}
		}

		// The session id and the file id must both match what was sent, or ThrowIfFalse raises the
		// given message.
		byte response_SessionId = ( byte ) ftc_response[ "SessionId" ];

		( response_SessionId == sessionId ).ThrowIfFalse( $"SessionId mismatch. Expected {sessionId}, got {response_SessionId}." );

		byte fileId_response = ( byte ) ftc_response[ "FileId" ];
		( fileId_response == fileId ).ThrowIfFalse( $"FileId mismatch. Expected {fileId}, got {fileId_response}." );
		return ftc_response;
	}
	/// <summary>
	/// Builds one upload packet. The CRC covers the fields set here, and when a wrong CRC is
	/// requested a scrambled value replaces it.
	/// </summary>
	public static PDSection CreateSetTransferUpload ( this FTC_Session session, int sessionId, uint currentOffset, byte[] data, bool sendWrongCrc = false)
	{
		var ftc_transfer_upload = PIDDefinition.Get( session.FTCDirectory.API.FTC_TRANSFER_UPLOAD ).CreateSetRequest();
		ftc_transfer_upload[ "SessionId" ] = sessionId;
		ftc_transfer_upload[ "DataOffset" ] = currentOffset;
		ftc_transfer_upload[ "FileData" ] = new ByteData( data );
		ushort packet_crc = ftc_transfer_upload.CalculateCRC();
		if ( sendWrongCrc )
		{
			ushort wrongcrc = Misc.Scramble( packet_crc );
			Log.Warning( $"Altering crc of packet with offset {currentOffset} from {packet_crc} to {wrongcrc}." );
			packet_crc = wrongcrc;
		}
		ftc_transfer_upload[ "PacketCRC" ] = packet_crc;

		return ftc_transfer_upload;
	}
	/// <summary>
	/// Sends one data packet and retries up to the given count. Any failure other than cancellation
	/// or FatalException is logged, and the next attempt sends a freshly built packet.
	/// </summary>
	public static async Task<PDSection> Transfer_Upload ( this FTC_Session session, int sessionId, uint currentOffset, byte[] data, CancellationToken c = default, uint retries = FTC_RETRIES, bool SendWrongCrc = false)
	{
		int attempt = 0;
		while ( attempt < retries )
		{
			try
			{
				// The bad CRC goes only on attempt 0, which must get PACKET_CRC_ERROR back. That
				// status then hits the default case, throws, and is retried with a correct CRC, so
				// the retry count must be at least 2 to succeed.
				bool IntroduceCrcError = SendWrongCrc && attempt == 0;

				var ftc_transfer_upload = session.CreateSetTransferUpload( sessionId, currentOffset, data, IntroduceCrcError );

				// This overload takes no retry count, so repeats come only from this loop.
				TimeSpan TransferUploadTimeout = TimeSpan.FromMilliseconds( ( long ) CModules.Get<RDMModule>().Settings.FTCTimeoutInterval );
				PDSection ftc_transfer_upload_response = await session.Device.GetComponent<IRDMDeviceLine>().RDMRequest( ftc_transfer_upload, TransferUploadTimeout, c );

				FTC_ResponseStatus responseStatus = (FTC_ResponseStatus)ftc_transfer_upload_response[ "ResponseStatus" ];
				uint responseData = ( uint ) ftc_transfer_upload_response[ "ResponseData" ];
				uint echoedOffset = ( uint ) ftc_transfer_upload_response[ "DataOffset" ];
				// This value is only logged: offset 200 with 64 bytes gives 264.
				long ExpectedOffset = currentOffset + data.Length;
				Log.Debug( $"Return: {responseStatus}, Offset: {echoedOffset}, ExpectedOffset: {ExpectedOffset}." );
				if ( IntroduceCrcError )
				{
					( responseStatus == FTC_ResponseStatus.FTC_RS_PACKET_CRC_ERROR ).ThrowIfFalse( $"Expected FTC_RS_PACKET_CRC_ERROR due to introduced crc error, got {responseStatus}." );
				}
				switch ( responseStatus )
				{
					case FTC_ResponseStatus.FTC_RS_STATUSOK:
					case FTC_ResponseStatus.FTC_RS_TRANSFER_COMPLETE:
						return ftc_transfer_upload_response;
					// The busy status still counts as success, after the line is asked to delay by
					// ResponseData milliseconds.
					case FTC_ResponseStatus.FTC_RS_STATUS_INPROGRESS:
						// We need to wait a bit longer
						Log.Write( $"More time requested by receiver. Waiting additional {responseData}ms." );
						session.Device.GetComponent<IRDMDeviceLine>().RequestDelay( responseData );
						return ftc_transfer_upload_response;
					// FatalException passes the catch filter below, so it ends the loop at once.
					case FTC_ResponseStatus.FTC_RS_FILE_CRC_ERROR:
						// When this happens, nothing we can do. File transfer failed.
						throw new FatalException( $"File CRC mismatch on receiver side.");
					default:
						throw new Exception( $"Received negative status from sender: {responseStatus}." );
				}


			}
			catch ( OperationCanceledException )
			{
				throw;
			}
			catch ( Exception e ) when ( e is not FatalException )
			{
				Log.Warning( $"Error encountered: {e.Message}. Retry attempt {attempt}." );
			}
			attempt++;
		}
		// With a retry count of 0 the loop never runs, and this throw happens immediately.
		throw new Exception( $"FTC_Transfer_Upload finally failed after {retries} tries." );

	}



	/// <summary>
	/// Sends one TRANSFER_DOWNLOAD GET with a single line retry, and repeats it only while the
	/// device answers INPROGRESS, delaying each time. Three busy answers in a row raise
	/// FatalException. A GET_FILE_CRC command must get DOWNLOAD_FILE_CRC back; any other status is
	/// returned to the caller for checking.
	/// </summary>
	public static async Task<PDSection> FTC_Download_GrantTime ( this FTC_Session session, byte sessionId, FTC_DownloadCommand cmd, CancellationToken c = default )
	{
		var ftc_transfer_download = PIDDefinition.Get( session.FTCDirectory.API.FTC_TRANSFER_DOWNLOAD ).CreateGetRequest();
		ftc_transfer_download[ "SessionId" ] = sessionId;
		ftc_transfer_download[ "Command" ] = cmd;

		var TransferDownloadTimeout = CModules.Get<RDMModule>().Settings.FTCTimeoutInterval;

		int attempt = 0;
		while ( attempt < FTC_RETRIES )
		{
			// The same request object is resent on each busy round.
			var ftc_transfer_download_response = await session.Device.GetComponent<IRDMDeviceLine>().RDMRequest( ftc_transfer_download, TransferDownloadTimeout, 1, c: c );

			FTC_ResponseStatus responseStatus = (FTC_ResponseStatus)ftc_transfer_download_response[ "ResponseStatus" ];
			if ( responseStatus == FTC_ResponseStatus.FTC_RS_STATUS_INPROGRESS )
			{
				uint responseData = ( uint ) ftc_transfer_download_response[ "ResponseData" ];
				// We need to wait a bit longer
				Log.Debug( $"FTC_TransferDownload: Busy, waiting {responseData}ms." );
				session.Device.GetComponent<IRDMDeviceLine>().RequestDelay( responseData );

				attempt++;
				continue;
			}
			else if ( cmd == FTC_DownloadCommand.FTC_TD_GET_FILE_CRC && responseStatus != FTC_ResponseStatus.FTC_RS_DOWNLOAD_FILE_CRC )
			{
				throw new Exception( $"FTC_TransferDownload: Expected response status FTC_RS_DOWNLOAD_FILE_CRC, got {responseStatus}." );

			}
			return ftc_transfer_download_response;// we got the next file packet
		}

		throw new FatalException( $"FTC_TransferDownload: Granted additional time for {FTC_RETRIES} retries. Device still asking for more." );
	}


	public static async Task<PDSection> Transfer_Download ( this FTC_Session session, byte sessionId, int max_retries = FTC_RETRIES, CancellationToken c = default )
	{
		FTC_DownloadCommand cmd = FTC_DownloadCommand.FTC_TD_GET_NEXT_PACKET;
		int retry = 0;
		while ( retry < max_retries )
		{
			try
			{
				// A FatalException from a busy device is wrapped below and stops the retries.
				var ftc_transfer_download_response = await FTC_Download_GrantTime( session, sessionId, cmd, c );

				ushort packetCrc = ( ushort ) ftc_transfer_download_response[ "PacketCRC" ];

				// The CRC is recomputed over the received section and compared with the PacketCRC
				// field it carries.
				ushort calcCrc = ftc_transfer_download_response.CalculateCRC();
				FTC_ResponseStatus responseStatus = (FTC_ResponseStatus)ftc_transfer_download_response[ "ResponseStatus" ];
				// The status is checked before the CRC, so a wrong status is reported even if the
				// CRC also differs.
				if ( ( responseStatus != FTC_ResponseStatus.FTC_RS_TRANSFER_COMPLETE && responseStatus != FTC_ResponseStatus.FTC_RS_STATUSOK ) )
					throw new Exception( $"FTC_TransferDownload: Expected FTC_RS_TRANSFER_COMPLETE or FTC_RS_STATUSOK, got {responseStatus}." );

				if ( packetCrc != calcCrc )
				{
					throw new Exception( $"FTC_TransferDownload: packet crc {packetCrc} != received crc {calcCrc}." );
				}
				return ftc_transfer_download_response;
			}
			catch ( FatalException f )
			{
				// retry counts the ordinary failures before the fatal one, so 0 means it came on
				// the first try.
				throw new FatalException( $"FTC_TransferDownload: Giving up after {retry} retries due to fatal error.", f );

			}
			catch ( OperationCanceledException )
			{
				throw;
			}
			catch ( Exception e )
			{
				Log.Exception( new Exception( $"FTC_TransferDownload: Exception during download retry {retry}.", e ) );
				// After the first ordinary failure, every later try asks for the last packet again
				// instead of the next one.
				cmd = FTC_DownloadCommand.FTC_TD_RESEND_LAST_PACKET;
			}
			retry++;
		}

		throw new Exception( $"FTC_TransferDownload: Finally failed after {max_retries} retries." );
	}
	/// <summary>
	/// Relies on the line's FTC_RETRIES instead of its own loop; any status outside the accepted
	/// set throws.
	/// </summary>
	public static async Task<PDSection> SetCommit ( this FTC_Session session, byte sessionId, FTC_TransferFlags commitFlags, CancellationToken c = default )
	{
		var ftc_commit_last = PIDDefinition.Get( session.FTCDirectory.API.FTC_COMMIT ).CreateSetRequest();
		ftc_commit_last[ "SessionId" ] = sessionId;
		ftc_commit_last[ "CommitFlags" ] = commitFlags;
		var TransferUploadTimeout = CModules.Get<RDMModule>().Settings.FTCTimeoutInterval;
		var ftc_commit_last_reponse = await session.Device.GetComponent< IRDMDeviceLine>().RDMRequest( ftc_commit_last, TransferUploadTimeout, FTC_RETRIES, c );
		FTC_ResponseStatus responseStatus = (FTC_ResponseStatus)ftc_commit_last_reponse[ "ResponseStatus" ];
		// INPROGRESS counts as success; the device is still working on the commit. The invalid-CRC
		// test expects the CRC error.
		if ( responseStatus == FTC_ResponseStatus.FTC_RS_STATUSOK || responseStatus == FTC_ResponseStatus.FTC_RS_STATUS_INPROGRESS
			|| ( session.FTCDirectory.Tests.InvalidFileCrcTest && responseStatus == FTC_ResponseStatus.FTC_RS_FILE_CRC_ERROR ) )
		{
			return ftc_commit_last_reponse;
		}
		else
		{
			throw new Exception( $"FTC_SetCommit: Received negative response status {responseStatus}." );
		}
	}
	/// <summary>
	/// Mirrors SetCommit as a GET request with the same accepted statuses, including INPROGRESS and
	/// the test-mode file CRC error.
	/// </summary>
	public static async Task<PDSection> GetCommit ( this FTC_Session session, byte sessionId, FTC_TransferFlags commitFlags, CancellationToken c = default )
	{
		var ftc_commit_last = PIDDefinition.Get( session.FTCDirectory.API.FTC_COMMIT ).CreateGetRequest();
		ftc_commit_last[ "SessionId" ] = sessionId;
		ftc_commit_last[ "CommitFlags" ] = commitFlags;
		var TransferUploadTimeout = CModules.Get<RDMModule>().Settings.FTCTimeoutInterval;
		var ftc_commit_last_reponse = await session.Device.GetComponent< IRDMDeviceLine>().RDMRequest( ftc_commit_last, TransferUploadTimeout, FTC_RETRIES, c );
		FTC_ResponseStatus responseStatus = ( FTC_ResponseStatus ) ftc_commit_last_reponse[ "ResponseStatus" ];
		if ( responseStatus == FTC_ResponseStatus.FTC_RS_STATUSOK || responseStatus == FTC_ResponseStatus.FTC_RS_STATUS_INPROGRESS
			|| ( session.FTCDirectory.Tests.InvalidFileCrcTest && responseStatus == FTC_ResponseStatus.FTC_RS_FILE_CRC_ERROR ) )
		{
			return ftc_commit_last_reponse;
		}
		else
		{
			throw new Exception( $"FTC_GetCommit: Received negative response status {responseStatus}." );
		}
	}
	/// <summary>
	/// Sends only the session id, with the line's FTC_RETRIES and the FTC timeout.
	/// </summary>
	public static async Task Cancel ( this FTC_Session session, byte sessionId, CancellationToken c = default )
	{
		var ftc_cancel = PIDDefinition.Get( session.FTCDirectory.API.FTC_CANCEL ).CreateSetRequest();
		ftc_cancel[ "SessionId" ] = sessionId;
		var TransferUploadTimeout = CModules.Get<RDMModule>().Settings.FTCTimeoutInterval;
		await session.Device.GetComponent< IRDMDeviceLine>().RDMRequest( ftc_cancel, TransferUploadTimeout, FTC_RETRIES, c );
		// we don't care about the response status of the cancel request. We just execute it.
	}
}
