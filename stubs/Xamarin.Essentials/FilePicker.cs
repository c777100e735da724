// Stand-in for the Xamarin.Essentials package: the file picker, handed to the host through
// FilePicker.Handler; unset, picking is cancelled (null).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FilePicker
    {
        /// <summary>Host hook: picks a file for the options given, or returns null if cancelled.</summary>
        public static Func<PickOptions, Task<FileResult>> Handler { get; set; }

        public static Task<FileResult> PickAsync(PickOptions options)
        {
            if (Handler != null)
                return Handler(options);

            return Task.FromResult<FileResult>(null);
        }
    }

    public class PickOptions
    {
        public string PickerTitle { get; set; }

        public FilePickerFileType FileTypes { get; set; }
    }

    public class FilePickerFileType
    {
        readonly IDictionary<DevicePlatform, IEnumerable<string>> fileTypes;

        public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes)
        {
            this.fileTypes = fileTypes;
        }

        /// <summary>The file types given for this device's platform; empty if none were.</summary>
        public IEnumerable<string> Value => fileTypes.TryGetValue(DeviceInfo.Platform, out var types) ? types : new string[0];
    }

    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }

        public string FileName => Path.GetFileName(FullPath);

        public Task<Stream> OpenReadAsync()
        {
            return Task.FromResult<Stream>(File.OpenRead(FullPath));
        }
    }
}
