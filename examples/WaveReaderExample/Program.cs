namespace WaveReaderExample
{
    using AudioPrecision.API;

    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Prints a saved .wav file's header and reads its samples block by block. Given a folder and
    /// "muxed" or "per-channel", it then plays those samples into the analyzer's inputs, records
    /// them with the Measurement Recorder and reads the recording while it is written.
    /// </summary>
    public static class Program
    {
        private const int BlockFrames = 1000;
        private const int TimeoutInMs = 5000;

        public static int Main(string[] args)
        {
            try
            {
                if (args.Length != 1 && !(args.Length == 3 && (args[2] == "muxed" || args[2] == "per-channel")))
                {
                    throw new ArgumentException("Usage: WaveReaderExample FILE.wav [FOLDER muxed|per-channel]");
                }

                var info = WaveReader.WaveReader.GetFileInfo(args[0]);
                Console.WriteLine("{0} channels, {1} Hz, {2} bits, {3} frames, {4}", info.NumChs, info.SampleRate, info.BitsPerSample, info.DurationInSamples, info.IsDigital ? "digital" : "analog");

                // The first read waits for the file to hold more than three bytes a frame asked for.
                var blockFrames = (int)Math.Min(BlockFrames, (new FileInfo(args[0]).Length - 1) / 3);
                var samples = ReadAll(info.CreateReader(), info.NumChs, info.DurationInSamples, blockFrames, false);
                if (args.Length == 1)
                {
                    return 0;
                }

                var peak = samples.SelectMany(channel => channel).Select(Math.Abs).DefaultIfEmpty().Max();
                var app = new AnalyzerApplication(info.SampleRate, samples, peak > 0 ? peak : 1.0);
                var settings = (ISaveAcquisitionToFileSettings)app.MeasurementRecorder;
                settings.SaveAcquisitionToFile = true;
                settings.SavedAcquisitionFolderName = args[1];
                settings.SavedAcquisitionFileName = "Recording";
                settings.SavedAcquisitionAudioType = args[2] == "muxed" ? RecordedAudioType.MuxedMultiChannel : RecordedAudioType.MonoPerChannel;

                Console.WriteLine("Recording into {0}, {1}", args[1], args[2]);
                var reader = new WaveReader.WaveReader(app);
                reader.StartMeasurementRecorder("Signal Path1", "Measurement Recorder", info.NumChs);
                ReadAll(reader, info.NumChs, samples[0].Length, BlockFrames, true);
                return 0;
            }
            catch (Exception exc)
            {
                Console.Error.WriteLine(exc.Message);
                return 1;
            }
        }

        /// <summary>
        /// Reads until all frames are in, printing each block's frame count and channel peaks.
        /// An empty block ends a saved file; during a recording it means the file has not grown yet.
        /// </summary>
        private static double[][] ReadAll(WaveReader.WaveReader reader, int numChs, int frames, int blockFrames, bool recording)
        {
            var samples = Enumerable.Range(0, numChs).Select(_ => new double[frames]).ToArray();
            var total = 0;
            while (total < frames)
            {
                var block = reader.ReadSamples(Math.Min(blockFrames, frames - total), TimeoutInMs);
                if (!block.HasSamples)
                {
                    if (!recording)
                    {
                        break;
                    }

                    Thread.Sleep(50);
                    continue;
                }

                var length = block.Samples.GetLength(1);
                var peaks = new double[numChs];
                for (int ch = 0; ch < numChs; ch++)
                {
                    for (int i = 0; i < length; i++)
                    {
                        samples[ch][total + i] = block.Samples[ch, i];
                        peaks[ch] = Math.Max(peaks[ch], Math.Abs(block.Samples[ch, i]));
                    }
                }

                Console.WriteLine("{0} frames, peaks {1}", length, string.Join(" ", peaks.Select(p => p.ToString("0.000000"))));
                total += length;
            }

            Console.WriteLine("Total: {0} frames", total);
            return samples;
        }
    }
}
