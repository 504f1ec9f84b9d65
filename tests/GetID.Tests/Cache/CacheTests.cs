/*
 * Checks the file-backed caches from LormeDor.Common.Cache and the scanner image conversion. Each
 * test writes under its own temporary folder, which Dispose deletes after the test. The cache
 * tests write through one instance and read through a fresh one on the same path, so only what
 * reached the file counts. The bitmap test checks the BMP header fields and pixel rows byte by
 * byte, then loads the result with Bitmap.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using LormeDor.Common.Cache;
using LormeDor.iiko.Back.Plugins.Biometric.BioWpf;
using Xunit;

namespace GetID.Tests.Cache
{
    public class CacheTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "getid-cache-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        [Fact]
        public void AttendanceCacheSurvivesRestart()
        {
            var path = Path.Combine(_folder, "attendancecache.json");
            var kept = Guid.NewGuid();
            var deleted = Guid.NewGuid();

            // The cache is keyed by Guid; the second AddOrUpdate on the same key replaces the
            // value, and Delete removes the other key before Dispose.
            var cache = new SerializableCache<Tuple<string, bool>>(path);
            cache.AddOrUpdate(kept, Tuple.Create("opened", false));
            cache.AddOrUpdate(deleted, Tuple.Create("other", false));
            cache.AddOrUpdate(kept, Tuple.Create("closed", true));
            cache.Delete(deleted);
            cache.Dispose();

            // A new instance on the same path acts as a restart and must hold one item, the
            // replaced value.
            var restarted = new SerializableCache<Tuple<string, bool>>(path);
            Assert.Single(restarted.Items);
            Assert.False(restarted.Contains(deleted));
            Assert.True(restarted.TryGetById(kept, out var attendance));
            Assert.Equal(Tuple.Create("closed", true), attendance);
        }

        [Fact]
        public void PoolSurvivesRestartAndAllowsRemovingWhileIterating()
        {
            // the settings cache names a folder that may not exist yet
            var path = Path.Combine(_folder, "iiko", "tosendcache.json");
            var pool = new SerializablePool<Tuple<string, bool>>(path);
            // Setting List replaces the content, and the two Add calls append, giving a, b, c.
            pool.List = new[] { Tuple.Create("a", true) }.ToList();
            pool.Add(Tuple.Create("b", false));
            pool.Add(Tuple.Create("c", true));

            // IikoApiClient.CheckCache removes sent items while iterating List
            foreach (var item in pool.List)
            {
                // The loop removes a and c while iterating List; the test passes only if this does
                // not throw and the removals reach the file.
                if (item.Item2)
                    pool.Remove(item);
            }

            var restarted = new SerializablePool<Tuple<string, bool>>(path);
            // Only b, whose flag is false, is left after the restart.
            Assert.Equal(new[] { "b" }, restarted.List.Select(i => i.Item1));

            // Clear must also reach the file, since a third instance reads an empty list.
            restarted.Clear();
            Assert.Empty(new SerializablePool<Tuple<string, bool>>(path).List);
        }

        [Fact]
        public void ScannerImageBecomesBottomUpPaddedBitmap()
        {
            // 3 x 2 image: rows padded to 4 bytes, stored bottom-up after a 256-gray palette
            var buffer = new byte[] { 10, 20, 30, 40, 50, 60 };
            var ms = new MemoryStream();
            BitmapFormat.GetBitmap(buffer, 3, 2, ref ms);

            var bytes = ms.ToArray();
            // GetBitmap leaves the stream at position 0, so Bitmap can read it straight away.
            Assert.Equal(0, ms.Position);
            // Size worked out: 14-byte file header, 40-byte info header, 256 palette entries of 4
            // bytes (1024), and 2 rows of 3 pixels padded to 4 bytes (8), for 1086 in all.
            Assert.Equal(14 + 40 + 1024 + 8, bytes.Length);
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bytes, 0, 2));
            Assert.Equal(bytes.Length, BitConverter.ToInt32(bytes, 2));
            // Pixel data starts after the headers and palette, at 14 + 40 + 1024 = 1078.
            Assert.Equal(1078, BitConverter.ToInt32(bytes, 10));
            Assert.Equal(3, BitConverter.ToInt32(bytes, 18));
            Assert.Equal(2, BitConverter.ToInt32(bytes, 22));
            Assert.Equal(8, BitConverter.ToInt16(bytes, 28));
            // The bottom row (40, 50, 60) is stored first, and each row gets one zero byte to
            // reach 4.
            Assert.Equal(new byte[] { 40, 50, 60, 0, 10, 20, 30, 0 }, bytes.Skip(1078).ToArray());

            using (var bmp = new Bitmap(ms))
            {
                Assert.Equal(new Size(3, 2), bmp.Size);
                // GetPixel counts y from the top, so (2, 0) is the last byte of the first input
                // row, 30, and (0, 1) is 40.
                Assert.Equal(30, bmp.GetPixel(2, 0).R);
                Assert.Equal(40, bmp.GetPixel(0, 1).G);
            }
        }
    }
}
