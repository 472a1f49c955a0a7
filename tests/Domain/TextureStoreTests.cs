/*
 * Checks TextureStore's size limit and its pruning. GigabytesToBytes turns a gigabyte figure into
 * bytes kept between half a gigabyte and 500 gigabytes, and uses 2 for NaN. Prune, given the
 * current time, deletes pooled textures starting from the oldest write time until their total fits
 * MaxBytes. It reports the counts and bytes it removed and kept.
 */
using System;
using System.IO;
using System.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Xunit;

namespace Brimeto.Tests.Domain
{
    public class TextureStoreTests
    {
        [Fact]
        public void The_limit_is_kept_between_half_a_gigabyte_and_500_and_defaults_for_no_number()
        {
            const long gigabyte = 1024L * 1024 * 1024;

            // 0.1 GB is below the floor, so it becomes half a gigabyte, and 1e6 GB is capped at
            // 500 GB.
            Assert.Equal(gigabyte / 2, TextureStore.GigabytesToBytes(0.1));
            Assert.Equal(500 * gigabyte, TextureStore.GigabytesToBytes(1e6));
            Assert.Equal(2 * gigabyte, TextureStore.GigabytesToBytes(double.NaN));
        }

        [Fact]
        public void A_pool_over_its_limit_loses_its_least_recently_used_textures_until_it_fits()
        {
            string root = Path.Combine(Path.GetTempPath(), "TextureStoreTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                var now = DateTime.UtcNow;
                // A pool entry is named by 64 copies of the key plus .png, holds 100 bytes and has
                // its write time set hours back; the readme below has neither shape.
                string Pooled(char key, int hoursAgo)
                {
                    string file = Path.Combine(root, new string(key, 64) + ".png");
                    File.WriteAllBytes(file, new byte[100]);
                    File.SetLastWriteTimeUtc(file, now.AddHours(-hoursAgo));
                    return file;
                }
                string oldest = Pooled('a', 30), older = Pooled('b', 20), newest = Pooled('c', 10);
                string unrelated = Path.Combine(root, "readme.txt");
                File.WriteAllBytes(unrelated, new byte[500]);
                // Three 100-byte entries total 300 against a limit of 150: removing the 30-hour
                // file leaves 200, still over, so the 20-hour file goes too, leaving 100.
                var store = new TextureStore(root) { MaxBytes = 150 };

                var result = store.Prune(now);

                // The 500-byte readme is neither removed nor counted in BytesKept, which is only
                // the newest entry's 100.
                Assert.Equal((2, 200L, 1, 100L), (result.EntriesRemoved, result.BytesFreed, result.EntriesKept, result.BytesKept));
                Assert.Equal(new[] { newest, unrelated }.OrderBy(f => f), Directory.GetFiles(root).OrderBy(f => f));
            }
            finally
            {
                Directory.Delete(root, recursive: true);
            }
        }
    }
}
