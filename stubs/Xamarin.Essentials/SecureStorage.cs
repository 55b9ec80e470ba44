// Stand-in for Xamarin.Essentials.SecureStorage: on a phone the values are encrypted with a key of the Android
// KeyStore; this device has no KeyStore, so it keeps them in a file of the app's personal folder, apart from the
// Forms property store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        static string StorePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SecureStorage");

        public static Task<string> GetAsync(string key)
        {
            Read().TryGetValue(key, out var value);
            return Task.FromResult(value);
        }

        public static Task SetAsync(string key, string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            var values = Read();
            values[key] = value;
            Write(values);
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            var values = Read();
            var removed = values.Remove(key);
            Write(values);
            return removed;
        }

        // One line a value: the key and the value, each in Base64.
        static Dictionary<string, string> Read()
        {
            return File.Exists(StorePath)
                ? File.ReadAllLines(StorePath).Select(line => line.Split(' ')).ToDictionary(p => Decode(p[0]), p => Decode(p[1]))
                : new Dictionary<string, string>();
        }

        static void Write(Dictionary<string, string> values)
        {
            File.WriteAllLines(StorePath, values.Select(p => Encode(p.Key) + " " + Encode(p.Value)));
        }

        static string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        static string Decode(string text) => Encoding.UTF8.GetString(Convert.FromBase64String(text));
    }
}
