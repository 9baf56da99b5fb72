using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SymeZa.Meter;
using SymeZa.Transduction;
using Xunit;

namespace SymeZa.Tests {

    public class TransductionTests {

        // Stereo float channels holding a sine of the given period (in samples) and amplitude.
        static float[][] Tone(int frames, double period, float amplitude) {
            var channel = new float[frames];
            for(int i = 0; i < frames; i++) {
                channel[i] = amplitude * (float)Math.Sin(2 * Math.PI * i / period);
            }
            // Each channel gets its own array, so in-place processing of one channel cannot show
            // up in the other.
            return new[] { channel, (float[])channel.Clone() };
        }

        /// <summary>
        /// Starts at index from, so the first samples a filter spends settling are left out of the
        /// level.
        /// </summary>
        static double Rms(float[] samples, int from) {
            return Math.Sqrt(samples.Skip(from).Average(s => (double)s * s));
        }

        [Fact]
        public void GainAndBalanceScaleTheChannelsAsTheirValuesSay() {
            var data = new[] { new[] { 0.2f, -0.8f }, new[] { 0.4f, 0.5f } };
            AudioAdjustments.ApplyGain(data, 0.5f);
            // 1.5 times, clamped to -1..1.
            Assert.Equal(new[] { 0.3f, -1.0f }, data[0]);
            Assert.Equal(new[] { 0.6f, 0.75f }, data[1]);

            // Balance to the left: the right channel falls to (1 - 0.5)^2, the left stays.
            AudioAdjustments.ApplyBalance(data, -0.5f);
            Assert.Equal(new[] { 0.3f, -1.0f }, data[0]);
            Assert.Equal(new[] { 0.15f, 0.1875f }, data[1]);
            // Full right balance gives the left (1 - 1)^2 = 0; -1.0 times zero is negative zero,
            // which compares equal to zero.
            AudioAdjustments.ApplyBalance(data, 1.0f);
            Assert.Equal(new[] { 0f, -0f }, data[0]);
        }

        [Fact]
        public void SampleConversionsRoundTripWithinOneStep() {
            short[] samples = { 0, 1, -1, 12345, -12345, 32767, -32767, 16384 };
            var bytes = new byte[samples.Length * 2];
            // The bytes hold each short in the machine's byte order, the layout the byte-buffer
            // conversions read.
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);

            Assert.Equal(samples, AudioConversion.ShortAsByteBufferToShortBuffer(bytes));
            // The chain's float path: bytes to split channels and back.
            var split = AudioConversion.FloatSplitToShortInterleaved(AudioConversion.ShortAsByteBufferToFloatBufer(bytes));
            var interleaved = AudioConversion.FloatToShortInterleaved(AudioConversion.ShortToFloatInterleaved(samples));
            var fromSplit = AudioConversion.FloatSplitToShortInterleaved(AudioConversion.ShortToFloatSplit(samples));
            for(int i = 0; i < samples.Length; i++) {
                // The float paths scale and round, so a sample may land one step away from where
                // it started.
                Assert.InRange(split[i], samples[i] - 1, samples[i] + 1);
                Assert.InRange(interleaved[i], samples[i] - 1, samples[i] + 1);
                Assert.InRange(fromSplit[i], samples[i] - 1, samples[i] + 1);
            }
        }

        [Fact]
        public void MeterLevelRisesWithLouderInput() {
            var meters = new MetersNode();
            Func<short, short[]> block = amplitude => Enumerable.Range(0, 882).Select(i => (short)(i % 2 == 0 ? amplitude : -amplitude)).ToArray();

            meters.ProcessAudio(block(300));
            float quiet = meters.GetStereoLevel();
            meters.ProcessAudio(block(20000));
            // Read straight after a single loud block, so the meter must follow a rise within one
            // block.
            float loud = meters.GetStereoLevel();

            Assert.InRange(quiet, 0.01f, 0.5f);
            Assert.True(loud > quiet + 0.3f, "quiet " + quiet + ", loud " + loud);
        }

