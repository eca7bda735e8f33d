namespace WaveReader
{
    using AudioPrecision.Om.Wave;
    using AudioPrecision.API;

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Reads data from a saved .wav file and extracts the analog samples from the waveform.
    /// Use Batch Measurement to acquire and then initialize one of these to read the file that was created, then call ReadSamples.
    /// 
    /// This object can either be initialized using the APx Application object (which takes care of getting the path to the file)
    /// or by passing in a path. You can use the GetFileInfo static method on this class to create a temporary instance to 
    /// retrieve information about a file if the file path is known.
    /// </summary>
    public class WaveReader
    {
        private readonly IApplication APx;
        private readonly List<string> fileNames = new List<string>();
        private string filePath;
        private long[] filePos;
        private WavHdrInfo[] wavInfo;
        private int bytesPerSample;
        private int numChs;
        private bool muxed = true;

        public WaveReader(IApplication apx)
        {
            APx = apx;
        }

        /// <summary>
        /// Gets the file info from the file without constructing an instance of the WaveReader. 
        /// This allows you to check properties such as number of channels in the file before you dispatch the
        /// processing to another instance of this class. You can then call reader.CreateReader to create a new reader
        /// that you can pass off to another thread if you need to process the samples.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static WaveFileInfo GetFileInfo(string fileName)
        {
            BinaryReader reader;
            using (InitializeStream(fileName, out reader))
            {
                var progress = new ProgressTrackingBinaryReader(reader);
                var info = WavFile.ReadWavHeader(progress);
                return new WaveFileInfo(fileName, info);
            }
        }

        internal WaveReader(string fileName, WavHdrInfo info)
        {
            this.fileNames.Add(fileName);
            this.numChs = info.NumChs;
            this.filePos = new long[1];
            this.wavInfo = new[] { info };
            this.bytesPerSample = info.BitsPerSample >> 3;
        }

        /// <param name="openDelay">
        /// delay for some amount of ms to give time for the file to be opened so we can read it while it is being generated.
        /// The default is typically correct, but if it is insufficient you might want to increase it.
        /// </param>
        public void StartMeasurementRecorder(string signalPath, string measurement, int numChsToRead, int openDelay = 250)
        {
            // Show the measurement
            this.APx.ShowMeasurement(signalPath, measurement);

            // Samples can only be read when the recorder saves its acquisition to a file.
            var measurementRecorderSettings = this.APx.MeasurementRecorder as ISaveAcquisitionToFileSettings;
            if (!measurementRecorderSettings.SaveAcquisitionToFile)
            {
                throw new APException(Resources.MeasurementRecorderConfigError, APError.ERR_MethodFailed);
            }

            // get the folder and file name
            var folder = this.APx.Variables.ExpandVariableString(measurementRecorderSettings.SavedAcquisitionFolderName);
            var file = this.APx.Variables.ExpandVariableString(measurementRecorderSettings.SavedAcquisitionFileName);
            this.filePath = Path.Combine(folder, file); // combine the 2 strings with the correct characters

            if (!Directory.Exists(folder))
            {
                throw new APException(Resources.FilePathDoesNotExist, APError.ERR_FileNotFound);
            }

            this.numChs = numChsToRead;

            var fileType = measurementRecorderSettings.SavedAcquisitionAudioType;

            this.fileNames.Clear();
            this.muxed = fileType == RecordedAudioType.MuxedMono || fileType == RecordedAudioType.MuxedMultiChannel;
            if (this.muxed)
            {
                // mux type is 1 file with extension .wav
                var extension = Path.GetExtension(this.filePath);
                // A muxed recording is one file; ".wav" is added only when the configured name has
                // no extension.
                this.fileNames.Add(this.filePath + (string.IsNullOrEmpty(extension) ? ".wav" : string.Empty));
            }
            else
            {
                // use channel name + file type .wav
                var fileNameWOExt = Path.GetFileNameWithoutExtension(this.filePath);
                var fileNameDir = Path.GetDirectoryName(this.filePath);
                for (int i = 0; i < this.numChs; i++)
                {
                    // Per-channel files are numbered from 1, as name_1.wav, name_2.wav and so on.
                    var name = Path.Combine(fileNameDir, fileNameWOExt) + "_" + (i + 1) + ".wav";
                    this.fileNames.Add(name);
                }
            }

            this.filePos = new long[this.numChs];
            this.wavInfo = new WavHdrInfo[this.numChs];

            var bw = new BackgroundWorker();
            bw.DoWork += this.bw_DoWork;
            bw.RunWorkerAsync();
            // The recorder runs on a background worker; the pause gives it time to create the file
            // before reading starts.
            Thread.Sleep(openDelay); // give a little time for the file to be opened so we can read it while it is being generated
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            var batchMeasurement = this.APx.MeasurementRecorder as IBatchMeasurement;
            batchMeasurement.Start();
        }

        private static FileStream InitializeStream(string fileName, out BinaryReader reader)
        {
            // FileShare.ReadWrite lets the file be read while the recorder is still writing it.
            var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            reader = new BinaryReader(fs);
            return fs;
        }

        public SampleData ReadSamples(int numSamples, int timeoutInMs)
        {
            FileStream fs = null;
            try
            {
                // Each call reads at most 65536 frames per channel.
                numSamples = Math.Min(numSamples, 65536);
                int chIdx = 0;

                var savedChCount = this.APx == null ? this.numChs : this.APx.SignalPathSetup.InputChannelCount;
                // A single file carries every channel interleaved; a file per channel carries one
                // channel each.
                int fileChCount = this.muxed ? savedChCount : 1;

                if (this.numChs > savedChCount)
                {
                    throw new APException(Resources.NumChannelsError, APError.ERR_ArgumentOutOfRange);
                }

                var samplesAll = new double[numChs][];
                
                double[,] newSampleData;
                foreach (var fileName in fileNames)
                {
                    BinaryReader reader;
                    // A position of zero marks a file whose header has not been read yet, so the
                    // file has to exist and have some size before the header is parsed.
                    if (this.filePos[chIdx] == 0)
                    {
                        // make sure the file is no longer being written to
                        var bComplete = false;
                        for (int i = 0; i < 20 && !bComplete; i++)
                        {
                            var fileInfo = new FileInfo(fileName);
                            // The file must exist and be longer than numSamples * 3 bytes; the
                            // check is retried 20 times at 100 ms, about 2 seconds in all.
                            bComplete |= fileInfo.Exists && fileInfo.Length > numSamples * 3;

                            if (!bComplete)
                            {
                                Thread.Sleep(100);
                            }
                        }

                        if (!bComplete)
                        {
                            throw new APException(Resources.FileDoesNotExist, APError.ERR_ArgumentOutOfRange);
                        }
                    }

                    fs = InitializeStream(fileName, out reader);

                    if (this.filePos[chIdx] == 0)
                    {
                        var progress = new ProgressTrackingBinaryReader(reader);
                        this.wavInfo[chIdx] = WavFile.ReadWavHeader(progress);
                        // Later reads resume from the first byte after the header, that is, the
                        // start of the data chunk.
                        this.filePos[chIdx] = fs.Position;
                        this.bytesPerSample = this.wavInfo[chIdx].BitsPerSample >> 3;

                        if (this.wavInfo[chIdx].NumChs != fileChCount)
                        {
                            throw new APException(Resources.NumChannelsError, APError.ERR_OutOfMemory);
                        }
                    }

                    // Bytes for numSamples frames; 1000 frames of 24-bit stereo is 1000 * 3 * 2 =
                    // 6000 bytes.
                    var count = numSamples * this.bytesPerSample * fileChCount;

                    // wait for the length, but only so long 
                    var dtStart = DateTime.Now;
                    // Loop only while some data is past the saved position but less than a full
                    // chunk; an empty remainder or a full chunk skips the wait.
                    while (fs.Length - this.filePos[chIdx] > 0 && (fs.Length - this.filePos[chIdx]) < count)
                    {
                        // try opening the stream, if it errors, the application must still be writing it so dispose it and try again a bit later.
                        // this is desired at the beginning of the new file
                        try
                        {
                            // The shared handles must be closed first, or the exclusive open below
                            // would fail against this process's own open stream.
                            reader.Dispose();
                            fs.Dispose();
                            fs = null;
                            reader = null;

                            // An exclusive open fails with IOException while the recorder still
                            // holds the file, so success here means writing has finished and
                            // whatever remains can be read.
                            new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None).Close();
                            break; // there is enough to read now
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(100);
                            if ((DateTime.Now - dtStart).TotalMilliseconds >= timeoutInMs)
                            {
                                throw new APException("Timeout exceeded", APError.ERR_MethodFailed);
                            }
                        }

                        // Reached after a failed exclusive open; the stream is reopened so the
                        // loop condition sees the current file length.
                        if (fs == null)
                        {
                            fs = InitializeStream(fileName, out reader);
                        }
                    }

                    if (fs == null)
                    {
                        fs = InitializeStream(fileName, out reader);
                    }

                    // go to the position we need to continue reading
                    fs.Position = this.filePos[chIdx];

                    // read the next chunk of data
                    var bytes = reader.ReadBytes(count);

                    // A partial trailing frame is dropped and the position is not moved past it,
                    // so the next call re-reads those bytes once the frame is complete. For 3-byte
                    // samples of 2 channels and 10 bytes read, 4 bytes are dropped and 6 are used.
                    if (bytes.Length % (this.bytesPerSample * fileChCount) != 0)
                    {
                        Array.Resize(ref bytes, bytes.Length - bytes.Length % (this.bytesPerSample * fileChCount));
                    }

                    // The position advances only by whole frames consumed, keeping every later
                    // read aligned to a frame boundary.
                    this.filePos[chIdx] += bytes.Length;

                    var frameIdx = 0;
                    for (var i = 0; i < bytes.Length;)
                    {
                        for (var j = 0; j < fileChCount; j++)
                        {
                            // A muxed file may hold more channels than are read; the rest are skipped.
                            if (chIdx + j >= this.numChs)
                            {
                                i += this.bytesPerSample;
                                continue;
                            }

                            if (samplesAll[chIdx + j] == null)
                            {
                                // Sized from this chunk's byte count; for 2 channels of 3 bytes
                                // and 600 bytes read, that gives 100 frames per channel.
                                samplesAll[chIdx + j] = new double[bytes.Length / (this.bytesPerSample * fileChCount)];
                            }

                            // Frames are interleaved, so j walks the channels of one frame and i
                            // advances by one sample each time. A per-channel file has fileChCount
                            // 1 and fills only samplesAll[chIdx].
                            samplesAll[chIdx + j][frameIdx] = ConvertPcmBytesToDouble(bytes, this.bytesPerSample, i) * wavInfo[chIdx].AnalogScalingFactors[j];
                            i += this.bytesPerSample;
                        }
                        frameIdx++;
                    }

                    chIdx++;

                    reader.Dispose();
                    fs.Dispose();
                }

                try
                {
                    // The output width is the fewest frames read on any channel; with nothing read it
                    // is zero and the copy is skipped. Each file's position is moved back over the
                    // frames it read past that, so the next call reads them again.
                    var len = samplesAll[0] != null ? samplesAll[0].Length : 0;
                    for (chIdx = 0; chIdx < samplesAll.Length; chIdx++)
                    {
                        len = Math.Min(len, samplesAll[chIdx] != null ? samplesAll[chIdx].Length : 0);
                    }

                    for (var f = 0; f < this.fileNames.Count; f++)
                    {
                        this.filePos[f] -= ((samplesAll[f * fileChCount] != null ? samplesAll[f * fileChCount].Length : 0) - len) * this.bytesPerSample * fileChCount;
                    }

                    newSampleData = new double[numChs, len];
                    
                    if (newSampleData.GetLength(1) > 0)
                    {
                        for (chIdx = 0; chIdx < samplesAll.Length; chIdx++)
                        {
                            for (int i = 0; i < len; i++)
                            {
                                newSampleData[chIdx, i] = samplesAll[chIdx][i];
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    throw new APException(Resources.InsuficientResources, APError.ERR_NoMemory);
                }

                return new SampleData(newSampleData, this.wavInfo[0].SampleRate);
            }
            catch (Exception)
            {
                if (fs != null)
                {
                    fs.Dispose();
                }

                if (this.APx != null)
                {
                    this.APx.CancelOperation();
                }

                // Any failure cancels the running operation on the application before it is
                // rethrown.
                throw;
            }
        }

        private const double _fullScalePcmScalingFactor = 0x80000000L;
        private static double ConvertPcmBytesToDouble(byte[] pcmAudioBytes, int numBytesPerSample, int startByteIndex)
        {
            // The sample is moved into the top bits of an int, so the sign bit of any width lands
            // in bit 31 and dividing by 2^31 scales to [-1, 1). A 16-bit value of 0x4000 becomes
            // 0x40000000, which is 0.5.
            int shift = (4 - numBytesPerSample) * 8;
            // 8-bit PCM is unsigned with its zero at 128; wider widths are signed little-endian.
            int midPoint = numBytesPerSample == 1 ? 128 : 0;
            int value = 0;
            for (int i = 0; i < numBytesPerSample; i++)
            {
                int bitsOffset = i * 8;
                value += pcmAudioBytes[startByteIndex + i] << bitsOffset;
            }

            value -= midPoint;
            value <<= shift;

            return value / _fullScalePcmScalingFactor;
        }
    }

    /// <summary>
    /// Contains the sample data for the wave file.
    /// This object is returned from the WaveReader ReadSmaples method. You cannot initialize
    /// in instance of this object on your own;
    /// </summary>
    public class SampleData
    {
        private SampleData() { }

        internal SampleData(double[,] samples, int sampleRate)
        {
            Samples = samples;
            SampleRate = sampleRate;
        }

        public readonly double[,] Samples;

        public readonly int SampleRate;

        public bool HasSamples
        {
            get
            {
                // True only when there is at least one channel holding at least one frame.
                return this.Samples != null && this.Samples.GetLength(0) > 0 && this.Samples.GetLength(1) > 0;
            }
        }
    }

    /// <summary>
    /// A representation of the wave file that is saved when a measurement is taken. Initialized through the GetFileInfo static method
    /// on the WaveReader class.
    /// </summary>
    public class WaveFileInfo
    {
        private readonly string _fileName;
        private readonly WavHdrInfo _wavHdrInfo;

        public int NumChs
        {
            get
            {
                return _wavHdrInfo.NumChs;
            }
        }

        public int SampleRate
        {
            get
            {
                return _wavHdrInfo.SampleRate;
            }
        }

        public short BitsPerSample
        {
            get
            {
                return _wavHdrInfo.BitsPerSample;
            }
        }

        public int DurationInSamples
        {
            get
            {
                return _wavHdrInfo.DurationInSamples;
            }
        }

        internal WaveFileInfo(string fileName, WavHdrInfo info)
        {
            _fileName = fileName;
            _wavHdrInfo = info;
        }

        public bool IsDigital
        {
            get
            {
                return _wavHdrInfo.IsDigital;
            }
        }

        public WaveReader CreateReader()
        {
            return new WaveReader(_fileName, _wavHdrInfo);
        }
    }
}
