/*
 * Tests that run WaveReader against an AnalyzerApplication whose recorder writes 24-bit .wav files
 * in blocks of a tenth of a second, sleeping 100 ms after each block, so reads happen while the
 * files still grow. Each test gets its own temporary folder, removed in Dispose. The tests check
 * reading during a recording, refusing a recorder that saves nothing or into a missing folder,
 * cancelling on a channel-count mismatch, and giving mono-per-channel files only the frames that
 * every file holds.
 */
namespace WaveReader.Tests
{
    using AudioPrecision.API;

    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;

    public class RecorderTests : IDisposable
    {
        /// <summary>
        /// A full scale of 2.0 keeps the 1.5 amplitude inside the range, so nothing is clamped. One
        /// 24-bit step is 2/8388608, which is the tolerance used in the comparison of the first
        /// test.
        /// </summary>
        private const double FullScale = 2.0;
        private readonly string folder = Directory.CreateTempSubdirectory("WaveReaderTests").FullName;

        public void Dispose() => Directory.Delete(this.folder, true);

        /// <summary>
        /// Both channels are sin(i/10), scaled by 1.5 and by -0.7, and each call rebuilds identical
        /// values. The tests use that to compute the expected samples.
        /// </summary>
        private static double[][] Inputs(int frames) =>
            new[] { 1.5, -0.7 }.Select(amplitude => Enumerable.Range(0, frames).Select(i => amplitude * Math.Sin(i / 10.0)).ToArray()).ToArray();

        /// <summary>An analyzer at 8 kHz with two inputs, its recorder set to save "rec" into the test's folder.</summary>
        private AnalyzerApplication Analyzer(int frames, RecordedAudioType type = RecordedAudioType.MuxedMultiChannel, bool save = true)
        {
            // At 8000 Hz the recorder writes 800 frames per block, so 2400 frames take three
            // blocks and about 0.3 s.
            var app = new AnalyzerApplication(8000, Inputs(frames), FullScale);
            var settings = (ISaveAcquisitionToFileSettings)app.MeasurementRecorder;
            settings.SaveAcquisitionToFile = save;
            settings.SavedAcquisitionFolderName = this.folder;
            settings.SavedAcquisitionFileName = "rec";
            settings.SavedAcquisitionAudioType = type;
            return app;
        }

        [Theory]
        [InlineData(RecordedAudioType.MuxedMultiChannel, 2)]
        [InlineData(RecordedAudioType.MonoPerChannel, 2)]
        [InlineData(RecordedAudioType.MuxedMultiChannel, 1)]
        [InlineData(RecordedAudioType.MonoPerChannel, 1)]
        public void StartMeasurementRecorder_ReadsTheRecordingWhileItIsWritten(RecordedAudioType type, int numChs)
        {
            var reader = new WaveReader(this.Analyzer(2400, type));
            reader.StartMeasurementRecorder("Signal Path1", "Measurement Recorder", numChs);

            // The jagged array only supplies numChs elements, each of which is replaced by an
            // empty array.
            var read = new double[numChs][].Select(_ => new double[0]).ToArray();
            // The cap of 100 calls ends the loop even if the recording stalls. read[0] counts
            // frames because every channel grows by the same amount.
            for (var calls = 0; read[0].Length < 2400 && calls < 100; calls++)
            {
                // Asking for at most the frames still missing keeps the total at 2400. Blocks of
                // 500 frames do not line up with the recorder's 800-frame blocks.
                var block = reader.ReadSamples(Math.Min(500, 2400 - read[0].Length), 2000);
                if (!block.HasSamples)
                {
                    Thread.Sleep(50);
                }

                // Row ch of the block is appended to channel ch.
                read = read.Select((samples, ch) => samples.Concat(Enumerable.Range(0, block.Samples.GetLength(1)).Select(i => block.Samples[ch, i])).ToArray()).ToArray();
            }

            // With MonoPerChannel there are two inputs, so rec_2.wav is expected even when only
            // one channel is read.
            Assert.True(File.Exists(Path.Combine(this.folder, type == RecordedAudioType.MonoPerChannel ? "rec_2.wav" : "rec.wav")));
            // Only the first numChs inputs are expected, and each sample may differ by up to one
            // 24-bit step.
            Assert.Equal(Inputs(2400).Take(numChs).SelectMany(x => x), read.SelectMany(x => x), (input, sample) => Math.Abs(input - sample) <= FullScale / 8388608);
        }

