using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaCommon.ViewModels;
using AvaloniaCommon.Windows;
using Core;
using Core.Dialog;
using DeviceModel;
using DeviceModel.Model;
using RDM;
using RDM.DeviceComponents.FTC;
using RDM.FTC;
using Xunit;

namespace AvaloniaCommon.Tests;

/// <summary>A firmware upload started from a file slot's view model (its Upload command), as the FTC directory inspector offers it.</summary>
public sealed class FileSlotUploadTests
{
    [Fact]
    public Task Upload_advances_the_session_the_status_window_shows() => TestApp.Session.Dispatch(async () =>
    {
        await TestApp.StartModules();
        Device device = CObject.Create<Device>();
        device.IsDummy = true;
        FTC_Directory directory = CObject.Create<FTC_Directory>();
        device.AddProperty("FTCDirectory", directory);
        // The slot's view model finds the device above the directory.
        directory.Parent = device;
        FileSlot slot = CObject.Create<FileSlot>((byte)1, "FIRMWARE", "bin", FTC_Responder_Capabilities.Accept_Upload, 0u);
        directory.Entries.Add(slot);

        // The user picks the firmware file in the file picker; the status window opens.
        PickedFile.FileName = Path.GetTempFileName();
        File.WriteAllBytes(PickedFile.FileName, new byte[4096]);
        ((dynamic)typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!).Bind<IStorageProviderFactory>().ToConstant(new PickedFile());
        FileDialogFactory.TopLevel = new Window();
        FTCStatusWindow? shown = null;
        Window.WindowOpenedEvent.AddClassHandler<FTCStatusWindow>((w, _) => shown = w);

        Task upload = ((FileSlotViewModel)slot.ViewModel).StartUpload();
        ProgressBar? progress = null;
        for (int i = 0; i < 100 && !(progress?.Value > 0); i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
            progress = shown?.GetVisualDescendants().OfType<ProgressBar>().Single();
        }

        Assert.True(progress?.Value > 0);
        await shown!.FTCSession.Cancel();
        await upload;
        File.Delete(PickedFile.FileName);

        // Once the window is closed, its log takes no more messages.
        shown.Close();
        var log = ((FTC_SessionViewModel)shown.FTCSession.ViewModel).LogMessages;
        int count = log.Count;
        Log.Write("After the window closed.");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(count, log.Count);
        return progress.Value;
    }, CancellationToken.None);

    /// <summary>The file picker: it hands back the file named by FileName.</summary>
    public class PickedFile : DispatchProxy, IStorageProviderFactory
    {
        public static string FileName = "";

        public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, PickedFile>();

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(IStorageProvider.OpenFilePickerAsync) => Task.FromResult<IReadOnlyList<IStorageFile>>([Create<IStorageFile, PickedFile>()]),
            "get_Path" => new Uri(FileName),
            _ => throw new NotSupportedException(method.Name),
        };
    }
}
