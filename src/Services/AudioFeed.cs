using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Weltero.Services;

/// <summary>Une source sonore qui alimente FFmpeg via un tube nommé. Elle sert pour le son du jeu comme
/// pour le micro. Côté jeu, on capte en boucle (WASAPI loopback) la sortie audio par défaut de Windows.
/// Côté micro, on capte l'entrée de communication par défaut. Le tube n'accepte qu'une seule connexion :
/// il reçoit d'abord un en-tête WAV, puis les morceaux de la file.
///
/// Le gestionnaire d'évènement se contente de recopier le tampon du périphérique dans la file. Un thread
/// dédié vide ensuite cette file vers le tube. L'écriture bloque tant que FFmpeg ne lit pas, et elle ne
/// retient donc pas la capture. Le son est aussi recalé sur une horloge réelle : les trous sont comblés
/// par du silence et l'excédent est retiré.</summary>
public sealed class AudioFeed : IDisposable
{
    public enum Source { Game, Microphone }

    public string PipePath { get; }
    public string SampleFormat { get; private set; } = "f32le";
    public int SampleRate { get; private set; } = 48000;
    public int Channels { get; private set; } = 2;
    public string DeviceName { get; private set; } = "";

    private readonly Source source;
    private readonly NamedPipeServerStream pipe;
    /// <summary>
    /// Holds at most 400 chunks. Enqueue uses TryAdd, so a full queue drops chunks instead of
    /// blocking the capture callback.
    /// </summary>
    private readonly BlockingCollection<byte[]> queue = new(400);
    private readonly CancellationTokenSource cts = new();
    private readonly TaskCompletionSource firstData = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly System.Diagnostics.Stopwatch clock = new();

    private IWaveIn? capture;
    private WasapiOut? silence;
    private Task? writer;
    private bool dropWarned;

    // Calage sur l'horloge réelle.
    private DateTime? firstSample;
    private double clockBase;          // secondes d'audio déjà en main au début de l'horloge
    private long framesSent;           // trames envoyées à FFmpeg depuis le début
    private long framesFilled;         // trames de silence ajoutées parce qu'il en manquait
    private long framesDropped;        // trames retirées parce qu'il y en avait trop

    public AudioFeed(Source source)
    {
        this.source = source;
        // The process id and a fresh GUID keep the game pipe, the microphone pipe and other
        // running instances from sharing a name.
        string name = $"weltero-{(source == Source.Game ? "jeu" : "micro")}-{Environment.ProcessId}-{System.Guid.NewGuid():N}";
        PipePath = @"\\.\pipe\" + name;
        // Only one client may connect. The 1 << 20 (1 MiB) out-buffer absorbs bursts, and no
        // in-buffer is needed because the pipe is write-only.
        pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 1 << 20);

        var enumerator = new MMDeviceEnumerator();
        if (source == Source.Game)
        {
            // La sortie par défaut de Windows, en WASAPI partagé.
            MMDevice output = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            DeviceName = output.FriendlyName;
            capture = new Loopback(output);
            // Quand rien ne joue, la capture en boucle ne livre plus rien. Un flux de rendu muet sur la
            // même sortie la fait continuer.
            silence = new WasapiOut(output, AudioClientShareMode.Shared, false, 100);
            // The silent stream follows the endpoint's mix sample rate. Its 100 ms latency matches
            // the capture buffer.
            silence.Init(new SilenceProvider(WaveFormat.CreateIeeeFloatWaveFormat(
                output.AudioClient.MixFormat.SampleRate, 2)));
        }
        else
        {
            MMDevice input = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            DeviceName = input.FriendlyName;
            capture = new WasapiCapture(input, true, 100);
        }