        [Fact]
        public void StartMeasurementRecorder_RefusesARecorderThatSavesNothingOrNowhere()
        {
            var notSaving = new WaveReader(this.Analyzer(800, save: false));
            var error = Assert.Throws<APException>(() => notSaving.StartMeasurementRecorder("Signal Path1", "Measurement Recorder", 2));
            Assert.EndsWith("make sure \"Save Acquisition\" is enabled.", error.Message);

            var app = this.Analyzer(800);
            ((ISaveAcquisitionToFileSettings)app.MeasurementRecorder).SavedAcquisitionFolderName = Path.Combine(this.folder, "missing");
            error = Assert.Throws<APException>(() => new WaveReader(app).StartMeasurementRecorder("Signal Path1", "Measurement Recorder", 2));
            Assert.Equal("Could not find directory for saved file.", error.Message);
        }

        [Fact]
        public void ReadSamples_RefusesMoreChannelsThanTheInputsAndCancelsTheRecording()
        {
            // 16000 frames are 20 blocks of 800, about two seconds, so the recording is still
            // running when the read fails.
            var reader = new WaveReader(this.Analyzer(16000));
            // Three channels are asked for while the analyzer has only two inputs. The start still
            // succeeds and only the read throws.
            reader.StartMeasurementRecorder("Signal Path1", "Measurement Recorder", 3);

            Assert.Equal("Number of channels does not match.", Assert.Throws<APException>(() => reader.ReadSamples(100, 1000)).Message);

            // The file opens for this reader alone only once the recorder has closed it.
            var path = Path.Combine(this.folder, "rec.wav");
            new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
            // The full data alone would be 16000 × 2 × 3 = 96000 bytes, so a shorter file shows
            // that the recording stopped early.
            Assert.True(new FileInfo(path).Length < 16000 * 2 * 3);
        }

        [Fact]
        public void ReadSamples_GivesEveryChannelOnlyTheFramesThatAllItsFilesHold()
        {
            // 800 frames are exactly one block, so both files are complete after that block.
            var app = this.Analyzer(800, RecordedAudioType.MonoPerChannel);
            var reader = new WaveReader(app);
            reader.StartMeasurementRecorder("Signal Path1", "Measurement Recorder", 2);
            Assert.Equal(800, reader.ReadSamples(800, 2000).Samples.GetLength(1));
            // CancelOperation returns only once the recorder has released its lock, so the files
            // are closed before bytes are appended.
            app.CancelOperation();

            // A quarter of full scale in 24 bits, 0x200000, on the second channel first.
            var appended = Enumerable.Repeat(new byte[] { 0, 0, 0x20 }, 100).SelectMany(x => x).ToArray();
            // These 100 frames go only into the second file. The next read is empty because the
            // first file does not hold them yet.
            File.AppendAllBytes(Path.Combine(this.folder, "rec_2.wav"), appended);
            Assert.False(reader.ReadSamples(100, 1000).HasSamples);
            // 300 zero bytes are 100 zero frames for the first file, which completes the 100
            // frames that both files now hold.
            File.AppendAllBytes(Path.Combine(this.folder, "rec_1.wav"), new byte[300]);
            var block = reader.ReadSamples(100, 1000).Samples;

            // Cast flattens the block row by row: 100 zeros for channel 0, then 100 values of
            // 0x200000/8388608 × 2.0 = 0.5 for channel 1.
            Assert.Equal(Enumerable.Repeat(0.0, 100).Concat(Enumerable.Repeat(FullScale / 4, 100)), block.Cast<double>());
        }
    }
}
