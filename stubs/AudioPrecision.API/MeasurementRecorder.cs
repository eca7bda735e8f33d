// Stand-in for the analyzer application's Measurement Recorder: it saves the application's inputs
// as 24-bit .wav files, a tenth of a second of audio at a time, while they can be read.
namespace AudioPrecision.API
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;

    public class MeasurementRecorder : IBatchMeasurement, ISaveAcquisitionToFileSettings
    {
        private const double FullScale24Bit = 8388608;
        private readonly AnalyzerApplication application;
        private readonly object running = new object();
        private volatile bool cancelled;

        internal MeasurementRecorder(AnalyzerApplication application)
        {
            this.application = application;
        }

        public bool SaveAcquisitionToFile { get; set; }

        public string SavedAcquisitionFolderName { get; set; } = string.Empty;

        public string SavedAcquisitionFileName { get; set; } = string.Empty;

        public RecordedAudioType SavedAcquisitionAudioType { get; set; } = RecordedAudioType.MuxedMultiChannel;

        public void Start()
        {
            lock (this.running)
            {
                this.cancelled = false;
                var inputs = this.application.Inputs;
                var folder = this.application.ExpandVariableString(this.SavedAcquisitionFolderName);
                var path = Path.Combine(folder, this.application.ExpandVariableString(this.SavedAcquisitionFileName));

                // Each file gets the input channels it holds: all of them muxed, or one each.
                string[] names;
                int[][] channelsOfFile;
                if (this.SavedAcquisitionAudioType == RecordedAudioType.MonoPerChannel)
                {
                    var nameWithoutExtension = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
                    names = inputs.Select((_, ch) => nameWithoutExtension + "_" + (ch + 1) + ".wav").ToArray();
                    channelsOfFile = inputs.Select((_, ch) => new[] { ch }).ToArray();
                }
                else
                {
                    names = new[] { path + (Path.HasExtension(path) ? string.Empty : ".wav") };
                    channelsOfFile = new[] { Enumerable.Range(0, inputs.Length).ToArray() };
                }

                var frames = inputs.Length == 0 ? 0 : inputs[0].Length;
                var files = names.Select(name => new FileStream(name, FileMode.Create, FileAccess.Write, FileShare.Read)).ToArray();
                try
                {
                    for (int f = 0; f < files.Length; f++)
                    {
                        Write(files[f], Header(channelsOfFile[f].Length, frames));
                    }

                    var blockFrames = Math.Max(1, this.application.SampleRate / 10);
                    for (int start = 0; start < frames && !this.cancelled; start += blockFrames)
                    {
                        var count = Math.Min(blockFrames, frames - start);
                        var blocks = channelsOfFile.Select(channels => this.Samples(channels, start, count)).ToArray();
                        for (int f = 0; f < files.Length; f++)
                        {
                            Write(files[f], blocks[f]);
                        }

                        Thread.Sleep(100);
                    }
                }
                finally
                {
                    foreach (var file in files)
                    {
                        file.Dispose();
                    }
                }
            }
        }

        /// <summary>Stops the recording and waits until its files are closed.</summary>
        internal void Cancel()
        {
            this.cancelled = true;
            lock (this.running)
            {
            }
        }

        private static void Write(FileStream file, byte[] bytes)
        {
            file.Write(bytes, 0, bytes.Length);
            file.Flush();
        }

        /// <summary>RIFF/WAVE header: 16-byte PCM format, 24 bits, an APx5 chunk with each channel's full scale, then data.</summary>
        private byte[] Header(int numChs, int frames)
        {
            var dataLength = frames * numChs * 3;
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(4 + (8 + 16) + (8 + (8 * numChs)) + 8 + dataLength);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)numChs);
            writer.Write(this.application.SampleRate);
            writer.Write(this.application.SampleRate * numChs * 3);
            writer.Write((short)(numChs * 3));
            writer.Write((short)24);
            writer.Write(Encoding.ASCII.GetBytes("APx5"));
            writer.Write(8 * numChs);
            for (int ch = 0; ch < numChs; ch++)
            {
                writer.Write(this.application.FullScale);
            }

            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataLength);
            return stream.ToArray();
        }

        /// <summary>Interleaved 24-bit little-endian samples of the given channels, as fractions of full scale.</summary>
        private byte[] Samples(int[] channels, int start, int count)
        {
            var bytes = new byte[count * channels.Length * 3];
            var i = 0;
            for (int frame = start; frame < start + count; frame++)
            {
                foreach (var ch in channels)
                {
                    var scaled = Math.Round(this.application.Inputs[ch][frame] / this.application.FullScale * FullScale24Bit);
                    var value = (int)Math.Clamp(scaled, -FullScale24Bit, FullScale24Bit - 1);
                    bytes[i++] = (byte)value;
                    bytes[i++] = (byte)(value >> 8);
                    bytes[i++] = (byte)(value >> 16);
                }
            }

            return bytes;
        }
    }
}
