// Stand-in for the Android device under MAUI's platform services: storage, settings, app package
// files, file picker (FilePicker.cs), share sheet, main thread and dispatcher. MAUI's platform build
// installs its own services; their setters are internal, so this installs these through reflection.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Dispatching;

namespace StandIn
{
    public class Device : IFileSystem, IPreferences, IFilePicker, IShare
    {
        public static Device Current { get; } = new Device();

        /// <summary>The device's storage: DEVICE_DIR, else a folder under the system temp folder.</summary>
        public string Root { get; }
        public string AppDataDirectory => Folder("data");
        public string CacheDirectory => Folder("cache");
        public string Outbox => Folder("outbox");
        public MainLoop Loop { get; } = new MainLoop();

        Device()
        {
            string dir = Environment.GetEnvironmentVariable("DEVICE_DIR");
            Root = Path.GetFullPath(string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "tangram-device") : dir);
        }

        string Folder(string name)
        {
            string path = Path.Combine(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Made at random the first time it is asked for, then kept in the device's settings.</summary>
        public string AndroidId
        {
            get
            {
                // The id is eight random bytes written as lowercase hex and kept in a file under
                // the device's storage, so removing that folder gives a new id; on Android the
                // system supplies this id instead.
                string file = Path.Combine(Folder("settings"), "android_id");
                if (!File.Exists(file))
                {
                    File.WriteAllText(file, Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant());
                }
                return File.ReadAllText(file).Trim();
            }
        }

        /// <summary>Puts the device's services in place of the ones MAUI lacks without a platform.</summary>
        public void Install()
        {
            Loop.Attach();
            DispatcherProvider.SetCurrent(new PhoneDispatcherProvider(Loop));
            SetDefault(typeof(FileSystem), "SetCurrent", this);
            SetDefault(typeof(Preferences), "SetDefault", this);
            SetDefault(typeof(Share), "SetDefault", this);
            typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(null, new object[] { (Func<bool>)(() => Loop.IsMainThread), (Action<Action>)Loop.Post });
        }

        static void SetDefault(Type type, string method, object implementation)
        {
            type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, new[] { implementation });
        }

        // App package files: Resources/Raw beside the program.
        public Task<Stream> OpenAppPackageFileAsync(string filename)
        {
            return Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        }

        public Task<bool> AppPackageFileExistsAsync(string filename)
        {
            return Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
        }

        // Preferences, kept in a file of the device's settings.
        string PreferencesFile => Path.Combine(Folder("settings"), "preferences.json");

        Dictionary<string, string> ReadPreferences()
        {
            return File.Exists(PreferencesFile)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PreferencesFile))
                : new Dictionary<string, string>();
        }

        void WritePreferences(Dictionary<string, string> values)
        {
            File.WriteAllText(PreferencesFile, JsonSerializer.Serialize(values));
        }

        /// <summary>
        /// Every shared name lives in the one JSON file, told apart by a "name/" key prefix,
        /// whereas MAUI on Android keeps a separate preferences store for each shared name.
        /// </summary>
        static string Key(string key, string sharedName) => sharedName == null ? key : sharedName + "/" + key;

        public bool ContainsKey(string key, string sharedName = null) => ReadPreferences().ContainsKey(Key(key, sharedName));

        public void Remove(string key, string sharedName = null)
        {
            var values = ReadPreferences();
            values.Remove(Key(key, sharedName));
            WritePreferences(values);
        }

        public void Clear(string sharedName = null)
        {
            var values = ReadPreferences();
            foreach (var key in values.Keys.Where(k => sharedName == null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
            {
                values.Remove(key);
            }
            WritePreferences(values);
        }

        public void Set<T>(string key, T value, string sharedName = null)
        {
            var values = ReadPreferences();
            values[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture);
            WritePreferences(values);
        }

        public T Get<T>(string key, T defaultValue, string sharedName = null)
        {
            return ReadPreferences().TryGetValue(Key(key, sharedName), out var value)
                ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
        }

        // File picker: the user types a path; an empty line cancels.
        public Task<FileResult> PickAsync(PickOptions options = null)
        {
            // The options are ignored, file-type filter included, so any typed path is accepted. A
            // path to a missing file still gives a result, and it only fails when OpenReadAsync
            // opens it.
            string path = Phone.Current.Ask("[file picker] type a file path (empty line cancels)");
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : new FileResult(Path.GetFullPath(path)));
        }

        // Share sheet: the file is copied to the device's outbox.
        public Task RequestAsync(ShareFileRequest request)
        {
            // In place of a share sheet, the file is copied into the outbox, overwriting any
            // earlier file of the same name, and a line is printed with the title.
            string target = Path.Combine(Outbox, Path.GetFileName(request.File.FullPath));
            File.Copy(request.File.FullPath, target, true);
            Phone.Current.Say($"[share] \"{request.Title}\": {Path.GetFileName(target)} ({new FileInfo(target).Length} bytes) copied to {target}");
            return Task.CompletedTask;
        }

        public Task RequestAsync(ShareTextRequest request)
        {
            Phone.Current.Say($"[share] \"{request.Title}\": {request.Text}");
            return Task.CompletedTask;
        }

        public async Task RequestAsync(ShareMultipleFilesRequest request)
        {
            foreach (var file in request.Files)
            {
                await RequestAsync(new ShareFileRequest(request.Title, file));
            }
        }
    }

    /// <summary>
    /// The phone's main thread: work posted to it, and tasks scheduled on it, run in order when it
    /// is pumped, between inputs.
    /// </summary>
    public class MainLoop : TaskScheduler
    {
        readonly ConcurrentQueue<System.Action> queue = new();
        Thread thread;

        public bool IsMainThread => Thread.CurrentThread == thread;

        public void Attach()
        {
            thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new Context(this));
        }

        public void Post(System.Action action)
        {
            queue.Enqueue(action);
        }

        /// <summary>Runs an input on the main thread, then all the work it leads to.</summary>
        public void Run(System.Action action)
        {
            Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, this);
            Pump();
        }

        public void Pump()
        {
            // Work from other threads (timers, continuations) may still arrive: wait a little for it.
            var quiet = System.Diagnostics.Stopwatch.StartNew();
            // Unlike an Android looper, which runs all the time, this loop runs only when pumped.
            // It stops after 30 ms with nothing queued, so timer ticks and delayed posts that fall
            // due later wait until the next input or frame.
            while (quiet.ElapsedMilliseconds < 30)
            {
                if (queue.TryDequeue(out var action))
                {
                    action();
                    quiet.Restart();
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
        }

        public void PostDelayed(TimeSpan delay, System.Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Post(action), TaskScheduler.Default);
        }

        protected override void QueueTask(Task task) => Post(() => TryExecuteTask(task));

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => IsMainThread && TryExecuteTask(task);

        protected override IEnumerable<Task> GetScheduledTasks() => Array.Empty<Task>();

        class Context : SynchronizationContext
        {
            readonly MainLoop loop;

            public Context(MainLoop loop)
            {
                this.loop = loop;
            }

            public override void Post(SendOrPostCallback d, object state) => loop.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (loop.IsMainThread)
                {
                    d(state);
                    return;
                }
                var done = new ManualResetEventSlim();
                loop.Post(() => { d(state); done.Set(); });
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    class PhoneDispatcherProvider : IDispatcherProvider
    {
        readonly PhoneDispatcher dispatcher;

        public PhoneDispatcherProvider(MainLoop loop)
        {
            dispatcher = new PhoneDispatcher(loop);
        }

        public IDispatcher GetForCurrentThread() => dispatcher;
    }

    class PhoneDispatcher : IDispatcher
    {
        readonly MainLoop loop;

        public PhoneDispatcher(MainLoop loop)
        {
            this.loop = loop;
        }

        public bool IsDispatchRequired => !loop.IsMainThread;

        public bool Dispatch(System.Action action)
        {
            loop.Post(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, System.Action action)
        {
            loop.PostDelayed(delay, action);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new PhoneTimer(loop);
    }

    class PhoneTimer : IDispatcherTimer
    {
        readonly MainLoop loop;
        int generation;

        public PhoneTimer(MainLoop loop)
        {
            this.loop = loop;
        }

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler Tick;

        public void Start()
        {
            IsRunning = true;
            Schedule(++generation);
        }

        public void Stop()
        {
            IsRunning = false;
            generation++;
        }

        void Schedule(int current)
        {
            loop.PostDelayed(Interval, () =>
            {
                if (!IsRunning || current != generation)
                {
                    return;
                }
                Tick?.Invoke(this, EventArgs.Empty);
                if (IsRepeating && IsRunning && current == generation)
                {
                    Schedule(current);
                }
                else
                {
                    IsRunning = false;
                }
            });
        }
    }
}
