namespace AudioPrecision.Om.Wave
{
    using System;
    using System.IO;
    using System.Text;
    
    /// <summary>
    /// Summarized information from a .WAV file header, including sample rate,
    /// quantization, number of channels, analog calibration, and duration.
    /// </summary>
    internal class WavHdrInfo
    {
        /// <summary>Number of channels per frame</summary>
        public readonly int NumChs;      
        /// <summary>Sampling rate in Hz</summary>
        public readonly int SampleRate;      
        /// <summary>Integer sample size in bits</summary>
        public readonly short BitsPerSample;     
        /// <summary>Total data length in sample frames</summary>
        public readonly int DurationInSamples;
        /// <summary>Array of calibration factors expressed as analog full-scale values</summary>
        public readonly double[] AnalogScalingFactors;
        /// <summary>For APx5 files, True if the file is a digital signal</summary>
        public readonly bool IsDigital; 
        
        /// <summary>
        /// Construct a <code>WavHdrInfo</code>
        /// </summary>
        /// <param name="numChs">Number of channels per frame</param>
        /// <param name="sampleRate">Sampling rate in Hz</param>
        /// <param name="bitsPerSample">Integer sample size in bits</param>
        /// <param name="durationInSamples">Total data length in sample frames</param>
        /// <param name="scalingFactors">Array of calibration factors expressed as analog full-scale values</param>
        public WavHdrInfo(int numChs, int sampleRate, short bitsPerSample, int durationInSamples,
            double[] scalingFactors)
        {
            this.NumChs = numChs;
            this.DurationInSamples = durationInSamples;
            this.BitsPerSample = bitsPerSample;
            this.SampleRate = sampleRate;
            // A file without scaling factors is treated as digital and gets a factor of 1.0 for
            // every channel.
            this.IsDigital = scalingFactors == null;
            
            if (scalingFactors == null)
            {
                scalingFactors = new double[numChs];
                for (int i = 0; i < scalingFactors.Length; ++i)
                {
                    scalingFactors[i] = 1.0;
                }
            }
            this.AnalogScalingFactors = scalingFactors;
        }
    }
    
    /// <summary>
    /// Static subroutines to parse and generate .WAV files both for APx5 encoded sample streams and pure 61937 streams
    /// </summary>
    internal static class WavFile
    {
        internal const int minimumLengthInSamples = 256;
        
        // WAVE format tag values which we support
        internal const ushort FORMAT_CODE_PCM = 1;
        internal const ushort FORMAT_CODE_EXTENSIBLE = 65534;

        /// <summary>
        /// Parse a .WAV file.
        /// </summary>
        /// <param name="reader">progress-tracking reader for the input .WAV file</param>
        public static WavFileInfo LoadWAVFile(ProgressTrackingBinaryReader reader)
        {
            var hdrInfo = ReadWavHeader(reader);

            // Check for APx5-specific metadata, which also serves as
            // an indication that the file contains 61937 encoded data
            bool isApxDigitalEncoded;
            if ((hdrInfo.DurationInSamples > 0) && (hdrInfo.BitsPerSample == 16) && (hdrInfo.NumChs == 2))
            {
                // For 16-bit stereo data, the first sample frame holds the Pa and Pb preamble
                // words, Pa in the low half and Pb in the high half.
                isApxDigitalEncoded = reader.ReadInt32() == ((Globals.Pb << 16) | Globals.Pa);
            }
            else
            {
                isApxDigitalEncoded = false;
            }

            return new WavFileInfo(hdrInfo, isApxDigitalEncoded);
        }
        
        /// <summary>
        /// Read and parse the header of a .WAV file.  Bit depths of 8, 16, or 24 bits are supported.
        /// </summary>
        /// <param name="reader">progress-tracking reader for the input .WAV file</param>
        internal static WavHdrInfo ReadWavHeader(ProgressTrackingBinaryReader reader)
        {
            // Verify the stream type ("RIFF")
            
            string riffTag = ReadId(reader);
            if (riffTag != "RIFF")
            {
                throw new Exception("InvalidWaveformFile");
            }
            
            // The RIFF size is not used; chunks are found by scanning instead.
            reader.ReadInt32(); // numBytes
            string waveTag = ReadId(reader);
            if (waveTag != "WAVE")
            {
                throw new Exception("InvalidWaveformFile");
            }
            
            // read the Format chunk to determine the WAV format type
            
            FindChunk(reader, "fmt ");
            Int32 fmtChunkSize = reader.ReadInt32();
            // Read as unsigned so that the extensible code 65534 matches its constant.
            switch ((UInt16)reader.ReadInt16())
            {
            case FORMAT_CODE_PCM: // PCM format

                return ParsePcmWaveHeader(reader, fmtChunkSize);

            case FORMAT_CODE_EXTENSIBLE: // extensible format

                return ParseExtensibleWaveHeader(reader, fmtChunkSize);
            
            default:
                throw new Exception("InvalidWaveformFile");
            }
        }

