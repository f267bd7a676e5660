/*
 * Two pass-through NAudio sample providers for a playback chain: each pulls interleaved float
 * samples from its source, filters or inspects them in place, and returns the same count.
 * EqualizerSampleProvider runs every sample through ten peaking filters in series and re-reads
 * their gains from a callback on each Read, rebuilding the filters when a band moves.
 * SpectrumSampleProvider mixes each frame to mono, collects frames into an FFT window, and on each
 * full window reduces the spectrum to smoothed, log-spaced levels passed to a callback. Both do
 * their work synchronously inside Read, on whichever thread pulls audio.
 */
using System;

namespace MediaCenter.Wpf
{
    internal sealed class EqualizerSampleProvider : NAudio.Wave.ISampleProvider
    {
        private static readonly float[] BandFrequencies = new[] { 31f, 62f, 125f, 250f, 500f, 1000f, 2000f, 4000f, 8000f, 16000f };
        private readonly NAudio.Wave.ISampleProvider _source;
        /// <summary>
        /// Returns the current band gains in dB, indexed like BandFrequencies. A null result or a
        /// shorter array is tolerated.
        /// </summary>
        private readonly Func<double[]> _bandProvider;
        private readonly int _channels;
        private readonly int _sampleRate;
        /// <summary>
        /// One filter set per channel, because each BiQuadFilter keeps its own sample history and
        /// sharing a set across interleaved channels would mix their histories.
        /// </summary>
        private readonly NAudio.Dsp.BiQuadFilter[][] _filters;
        /// <summary>
        /// Gains the current filters were built with, compared against fresh values to decide
        /// whether to rebuild.
        /// </summary>
        private readonly double[] _lastBandValues;

        public EqualizerSampleProvider(NAudio.Wave.ISampleProvider source, Func<double[]> bandProvider)
        {
            _source = source;
            _bandProvider = bandProvider;
            WaveFormat = source.WaveFormat;
            _channels = Math.Max(1, WaveFormat.Channels);
            _sampleRate = WaveFormat.SampleRate;
            _filters = new NAudio.Dsp.BiQuadFilter[_channels][];
            _lastBandValues = new double[BandFrequencies.Length];
            for (int channel = 0; channel < _channels; channel++)
            {
                _filters[channel] = new NAudio.Dsp.BiQuadFilter[BandFrequencies.Length];
            }
            // Builds the filters immediately, so Read always finds a full set even before any gain
            // changes.
            RebuildFilters();
        }

        public NAudio.Wave.WaveFormat WaveFormat { get; private set; }

        public int Read(float[] buffer, int offset, int count)
        {
            int samplesRead = _source.Read(buffer, offset, count);
            // Checked once per Read, after the source fills the buffer, so gain changes take
            // effect one buffer at a time.
            RebuildFiltersIfNeeded();
            // Steps one interleaved frame at a time. The inner break guards a last frame that is
            // cut short when samplesRead is not a multiple of the channel count.
            for (int i = 0; i < samplesRead; i += _channels)
            {
                for (int channel = 0; channel < _channels; channel++)
                {
                    int sampleIndex = offset + i + channel;
                    if (sampleIndex >= offset + samplesRead)
                    {
                        break;
                    }
                    float sample = buffer[sampleIndex];
                    // Bands are applied in series, so their gains add up where neighbouring
                    // filters overlap.
                    for (int bandIndex = 0; bandIndex < _filters[channel].Length; bandIndex++)
                    {
                        sample = _filters[channel][bandIndex].Transform(sample);
                    }
                    // Boosted bands can push samples past full scale, so the output is
                    // hard-clipped to [-1, 1].
                    buffer[sampleIndex] = Math.Max(-1.0f, Math.Min(1.0f, sample));
                }
            }
            return samplesRead;
        }

        private void RebuildFiltersIfNeeded()
        {
            double[] bandValues = _bandProvider == null ? null : _bandProvider();
            if (bandValues == null || bandValues.Length < BandFrequencies.Length)
            {
                return;
            }
            for (int bandIndex = 0; bandIndex < BandFrequencies.Length; bandIndex++)
            {
                // Changes of 0.01 dB or less are ignored. For example, 3.004 against 3.0 keeps the
                // filters, while 3.02 rebuilds every band.
                if (Math.Abs(bandValues[bandIndex] - _lastBandValues[bandIndex]) > 0.01)
                {
                    RebuildFilters();
                    return;
                }
            }
        }

        /// <summary>
        /// Replaces every filter with a new instance, which also drops each filter's sample
        /// history. Missing gains fall back to 0 dB, which leaves the band flat.
        /// </summary>
        private void RebuildFilters()
        {
            double[] bandValues = _bandProvider == null ? null : _bandProvider();
            for (int bandIndex = 0; bandIndex < BandFrequencies.Length; bandIndex++)
            {
                float gain = bandValues != null && bandValues.Length > bandIndex ? (float)bandValues[bandIndex] : 0f;
                _lastBandValues[bandIndex] = gain;
                for (int channel = 0; channel < _channels; channel++)
                {
                    // A Q of 1.1 sets how wide each peak spreads around its centre frequency.
                    _filters[channel][bandIndex] = NAudio.Dsp.BiQuadFilter.PeakingEQ(_sampleRate, BandFrequencies[bandIndex], 1.1f, gain);
                }
            }
        }
    }

