/*
 * Exposes upload and download commands for one file slot of a device, with their enabled state
 * driven by the slot's capabilities and its directory's permission override. The commands are
 * built only once the slot gets a parent. At that point OnParentChanged finds the enclosing
 * directory, combines the two change streams and creates ReactiveCommands whose can-execute values
 * arrive on the UI thread. Each command asks the user for a file path and builds a transfer
 * session from the slot. It then opens a status window bound to that session and starts the
 * session on the directory.
 */
using Avalonia.Controls;
using Core;
using Core.Dialog;
using Core.Ext;
using DeviceModel.Model;
using Metalama.Patterns.Memoization;
using RDM;
using RDM.DeviceComponents.FTC;
using RDM.FTC;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AvaloniaCommon.Windows;

namespace AvaloniaCommon.ViewModels;

[Inject(typeof(FileSlot))]
public class FileSlotViewModel : ViewModel
{
    /// <summary>
    /// Backing property for Upload, registered with a null value in the constructor and replaced by
    /// a real command in OnParentChanged.
    /// </summary>
    [Internal]
    public IProperty<ICommand> UploadProperty;

    public new ICommand Upload
    {
        get { return UploadProperty.Value; }
        set { UploadProperty.Value = value; }
    }

    [Internal]
    public IProperty<ICommand> DownloadProperty;

    public new ICommand Download
    {
        get { return DownloadProperty.Value; }
        set { DownloadProperty.Value = value; }
    }

    /// <summary>
    /// Memoized, so the first result of Base&lt;FileSlot&gt;() is reused on every later read.
    /// </summary>
    [Memoize]
    public FileSlot FileSlot
    {
        get
        {
            return Base<FileSlot>();
        }
    }

    /// <summary>
    /// Set in OnParentChanged from the nearest FTC_Directory ancestor, and read by both can-execute
    /// checks and both commands; it stays null until the slot has a parent.
    /// </summary>
    public FTC_Directory FileDirectory;

    [Memoize]
    public Device Device
    {
        get => this.FindParent<Device>();
    }

    public FileSlotViewModel()
    {
        // Both commands start out null, so Upload and Download have no command until
        // OnParentChanged runs with a non-null parent.
        UploadProperty = AddCompileTimeProperty<ICommand>(nameof(Upload), null);
        DownloadProperty = AddCompileTimeProperty<ICommand>(nameof(Download), null);
    }

    public override void Initialize()
    {
        base.Initialize();

        FileSlot.ParentProperty.Changed.Subscribe(OnParentChanged);
    }

    protected void OnParentChanged(IProperty parent)
    {
        // A detached slot (null parent) leaves the directory and the commands as they were.
        if (parent.Value == null) return;
        FileDirectory = this.FindParent<FTC_Directory>();

        // CombineLatest yields a value only after each stream has emitted at least once.
        // ActiveSession is read when a value is produced and is not observed, so a session
        // starting or ending does not by itself re-evaluate can-execute.
        var cap_changed = FileSlot.CapabilitiesProperty.Changed;
        var override_perm_changed = FileDirectory.OverridePermissionsProperty.Changed;

        // Override permission enables the command regardless of capabilities or an active session;
        // otherwise the slot needs Accept_Upload and the directory must be idle.
        var up_can_execute = cap_changed.CombineLatest(override_perm_changed, (cap, overridePerm) => { return overridePerm.Value ? true : cap.Value.HasFlag(FTC_Responder_Capabilities.Accept_Upload) && FileDirectory.ActiveSession == null; });
        var down_can_execute = cap_changed.CombineLatest(override_perm_changed, (cap, overridePerm) => { return overridePerm.Value ? true : cap.Value.HasFlag(FTC_Responder_Capabilities.Accept_Download) && FileDirectory.ActiveSession == null; });
        
        // ObserveOn moves can-execute updates onto the UI thread, where the bound controls read
        // them.
        Upload = ReactiveCommand.CreateFromTask(StartUpload, up_can_execute.ObserveOn(RxApp.MainThreadScheduler));
        Download = ReactiveCommand.CreateFromTask(StartDownload, down_can_execute.ObserveOn(RxApp.MainThreadScheduler));
    }
    public async Task StartUpload()
    {
        try
        {
            //This returns a filename with full path
            var filename = await FileDialogFactory.SelectFileDialog("Select file to upload to " + FileSlot.FullName, FileDialogFactory.FIRMWARE_FILE_FILTER);

            //No filename selected
            if (filename == null) return;

            //Read all bytes from selected file
            var firmware = System.IO.File.ReadAllBytes(filename);

            var device = FileSlot.FindParent<Device>();

            UploadMode mode;

            // A dummy device always uploads in DUMMY mode; otherwise the directory's AsyncUpload
            // flag picks ASYNC or SYNC.
            if (device.IsDummy)
                mode = UploadMode.DUMMY;
            else
                mode = FileDirectory.AsyncUpload ? UploadMode.ASYNC : UploadMode.SYNC;

            // The update task is scheduled before the session is created from it.
            UpdateTask upload = new UpdateTask(FileSlot, firmware);
            upload.Schedule();

            var session = this.FileSlot.CreateUploadSession(upload, mode, FileDirectory.ApplyUpdate);

            //Show transfer progress...
            new FTCStatusWindow() { Title = "Upload " + filename + " to " + FileSlot.FullName, FTCSession = session, Width = 1024, Height = 768 }.Show();

            await FileDirectory.StartSession(session);
        }
        catch (Exception ex)
        {
            // Any failure is wrapped and logged rather than rethrown, including a failed file read
            // or session start, so the command itself completes.
            Exception e = new Exception("Start update session failed.", ex);
            Log.Exception(e);
        }
    }
    public async Task StartDownload()
    {
        // Unlike upload, this check throws, and the exception is not caught in this method.
        if (FileSlot.FTCDirectory?.ActiveSession != null)
        {
            throw new Exception("There is already an active FTC session running on this device.");
        }

        // A null slot name or extension is passed as an empty string.
        var filePath = await FileDialogFactory.SaveFileDialog("Save " + FileSlot.FullName, FileSlot.FullName ?? "", FileSlot.Extension ?? "");

        if (filePath == null) return;

        DownloadMode mode = Device.IsDummy ? DownloadMode.DUMMY : DownloadMode.FTC;

        var session = FileSlot.CreateDownloadSession(filePath.LocalPath, mode);

        //Show transfer progress...
        new FTCStatusWindow() { Title = "Download " + FileSlot.FullName + " to " + filePath.LocalPath, FTCSession = session, Width = 1024, Height = 768 }.Show();

        //Start transfer...
        await FileSlot.FTCDirectory!.StartSession(session);
        // Runs only after StartSession's task completes without throwing, clearing the directory's
        // session so another transfer can start.
        FileSlot.FTCDirectory.ActiveSession = null;
    }
}
