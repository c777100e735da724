/*
 * Routes diagnostics to Bugsnag and to a local text log. A single Bugsnag client is created
 * lazily, or when StartBugSnagSession is called, and is shared by breadcrumbs and error reports.
 * WriteError reports an exception, tags billing failures with a breadcrumb and, for unexpected
 * exception types, can alert the user on the main thread. The overload taking a message writes to
 * log.txt first and then reports the same way. Failures inside the logging code are swallowed so
 * error handling cannot trigger itself again.
 */
using Bugsnag;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PelveRa
{
    public static class Log
    {
        private static Client bugsnag;
        /// <summary>
        /// Starts a session on first use, so callers need not call StartBugSnagSession first.
        /// </summary>
        private static Client BugSnag
        {
            get
            {
                if (bugsnag == null)
                    StartBugSnagSession();
                return bugsnag;
            }
        }

        public static void StartBugSnagSession()
        {
            Configuration config = new Configuration("YOUR_BUGSNAG_API_KEY")
            {
                AppVersion = VersionTracking.CurrentVersion,
                AutoNotify = true,
                ProjectNamespaces = new string[] { "PelveRa" },
                ReleaseStage = "release"
            };
            // Calling this again replaces the shared client and opens a new session.
            bugsnag = new Client(config);
            bugsnag.SessionTracking.CreateSession();
        }

        public async static void RecordBreadcrumb(string eventName)
        {
            try
            {
                // async void: the breadcrumb runs on the thread pool and callers are not told when
                // it is done; a failure is reported through WriteError.
                await Task.Run(() => BugSnag.Breadcrumbs.Leave(eventName));
            }
            catch (Exception ex)
            {
                WriteError(ex);
            }
        }

        public static void WriteLog(string logMessage)
        {
            string localFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            try
            {
                using StreamWriter w = File.AppendText(Path.Combine(localFolder, "log.txt"));
                w.Write("\r\nLog Entry : ");
                w.WriteLine($"{DateTime.Now.ToLongTimeString()} {DateTime.Now.ToLongDateString()}");
                w.WriteLine($"  :");
                w.WriteLine($"  :{logMessage}");
                w.WriteLine("-------------------------------");
            }
            catch (Exception)
            {
                //Exception in WriteLog, don't want exception Handling looping back
            }
        }

        public static void WriteError(this Exception ex, bool notifyUser = true)
        {
            try
            {
                // The purchase error is left as a breadcrumb just before Notify, so it is attached
                // to this report.
                if(ex is Plugin.InAppBilling.InAppBillingPurchaseException pex)
                    BugSnag.Breadcrumbs.Leave(pex.PurchaseError.ToString());

                BugSnag.Notify(ex);

                //Exclude the exceptions we already know about from notifying the user
                if (!(ex is HttpRequestException || ex is Plugin.InAppBilling.InAppBillingPurchaseException))
                {
                    Debugger.Break();

                    if (notifyUser)
                    {
                        // The alert is posted to the main thread and not awaited, so WriteError
                        // returns at once.
                        Device.InvokeOnMainThreadAsync(() => App.Current.MainPage.DisplayAlert("Error", "An error has occured. Please let me know what you were doing when it happened.\n\n \"" + ex.Message + "\"\n\nThank you.", "OK"));
                    }
                }
            }
            catch (Exception)
            {
                //Exception in WriteError, don't want exception Handling looping back
            }
        }

        /// <summary>
        /// Writes the message to the log file before reporting the error as above.
        /// </summary>
        public static void WriteError(Exception ex, string message)
        {
            WriteLog(message + "\n" + ex);
            WriteError(ex);
        }

        /// <summary>
        /// Recurses through the InnerException chain, writing each message and stack trace until
        /// InnerException is null.
        /// </summary>
        private static void WriteInnerException(StreamWriter w, Exception ex)
        {
            Exception iex = ex.InnerException;
            if (iex != null)
            {
                w.WriteLine("\n");
                w.WriteLine($"  :{iex.Message}");
                w.WriteLine($"{iex.StackTrace}");
                WriteInnerException(w, iex);
            }
        }
    }
}