    internal sealed class SpectrumSampleProvider : NAudio.Wave.ISampleProvider
    {
        private readonly NAudio.Wave.ISampleProvider _source;
        private readonly int _channels;
        private readonly int _sampleRate;
        private readonly Action<float[]> _callback;
        /// <summary>
        /// Window being filled one mono sample at a time; _fftPos is the next slot to write.
        /// </summary>
        private readonly NAudio.Dsp.Complex[] _fftBuffer;
        private readonly float[] _levels;
        /// <summary>
        /// Highest FFT bin that belongs to each output level.
        /// </summary>
        private readonly int[] _binMap;
        private int _fftPos;
        private readonly int _fftLength;
        private readonly int _fftExponent;

        public SpectrumSampleProvider(NAudio.Wave.ISampleProvider source, Action<float[]> callback, int fftLength = 2048, int outputBands = 32)
        {
            _source = source;
            _callback = callback;
            WaveFormat = source.WaveFormat;
            _channels = Math.Max(1, WaveFormat.Channels);
            _sampleRate = WaveFormat.SampleRate;
            _fftLength = fftLength;
            // The FFT needs a power-of-two length; any other fftLength makes _fftExponent describe a
            // shorter transform than the buffer.
            _fftExponent = (int)Math.Log(fftLength, 2.0);
            _fftBuffer = new NAudio.Dsp.Complex[fftLength];
            // At least eight levels are produced, whatever outputBands asks for.
            _levels = new float[Math.Max(8, outputBands)];
            _binMap = new int[_levels.Length];
            for (int index = 0; index < _levels.Length; index++)
            {
                // Spaces the levels logarithmically from 30 Hz up to 30 × 600 = 18 kHz. At 44100
                // Hz with 2048 points each bin spans about 21.5 Hz, so level 0 maps to bin 1 and
                // the last of 32 levels to bin 836. Clamping keeps every bin between 1 and just
                // below Nyquist.
                double normalized = (double)index / Math.Max(1, _levels.Length - 1);
                double frequency = 30.0 * Math.Pow(600.0, normalized);
                _binMap[index] = Math.Max(1, Math.Min(_fftLength / 2 - 1, (int)Math.Round(frequency / ((double)_sampleRate / _fftLength))));
            }
        }

        public NAudio.Wave.WaveFormat WaveFormat { get; private set; }

        public int Read(float[] buffer, int offset, int count)
        {
            int samplesRead = _source.Read(buffer, offset, count);
            for (int i = 0; i < samplesRead; i += _channels)
            {
                float mono = 0f;
                int channelSamples = 0;
                for (int channel = 0; channel < _channels; channel++)
                {
                    int index = offset + i + channel;
                    if (index >= offset + samplesRead)
                    {
                        break;
                    }
                    mono += buffer[index];
                    channelSamples++;
                }
                if (channelSamples == 0)
                {
                    continue;
                }
                mono /= channelSamples;
                // The Hamming weight depends on the slot position, so the window is applied as
                // each sample arrives rather than in a separate pass.
                _fftBuffer[_fftPos].X = (float)(mono * NAudio.Dsp.FastFourierTransform.HammingWindow(_fftPos, _fftLength));
                _fftBuffer[_fftPos].Y = 0f;
                _fftPos++;
                // Windows do not overlap: analysis runs once per fftLength mono frames, for
                // example every 2048 frames, about 46 ms at 44.1 kHz.
                if (_fftPos >= _fftLength)
                {
                    _fftPos = 0;
                    AnalyzeSpectrum();
                }
            }
            return samplesRead;
        }

        private void AnalyzeSpectrum()
        {
            // The transform works in place, so it runs on a copy and the window buffer is left
            // untouched.
            NAudio.Dsp.Complex[] copy = new NAudio.Dsp.Complex[_fftLength];
            Array.Copy(_fftBuffer, copy, _fftLength);
            NAudio.Dsp.FastFourierTransform.FFT(true, _fftExponent, copy);
            for (int level = 0; level < _levels.Length; level++)
            {
                // Each level takes the loudest bin from the previous level's upper bin through its
                // own, so neighbouring levels share a boundary bin. Bin 0, the DC term, is
                // skipped.
                int startBin = level == 0 ? 1 : _binMap[level - 1];
                int endBin = _binMap[level];
                float peak = 0f;
                for (int bin = startBin; bin <= endBin && bin < copy.Length / 2; bin++)
                {
                    float magnitude = (float)Math.Sqrt((copy[bin].X * copy[bin].X) + (copy[bin].Y * copy[bin].Y));
                    if (magnitude > peak)
                    {
                        peak = magnitude;
                    }
                }
                // Raw magnitudes are small, so they are scaled by 22 and capped at 1. For example,
                // 0.03 becomes 0.66, and anything above about 0.045 saturates.
                float normalized = Math.Min(1f, peak * 22f);
                // Exponential smoothing keeps 60% of the previous value: a level that jumps from 0
                // to 1 reads 0.4, then 0.64, then 0.784 over three windows.
                _levels[level] = (_levels[level] * 0.6f) + (normalized * 0.4f);
            }
            if (_callback != null)
            {
                // The callback gets its own copy, because _levels keeps changing with later
                // windows.
                float[] copyLevels = new float[_levels.Length];
                Array.Copy(_levels, copyLevels, _levels.Length);
                _callback(copyLevels);
            }
        }
    }
}