        private static WavHdrInfo ParsePcmWaveHeader(ProgressTrackingBinaryReader reader, int chunkDataSize)
        {
            if (chunkDataSize < 16)
            {
                throw new Exception("InvalidWaveformFile");
            }

            var numChs = reader.ReadInt16();
            var sampleRate = reader.ReadInt32();
            if (sampleRate < 1)
            {
                throw new Exception("UnsupportedSampleRate " + sampleRate);
            }
            reader.ReadInt32(); // dataRate
            reader.ReadInt16(); // blockSize
            var bitsPerSample = reader.ReadInt16();
            switch (bitsPerSample)
            {
                case 8:
                case 16:
                case 24:
                    // Rounds the bit depth up to whole bytes. Only 8, 16 and 24 get here, so the
                    // width is always 1, 2 or 3 bytes.
                    Int32 valueSize = (bitsPerSample + 7) >> 3;
                    Int32 b = numChs * valueSize;                            
                    // Format bytes past the 16 read so far are skipped, leaving the reader after
                    // the fmt chunk.
                    reader.SkipBytes(chunkDataSize - 16);
                    
                    var scalingFactors = GetAnalogScalingFactors(reader);
                    // read the data chunk
                    FindChunk(reader, "data");
                    Int32 dataSize = reader.ReadInt32();
                    // The data size must be a whole number of frames; 600 bytes of 2-channel
                    // 24-bit audio gives 100 frames.
                    if ((dataSize < 0) || ((dataSize % b) != 0))
                    {
                        throw new Exception("Invalid waveform length.");
                    }
                    int numSamples = dataSize / b;

                    return new WavHdrInfo(numChs, sampleRate, (short)(valueSize << 3), numSamples, scalingFactors);

                default:
                    throw new Exception("Unsupported bitsPerSample value");
            }
        }

        private static double[] GetAnalogScalingFactors(ProgressTrackingBinaryReader reader)
        {
            double[] scalingFactors = null;
            var position = reader.Position;
            // The APx5 chunk has to come before the data chunk; if it is not found the position is
            // moved back so the search for "data" starts from the same place.
            if (FindChunk(reader, "APx5"))
            {
                // get scaling factors for all channels
                scalingFactors = new double[reader.ReadInt32() / 8];
                for (int i = 0; i < scalingFactors.Length; i++)
                {
                    scalingFactors[i] = reader.ReadDouble();
                }
            }
            else
            {
                reader.BackUpBytes(reader.Position - position);
            }

            return scalingFactors;
        }

        private static WavHdrInfo ParseExtensibleWaveHeader(ProgressTrackingBinaryReader reader, int chunkDataSize)
        {
            if (chunkDataSize < 40)
            {
                throw new Exception("InvalidWaveformFile");
            }

            // Format chunk contents
            var numChs = reader.ReadInt16();
            if (numChs > 16)
            {
                throw new Exception("WaveFileUnsupportedChannels");
            }
            var sampleRate = reader.ReadInt32();
            if (sampleRate < 1)
            {
                throw new Exception("UnsupportedSampleRate " + sampleRate);
            }
            reader.ReadInt32(); // dataRate
            reader.ReadInt16(); // blockSize
            var bitsPerSample = reader.ReadInt16();
            switch (bitsPerSample)
            {
                case 8:
                case 16:
                case 24:
                    Int32 valueSize = bitsPerSample >> 3;
                    Int32 b = numChs * valueSize;
                    // These 8 bytes plus the 16-byte GUID make up the 24 bytes of the 40-byte
                    // chunk that follow the base 16; larger extensible chunks are not skipped.
                    reader.SkipBytes(8); // cbSize, validBitsPerSample, channelMask
                    byte[] guid = reader.ReadBytes(16);
                    // Only the first GUID byte is checked; PCM subformat GUIDs begin with the PCM
                    // format code.
                    if (guid[0] != FORMAT_CODE_PCM)
                    {
                        throw new Exception("Unsupported SubFormat value(0x" + guid[0].ToString("X2") + ")");
                    }
                    
                    var scalingFactors = GetAnalogScalingFactors(reader);

                    // read the data chunk
                    FindChunk(reader, "data");
                    Int32 dataSize = reader.ReadInt32();
                    if ((dataSize < 0) || ((dataSize % b) != 0))
                    {
                        throw new Exception("Invalid waveform length.");
                    }
                    int numSamples = dataSize / b;

                    return new WavHdrInfo(numChs, sampleRate, bitsPerSample, numSamples, scalingFactors);

                default:
                    throw new Exception("Unsupported bitsPerSample value");
            }         
        }
        
