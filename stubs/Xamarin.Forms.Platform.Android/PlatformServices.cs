// Stand-in for Xamarin.Forms.Platform.Android: the Android platform services, device info, ticker,
// system resources and property store, on the stand-in device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    class AndroidPlatformServices : IPlatformServices
    {
        static readonly Handler main = new Handler(Looper.MainLooper);

        public bool IsInvokeRequired => Looper.MyLooper() != Looper.MainLooper;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// This is fixed at Light, whereas Xamarin.Forms on Android reads the theme from the
        /// device's UI mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => main.Post(action);

        public Ticker CreateTicker() => new AndroidTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 16;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        /// <summary>
        /// This always gives Color.Default, whereas Xamarin.Forms on Android looks the name up
        /// among the system colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(uri, cancellationToken);
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync() : null;
            }
        }

        /// <summary>
        /// This throws, whereas Xamarin.Forms on Android returns isolated storage, which backs its
        /// image cache.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No image cache on the text device.");

        /// <summary>
        /// This only prints the address, whereas Xamarin.Forms on Android starts a view intent to
        /// open it.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.Error.WriteLine("(device) open " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => main.Post(() =>
            {
                if (callback())
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    timer.Dispose();
                }
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => (Forms.Context as global::Android.App.Activity)?.Finish();

        /// <summary>
        /// This always gives a zero size, whereas Xamarin.Forms measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
    }

    // The device runs with system animations off (as Android's "remove animations" setting): Forms animations end at once.
    class AndroidTicker : Ticker
    {
        static readonly Handler main = new Handler(Looper.MainLooper);
        Timer timer;

        public override bool SystemEnabled => false;

        protected override void EnableTimer()
        {
            timer = new Timer(_ => main.Post(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    class AndroidDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// These sizes are fixed, whereas Xamarin.Forms reads them from the display metrics.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 2340);

        public override Size ScaledScreenSize => new Size(360, 780);

        public override double ScalingFactor => 3;
    }

    class ResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// This always gives an empty dictionary, whereas Xamarin.Forms fills it with the
        /// platform's text styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    // Application.Properties kept in a file of the app's personal folder, so they survive a restart.
    class Deserializer : IDeserializer
    {
        static string StorePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PropertyStore.forms");

        static DataContractSerializer Serializer => new DataContractSerializer(typeof(Dictionary<string, object>));

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = null;
            if (File.Exists(StorePath))
            {
                try
                {
                    using (var stream = File.OpenRead(StorePath))
                    {
                        properties = (IDictionary<string, object>)Serializer.ReadObject(stream);
                    }
                }
                catch (SerializationException e)
                {
                    Console.Error.WriteLine("Could not read the property store: " + e.Message);
                }
            }
            return Task.FromResult(properties ?? new Dictionary<string, object>());
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            var temp = StorePath + ".tmp";
            using (var stream = File.Create(temp))
            {
                Serializer.WriteObject(stream, new Dictionary<string, object>(properties));
            }
            if (File.Exists(StorePath))
            {
                File.Delete(StorePath);
            }
            File.Move(temp, StorePath);
            return Task.CompletedTask;
        }
    }
}
