/*
 * Opens Avalonia file pickers and returns something usable as a file: a local path when opening, a
 * URI when saving. Both dialogs first find a TopLevel with a storage provider. They check the
 * settable TopLevel property, then a desktop main window, then a single-view main view, and cache
 * what they find back into that property. A picked file that has no local path is copied into a
 * new, uniquely named temporary file, and the path of that copy is returned. Cancelling either
 * dialog raises an exception instead of returning null.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace Core.Dialog {
    public static class FileDialogFactory {

        /// <summary>
        /// The single pattern * lets the picker show every file.
        /// </summary>
        public static IReadOnlyList<FilePickerFileType> FIRMWARE_FILE_FILTER = new[]{
                                                                                            new FilePickerFileType("All Files") {
                                                                                                                                        Patterns = new[] { "*" }
                                                                                                                                },
                                                                                    };

        public static IReadOnlyList<FilePickerFileType> JSON_FILE_FILTER = new[] {
                                                                                             new FilePickerFileType("Json") {
                                                                                                                                    Patterns = new[] { "*.json" }
                                                                                                                            },
                                                                                 };
        /// <summary>
        /// Explicit dialog owner. When it is unset or has no storage provider, GetTopLevel fills it
        /// from the application lifetime.
        /// </summary>
        public static TopLevel TopLevel { get; set; }

        private static TopLevel GetTopLevel() {
            // If an explicit TopLevel is provided, use it
            if (TopLevel?.StorageProvider != null) {
                return TopLevel;
            }

            // The window found here is stored, so later calls succeed at the first check without
            // asking the lifetime again.
            if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                && desktop.MainWindow?.StorageProvider != null)
            {
                TopLevel = desktop.MainWindow;
                return TopLevel;
            }

            // Fallback: single-view lifetime
            if (global::Avalonia.Application.Current?.ApplicationLifetime is ISingleViewApplicationLifetime singleView
                && singleView.MainView is { } mainView
                && TopLevel.GetTopLevel(mainView) is { StorageProvider: not null } singleTopLevel)
            {
                // The static TopLevel.GetTopLevel in the condition above resolves to the Avalonia
                // type even though this class's property has the same name. It finds the root that
                // hosts the main view.
                TopLevel = singleTopLevel;
                return singleTopLevel;
            }

            // Reached when no lifetime offers a window or view with a storage provider, for
            // example while the desktop main window is still unset.
            throw new InvalidOperationException("No active TopLevel available for file dialog.");
        }

        private static async Task<string> GetReadableFilePathAsync(IStorageFile file) {
            // When the storage item has no local file-system path, its content is copied to disk
            // below instead.
            var localPath = file.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(localPath)) {
                return localPath;
            }

            var ext = Path.GetExtension(file.Name);
            // Every copy shares this folder and is named with a new GUID in N format plus the
            // original extension, so report.json becomes 32 hex digits followed by .json.
            var tempDir = Path.Combine(Path.GetTempPath(), "LanteTra", "SelectedFiles");
            Directory.CreateDirectory(tempDir);

            var tempFilePath = Path.Combine(tempDir, $"{Guid.NewGuid():N}{ext}");

            // Both streams are disposed when the method returns, after the copy has completed, so
            // the file is closed before its path reaches the caller.
            await using var sourceStream = await file.OpenReadAsync();
            await using var targetStream = File.Create(tempFilePath);
            await sourceStream.CopyToAsync(targetStream);

            return tempFilePath;
        }

        public static async Task<string> SelectFileDialog(string title,
                                                          IReadOnlyList<FilePickerFileType> filter) {
            var topLevel = GetTopLevel();
            var dialog = new FilePickerOpenOptions{
                                                          Title = title,
                                                          AllowMultiple = false,
                                                          FileTypeFilter = filter
                                                  };
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(dialog);
            // With AllowMultiple false, only the first entry matters, and an empty list means the
            // user cancelled.
            var file = files.Count > 0 ? files[0] : null;
            if (file != null) {
                return await GetReadableFilePathAsync(file);
            }
            else {
                throw new Exception("No file selected.");
            }
        }

        /// <summary>
        /// Returns the chosen location's URI rather than a file path. The extension defaults to
        /// .bin, and the picker asks before overwriting an existing file.
        /// </summary>
        public static async Task<System.Uri> SaveFileDialog(string title,
                                                                string suggestedName,
                                                                string suggestedExt = ".bin") {
            var topLevel = GetTopLevel();
            var dialog = new FilePickerSaveOptions{
                                                         Title = title,
                                                         SuggestedFileName = suggestedName,
                                                         DefaultExtension = suggestedExt,
                                                         ShowOverwritePrompt = true
                                                 };

            var path = await topLevel.StorageProvider.SaveFilePickerAsync(dialog);
            // Null means the dialog was closed without a choice.
            if (path == null) {
                throw new Exception("Selection of save filename failed.");
            }

            return path.Path;

        }
    }
}
