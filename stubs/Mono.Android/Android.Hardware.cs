// Stand-in for Mono.Android: Android.Hardware.Camera and Android.Graphics.Bitmap. The device's camera sees nothing:
// a picture is a blank (grey) baseline JPEG of the sensor's size, delivered on the main looper as on a phone.
// Bitmaps keep only their size (there is no image codec here); compressing one writes a blank JPEG of that size.
using System;
using System.Collections.Generic;
using System.IO;
using Android.OS;

namespace Android.Hardware
{
    public class Camera
    {
        const int SensorWidth = 1280;
        const int SensorHeight = 960;
        bool shutterSound = true;

        Camera()
        {
        }

        public interface IShutterCallback
        {
            void OnShutter();
        }

        public interface IPictureCallback
        {
            void OnPictureTaken(byte[] data, Camera camera);
        }

        public static Camera Open() => new Camera();

        public bool EnableShutterSound(bool enabled)
        {
            shutterSound = enabled;
            return true;
        }

        public void StartPreview()
        {
        }

        public void StopPreview()
        {
        }

        public void Release()
        {
        }

        public void TakePicture(IShutterCallback shutter, IPictureCallback raw, IPictureCallback jpeg)
        {
            new Handler(Looper.MainLooper).Post(() =>
            {
                if (shutterSound)
                {
                    Console.WriteLine("(shutter sound)");
                }
                shutter?.OnShutter();
                raw?.OnPictureTaken(null, this);
                jpeg?.OnPictureTaken(BlankJpeg(SensorWidth, SensorHeight), this);
            });
        }

        // A baseline JPEG, one grey component, every 8x8 block "no change, end of block" (two 1-bit codes).
        internal static byte[] BlankJpeg(int width, int height)
        {
            var jpeg = new List<byte> { 0xFF, 0xD8, 0xFF, 0xDB, 0x00, 0x43, 0x00 };
            for (var i = 0; i < 64; i++)
            {
                jpeg.Add(1);
            }
            jpeg.AddRange(new byte[] { 0xFF, 0xC0, 0x00, 0x0B, 0x08, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 0x01, 0x01, 0x11, 0x00 });
            foreach (var tableClass in new byte[] { 0x00, 0x10 })
            {
                jpeg.AddRange(new byte[] { 0xFF, 0xC4, 0x00, 0x14, tableClass, 0x01 });
                jpeg.AddRange(new byte[16]);
            }
            jpeg.AddRange(new byte[] { 0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00 });
            var bits = 2 * ((width + 7) / 8) * ((height + 7) / 8);
            jpeg.AddRange(new byte[bits / 8]);
            if (bits % 8 != 0)
            {
                jpeg.Add((byte)(0xFF >> (bits % 8)));
            }
            jpeg.AddRange(new byte[] { 0xFF, 0xD9 });
            return jpeg.ToArray();
        }
    }
}

namespace Android.Graphics
{
    public class Bitmap
    {
        internal Bitmap(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        public sealed class CompressFormat
        {
            public static readonly CompressFormat Jpeg = new CompressFormat();
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => new Bitmap(dstWidth, dstHeight);

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var data = Hardware.Camera.BlankJpeg(Width, Height);
            stream.Write(data, 0, data.Length);
            return true;
        }

        public void Recycle()
        {
        }
    }

    public static class BitmapFactory
    {
        // Reads the size from the JPEG's frame header (SOF0); null when the data is no JPEG.
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            for (var i = offset; i + 8 < offset + length; i++)
            {
                if (data[i] == 0xFF && data[i + 1] == 0xC0)
                {
                    return new Bitmap((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                }
            }
            return null;
        }
    }
}
