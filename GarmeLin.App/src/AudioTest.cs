using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GarmeLin.App;

/// <summary>Проверка звука: тон в левый, правый или оба динамика и живой уровень микрофона.</summary>
internal static class AudioTest
{
    public enum Channel { Left, Right, Both }

    /// <summary>Тон 660 Гц на полторы секунды в выбранный канал устройства вывода по умолчанию.</summary>
    public static async Task PlayAsync(Channel c)
    {
        var tone = new SignalGenerator(44100, 1) { Frequency = 660, Gain = 0.3, Type = SignalGeneratorType.Sin }
            .Take(TimeSpan.FromSeconds(1.5));
        // Pan -1 is the left speaker only, 1 the right only, 0 both.
        var stereo = new PanningSampleProvider(tone) { Pan = c switch { Channel.Left => -1, Channel.Right => 1, _ => 0 } };
        using var output = new WaveOut();
        var done = new TaskCompletionSource();
        output.PlaybackStopped += (_, _) => done.TrySetResult();
        output.Init(stereo);
        output.Play();
        await done.Task;
    }

    /// <summary>Уровень микрофона по умолчанию. Звук нигде не сохраняется: берётся только пик громкости.</summary>
    public sealed class MicMeter : IDisposable
    {
        private readonly WaveIn? _in;
        private readonly object _lock = new();
        private double _peak;

        /// <summary>false — микрофона нет или Windows не дала его открыть.</summary>
        public bool Ok { get; }
        /// <summary>0..1 по шкале 60 дБ: тихая речь уже заметна.</summary>
        public double Level { get; private set; }

        public MicMeter()
        {
            if (WaveIn.DeviceCount == 0) return;
            try
            {
                _in = new WaveIn { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 50 };
                _in.DataAvailable += (_, e) =>
                {
                    // Runs on the recording thread; Poll takes the peak on the UI thread.
                    int max = 0;
                    for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                        max = Math.Max(max, Math.Abs((int)BitConverter.ToInt16(e.Buffer, i)));
                    lock (_lock) _peak = Math.Max(_peak, max / 32768.0);
                };
                _in.StartRecording();
                Ok = true;
            }
            catch (NAudio.MmException) { }
        }

        /// <summary>Берёт пик с прошлого опроса; без звука полоска спадает плавно.</summary>
        public void Poll()
        {
            double peak;
            lock (_lock) { peak = _peak; _peak = 0; }
            // -60 dB and below is 0, full scale is 1.
            double level = peak > 0 ? Math.Clamp(1 + 20 * Math.Log10(peak) / 60, 0, 1) : 0;
            Level = Math.Max(level, Level * 0.8);
        }

        public void Dispose() => _in?.Dispose();
    }
}