        internal static bool FindChunk(ProgressTrackingBinaryReader reader, string chunkType)
        {
            // Returns false once the end of the stream is reached; a found chunk leaves the reader
            // at its size field.
            while (!reader.IsAtEnd)
            {
                string foundChunkType = ReadId(reader);
                if (foundChunkType == chunkType)
                {
                    return true;
                }
                // A size is read as unsigned, so large values do not turn negative; odd-sized
                // chunks are not padded to an even size.
                uint foundChunkSize = (uint)reader.ReadInt32();
                reader.SkipBytes(foundChunkSize);
            }
            return false;
        }
        
        private static string ReadId(ProgressTrackingBinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }
        
        /// <summary>
        /// Write a .WAV file header.
        /// </summary>
        /// <param name="bw">Output <code>BinaryWriter</code></param>
        /// <param name="bitDepth">Sample size in bits (8, 16, or 24)</param>
        /// <param name="numSamples">Length of .WAV file in sample frames</param>
        /// <param name="numChannels">Number of channels per frame</param>
        /// <param name="sampleRate">Sampling rate in Hz</param>
        /// <param name="analogScalingFactors">Array of calibration factors expressed as analog full-scale values</param>
        public static int WriteHeader(BinaryWriter bw, int bitDepth, int numSamples, int numChannels, int sampleRate, bool isExtensible, double[] analogScalingFactors)
        {
            const uint baseFormatChunkSize = 16;
            const uint dataChunkHeaderSize = 8;
            
            // Set up the format chunk, which differs for basic and
            // extensible format waveforms
            uint fmtChunkSize = dataChunkHeaderSize; // include header size
            UInt16 fmtCode;
            if (!isExtensible)
            {
                fmtCode = FORMAT_CODE_PCM;
                fmtChunkSize += baseFormatChunkSize;
            }
            else
            {
                fmtCode = FORMAT_CODE_EXTENSIBLE;
                fmtChunkSize += 40;
            }
            
            // Set up the64-bit floating point APx5 format chunk, if present
            bool hasApx5Chunk = analogScalingFactors != null;
            uint apx5ChunkSize = 0;
            if (hasApx5Chunk)
            {
                apx5ChunkSize = (uint)(dataChunkHeaderSize + (sizeof(double) * analogScalingFactors.Length));
            }
            
            int sampleSize = bitDepth >> 3;
            uint dataLen = (uint)(numSamples * numChannels * sampleSize);
            // RIFF pads odd-length data to an even size, so the pad byte is counted in the total
            // here.
            uint padByte = dataLen % 2;
            uint dataChunkSize = dataChunkHeaderSize + dataLen + padByte;
            // The 4 is the "WAVE" tag, which the RIFF size covers along with every chunk.
            uint totalFileSize = 4 + fmtChunkSize + apx5ChunkSize + dataChunkSize;
            
            // --- Write out the file ---        
            
            // "RIFF"
            bw.Write(Encoding.ASCII.GetBytes("RIFF"));             
            
            bw.Write(totalFileSize);
            
            // "WAVE"
            bw.Write(Encoding.ASCII.GetBytes("WAVE"));
            
            // "fmt "
            bw.Write(Encoding.ASCII.GetBytes("fmt "));
            bw.Write(fmtChunkSize-dataChunkHeaderSize);
            bw.Write(fmtCode);
            bw.Write((UInt16)numChannels);
            bw.Write((UInt32)sampleRate);
            bw.Write((UInt32)(sampleRate * numChannels * sampleSize));
            bw.Write((UInt16)(sampleSize * numChannels));
            bw.Write((UInt16)bitDepth);
            if (fmtCode == FORMAT_CODE_EXTENSIBLE)
            {
                //  extension size
                bw.Write((UInt16)22);
                
                // bits per sample
                bw.Write((UInt16)bitDepth);
                
                // channel mask
                bw.Write((UInt32)0);
                
                // rest of GUID
                byte[] GUID = new byte[] {
                    0x01,0x00,0x00,0x00,0x00,0x00,0x10,0x00,0x80,0x00,0x00,0xAA,0x00,0x38,0x9B,0x71
                };
                bw.Write(GUID);
            }
            
            // "APx5", if present
            if (hasApx5Chunk)
            {
                bw.Write(Encoding.ASCII.GetBytes("APx5"));
                bw.Write(sizeof(double) * analogScalingFactors.Length);
                foreach (double scalingFactor in analogScalingFactors)
                {
                    bw.Write(scalingFactor);
                }
            }

            // data chunk
            bw.Write(Encoding.ASCII.GetBytes("data"));
            bw.Write(dataLen);
            // The return value is the stream position after the header minus 4.
            return (int)(bw.BaseStream.Position - 4);
        }