        // Every size used later (BlockAlign, PacketBytes, the WAV header) comes from the format
        // recorded here.
        Describe(capture.WaveFormat);
        capture.DataAvailable += (_, e) => OnData(e.Buffer, e.BytesRecorded);
        capture.RecordingStopped += (_, e) =>
        {
            if (e.Exception is not null)
                Paths.Log($"Son ({source}) arrêté : {e.Exception.Message}");
        };
    }

    private void Describe(WaveFormat f)
    {
        SampleRate = f.SampleRate;
        Channels = f.Channels;
        var encoding = f.Encoding;
        // An extensible format keeps its real encoding in SubFormat, not in Encoding.
        if (f is WaveFormatExtensible ext)
            encoding = ext.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT
                ? WaveFormatEncoding.IeeeFloat : WaveFormatEncoding.Pcm;

        // Widths not listed fall back to f32le.
        SampleFormat = encoding == WaveFormatEncoding.IeeeFloat
            ? f.BitsPerSample switch { 16 => "s16le", 24 => "s24le", 64 => "f64le", _ => "f32le" }
            : f.BitsPerSample switch { 16 => "s16le", 24 => "s24le", 32 => "s32le", _ => "f32le" };
    }

    /// <summary>
    /// Bits is derived back from SampleFormat, so frame size always matches what is announced to
    /// FFmpeg. For example, f32le stereo gives 2 * 32 / 8 = 8 bytes per frame.
    /// </summary>
    private int Bits => SampleFormat switch { "f64le" => 64, "s16le" => 16, "s24le" => 24, _ => 32 };
    private int BlockAlign => Channels * Bits / 8;

    /// <summary>Arguments d'entrée FFmpeg qui lisent ce tube, décalé de <paramref name="start"/> secondes.</summary>
    public IEnumerable<string> InputArgs(double start) =>
    [
        "-thread_queue_size", "4096",
        "-itsoffset", start.ToString("0.000000", CultureInfo.InvariantCulture),
        // En-tête WAV de taille inconnue : -ignore_length fait lire jusqu'à la fermeture du tube.
        "-f", "wav", "-ignore_length", "1", "-max_size", PacketBytes.ToString(), "-i", PipePath
    ];

    /// <summary>
    /// About 10 ms of frames, never under 1024 bytes, rounded down to whole frames. At 48000 Hz f32
    /// stereo that is 480 * 8 = 3840 bytes. At 8000 Hz s16 mono it is max(1025, 160) = 1025,
    /// rounded to 1024.
    /// </summary>
    private int PacketBytes => Math.Max(1024 + BlockAlign - 1, BlockAlign * Math.Max(1, SampleRate / 100))
        / BlockAlign * BlockAlign;

    /// <summary>Recopie les échantillons reçus en les recalant sur l'horloge réelle. Si le son a plus de
    /// 60 ms de retard, on ajoute le silence qui manque. S'il a plus de 60 ms d'avance, on retire
    /// l'excédent.</summary>
    private void OnData(byte[] buffer, int bytes)
    {
        int block = BlockAlign;
        // Bytes after the last whole frame are discarded.
        int frames = bytes / block;
        if (frames == 0) return;

        if (firstSample is null)
        {
            // Backdated by the first buffer's length, because those frames were recorded before
            // they arrived. 480 frames at 48000 Hz gives 10 ms earlier.
            firstSample = DateTime.UtcNow - TimeSpan.FromSeconds((double)frames / SampleRate);
            clockBase = (double)frames / SampleRate;
            clock.Start();
            firstData.TrySetResult();
        }
        else
        {
            // Positive means less audio has been sent than wall time calls for, with this chunk
            // counted as already sent.
            double ahead = clockBase + clock.Elapsed.TotalSeconds - (double)(framesSent + frames) / SampleRate;
            // The 60 ms dead band keeps ordinary delivery jitter from triggering corrections.
            if (ahead > 0.06)
            {
                // Des trames manquent : on ajoute du silence avant le morceau.
                long fill = (long)((ahead - 0.01) * SampleRate);
                // All-zero bytes are silence in both the float and the signed integer formats.
                var silence = new byte[(int)fill * block];
                Enqueue(silence);
                // Filled frames count as sent so later comparisons include them.
                framesSent += fill;
                if (framesFilled == 0)
                    Paths.Log($"Son ({source}) : {fill * 1000 / SampleRate} ms de son perdus par Windows, "
                              + "remplacés par du silence pour rester aligné");
                framesFilled += fill;
            }
            else if (ahead < -0.06)
            {
                // Trop de trames reçues : on retire ce qui dépasse une marge de 10 ms.
                int toDrop = (int)Math.Min(frames, (long)((-ahead - 0.01) * SampleRate));
                if (framesDropped == 0)
                    Paths.Log($"Son ({source}) : en avance de {-ahead * 1000:0} ms sur l'horloge, recalé");
                framesDropped += toDrop;
                // Ce qui reste est recopié dans une nouvelle tranche.
                frames -= toDrop;
                if (frames == 0) return;
                var copy = new byte[frames * block];
                // Frames are dropped from the start, so the newest audio is kept.
                Buffer.BlockCopy(buffer, toDrop * block, copy, 0, copy.Length);
                Enqueue(copy);
                framesSent += frames;
                return;
            }
        }

        var chunk = new byte[frames * block];
        Buffer.BlockCopy(buffer, 0, chunk, 0, chunk.Length);
        Enqueue(chunk);
        framesSent += frames;
    }

    /// <summary>Ajoute un morceau à la file. Si la file est pleine, le morceau est perdu, et on le
    /// signale une seule fois dans le journal.</summary>
    private void Enqueue(byte[] chunk)
    {
        if (!queue.TryAdd(chunk) && !dropWarned)
        {
            dropWarned = true;
            Paths.Log($"Son ({source}) : FFmpeg ne suit pas, des morceaux de son sont perdus");
        }
    }

    /// <summary>Ce qui a été ajouté ou retiré pour tenir l'horloge (millisecondes).</summary>
    public (double added, double dropped) Corrections => (
        framesFilled * 1000.0 / SampleRate,
        framesDropped * 1000.0 / SampleRate);

    /// <summary>Démarre le flux de rendu muet, puis la capture. Attend ensuite les premières données,
    /// 3 s au plus. Retourne l'instant estimé du premier échantillon.</summary>
    public async Task<DateTime> BeginAsync()
    {
        // The silent render stream starts before the capture, so loopback delivers data even when
        // nothing is playing.
        silence?.Play();
        capture!.StartRecording();
        // WhenAny does not throw on the 3 s timeout. Success is judged by firstSample below.
        await Task.WhenAny(firstData.Task, Task.Delay(3000));
        if (firstSample is null)
            throw new InvalidOperationException("le son (" + DeviceName + ") ne donne aucune donnée");
        return firstSample.Value;
    }

    /// <summary>En-tête WAV avec des tailles maximales : FFmpeg lit ainsi le format exact sans mesurer de
    /// durée.</summary>
    private byte[] WavHeader()
    {
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream))
        {
            w.Write("RIFF"u8);
            // The real length is unknown, so the size is set to its maximum. The -ignore_length
            // argument makes FFmpeg read until the pipe closes.
            w.Write(uint.MaxValue);
            w.Write("WAVE"u8);
            w.Write("fmt "u8);
            // A 16-byte fmt chunk is the plain form with no extension. Format tag 3 means IEEE
            // float and 1 means integer PCM.
            w.Write(16);
            w.Write((short)(SampleFormat.StartsWith('f') ? 3 : 1));
            w.Write((short)Channels);
            w.Write(SampleRate);
            w.Write(SampleRate * BlockAlign);
            w.Write((short)BlockAlign);
            w.Write((short)Bits);
            w.Write("data"u8);
            w.Write(uint.MaxValue);
            w.Flush();
            return stream.ToArray();
        }
    }

    /// <summary>Attend la connexion de FFmpeg, écrit l'en-tête WAV, puis démarre la vidange de la file
    /// vers le tube.</summary>
    public async Task StartWhenConnectedAsync(CancellationToken ct)
    {
        // Linking to cts lets Dispose abort the wait for a connection.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token);
        await pipe.WaitForConnectionAsync(linked.Token);
        var header = WavHeader();
        await pipe.WriteAsync(header, linked.Token);
        // The writer starts only after the header is written, so chunks captured earlier wait in
        // the queue until then.
        writer = Task.Run(WriteLoop);
    }

    private void WriteLoop()
    {
        try
        {
            // Once cts is cancelled, any chunks still queued are not written.
            foreach (byte[] chunk in queue.GetConsumingEnumerable(cts.Token))
                pipe.Write(chunk, 0, chunk.Length);
        }
        catch (OperationCanceledException) { }
        catch (IOException) { } // FFmpeg a fermé son entrée : fin normale de la piste
        catch (Exception ex) { Paths.Log($"Son ({source}) : {ex.Message}"); }
    }

    public void Dispose()
    {
        // The summary is logged only if some correction happened.
        if (framesFilled + framesDropped > 0)
            Paths.Log($"Son ({source}) : recalé sur l'horloge, {Corrections.added:0} ms complétés, "
                      + $"{Corrections.dropped:0} ms retirés");
        // Capture and the silent stream stop first. The writer is then cancelled and given up to 1
        // s before its pipe is disposed.
        try { capture?.StopRecording(); } catch { }
        try { silence?.Stop(); } catch { }
        cts.Cancel();
        queue.CompleteAdding();
        try { writer?.Wait(1000); } catch { }
        try { pipe.Dispose(); } catch { }
        try { capture?.Dispose(); } catch { }
        try { silence?.Dispose(); } catch { }
        capture = null;
    }

    /// <summary>Capture en boucle d'une sortie audio (ce qui sort des haut-parleurs).</summary>
    private sealed class Loopback(MMDevice device) : WasapiCapture(device, true, 100)
    {
        /// <summary>
        /// This flag turns a capture client on a render endpoint into loopback.
        /// </summary>
        protected override AudioClientStreamFlags GetAudioClientStreamFlags() =>
            AudioClientStreamFlags.Loopback;
    }
}
