// Stand-in for an Android phone: the activity's life cycle, the UI thread, dialogs and the user's actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AndroidHost
{
    class Phone
    {
        static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(200);
        static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(20);

        readonly Looper looper = Looper.MainLooper;
        readonly Handler ui = new Handler(Looper.MainLooper);
        readonly TextWriter output;
        readonly object printLock = new object();
        readonly List<Dialog> dialogs = new List<Dialog>();
        readonly Screen screen;
        Activity activity;
        string lastPrinted;
        long renderedAt = -1;
        bool crashed;

        public Phone(TextWriter output)
        {
            this.output = output;
            screen = new Screen(dialogs);
        }

        public int Run(IDictionary<string, string> resources, TextReader commands)
        {
            looper.UnhandledException += Crash;
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash((Exception)e.ExceptionObject);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Report(crashed ? null : "(app closed)");
            OnUi(() =>
            {
                SubscribeDialogs();
                Plugin.Media.CrossMedia.Current = new VideoCamera();
                activity = (Activity)Activator.CreateInstance(FindLauncher());
                screen.Context = activity;
                activity.PerformCreate(new Bundle());
                foreach (var resource in resources)
                {
                    Application.Current.Resources[resource.Key] = resource.Value;
                }
                activity.PerformStart();
            });
            new Thread(PrintWhenIdle) { IsBackground = true }.Start();
            string line;
            while ((line = commands.ReadLine()) != null)
            {
                WaitIdle();
                Print(false);
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                lock (printLock)
                {
                    output.WriteLine("> " + line);
                }
                if (!Execute(line))
                {
                    break;
                }
            }
            WaitIdle();
            Print(false);
            Close();
            return 0;
        }

        bool Execute(string line)
        {
            var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var verb = words[0];
            var rest = line.Substring(verb.Length).Trim();
            switch (verb)
            {
                case "quit":
                    return false;
                case "show":
                    Print(true);
                    return true;
                case "wait":
                    Wait(rest);
                    return true;
                case "answer":
                    Report(OnUi(() => Answer(rest)));
                    return true;
                case "back":
                    Report(OnUi(Back));
                    return true;
            }
            if (words.Length < 2 || !int.TryParse(words[1], out var number))
            {
                Report("(unknown command: " + line + ")");
                return true;
            }
            var text = words.Length > 2 ? words[2] : "";
            Report(OnUi(() =>
            {
                var item = screen.Item(number);
                if (item == null)
                {
                    return "(no element [" + number + "] on the screen)";
                }
                switch (verb)
                {
                    case "tap":
                        return item.Tap == null ? "(cannot tap [" + number + "])" : item.Tap();
                    case "toggle":
                        return item.Toggle == null ? "(cannot toggle [" + number + "])" : item.Toggle();
                    case "type":
                        return item.Type == null ? "(cannot type into [" + number + "])" : item.Type(text);
                    case "date":
                        return item.Date == null || !DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                            ? "(cannot set date " + text + " on [" + number + "])" : item.Date(date);
                    default:
                        return "(unknown command: " + line + ")";
                }
            }));
            return true;
        }

        void Report(string message)
        {
            if (message != null)
            {
                lock (printLock)
                {
                    output.WriteLine(message);
                }
            }
        }

        // The hardware back key: an open dialog is dismissed; else the activity gets it (popups first, then the page).
        string Back()
        {
            // An Android phone gives the back key to the dialog shown last, which lies on top;
            // this dismisses the first one in the list, the oldest, so with two dialogs open the
            // one underneath goes first.
            if (dialogs.Count > 0)
            {
                var dialog = dialogs[0];
                dialogs.RemoveAt(0);
                dialog.Dismiss();
                return null;
            }
            activity.OnBackPressed();
            return null;
        }

        string Answer(string text)
        {
            if (dialogs.Count == 0)
            {
                return "(no dialog to answer)";
            }
            var dialog = dialogs[0];
            if (!dialog.Answer(text))
            {
                return "(the dialog has no button " + text + ")";
            }
            dialogs.RemoveAt(0);
            return null;
        }

        void Wait(string text)
        {
            var end = DateTime.UtcNow + WaitLimit;
            while (DateTime.UtcNow < end)
            {
                WaitIdle();
                if (Print(false).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return;
                }
                Thread.Sleep(100);
            }
            Report("(wait timed out: " + text + ")");
            Print(true);
        }

        // Renders the screen on the UI thread and prints it when it changed (or always).
        string Print(bool always)
        {
            var text = OnUi(() =>
            {
                renderedAt = looper.Processed;
                return screen.Render();
            });
            lock (printLock)
            {
                if (always || text != lastPrinted)
                {
                    output.Write(text);
                    lastPrinted = text;
                }
            }
            if (activity.IsFinishing)
            {
                Close();
            }
            return text;
        }

        void PrintWhenIdle()
        {
            while (true)
            {
                Thread.Sleep(100);
                if (IsIdle() && looper.Processed != renderedAt)
                {
                    Print(false);
                }
            }
        }

        bool IsIdle() => looper.IsIdle && DateTime.UtcNow - looper.LastActive >= Quiet;

        void WaitIdle()
        {
            var end = DateTime.UtcNow + WaitLimit;
            while (!IsIdle() && DateTime.UtcNow < end)
            {
                Thread.Sleep(20);
            }
        }

        // The app goes to the background and its process ends: pause (Forms saves the properties), stop, destroy.
        void Close()
        {
            OnUi(() => activity.PerformStop());
            Environment.Exit(0);
        }

        void Crash(Exception ex)
        {
            Console.Error.WriteLine(ex);
            crashed = true;
            Report("(app stopped: " + ex.GetType().Name + ": " + ex.Message + ")");
            Environment.Exit(1);
        }

        void OnUi(Action action) => OnUi<object>(() => { action(); return null; });

        T OnUi<T>(Func<T> func)
        {
            if (Looper.MyLooper() == looper)
            {
                return func();
            }
            var result = default(T);
            using (var done = new ManualResetEventSlim())
            {
                ui.Post(() =>
                {
                    try
                    {
                        result = func();
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            return result;
        }

        static Type FindLauncher()
        {
            foreach (var path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(path).GetTypes();
                }
                catch (Exception ex) when (ex is BadImageFormatException || ex is ReflectionTypeLoadException || ex is FileLoadException)
                {
                    continue;
                }
                var launcher = types.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                if (launcher != null)
                {
                    return launcher;
                }
            }
            throw new InvalidOperationException("No activity with MainLauncher = true next to the device.");
        }

        // Alerts, action sheets and prompts arrive from pages through MessagingCenter, as on Android.
        void SubscribeDialogs()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, a) => dialogs.Add(new Dialog(
                "alert", a.Title, a.Message, new[] { a.Accept, a.Cancel },
                button => a.SetResult(button == a.Accept), () => a.SetResult(false))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, a) => dialogs.Add(new Dialog(
                "action sheet", a.Title, null, new[] { a.Destruction }.Concat(a.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { a.Cancel }),
                button => a.SetResult(button), () => a.SetResult(a.Cancel))));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, a) => dialogs.Add(new Dialog(
                "prompt", a.Title, a.Message + (!string.IsNullOrEmpty(a.InitialValue) ? "\n(text: " + a.InitialValue + ")" : ""), new[] { a.Accept, a.Cancel },
                null, () => a.SetResult(null), text => a.SetResult(text))));
        }
    }

    class Dialog
    {
        readonly Action<string> choose;
        readonly Action<string> enter;

        public Dialog(string kind, string title, string message, IEnumerable<string> buttons, Action<string> choose, Action dismiss, Action<string> enter = null)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Buttons = buttons.Where(b => !string.IsNullOrEmpty(b)).ToList();
            this.choose = choose;
            Dismiss = dismiss;
            this.enter = enter;
        }

        public string Kind { get; }
        public string Title { get; }
        public string Message { get; }
        public List<string> Buttons { get; }
        public Action Dismiss { get; }

        // A prompt takes the typed text (and its accept button); other dialogs take one of their buttons.
        public bool Answer(string text)
        {
            if (enter != null)
            {
                enter(text);
                return true;
            }
            var button = Buttons.FirstOrDefault(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase));
            if (button == null)
            {
                return false;
            }
            choose(button);
            return true;
        }
    }

    // The phone's camera app as the media plugin reaches it: a recording is a small placeholder file (an MP4 header
    // with no frames) in the app's Movies/<Directory> folder.
    class VideoCamera : Plugin.Media.Abstractions.IMedia
    {
        static readonly byte[] EmptyMp4 = { 0, 0, 0, 0x18, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'i', (byte)'s', (byte)'o', (byte)'m', 0, 0, 2, 0, (byte)'i', (byte)'s', (byte)'o', (byte)'m', (byte)'m', (byte)'p', (byte)'4', (byte)'1' };

        /// <summary>
        /// Unlike the media plugin on a device, which opens the camera and yields null when the
        /// user cancels, this returns a file at once and never null, so a cancelled recording
        /// cannot happen here.
        /// </summary>
        public System.Threading.Tasks.Task<Plugin.Media.Abstractions.MediaFile> TakeVideoAsync(Plugin.Media.Abstractions.StoreVideoOptions options)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Movies", options?.Directory ?? "");
            Directory.CreateDirectory(folder);
            var name = Path.GetFileNameWithoutExtension(options?.Name ?? "video") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".mp4";
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, EmptyMp4);
            return System.Threading.Tasks.Task.FromResult(new Plugin.Media.Abstractions.MediaFile(path));
        }
    }
}
