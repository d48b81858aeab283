/*
 * Models one file slot as a CObject whose id, extension, size and capability flags live in
 * compile-time properties; the plain C# properties read and write those values. The slot finds its
 * owning FTC_Directory through its parent chain. It also builds transfer sessions: uploads chosen
 * by UploadMode, and downloads that write into a newly created local file.
 */
using Core;
using Core.Serializer;
using RDM.DeviceComponents.FTC;

namespace RDM.FTC;

public class FileSlot : CObject
{
	[Internal] public IProperty<FTC_Responder_Capabilities> CapabilitiesProperty;

	[Internal] public IProperty<string> ExtensionProperty;

	[Internal] public IProperty<byte> FileIdProperty;

	[Internal] public IProperty<uint> FileSizeProperty;

	/// <summary>
	/// Looked up again through FindParent on every read; nothing is cached.
	/// </summary>
	[Internal] public FTC_Directory FTCDirectory => this.FindParent<FTC_Directory>();

	public byte FileId
	{
		set => FileIdProperty.Value = value;
		get => FileIdProperty.Value;
	}

	public string Extension
	{
		set => ExtensionProperty.Value = value;
		get => ExtensionProperty.Value;
	}

	/// <summary>
	/// Size is excluded from serialization twice: by this attribute on the C# property, and by the
	/// SerializerIgnore that each constructor attaches to FileSizeProperty.
	/// </summary>
	[SerializerIgnore]
	public uint FileSize
	{
		set => FileSizeProperty.Value = value;
		get => FileSizeProperty.Value;
	}

	public FTC_Responder_Capabilities Capabilities
	{
		set => CapabilitiesProperty.Value = value;
		get => CapabilitiesProperty.Value;
	}

	/// <summary>
	/// A null Extension joins as an empty string, so a slot named "fw" with no extension gives
	/// "fw.".
	/// </summary>
	[Internal] public string FullName => Name + "." + Extension;

	public FileSlot()
	{
		FileIdProperty = AddCompileTimeProperty<byte>(nameof(FileId), 0);
		ExtensionProperty = AddCompileTimeProperty<string>(nameof(Extension), null);
		FileSizeProperty = AddCompileTimeProperty<uint>(nameof(FileSize), 0);
		FileSizeProperty.AddAttribute(new SerializerIgnore());
		CapabilitiesProperty = AddCompileTimeProperty<FTC_Responder_Capabilities>(nameof(Capabilities), 0);
	}

	/// <summary>
	/// The base constructor takes fileName as the Name. The properties must be registered before
	/// the assignments below, because every setter writes through its property.
	/// </summary>
	public FileSlot(byte fileId, string fileName, string suffix, FTC_Responder_Capabilities caps, uint fileSize = 0)
		: base(fileName)
	{
		FileIdProperty = AddCompileTimeProperty<byte>(nameof(FileId), 0);
		ExtensionProperty = AddCompileTimeProperty<string>(nameof(Extension), null);
		FileSizeProperty = AddCompileTimeProperty<uint>(nameof(FileSize), 0);
		FileSizeProperty.AddAttribute(new SerializerIgnore());
		CapabilitiesProperty = AddCompileTimeProperty<FTC_Responder_Capabilities>(nameof(Capabilities), 0);

		FileId = fileId;
		Extension = suffix;
		FileSize = fileSize;
		Capabilities = caps;
	}

	public FTC_Upload CreateUploadSession(UpdateTask ut, UploadMode mode = UploadMode.ASYNC, bool applyUpdate = false)
	{
		switch (mode)
		{
			case UploadMode.ASYNC:
				return CObject.Create<FTC_AsyncUpload>(ut, applyUpdate);
			case UploadMode.SYNC:
				return CObject.Create<FTC_SyncUpload>(ut, applyUpdate);
			case UploadMode.DUMMY:
				return CObject.Create<FTC_DummyUpload>(ut, applyUpdate);
			default:
				throw new Exception("Unsupported update mode");
		}
	}

	public FTC_Session CreateDownloadSession(string fileUri, DownloadMode downloadMode = DownloadMode.FTC)
	{
		// FileMode.Create creates the file, or truncates an existing one to zero length, before
		// downloadMode is examined.
		var fileStream = new FileStream(fileUri, FileMode.Create, FileAccess.ReadWrite);

		switch (downloadMode)
		{
			case DownloadMode.FTC:
				return CObject.Create<FTC_Download>(this, new BinaryWriter(fileStream), true);
			case DownloadMode.DUMMY:
				return CObject.Create<FTC_DummyDownload>(this, new BinaryWriter(fileStream), false);
			default:
				throw new Exception("Unsupported download mode");
		}
	}

	/// <summary>
	/// FileSize is left out, so two slots that differ only in size compare equal.
	/// </summary>
	public bool Equals(FileSlot? other)
	{
		if (other is null) return false;
		return FileId == other.FileId && Name == other.Name && Extension == other.Extension &&
		       Capabilities == other.Capabilities;
	}

	public override string ToString()
	{
		return $"{FileId} {Name} {Extension} {Capabilities}";
	}
}
