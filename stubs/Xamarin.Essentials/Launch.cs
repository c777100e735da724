// Stand-in for the Xamarin.Essentials package: clipboard, browser and e-mail, handed to the host
// through the Handler hooks; unset, the browser and mail write what they were given to Console.Out.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Clipboard
    {
        /// <summary>Host hook: the text last put on the clipboard.</summary>
        public static string Text { get; private set; }

        public static Task SetTextAsync(string text)
        {
            Text = text;
            return Task.CompletedTask;
        }
    }

    public enum BrowserLaunchMode
    {
        External
    }

    public static class Browser
    {
        /// <summary>Host hook: receives each address to open instead of Console.Out.</summary>
        public static Func<string, BrowserLaunchMode, Task> Handler { get; set; }

        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            if (Handler != null)
                return Handler(uri, launchMode);

            Console.Out.WriteLine("Browser: " + uri);
            return Task.CompletedTask;
        }
    }

    public enum EmailBodyFormat
    {
        PlainText
    }

    public class EmailMessage
    {
        public string Subject { get; set; }

        public string Body { get; set; }

        public List<string> To { get; set; }

        public EmailBodyFormat BodyFormat { get; set; }
    }

    public static class Email
    {
        /// <summary>
        /// Host hook: receives each message instead of Console.Out. It may throw
        /// FeatureNotSupportedException to say there is no mail on this device.
        /// </summary>
        public static Func<EmailMessage, Task> Handler { get; set; }

        public static Task ComposeAsync(EmailMessage message)
        {
            if (Handler != null)
                return Handler(message);

            Console.Out.Write("Email to " + string.Join(", ", message.To) + ": " + message.Subject + Environment.NewLine
                + message.Body + Environment.NewLine);
            return Task.CompletedTask;
        }
    }
}