        /// <summary>
        /// Append a TRIG metadata chunk holding the trigger position to the end of a .WAV file, and rewrite
        /// the file header to reflect the new size.  Sample data must be written first, followed by a call to this method.
        /// </summary>
        /// <param name="bw">Output <code>BinaryWriter</code></param>
        /// <param name="triggerPosition">Trigger position in milliseconds</param>
        public static void AppendTriggerMetadataChunk(BinaryWriter bw, double triggerPosition)
        {
            char[] apxTrigChunkName = new char[] { 'T', 'R', 'I', 'G' };

            // Set the write position to the end of the
            // existing file and append a TRIG chunk,
            // then jump back to the file header and update
            // the file size information

            bw.BaseStream.Position = bw.BaseStream.Length;
            bw.Write(apxTrigChunkName);
            // The TRIG payload is a single 8-byte double.
            bw.Write((uint)8);
            bw.Write(triggerPosition);

            bw.BaseStream.Position = 4;
            // The RIFF size excludes the 8-byte "RIFF" tag and size field, and is rewritten at
            // offset 4 after the file has grown.
            bw.Write((uint)bw.BaseStream.Length - 8u);
            
            bw.Flush();
        }
    }

    /// <summary>
    /// Representation of a .WAV file as used for 61937 encoding
    /// </summary>
    public class WavFileInfo
    {
        /// <summary>
        /// True if the .WAV file was encoded according to the 61937 IEC recommended practice.
        /// </summary>
        private readonly bool is61937Encoded;

        private readonly int bitsPerSample;
        private readonly int numChs;
        private readonly int sampleRate;

        internal WavFileInfo(WavHdrInfo hdrInfo, bool is61937Encoded)
        {
            this.is61937Encoded = is61937Encoded;
            this.bitsPerSample = hdrInfo.BitsPerSample;
            this.numChs = hdrInfo.NumChs;
            this.sampleRate = hdrInfo.SampleRate;
        }

        /// <summary>
        /// Returns total number of channels in the WAV file, which for 61937 encoding is always 2
        /// </summary>
        public int GetNumCarrierChannels()
        {
            return this.numChs;
        }

        /// <summary>
        /// True if the .WAV file was encoded according to the 61937 IEC recommended practice.
        /// </summary>
        public bool IsEncoded
        {
            get
            {
                return this.is61937Encoded;
            }
        }

        /// <summary>
        /// Returns 1, since 61937 encoded data does not contribute
        /// any information toward SNR measurements based on sample counting.
        /// </summary>
        public int GetNumSamplesPerBurst()
        {
            return 1;
        }

        /// <summary>
        /// Returns sample width for carrier channels in bits.
        /// </summary>
        public int CarrierBitsPerSample
        {
            get
            {
                return this.bitsPerSample;
            }
        }

        internal static int ComputeSample(byte[] rawWfm, long index, uint chunkSize, int bitsPerSample)
        {
            if (bitsPerSample == 8)
            {
                return (rawWfm[index] - 128);
            }
            
            int value = 0;

            for (int i = 0; i < chunkSize; i++)
            {
                // Bytes are little-endian, lowest first. Widths of 16 and 24 bits are
                // sign-extended below, so 0xFFFF gives -1.
                value |= rawWfm[i + index] << (8 * i);
            }

            // sign extend PCM integer samples
            if (bitsPerSample == 16)
            {
                value = (Int16)value;
            }
            else if (bitsPerSample == 24)
            {
                // Shifting left then arithmetic right by 8 copies bit 23 into the top byte.
                value = (value << 8) >> 8;
            }

            return value;
        }

        /// <summary>
        /// Returns the sample rate of the .WAV file in Hz.
        /// </summary>
        public double GetCarrierSampleRate()
        {
            return this.sampleRate;
        }
    }

    internal static class Globals
    {
        public const int Pa = 63602; // 0x0000F872
        public const int Pb = 19999; // 0x00004E1F
    }
}
