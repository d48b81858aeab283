/*
 * Wraps the Avalonia storage provider's pickers for opening files, saving a file and choosing a
 * folder. Each public method finds a storage provider through the calling visual's top level or
 * the application's main window or view. It turns an optional start path into a folder, builds a
 * type filter from loosely written extensions and then awaits the platform picker. No state is
 * kept between calls. When no provider can be found, the methods return an empty list or null
 * without showing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace LanteTra.Services
{
    public class FileDialogService
    {
        /// <summary>
        /// Shared instance. The TopLevel is resolved from the calling visual at request time, so the same
        /// instance is safe to use from any window.
        /// </summary>
        public static FileDialogService Shared { get; } = new FileDialogService();

        /// <summary>
        /// Opens a single file. <paramref name="extensions"/> accepts formats with or without the leading
        /// '*.' or '.', e.g. ["mp3", "wav", "flac"].
        /// </summary>
        public async Task<IStorageFile?> OpenFileAsync(Visual? source = null, string? title = null,
            IReadOnlyList<string>? extensions = null, string? startPath = null)
        {
            // allowMultiple is false, so at most one file comes back; FirstOrDefault gives null
            // when the user cancels.
            var files = await OpenFilesAsync(source, title, extensions, startPath, false);
            return files.FirstOrDefault();
        }

        /// <summary>
        /// Opens one or more files. Returns an empty list if the user cancels.
        /// </summary>
        public async Task<IReadOnlyList<IStorageFile>> OpenFilesAsync(Visual? source = null, string? title = null,
            IReadOnlyList<string>? extensions = null, string? startPath = null, bool allowMultiple = true)
        {
            var storageProvider = GetStorageProvider(source);
            if (storageProvider == null)
                return Array.Empty<IStorageFile>();

            var options = new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = allowMultiple,
                SuggestedStartLocation = await GetStartLocationAsync(storageProvider, startPath)
            };

            var fileType = CreateFileType(extensions);
            if (fileType != null)
            {
                // The built type comes first and All second, so the user can still switch the
                // picker to show every file.
                options.FileTypeFilter = new[] { fileType, FilePickerFileTypes.All };
            }

            return await storageProvider.OpenFilePickerAsync(options);
        }

        /// <summary>
        /// Asks the user where to save a file. Returns null if they cancel.
        /// </summary>
        public async Task<IStorageFile?> SaveFileAsync(Visual? source = null, string? title = null,
            string? suggestedFileName = null, IReadOnlyList<string>? extensions = null, string? startPath = null)
        {
            var storageProvider = GetStorageProvider(source);
            if (storageProvider == null)
                return null;

            var options = new FilePickerSaveOptions
            {
                Title = title,
                SuggestedFileName = suggestedFileName,
                DefaultExtension = NormalizeExtension(extensions?.FirstOrDefault()),
                SuggestedStartLocation = await GetStartLocationAsync(storageProvider, startPath)
            };

            var fileType = CreateFileType(extensions);
            if (fileType != null)
            {
                options.FileTypeChoices = new[] { fileType, FilePickerFileTypes.All };
            }

            return await storageProvider.SaveFilePickerAsync(options);
        }

        /// <summary>
        /// Prompts for an existing folder. Returns null if the user cancels or folder selection isn't
        /// supported on the current platform.
        /// </summary>
        public async Task<IStorageFolder?> SelectFolderAsync(Visual? source = null, string? title = null,
            string? startPath = null)
        {
            var storageProvider = GetStorageProvider(source);
            // Platforms that report CanPickFolder as false get null without a picker being opened.
            if (storageProvider == null || !storageProvider.CanPickFolder)
                return null;

            var options = new FolderPickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                SuggestedStartLocation = await GetStartLocationAsync(storageProvider, startPath)
            };

            var folders = await storageProvider.OpenFolderPickerAsync(options);
            return folders.FirstOrDefault();
        }

        private static IStorageProvider? GetStorageProvider(Visual? source)
        {
            return ResolveTopLevel(source)?.StorageProvider;
        }

        private static TopLevel? ResolveTopLevel(Visual? source)
        {
            // The source's own top level is tried first so the dialog belongs to the window that
            // holds the control; a null or detached source falls back to the lifetime.
            if (source != null)
            {
                var topLevel = TopLevel.GetTopLevel(source);
                if (topLevel != null)
                    return topLevel;
            }

            var lifetime = Application.Current?.ApplicationLifetime;
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
                return desktop.MainWindow;
            if (lifetime is ISingleViewApplicationLifetime single)
                return TopLevel.GetTopLevel(single.MainView);

            return null;
        }

        private static async Task<IStorageFolder?> GetStartLocationAsync(IStorageProvider storageProvider,
            string? startPath)
        {
            if (string.IsNullOrWhiteSpace(startPath))
                return null;

            try
            {
                // A path that is not an existing directory gives null, leaving the start location
                // to the platform; any exception while checking or resolving the path also gives
                // null.
                if (!Directory.Exists(startPath))
                    return null;

                return await storageProvider.TryGetFolderFromPathAsync(startPath);
            }
            catch
            {
                return null;
            }
        }

        private static FilePickerFileType? CreateFileType(IReadOnlyList<string>? extensions)
        {
            if (extensions == null || extensions.Count == 0)
                return null;

            // For example, ["*.mp3", ".wav", "flac", "*."] normalizes to "mp3", "wav", "flac" and
            // "". The empty entry is dropped, which leaves patterns "*.mp3", "*.wav", "*.flac" and
            // the name "*.mp3, *.wav, *.flac".
            var patterns = extensions
                .Select(NormalizeExtension)
                .Where(e => !string.IsNullOrEmpty(e))
                .Select(e => $"*.{e}")
                .ToArray();

            // If every entry was empty after normalization, no filter is returned and the picker
            // falls back to its default types.
            if (patterns.Length == 0)
                return null;

            return new FilePickerFileType(string.Join(", ", patterns))
            {
                Patterns = patterns
            };
        }

        private static string? NormalizeExtension(string? extension)
        {
            // Strips any run of leading '*' and '.' characters and then surrounding whitespace, so
            // "**.flac" gives "flac"; case is kept and a null input stays null.
            return extension?.TrimStart('*', '.').Trim();
        }
    }
}