        [Fact]
        public void SilenceMonitorElapsesAfterItsTimeOfSilenceOnly() {
            var monitor = new SilenceMonitorNode { Bypass = false, TimeLimit = 1 };
            var sound = new short[] { 0, 0, 5, -5 };
            var silence = new short[4];

            var clock = Stopwatch.StartNew();
            // 1.3 s of low-level sound, longer than the one-second limit: samples of ±5 must still
            // count as sound.
            while(clock.ElapsedMilliseconds < 1300) {
                monitor.ProcessAudio(sound);
                Thread.Sleep(20);
            }
            Assert.False(monitor.LimitElapsed);

            clock.Restart();
            // The 5-second cap makes the test fail rather than hang if the limit never elapses.
            while(!monitor.LimitElapsed && clock.ElapsedMilliseconds < 5000) {
                monitor.ProcessAudio(silence);
                Thread.Sleep(20);
            }
            Assert.True(monitor.LimitElapsed);
            // The limit must not elapse early; 50 ms below the second allows for timer and sleep
            // granularity.
            Assert.True(clock.ElapsedMilliseconds >= 950, "elapsed after " + clock.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void EqualizerPassesAudioWhenFlatAndLiftsARaisedBand() {
            var eq = new FXNode();
            Assert.True(eq.IsFlat);
            // 1 kHz at 44.1 kHz.
            var flat = Tone(4410, 44.1, 0.1f);
            var expected = flat[0].ToArray();
            // A flat equalizer must leave the samples bit for bit as they were.
            eq.ApplyFX(flat);
            Assert.Equal(expected, flat[0]);
            Assert.Equal(expected, flat[1]);

            // The 1 kHz band at the top of its range, +12 dB: four times the level once the filter has settled.
            eq.Band1K = 1.0f;
            Assert.False(eq.IsFlat);
            // Index 5 of the ten levels is the 1 kHz band.
            Assert.Equal(1.0f, eq.Levels[5]);
            var raised = Tone(4410, 44.1, 0.1f);
            eq.ApplyFX(raised);
            // Measured over the second half, from 50 ms on; +12 dB is about 3.98 times, hence 3.5
            // to 4.5.
            Assert.InRange(Rms(raised[0], 2205) / Rms(expected, 2205), 3.5, 4.5);
            Assert.InRange(Rms(raised[1], 2205) / Rms(expected, 2205), 3.5, 4.5);

            // A 32 Hz tone is left nearly as it was.
            var low = Tone(44100, 1378.125, 0.1f);
            var lowBefore = low[0].ToArray();
            eq.ApplyFX(low);
            Assert.InRange(Rms(low[0], 22050) / Rms(lowBefore, 22050), 0.95, 1.1);
        }

        [Fact]
        public void EqualizerPresetsSetTheBandsByName() {
            var eq = new FXNode();
            Assert.Contains("Flat (Off)", eq.Presets);
            Assert.True(eq.Presets.Count > 1);
            Assert.All(eq.Presets, name => Assert.False(string.IsNullOrEmpty(name)));

            var changes = 0;
            // Counts only band changes raised while a preset is being applied, so a preset should
            // raise one per band.
            eq.PropertyChanged += (s, e) => { if(e.PropertyName.StartsWith("Band") && eq.ChangingPreset) changes++; };
            eq.SetLevels(eq.Presets[1]);
            Assert.False(eq.IsFlat);
            Assert.Equal(10, changes);

            eq.SetLevels("Flat (Off)");
            Assert.True(eq.IsFlat);
            eq.SetLevels(new[] { 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1.0f });
            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1.0f }, eq.Levels);
        }

        [Fact]
        public void SpectrumPeaksAtTheBinOfAPureTone() {
            var meters = new Meters(32);
            // 64-point transforms: a period of 8 samples is bin 8.
            var bytes = new byte[64 * 8 * 4];
            for(int i = 0; i < 64 * 8; i++) {
                short sample = (short)(16000 * Math.Sin(2 * Math.PI * i / 8));
                // Low byte first, the same sample in both channels: 16-bit stereo frames of 4
                // bytes, eight 64-point transforms in all.
                bytes[i * 4] = bytes[i * 4 + 2] = (byte)sample;
                bytes[i * 4 + 1] = bytes[i * 4 + 3] = (byte)(sample >> 8);
            }
            meters.ProcessAudio_16b2ch(bytes);

            float[] spectrum = meters.GetSpectrumDecibels();
            Assert.Equal(8, Array.IndexOf(spectrum, spectrum.Max()));
            // The peak is above -20 dB and bin 20 lies at least 40 dB under it.
            Assert.True(spectrum[8] > -20 && spectrum[20] < spectrum[8] - 40, string.Join(" ", spectrum));
        }
    }
}
