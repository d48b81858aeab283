/*
 * Holds the file slots read from a device together with the options that govern transfers to and
 * from them. Every setting is stored in a named IProperty created in the constructor, and each C#
 * property only reads or writes that backing value. Build appends the slot list fetched through
 * GetFileList, and the two indexers look slots up by file id or name. StartSession runs one
 * session while publishing it as ActiveSession and holding IsLocked true. The device is found by
 * walking up the parent chain on each access.
 */
using Core;
using Core.Ext;
using Core.Misc.DynamicData;
using Core.Serializer;
using RDM.Ext;

namespace RDM.FTC;

public class FTC_Directory : CObject
{
    [Internal] public IProperty<FTC_Session> ActiveSessionProperty;
    [Internal] public IProperty<bool> ApplyUpdateProperty;
    [Internal] public IProperty<bool> AsyncUploadProperty;
    [Internal] public IProperty<bool> EnforceAuthenticationProperty;
    [Internal] public IProperty<CSourceList<FileSlot>> EntriesProperty;
    [Internal] public IProperty<InterPacketDelayOverride> InterPacketDelayOverrideProperty;

    [Internal] public IProperty<bool> IsLockedProperty;
    [Internal] public IProperty<bool> OverridePermissionsProperty;
    [Internal] public IProperty<bool> TestModeProperty;

    [Internal] public IProperty<Tests> TestsProperty;

    [Internal] public IProperty<bool> UseLegacyAPIProperty;

    #region Properties

    [Internal]
    public bool IsLocked
    {
        get => IsLockedProperty.Value;
        set => IsLockedProperty.Value = value;
    }

    /// <summary>
    /// Searched for on every read rather than cached, so moving the directory under another parent
    /// changes the device it reports.
    /// </summary>
    [Internal] public IRDMDeviceLine Device => this.FindComponentInParents<IRDMDeviceLine>();

    [Internal]
    public FTC_Session? ActiveSession
    {
        get => ActiveSessionProperty.Value;
        set => ActiveSessionProperty.Value = value;
    }

    [UIHide]
    public bool UseLegacyAPI
    {
        get => UseLegacyAPIProperty.Value;
        set => UseLegacyAPIProperty.Value = value;
    }

    /// <summary>
    /// UseLegacyAPI is the only switch between the two API variants, and Name below follows the
    /// same choice.
    /// </summary>
    [Internal] public FTC_API API => UseLegacyAPI ? FTC_API.Legacy : FTC_API.Official;

    public override string Name => API.IsLegacy ? "FTC Directory Legacy" : "FTC Directory";

    [SerializerIgnore]
    public bool AsyncUpload
    {
        get => AsyncUploadProperty.Value;
        set => AsyncUploadProperty.Value = value;
    }

    [SerializerIgnore]
    public InterPacketDelayOverride InterPacketDelayOverride
    {
        get => InterPacketDelayOverrideProperty.Value;
        set => InterPacketDelayOverrideProperty.Value = value;
    }

    [SerializerIgnore]
    public bool TestMode
    {
        get => TestModeProperty.Value;
        set => TestModeProperty.Value = value;
    }

    [SerializerIgnore]
    public bool ApplyUpdate
    {
        get => ApplyUpdateProperty.Value;
        set => ApplyUpdateProperty.Value = value;
    }

    [SerializerIgnore]
    public bool OverridePermissions
    {
        get => OverridePermissionsProperty.Value;
        set => OverridePermissionsProperty.Value = value;
    }

    [SerializerIgnore]
    public bool EnforceAuthentication
    {
        get => EnforceAuthenticationProperty.Value;
        set => EnforceAuthenticationProperty.Value = value;
    }

    [SerializerIgnore]
    public Tests Tests
    {
        get => TestsProperty.Value;
        set => TestsProperty.Value = value;
    }

    [Aggregate]
    public CSourceList<FileSlot> Entries
    {
        get => EntriesProperty.Value;
        set => EntriesProperty.Value = value;
    }

    #endregion

    #region Ctor

    public FTC_Directory()
    {
        // Each backing property is registered under the same name as its C# property and gets the
        // same attribute as that property, so the property system sees the markings too.
        // AsyncUpload starts true and the other flags start false; Tests, InterPacketDelayOverride
        // and Entries each start with a fresh instance.
        IsLockedProperty = AddCompileTimeProperty("IsLocked", false);
        IsLockedProperty.AddAttribute(new Internal());
        ActiveSessionProperty = AddCompileTimeProperty("ActiveSession", (FTC_Session)null!);
        ActiveSessionProperty.AddAttribute(new Internal());
        UseLegacyAPIProperty = AddCompileTimeProperty<bool>("UseLegacyAPI");
        UseLegacyAPIProperty.AddAttribute(new UIHide());
        AsyncUploadProperty = AddCompileTimeProperty("AsyncUpload", true);
        AsyncUploadProperty.AddAttribute(new SerializerIgnore());
        InterPacketDelayOverrideProperty =
            AddCompileTimeProperty("InterPacketDelayOverride", new InterPacketDelayOverride());
        InterPacketDelayOverrideProperty.AddAttribute(new SerializerIgnore());
        TestModeProperty = AddCompileTimeProperty<bool>("TestMode");
        TestModeProperty.AddAttribute(new SerializerIgnore());
        ApplyUpdateProperty = AddCompileTimeProperty<bool>("ApplyUpdate");
        ApplyUpdateProperty.AddAttribute(new SerializerIgnore());
        OverridePermissionsProperty = AddCompileTimeProperty<bool>("OverridePermissions");
        OverridePermissionsProperty.AddAttribute(new SerializerIgnore());
        EnforceAuthenticationProperty = AddCompileTimeProperty<bool>("EnforceAuthentication");
        EnforceAuthenticationProperty.AddAttribute(new SerializerIgnore());
        TestsProperty = AddCompileTimeProperty("Tests", new Tests());
        TestsProperty.AddAttribute(new SerializerIgnore());
        EntriesProperty = AddCompileTimeProperty("Entries", new CSourceList<FileSlot>());
        EntriesProperty.AddAttribute(new Aggregate());
    }

    #endregion

    #region Access

    /// <summary>
    /// Returns the first slot with a matching file id, in list order. If none matches,
    /// FirstOrException throws with the message shown, so callers get an exception rather than
    /// null.
    /// </summary>
    public FileSlot this[int fileId] =>
        Entries.Where(e => e.FileId == fileId).FirstOrException($"FileSlot with file id {fileId} not found.");

    /// <summary>
    /// Same lookup by slot name, using an exact, case-sensitive string comparison; duplicate names
    /// resolve to the earliest slot.
    /// </summary>
    public FileSlot this[string name] =>
        Entries.Where(e => e.Name == name).FirstOrException($"Could not find file slot with name {name}.");

    #endregion

    #region Functions

    /// <summary>
    /// Adds the fetched slots to Entries without clearing it first, so building twice lists each
    /// slot twice and the indexers then return the earlier copy.
    /// </summary>
    public async Task Build(bool discoverParallel, CancellationToken c = default)
    {
        Entries.AddRange(await this.GetFileList(c: c));
    }

    public async Task StartSession(FTC_Session session)
    {
        // The lock and the session are set before awaiting Run, so anything checking IsLocked or
        // ActiveSession during the run sees this session; both are cleared only once Run returns.
        IsLocked = true;
        ActiveSession = session;
        await session.Run();
        IsLocked = false;
        ActiveSession = null;
    }

    #endregion
}
