using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Weltero.Editing
{
    /// <summary>
    /// Joue le montage en entier : l'image et le son viennent du même graphe, sur
    /// deux chemins séparés et chronométrés ensemble. Le son passe par une
    /// canalisation nommée — jamais le disque — et l'image suit l'horloge de la
    /// carte sonore.
    /// </summary>
    public sealed class PreviewRenderer : IDisposable
    {
        private readonly Project project;
        private readonly int width, height, fps;
        private readonly double from;

        private Process? ffmpeg;
        private NamedPipeServerStream? audioPipe;
        private readonly CancellationTokenSource cts = new();
        /// <summary>
        /// At most 12 decoded frames wait here; when full, ReadVideo blocks, which holds the
        /// encoder back to the pace of presentation.
        /// </summary>
        private readonly BlockingCollection<(byte[] Data, double T)> frames = new(12);

        private WasapiOut? output;
        private BufferedWaveProvider? buffer;
        private double duration;
        private string? filterFile;
        private long audioStartTicks;   // Stopwatch.GetTimestamp() au lancement du son

        public event Action<byte[], double>? Frame;     // une image du montage, avec son instant
        public event Action? Ended;

        private PreviewRenderer(Project project, double from, int width, int height, int fps)
        {
            // A deep copy through JSON, so edits made to the caller's project during playback do
            // not reach the graph or the clock.
            this.project = Project.FromJson(project.ToJson());
            this.from = from;
            this.width = width;
            this.height = height;
            this.fps = fps;
        }

        public static PreviewRenderer Play(Project project, double from, int width, int height, int fps = 30)
        {
            var p = new PreviewRenderer(project, from, width, height, fps);
            // A start that fails part way (no sound output, say) releases the encoder, the pipe
            // and the filter file before the error goes on to the caller.
            try { p.Start(); }
            catch { p.Dispose(); throw; }
            return p;
        }

        private void Start()
        {
            var built = new GraphBuilder(project, width, height, fps, from, withAudio: true).Build();
            filterFile = built.FilterFile;
            duration = built.Duration;

            // Le son va par une canalisation nommée, locale à cet ordinateur :
            // jamais un fichier.
            var pipeName = $"weltero-apercu-{Environment.ProcessId}-{Guid.NewGuid():N}";
            // Inbound only, a single instance, with a 1 MiB input buffer; the encoder is the only
            // client expected to connect.
            audioPipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1 << 20, 0);

            var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostats", "-y" };
            args.AddRange(built.InputArgs);
            args.AddRange(new[] { "-/filter_complex", filterFile,
                                  "-map", "[vout]", "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1",
                                  "-map", "[aout]", "-f", "s16le", "-ar", "48000", "-ac", "2", @"\\.\pipe\" + pipeName });
            ffmpeg = Process.Start(Services.Ffmpeg.StartInfo(Services.Ffmpeg.Exe, args));
            _ = Task.Run(async () =>
            {
                // Standard error is drained in the background so the encoder never stalls on a
                // full error pipe; only the tail of a non-empty error text is logged.
                try { var err = await ffmpeg!.StandardError.ReadToEndAsync(); if (err.Trim().Length > 0) Services.Paths.Log("Aperçu : " + Services.Ffmpeg.Last(err)); } catch { }
            });

            buffer = new BufferedWaveProvider(new WaveFormat(48000, 16, 2))
            {
                BufferDuration = TimeSpan.FromSeconds(4),
                DiscardOnBufferOverflow = false,
                ReadFully = true
            };
            output = new WasapiOut(AudioClientShareMode.Shared, 60);
            output.Init(buffer);

            _ = Task.Run(ReadAudio);
            _ = Task.Run(ReadVideo);
            _ = Task.Run(Present);
        }

        /// <summary>
        /// Le son passe par la canalisation, jamais par le disque. La lecture attend
        /// tant que la carte a encore assez de son en réserve : la cadence du son est
        /// celle de la carte, pas celle de ce fil.
        /// </summary>
        private async Task ReadAudio()
        {
            try
            {
                await audioPipe!.WaitForConnectionAsync(cts.Token);
                // 48000 samples × 2 channels × 2 bytes × 0.1 s = 19200 bytes.
                var chunk = new byte[19200]; // 0,1 s de stéréo 16 bits à 48 kHz
                var started = false;
                while (!cts.IsCancellationRequested)
                {
                    var n = await audioPipe.ReadAsync(chunk, cts.Token);
                    if (n <= 0) break;
                    // Past 1.5 s of buffered sound, reading pauses; the pipe then fills up and the
                    // encoder slows down, pacing both video and audio.
                    while (buffer!.BufferedDuration > TimeSpan.FromSeconds(1.5) && !cts.IsCancellationRequested)
                        await Task.Delay(20, cts.Token);
                    buffer.AddSamples(chunk, 0, n);
                    // Playback starts only after 250 ms of sound is buffered, to avoid an underrun
                    // right at the start.
                    if (!started && buffer.BufferedDuration > TimeSpan.FromMilliseconds(250))
                    {
                        started = true;
                        audioStartTicks = Stopwatch.GetTimestamp();
                        output!.Play();
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!cts.IsCancellationRequested) Services.Paths.Log("Aperçu (son) : " + ex.Message); }
        }

        private void ReadVideo()
        {
            try
            {
                var stream = ffmpeg!.StandardOutput.BaseStream;
                // Four bytes per pixel for BGRA: 1280×720 gives 3,686,400 bytes per frame.
                var size = width * height * 4;
                var i = 0L;
                while (!cts.IsCancellationRequested)
                {
                    // A new array per frame, since the array is handed to Frame subscribers and
                    // may still be in use.
                    var buf = new byte[size];
                    var off = 0;
                    while (off < size)
                    {
                        var n = stream.Read(buf, off, size - off);
                        // A short read at end of stream drops the partial frame and closes the
                        // queue so Present can finish.
                        if (n <= 0) { frames.CompleteAdding(); return; }
                        off += n;
                    }
                    // Frame time comes from its index: at 30 fps, frame 45 after a start at 10 s
                    // shows at 11.5 s.
                    frames.Add((buf, from + i++ / (double)fps), cts.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!cts.IsCancellationRequested) Services.Paths.Log("Aperçu (image) : " + ex.Message); }
            finally { try { frames.CompleteAdding(); } catch { } }
        }

        /// <summary>Où en est le son : c'est de lui que l'image prend l'heure.</summary>
        public double Clock
        {
            get
            {
                // Before the sound starts playing, the clock stays at the start time, so frames
                // wait for it.
                if (output is null || output.PlaybackState != PlaybackState.Playing) return from;
                try
                {
                    // GetPosition donne les octets déjà joués par la carte.
                    var bytes = output.GetPosition();
                    // Bytes per second at 48 kHz stereo 16-bit is 192000: 96000 bytes played means
                    // 0.5 s after the start.
                    return from + bytes / (48000.0 * 2 * 2);
                }
                catch
                {
                    // Sans la mesure du pilote : le temps écoulé depuis le lancement du son.
                    return from + Stopwatch.GetElapsedTime(audioStartTicks).TotalSeconds;
                }
            }
        }

        private void Present()
        {
            try
            {
                foreach (var (data, t) in frames.GetConsumingEnumerable(cts.Token))
                {
                    // On attend l'horloge du son ; une image en retard de plus de
                    // 0,15 s est sautée, sauf la toute première.
                    while (!cts.IsCancellationRequested && t > Clock + 0.010) Thread.Sleep(4);
                    // The first frame, at the start time, is always shown, so a picture appears
                    // even if the sound starts late.
                    if (Clock - t > 0.15 && t > from + 0.010) continue;
                    Frame?.Invoke(data, t);
                }

                // Le flux est fini avant que la carte n'ait restitué sa mémoire :
                // on laisse s'achever, sauf arrêt à la main.
                if (!cts.IsCancellationRequested)
                {
                    // Waits until the clock nears the end or the sound buffer empties, so Ended
                    // does not cut off the last buffered sound.
                    while (!cts.IsCancellationRequested && Clock < from + duration - 0.05 && buffer!.BufferedDuration > TimeSpan.Zero)
                        Thread.Sleep(20);
                    Ended?.Invoke();
                }
            }
            catch (OperationCanceledException) { }
        }

        public void Dispose()
        {
            // Cancellation first, so the reading tasks treat the errors caused by the closings
            // below as a stop, not a fault, and do not log them.
            cts.Cancel();
            // Killing the encoder tree closes its output and the pipe, unblocking any read still
            // pending.
            try { if (ffmpeg is not null && !ffmpeg.HasExited) ffmpeg.Kill(true); } catch { }
            try { output?.Stop(); } catch { }
            try { output?.Dispose(); } catch { }
            try { audioPipe?.Dispose(); } catch { }
            try { ffmpeg?.Dispose(); } catch { }
            try { if (filterFile is not null) File.Delete(filterFile); } catch { }
        }

        /// <summary>L'image exacte d'un instant du montage : la scène d'export, pas une imitation.</summary>
        public static async Task<byte[]?> RenderFrameAsync(Project project, double at, int width, int height, CancellationToken ct = default)
        {
            if (project.Duration <= 0) return null;
            // Kept 20 ms short of the end so at least one frame exists to render; an empty project
            // returns null above.
            at = Math.Clamp(at, 0, Math.Max(0, project.Duration - 0.02));
            var built = new GraphBuilder(project, width, height, 30, at, withAudio: false).Build();
            try
            {
                var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostats" };
                args.AddRange(built.InputArgs);
                args.AddRange(new[] { "-/filter_complex", built.FilterFile, "-map", "[vout]", "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1" });
                using var p = Process.Start(Services.Ffmpeg.StartInfo(Services.Ffmpeg.Exe, args))!;
                using var ms = new MemoryStream();
                // Standard error is read at the same time as the output, so neither pipe can fill
                // and block the process.
                var errTask = p.StandardError.ReadToEndAsync(ct);
                await p.StandardOutput.BaseStream.CopyToAsync(ms, ct);
                await p.WaitForExitAsync(ct);
                var data = ms.ToArray();
                if (data.Length < width * height * 4) { Services.Paths.Log("Image d'aperçu : " + Services.Ffmpeg.Last(await errTask)); return null; }
                // Only the first frame's bytes are returned, even if more arrived.
                return data[..(width * height * 4)];
            }
            finally { try { File.Delete(built.FilterFile); } catch { } }
        }
    }
}
