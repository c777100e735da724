// The start's stand-in for Xamarin.Forms' Android platform: the platform services, one main thread
// that runs posted work, awaited continuations and timers, and the dark-mode switch.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PelveRa.Host
{
    /// <summary>
    /// The UI thread: work posted from any thread, continuations of awaits and Device timers all
    /// run here, one at a time, while <see cref="RunUntilIdle"/> runs.
    /// </summary>
    public sealed class MainLoop : SynchronizationContext
    {
        sealed class Timer
        {
            public long Due;
            public TimeSpan Interval;
            public Func<bool> Callback;
        }

        readonly object gate = new object();
        readonly Queue<Action> work = new Queue<Action>();
        readonly List<Timer> timers = new List<Timer>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Thread thread = Thread.CurrentThread;

        /// <summary>How long nothing may run before the app counts as idle.</summary>
        public TimeSpan Quiet { get; set; } = TimeSpan.FromMilliseconds(700);

        /// <summary>Runs after each piece of work, e.g. to raise page appearing events.</summary>
        public Action AfterEach { get; set; }

        /// <summary>Errors that reached the loop uncaught, as a phone would crash on them.</summary>
        public List<Exception> Errors { get; } = new List<Exception>();

        public bool IsMainThread => Thread.CurrentThread == thread;

        public void Post(Action action)
        {
            lock (gate)
            {
                work.Enqueue(action);
                Monitor.PulseAll(gate);
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
        }

        static int BusyWorkers()
        {
            ThreadPool.GetAvailableThreads(out int available, out _);
            ThreadPool.GetMaxThreads(out int max, out _);
            return max - available;
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (gate)
            {
                timers.Add(new Timer { Due = clock.ElapsedMilliseconds + (long)interval.TotalMilliseconds, Interval = interval, Callback = callback });
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// Runs posted work and due timers until nothing has run for <see cref="Quiet"/>, or until
        /// <paramref name="max"/> has passed; given <paramref name="until"/>, until it is true.
        /// </summary>
        public void RunUntilIdle(TimeSpan? max = null, Func<bool> until = null)
        {
            SetSynchronizationContext(this);
            int before = BusyWorkers();
            long start = clock.ElapsedMilliseconds, last = start;
            long limit = start + (long)(max ?? TimeSpan.FromSeconds(60)).TotalMilliseconds;
            while (true)
            {
                Action next = null;
                lock (gate)
                {
                    long now = clock.ElapsedMilliseconds;
                    if (work.Count > 0)
                        next = work.Dequeue();
                    else if (timers.FirstOrDefault(t => t.Due <= now) is Timer timer)
                    {
                        timers.Remove(timer);
                        next = () =>
                        {
                            if (timer.Callback())
                                lock (gate)
                                {
                                    timer.Due = clock.ElapsedMilliseconds + (long)timer.Interval.TotalMilliseconds;
                                    timers.Add(timer);
                                }
                        };
                    }
                    else
                    {
                        // Idle once nothing has run for Quiet and no work the app started on
                        // other threads is still running (waited for up to two seconds).
                        bool quiet = now - last >= Quiet.TotalMilliseconds && ThreadPool.PendingWorkItemCount == 0;
                        if (until != null ? until() : (quiet && (BusyWorkers() <= before || now - last >= 2000)) || now >= limit)
                            return;
                        long wait = Math.Min(until != null ? 50 : last + (long)Quiet.TotalMilliseconds - now, 50);
                        if (timers.Count > 0)
                            wait = Math.Min(wait, timers.Min(t => t.Due) - now);
                        Monitor.Wait(gate, (int)Math.Max(wait, 1));
                        continue;
                    }
                }
                try
                {
                    next();
                    AfterEach?.Invoke();
                }
                catch (Exception ex)
                {
                    Errors.Add(ex);
                    Console.WriteLine("Unhandled exception: " + ex);
                }
                last = clock.ElapsedMilliseconds;
            }
        }
    }

    /// <summary>
    /// What Xamarin.Forms asks of a platform. The screen is a phone's (see the Essentials
    /// stand-in's display); named sizes are Android's.
    /// </summary>
    sealed class PlatformServices : IPlatformServices
    {
        readonly MainLoop loop;
        static readonly HttpClient http = new HttpClient();

        public PlatformServices(MainLoop loop)
        {
            this.loop = loop;
        }

        public static bool Dark { get; set; }

        public bool IsInvokeRequired => !loop.IsMainThread;

        public OSAppTheme RequestedTheme => Dark ? OSAppTheme.Dark : OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => loop.Post(action);

        public Ticker CreateTicker() => new LoopTicker(loop);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri);

        public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStore(Path.Combine(Xamarin.Essentials.FileSystem.CacheDirectory, "store"));

        public void OpenUriAction(Uri uri) => Console.WriteLine("Browser: " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback) => loop.StartTimer(interval, callback);

        public void QuitApplication() => Environment.Exit(0);

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));
    }

    /// <summary>Animation frames, every 16 ms on the main thread while an animation runs.</summary>
    sealed class LoopTicker : Ticker
    {
        readonly MainLoop loop;
        bool enabled;

        public LoopTicker(MainLoop loop)
        {
            this.loop = loop;
        }

        protected override void EnableTimer()
        {
            enabled = true;
            loop.StartTimer(TimeSpan.FromMilliseconds(16), () =>
            {
                if (enabled)
                    SendSignals();
                return enabled;
            });
        }

        protected override void DisableTimer() => enabled = false;
    }

    /// <summary>The app's own file store (image cache) as a folder.</summary>
    sealed class FolderStore : IIsolatedStorageFile
    {
        readonly string root;

        public FolderStore(string root)
        {
            this.root = root;
            Directory.CreateDirectory(root);
        }

        string Full(string path) => Path.Combine(root, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    /// <summary>The Essentials stand-in's display, as Forms asks for it.</summary>
    sealed class PhoneInfo : DeviceInfo
    {
        static Xamarin.Essentials.DisplayInfo Display => Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;

        public override Size PixelScreenSize => new Size(Display.Width, Display.Height);

        public override Size ScaledScreenSize => new Size(Display.Width / Display.Density, Display.Height / Display.Density);

        public override double ScalingFactor => Display.Density;
    }

    sealed class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// In place of the Android head's Theme: forcing dark mode switches the theme the app is told
    /// of at once.
    /// </summary>
    public sealed class ForceTheme : IForceTheme
    {
        public void ForceDark(bool force)
        {
            PlatformServices.Dark = force;
            Application.Current?.TriggerThemeChanged(new AppThemeChangedEventArgs(force ? OSAppTheme.Dark : OSAppTheme.Light));
        }
    }
}
