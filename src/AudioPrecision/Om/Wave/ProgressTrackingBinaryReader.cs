namespace AudioPrecision.Om.Wave
{
    using System;
    using System.IO;

    /// <summary>
    /// Thin wrapper around BinaryReader that checks the stream length up front 
    /// and computes the file completion percentage during each read.
    /// Raises an exception if an attempt is made to read past the end, rather
    /// than returning an empty array.
    /// The default BinaryReader just wastes time doing premature reading or
    /// seeking if the stream length is messed up.
    /// </summary>
    internal class ProgressTrackingBinaryReader
    {
        private readonly BinaryReader reader;
        private readonly long streamLength;
        private double? lastReportedProgressPercentage;
        
        /// <summary>
        /// Construct a ProgressTrackingBinaryReader from an underlying BinaryReader.
        /// </summary>
        /// <param name="reader">reader to use as the underlying source for ProgressTrackingBinaryReader</param>
        public ProgressTrackingBinaryReader(BinaryReader reader)
        {
            this.reader = reader;
            // The length is captured once, so bytes added to the stream after construction are
            // never readable through this wrapper.
            this.streamLength = reader.BaseStream.Length;
            this.UpdateProgress();
        }
        
        /// <summary>
        /// Read bytes from the underlying stream.
        /// </summary>
        /// <param name="count">number of bytes to read</param>
        /// <returns>array of bytes</returns>
        public byte[] ReadBytes(int count)
        {
            this.CheckSafeToRead(count);
            byte[] result = this.reader.ReadBytes(count);
            this.UpdateProgress();
            
            return result;
        }
        
        private void CheckSafeToRead(long count)
        {
            if (count < 0)
            {
                throw new Exception("Negative read count");
            }
            
            // Reads are refused rather than shortened when they would go past the captured length.
            long bytesAvailable = this.streamLength - this.reader.BaseStream.Position;
            if (count > bytesAvailable)
            {
                throw new Exception("Premature end of file");
            }
        }

        private void UpdateProgress()
        {
            double currentProgressPercentage = ((double)this.reader.BaseStream.Position / this.streamLength) * 100.0;
            bool shouldReport;
            if (!this.lastReportedProgressPercentage.HasValue)
            {
                // Report 0% at the very beginning
                shouldReport = true;
            }
            else
            {
                // Report each time total progress increases by one percentage point
                shouldReport = Math.Abs(currentProgressPercentage - this.lastReportedProgressPercentage.Value) > 1.0;
            }

            if (shouldReport)
            {
                this.lastReportedProgressPercentage = currentProgressPercentage;
            }
        }
        
        /// <summary>
        /// Return true if the underlying stream position is at the end of the stream.
        /// </summary>
        public bool IsAtEnd
        {
            get
            {
                return (this.reader.BaseStream.Position >= this.streamLength);
            }
        }
        
        /// <summary>
        /// Read and return a 32-bit integer from the underlying stream.
        /// </summary>
        /// <returns>32-bit integer value</returns>
        public Int32 ReadInt32()
        {
            this.CheckSafeToRead(4);
            Int32 value = this.reader.ReadInt32();
            this.UpdateProgress();
            return value;
        }
        
        /// <summary>
        /// Read and return a 64-bit floating point value from the underlying stream.
        /// </summary>
        /// <returns>64-bit floating point value</returns>
        public double ReadDouble()
        {
            this.CheckSafeToRead(8);
            double value = this.reader.ReadDouble();
            this.UpdateProgress();
            return value;
        }
        
        /// <summary>
        /// Read and return a single character from the underlying stream.
        /// </summary>
        /// <returns>character</returns>
        public char ReadChar()
        {
            // Two bytes are checked for one character; with the default UTF-8 decoding an ASCII
            // character takes one byte, so the check is stricter than the read itself.
            this.CheckSafeToRead(2);
            char value = this.reader.ReadChar();
            this.UpdateProgress();
            return value;
        }
        
        /// <summary>
        /// Read and return an array of characters from the underlying stream.
        /// </summary>
        /// <param name="length">number of characters to read</param>
        /// <returns>array of characters</returns>
        public char[] ReadChars(int length)
        {
            // Checks 2 bytes per character, as in ReadChar.
            this.CheckSafeToRead(length * 2);
            char[] chars = this.reader.ReadChars(length);
            this.UpdateProgress();
            return chars;
        }
        
        /// <summary>
        /// Skip over and discard some bytes in the underlying stream.
        /// </summary>
        /// <param name="count">number of bytes to skip</param>
        public void SkipBytes(long count)
        {
            this.CheckSafeToRead(count);
            // Skipping only moves the position; no bytes are read.
            this.reader.BaseStream.Position += count;
            this.UpdateProgress();
        }
        
        /// <summary>
        /// Read and return a 16-bit integer from the underlying stream.
        /// </summary>
        /// <returns>16-bit integer value</returns>
        public Int16 ReadInt16()
        {
            this.CheckSafeToRead(2);
            Int16 value = this.reader.ReadInt16();
            this.UpdateProgress();
            return value;
        }
        
        /// <summary>
        /// Gets the current read position.
        /// </summary>
        public long Position
        {
            get 
            {
                return this.reader.BaseStream.Position;
            }
        }
        
        /// <summary>
        /// Gets the total stream length.
        /// </summary>
        public long StreamLength
        {
            get
            {
                return this.streamLength;
            }
        }
        
        /// <summary>
        /// Read and return an unsigned byte.
        /// </summary>
        /// <returns>unsigned byte value</returns>
        public byte ReadByte()
        {
            this.CheckSafeToRead(1);
            byte value = this.reader.ReadByte();
            this.UpdateProgress();
            return value;
        }
        
        /// <summary>
        /// Move the read position backward by a given count of bytes.
        /// </summary>
        /// <param name="count">number of bytes to back up</param>
        public void BackUpBytes(long count)
        {
            if (count < 0)
            {
                throw new Exception("Negative back-up count");
            }
            // The position can be moved back at most to the start of the stream.
            if (count > this.reader.BaseStream.Position)
            {
                throw new Exception("Attempt to back up beyond beginning of file");
            }
            this.reader.BaseStream.Position -= count;
            this.UpdateProgress();
        }
        
        /// <summary>
        /// Read a given count of bytes at an arbitrary location in the underlying stream,
        /// restoring the read position to its previous value when done.
        /// </summary>
        /// <param name="position">0-based byte position within the file to start reading from</param>
        /// <param name="count">number of bytes to read</param>
        /// <returns>byte array read from given position</returns>
        public byte[] RandomAccessRead(long position, int count)
        {
            if (position < 0)
            {
                throw new Exception("Negative read position");
            }
            if (count < 0)
            {
                throw new Exception("Negative read count");
            }
            // Both the start and the end of the range must lie within the captured length.
            if (position > this.streamLength)
            {
                throw new Exception("Attempt to read beyond end of file");
            }
            if (count > (this.streamLength - position))
            {
                throw new Exception("Attempt to read beyond end of file");
            }
            
            long oldPosition = this.reader.BaseStream.Position;
            try
            {
                this.reader.BaseStream.Position = position;
                return this.reader.ReadBytes(count);
            }
            finally
            {
                // The position is restored even when the read throws.
                this.reader.BaseStream.Position = oldPosition;
            }
        }

        /// <summary>
        /// Read and return a big endian 32-bit integer from the underlying stream.
        /// </summary>
        /// <returns>32-bit integer value</returns>
        public Int32 ReadBigEndianInt32()
        {
            uint value = (uint)this.ReadInt32();
            
            // Reverses the byte order of a little-endian read, so 0x11223344 becomes 0x44332211.
            return (int)(((value << 24) | ((value & 0x0000FF00u) << 8) | ((value & 0x00FF0000u) >> 8) | (value >> 24)));
        }
    }
}
