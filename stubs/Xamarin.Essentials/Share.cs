// Stand-in for the Xamarin.Essentials package: the share sheet, handed to the host through
// Share.Handler; unset, what was shared is written to Console.Out.
using System;
using System.Text;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Share
    {
        /// <summary>Host hook: receives each share request instead of Console.Out.</summary>
        public static Func<ShareRequestBase, Task> Handler { get; set; }

        public static Task RequestAsync(ShareRequestBase request)
        {
            if (Handler != null)
                return Handler(request);

            var text = new StringBuilder();
            text.AppendLine("Share: " + request.Title);
            switch (request)
            {
                case ShareTextRequest r:
                    text.AppendLine(r.Text);
                    break;
                case ShareFileRequest r:
                    text.AppendLine(r.File.FullPath);
                    break;
            }
            Console.Out.Write(text.ToString());
            return Task.CompletedTask;
        }
    }

    public abstract class ShareRequestBase
    {
        public string Title { get; set; }
    }

    public class ShareTextRequest : ShareRequestBase
    {
        /// <summary>
        /// Xamarin.Essentials' ShareTextRequest also has Subject and Uri; this stub has only Text,
        /// so neither can be set or printed.
        /// </summary>
        public string Text { get; set; }
    }

    public class ShareFileRequest : ShareRequestBase
    {
        public ShareFileRequest()
        {
        }

        public ShareFileRequest(string title, ShareFile file)
        {
            Title = title;
            File = file;
        }

        public ShareFile File { get; set; }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }
}
