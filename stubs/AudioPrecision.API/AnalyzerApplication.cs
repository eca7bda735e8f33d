// Stand-in for the analyzer application: a program creates it with the signals on its inputs,
// and its Measurement Recorder saves them to .wav files as they are "measured".
namespace AudioPrecision.API
{
    using System;

    public class AnalyzerApplication : IApplication, IVariables, ISignalPathSetup
    {
        private readonly MeasurementRecorder recorder;

        /// <param name="sampleRate">Sample rate of the inputs in Hz</param>
        /// <param name="inputs">One array of analog values per input channel, all of one length</param>
        /// <param name="fullScale">Analog full-scale value of the input range</param>
        public AnalyzerApplication(int sampleRate, double[][] inputs, double fullScale)
        {
            this.SampleRate = sampleRate;
            this.Inputs = inputs;
            this.FullScale = fullScale;
            this.recorder = new MeasurementRecorder(this);
        }

        internal int SampleRate { get; }

        internal double[][] Inputs { get; }

        internal double FullScale { get; }

        public object MeasurementRecorder => this.recorder;

        public IVariables Variables => this;

        public ISignalPathSetup SignalPathSetup => this;

        public int InputChannelCount => this.Inputs.Length;

        /// <summary>The stand-in has the Measurement Recorder alone, so there is nothing to show.</summary>
        public void ShowMeasurement(string signalPath, string measurement)
        {
        }

        public string ExpandVariableString(string value) => Environment.ExpandEnvironmentVariables(value);

        public void CancelOperation() => this.recorder.Cancel();
    }
}
