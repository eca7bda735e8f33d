/*
 * Tests that write .wav files with the library's header writer and hand-chosen raw samples, then
 * check WaveReader.GetFileInfo and reading through CreateReader. Each test gets its own temporary
 * folder, removed in Dispose. The tests cover PCM and extensible headers with and without
 * per-channel factors, refusing non-RIFF/WAVE files, scaling by the factors, reading on from where
 * the last read stopped, and a trailing partial frame.
 */
namespace WaveReader.Tests
{
    using AudioPrecision.Om.Wave;

    using System;
    using System.IO;
    using System.Linq;
    using Xunit;

    public class SavedFileTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("WaveReaderTests").FullName;

        public void Dispose() => Directory.Delete(this.folder, true);

        /// <summary>Writes a .wav file with the library's own header writer and the given raw interleaved samples.</summary>
        internal static string WriteWav(string path, int bits, int numChs, int frames, bool extensible, double[] factors, int[] raw)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                WavFile.WriteHeader(writer, bits, frames, numChs, 48000, extensible, factors);
                foreach (var value in raw)
                {
                    // BitConverter gives the int's four bytes in machine order. Writing the first
                    // bits/8 of them keeps the low bytes, so on little-endian machines negative
                    // values stay two's complement in 16 or 24 bits.
                    writer.Write(BitConverter.GetBytes(value), 0, bits / 8);
                }
            }

            return path;
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void GetFileInfo_ReadsPcmAndExtensibleHeaders(bool extensible, bool withApx5)
        {
            // Without factors the file has no APx5 chunk, and the test expects it to count as
            // digital. Two channels of three frames need 6 raw samples.
            var path = WriteWav(Path.Combine(this.folder, "a.wav"), 24, 2, 3, extensible, withApx5 ? new[] { 1.5, 2.5 } : null, new int[6]);

            var info = WaveReader.GetFileInfo(path);

            Assert.Equal((2, 48000, (short)24, 3, !withApx5), (info.NumChs, info.SampleRate, info.BitsPerSample, info.DurationInSamples, info.IsDigital));
        }

        [Theory]
        [InlineData("RIFX\0\0\0\0WAVEfmt ")]
        [InlineData("RIFF\0\0\0\0AVI fmt ")]
        public void GetFileInfo_RefusesAFileThatIsNotRiffWave(string start)
        {
            var path = Path.Combine(this.folder, "a.wav");
            File.WriteAllText(path, start + new string('\0', 64));

            Assert.Equal("InvalidWaveformFile", Assert.Throws<Exception>(() => WaveReader.GetFileInfo(path)).Message);
        }

        [Theory]
        [InlineData(8, 0xC0, 0x40)]
        [InlineData(16, 0x4000, -0x4000)]
        [InlineData(24, 0x400000, -0x400000)]
        public void ReadSamples_ScalesSamplesByTheFileFactors(int bits, int half, int minusHalf)
        {
            // Only the first frame is read. For 8 bits, 0xC0 offset by 128 is 64/128 = 0.5, times
            // factor 2.0 gives 1.0; 0x40 is -0.5, times 0.5 gives -0.25. The 16- and 24-bit halves
            // work out the same way.
            var path = WriteWav(Path.Combine(this.folder, "a.wav"), bits, 2, 2, false, new[] { 2.0, 0.5 }, new[] { half, minusHalf, minusHalf, half });

            var samples = WaveReader.GetFileInfo(path).CreateReader().ReadSamples(1, 1000).Samples;

            Assert.Equal(new[,] { { 1.0 }, { -0.25 } }, samples);
        }

        [Fact]
        public void ReadSamples_GoesOnWhereItStoppedAndEndsEmpty()
        {
            // With no factors the scale is 1.0, so sample i reads back as i/8388608.
            var path = WriteWav(Path.Combine(this.folder, "a.wav"), 24, 1, 300, false, null, Enumerable.Range(0, 300).ToArray());
            var reader = WaveReader.GetFileInfo(path).CreateReader();

            // The first read takes 200 frames and the second the remaining 100. A third read finds
            // nothing.
            var first = reader.ReadSamples(200, 1000);
            var second = reader.ReadSamples(200, 1000);

            Assert.Equal(48000, first.SampleRate);
            Assert.Equal(Enumerable.Range(0, 300).Select(i => i / 8388608.0), first.Samples.Cast<double>().Concat(second.Samples.Cast<double>()));
            Assert.False(reader.ReadSamples(200, 1000).HasSamples);
        }

        [Theory]
        [InlineData(1, 2)]
        [InlineData(2, 3)]
        public void ReadSamples_ReadsAPartialFrameAgainOnceItIsComplete(int numChs, int cut)
        {
            // The header declares 200 frames, but only 100 samples are written.
            var path = WriteWav(Path.Combine(this.folder, "a.wav"), 24, numChs, 200, false, Enumerable.Repeat(1.0, numChs).ToArray(), Enumerable.Range(0, 100).ToArray());
            var bytes = File.ReadAllBytes(path);
            // Cutting 2 bytes leaves 99 whole frames of one channel. Cutting 3 bytes leaves 49
            // whole frames of two channels, and the 3 bytes left of the last frame are not
            // returned.
            File.WriteAllBytes(path, bytes[..^cut]);
            var reader = WaveReader.GetFileInfo(path).CreateReader();

            var first = reader.ReadSamples(100, 1000);
            using (var file = new FileStream(path, FileMode.Append))
            {
                // Restoring the cut bytes completes the partial frame, and the 600 zero bytes
                // follow it.
                file.Write(bytes[^cut..]);
                file.Write(new byte[600]);
            }
            var second = reader.ReadSamples(100, 1000);

            Assert.Equal(100 - numChs, first.Samples.Length);
            // The second read starts at the formerly partial frame. Its channel 0 holds raw sample
            // 99 for one channel, or 98 for two channels.
            Assert.Equal((100 - numChs) / 8388608.0, second.Samples[0, 0]);
        }
    }
}
