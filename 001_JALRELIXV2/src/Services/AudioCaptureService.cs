/*
 * Captures the audio the system is playing through WASAPI loopback. For each captured block it
 * raises an event carrying a frequency spectrum and an overall level in decibels. StartCapture
 * must run before any event fires, and Dispose stops and releases the capture.
 */
using NAudio.Wave;
using System;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

public class AudioCaptureService : IDisposable
{
    private readonly int _fftSize = 4096;
    private WasapiLoopbackCapture? _capture;
    
    public event EventHandler<AudioDataEventArgs>? AudioDataAvailable;

    public void StartCapture()
    {
        _capture = new WasapiLoopbackCapture();
        _capture.DataAvailable += OnDataAvailable;
        _capture.StartRecording();
    }

    /// <summary>
    /// Each 4 bytes of the block are read as one 32-bit float, and any leftover bytes after the
    /// last full group are ignored.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // 转换为浮点数组
        float[] buffer = new float[e.BytesRecorded / 4];
        for (int i = 0; i < buffer.Length; i++)
        {
            buffer[i] = BitConverter.ToSingle(e.Buffer, i * 4);
        }

        // 执行FFT
        var complexBuffer = new Complex32[_fftSize];
        // The first 4096 samples feed the FFT, zero-padded when fewer arrive. For example, 3000
        // samples leave entries 3000 to 4095 at zero, and samples past 4096 are left out of the
        // spectrum but still count toward the level.
        for (int i = 0; i < _fftSize; i++)
        {
            complexBuffer[i] = new Complex32(i < buffer.Length ? buffer[i] : 0, 0);
        }
        
        Fourier.Forward(complexBuffer, FourierOptions.NoScaling);
        
        // 计算频率幅值
        var spectrum = new float[_fftSize / 2];
        // Only the first 2048 bins are kept, because a real-valued input gives a mirrored upper
        // half; NoScaling leaves the magnitudes unnormalized.
        for (int i = 0; i < spectrum.Length; i++)
        {
            spectrum[i] = complexBuffer[i].Magnitude;
        }

        // 计算分贝值
        var db = 20 * Math.Log10(CalculateRMS(buffer));
        
        // DecibelLevel is 20·log10 of the RMS over the whole block, so an RMS of 1.0 gives 0 dB
        // and 0.1 gives -20 dB; the event is raised inside the capture callback.
        AudioDataAvailable?.Invoke(this, new AudioDataEventArgs(spectrum, db));
    }

    private static double CalculateRMS(float[] buffer)
    {
        double sum = buffer.Sum(s => s * s);
        return Math.Sqrt(sum / buffer.Length);
    }

    public class AudioDataEventArgs : EventArgs
    {
        public float[] FrequencySpectrum { get; }
        public double DecibelLevel { get; }

        public AudioDataEventArgs(float[] spectrum, double db)
        {
            FrequencySpectrum = spectrum;
            DecibelLevel = db;
        }
    }

    /// <summary>
    /// The null-conditional calls make Dispose do nothing when StartCapture was never called.
    /// </summary>
    public void Dispose()
    {
        _capture?.StopRecording();
        _capture?.Dispose();
    }
}
