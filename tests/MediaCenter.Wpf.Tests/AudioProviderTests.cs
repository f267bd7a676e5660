/*
 * Feeds generated sine tones through the equalizer and spectrum sample providers and measures what
 * comes out. The equalizer tests compare RMS with and without filtering. The bands are supplied
 * through a delegate that returns an array, so changes to that array reach a provider that is
 * already being read. The spectrum test reads enough audio for the callback to report a level
 * array.
 */
using System;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace MediaCenter.Wpf.Tests;

public class AudioProviderTests
{
    private const int SampleRate = 44100;

    /// <summary>
    /// Two channels, so each frame takes two samples.
    /// </summary>
    private static SignalGenerator Tone(double frequency, double gain) =>
        new SignalGenerator(SampleRate, 2) { Frequency = frequency, Gain = gain, Type = SignalGeneratorType.Sin };

    private static float[] ReadSamples(ISampleProvider provider, int count)
    {
        var buffer = new float[count];
        Assert.Equal(count, provider.Read(buffer, 0, count));
        return buffer;
    }

    /// <summary>RMS of the second half, after the filters have settled.</summary>
    private static double Rms(float[] samples) =>
        Math.Sqrt(samples.Skip(samples.Length / 2).Average(s => (double)s * s));

    [Fact]
    public void Equalizer_FlatBandsLeaveTheSignalAsItIs()
    {
        // 8820 samples are 4410 stereo frames, a tenth of a second. Zero in every band must
        // reproduce the input to four decimal places.
        var input = ReadSamples(Tone(440, 0.5), 8820);
        var output = ReadSamples(new EqualizerSampleProvider(Tone(440, 0.5), () => new double[10]), 8820);

        for (var i = 0; i < input.Length; i++)
        {
            Assert.Equal(input[i], output[i], 4);
        }
    }

    [Fact]
    public void Equalizer_ARaisedBandLiftsItsOwnFrequency_AndClampsTheOutput()
    {
        var bands = new double[10];
        bands[5] = 12;

        // Band 5 at 12 lifts a 1000 Hz tone about fourfold in RMS, consistent with 12 dB
        // (10^(12/20) ≈ 3.98), while an 8000 Hz tone stays within 10%.
        var lifted = Rms(ReadSamples(new EqualizerSampleProvider(Tone(1000, 0.1), () => bands), 44100)) / Rms(ReadSamples(Tone(1000, 0.1), 44100));
        var other = Rms(ReadSamples(new EqualizerSampleProvider(Tone(8000, 0.1), () => bands), 44100)) / Rms(ReadSamples(Tone(8000, 0.1), 44100));
        Assert.InRange(lifted, 3.5, 4.5);
        Assert.InRange(other, 0.9, 1.1);

        // At gain 0.9 a fourfold lift would pass 1, so every sample must be clamped into [-1, 1],
        // and 1 itself must be reached.
        var loud = ReadSamples(new EqualizerSampleProvider(Tone(1000, 0.9), () => bands), 44100);
        Assert.All(loud, s => Assert.InRange(s, -1f, 1f));
        Assert.Equal(1f, loud.Max());
    }

    [Fact]
    public void Equalizer_ABandChangedInPlaceReachesAProviderThatIsPlaying()
    {
        var bands = new double[10];
        var equalizer = new EqualizerSampleProvider(Tone(1000, 0.1), () => bands);
        var before = Rms(ReadSamples(equalizer, 44100));

        // The same array the delegate returns is edited between reads, so the provider's output
        // changes mid-stream.
        bands[5] = 12;
        var after = Rms(ReadSamples(equalizer, 44100));

        Assert.InRange(after / before, 3.5, 4.5);
    }

    [Fact]
    public void Spectrum_Reports32LevelsPeakingInTheTonesBand()
    {
        float[] levels = null;
        // 904 Hz is FFT bin 42, inside band 17 (bins 38 to 47), away from its edges.
        var spectrum = new SpectrumSampleProvider(Tone(42 * SampleRate / 2048.0, 0.5), l => levels = l, 2048, 32);

        // 2048 * 2 * 6 samples are six 2048-frame stereo blocks. The callback overwrites levels
        // each time it fires, so levels holds the last report.
        ReadSamples(spectrum, 2048 * 2 * 6);

        Assert.NotNull(levels);
        Assert.Equal(32, levels.Length);
        Assert.Equal(17, Array.IndexOf(levels, levels.Max()));
        Assert.True(levels[17] > 0.5f);
        // Band 3 lies far below the tone, so its level must stay near zero.
        Assert.True(levels[3] < 0.05f);
    }
}
