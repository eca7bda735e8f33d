// Stand-in for the analyzer application's .NET API: the host program and its measuring hardware
// are not to be had here. It holds only the types and members that WaveReader calls.
namespace AudioPrecision.API
{
    using System;

    public interface IApplication
    {
        /// <summary>Gets the Measurement Recorder; it is an IBatchMeasurement and an ISaveAcquisitionToFileSettings.</summary>
        object MeasurementRecorder { get; }

        IVariables Variables { get; }

        ISignalPathSetup SignalPathSetup { get; }

        void ShowMeasurement(string signalPath, string measurement);

        void CancelOperation();
    }

    public interface IVariables
    {
        string ExpandVariableString(string value);
    }

    public interface ISignalPathSetup
    {
        int InputChannelCount { get; }
    }

    public interface IBatchMeasurement
    {
        /// <summary>Runs the measurement; returns when it has finished or was cancelled.</summary>
        void Start();
    }

    public interface ISaveAcquisitionToFileSettings
    {
        bool SaveAcquisitionToFile { get; set; }

        string SavedAcquisitionFolderName { get; set; }

        string SavedAcquisitionFileName { get; set; }

        RecordedAudioType SavedAcquisitionAudioType { get; set; }
    }

    public enum RecordedAudioType
    {
        MuxedMono,
        MuxedMultiChannel,
        /// <summary>One mono file per channel, named with _1, _2, ... before ".wav".</summary>
        MonoPerChannel,
    }

    public enum APError
    {
        ERR_MethodFailed,
        ERR_FileNotFound,
        ERR_ArgumentOutOfRange,
        ERR_OutOfMemory,
        ERR_NoMemory,
    }

    public class APException : Exception
    {
        public APException(string message, APError error)
            : base(message)
        {
        }
    }
}
