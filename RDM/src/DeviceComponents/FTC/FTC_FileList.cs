/*
 * Describes the file list returned for the file-transfer list parameter: a GET response holding a
 * list of FileEntry objects, each with a file id, a 32-bit capability word, a description and a
 * suffix. Only the response is registered, and a subclass maps the same layout to a second
 * parameter id.
 */
namespace RDM.DeviceComponents.FTC
{
    using global::RDM.PID.PD;
    using Core;
    using System.Collections.Generic;

    public class FileEntry : CObject
    {
        [Internal] public IProperty<byte> FileIdProperty;
        [Internal] public IProperty<uint> CapabilitiesProperty;
        [Internal] public IProperty<string> DescriptionProperty;
        [Internal] public IProperty<string> SuffixProperty;
        public byte FileId { get => FileIdProperty.Value; set => FileIdProperty.Value = value; }
        public uint Capabilities { get => CapabilitiesProperty.Value; set => CapabilitiesProperty.Value = value; }
        [LengthHint(32)] public string Description { get => DescriptionProperty.Value; set => DescriptionProperty.Value = value; }
        [LengthHint(6)] public string Suffix { get => SuffixProperty.Value; set => SuffixProperty.Value = value; }

        public FileEntry()
        {
            FileIdProperty = AddCompileTimeProperty(nameof(FileId), (byte)0);
            CapabilitiesProperty = AddCompileTimeProperty(nameof(Capabilities), 0u);
            // Description and Suffix start as null rather than empty; the length hints of 32 and 6
            // are attached to the properties after they are created.
            DescriptionProperty = AddCompileTimeProperty<string>(nameof(Description), null);
            DescriptionProperty.AddAttribute(new LengthHint(32));
            SuffixProperty = AddCompileTimeProperty<string>(nameof(Suffix), null);
            SuffixProperty.AddAttribute(new LengthHint(6));
        }
    }

    public class FTC_FileList : PIDDefinition
    {
        public override ParameterId Pid => ParameterId.FTC_FILELIST;
        public override PIDCategory Category => PIDCategory.UNSPECIFIED;

        public FTC_FileList()
        {
            // Only a get response is defined
            Register<GetResponse>(RDMCommandClass.GET_RESPONSE);
        }

        public class GetResponse : PDSection
        {
            [Internal] public IProperty<List<FileEntry>> FileListProperty;

            public List<FileEntry> FileList { get => FileListProperty.Value; set => FileListProperty.Value = value; }

            public GetResponse()
            {
                // Defaults to an empty list rather than null, so a fresh response can be filled by
                // adding entries.
                FileListProperty = AddCompileTimeProperty(nameof(FileList), new List<FileEntry>());
            }
        }
    }
    /// <summary>
    /// Inherits the GET response registration and changes only the parameter id.
    /// </summary>
    public class FTC_FileList_Old : FTC_FileList
    {
        public override ParameterId Pid => ParameterId.FTC_FILELIST_OLD;
    }
}
