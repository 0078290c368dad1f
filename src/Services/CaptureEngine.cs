using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Weltero.Services;

/// <summary>
/// Tampon de capture en plusieurs segments (format MPEG-TS), d'une image-clé à la
/// suivante. Un concat+copie remet les segments bout à bout dans un conteneur
/// valide (aucun ré-encodage à la sauvegarde).
/// </summary>
public sealed class CaptureEngine : IDisposable
{
    /// <summary>Un segment du tampon, d'une image-clé à la suivante.</summary>
    private sealed class Chunk
    {
        public readonly List<byte[]> Blocks = [];
        public int Session;
        public DateTime WallStart, WallEnd;
        public int Used;
        public long Length;
        public byte[] Headers = [];
        public double Pts;          // PTS de la première image du segment
        public SpillFile? Disk;     // quand il a été écrit sur le disque
        public long Offset;         // position dans ce fichier
        public bool Done;
        public int Pins;            // >0 : en cours d'écriture, à conserver

        public bool InRam => Disk is null;
        public double Seconds => (WallEnd - WallStart).TotalSeconds;
    }

    /// <summary>
    /// Un fichier du tampon sur le disque : les morceaux qui dépassent
    /// <see cref="Budget"/> y sont écrits bout à bout.
    /// </summary>
    private sealed class SpillFile
    {
        public required string Path;
        public FileStream? Writer;   // null une fois complet (les autres y lisent)
        public int Refs;
        public int Count;
    }

    private const int Packet = 188;
    private const int BlockSize = Packet * 348; // ~64 Ko
    private static readonly ConcurrentBag<byte[]> pool = [];

    /// <summary>
    /// Part de la mémoire (1/16, entre 256 Mo et 1 Go) que le tampon peut garder en RAM.
    /// </summary>
    public static long DefaultBudget =>
        Math.Clamp(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 16, 256L << 20, 1024L << 20);

    public long MemoryBytes { get { lock (gate) return ramBytes; } }
    public int DiskChunks { get { lock (gate) return chunks.Count(c => !c.InRam); } }

    private readonly Settings settings;
    private readonly object gate = new();
    private readonly List<Chunk> chunks = [];
    private Chunk? current;
    private int sessionNo, fileNo, videoPid = -1, pmtPid = -1;
    private string session = "";
    private byte[]? pat, pmt;
    private long ramBytes;
    private SpillFile? spill;
    private DateTime lastSegmentAt;
    internal long Budget = DefaultBudget;
    // Horloge monotone, indépendante des sauts de l'horloge du PC.
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly DateTime clockStart = DateTime.Now;
    private DateTime Now => clockStart + clock.Elapsed;
    // Instant Unix du démarrage de l'horloge monotone, pour comparer Now aux PTS.
    private readonly double clockStartUnix = (DateTime.UtcNow - DateTimeOffset.UnixEpoch).TotalSeconds;
    /// <summary>
    /// Instant Unix qui sert d'origine aux PTS de FFmpeg. Délai mesuré =
    /// instant du paquet − PTS.
    /// </summary>
    private double originUnix;
    private int latCount;
    private string stderrTail = "";
    private double minLatV = double.MaxValue, minLatA = double.MaxValue;
    private int audioPid = -1;
    private AudioFeed? gameFeed, micFeed;
    private readonly Dictionary<AudioFeed, DateTime> feedStarts = [];
    private Process? ffmpeg;
    private System.Threading.Timer? poll;
    private CancellationTokenSource? runCts;
    private int restarts;
    private int restarting;

    public bool Running { get; private set; }
    public bool Recording { get; private set; }
    public DateTime RecordStart { get; private set; }
    public string? Encoder { get; private set; }
    public string? Problem { get; private set; }
    public event Action? StateChanged;

    public CaptureEngine(Settings settings) => this.settings = settings;

    public Task<bool> StartAsync(CancellationToken ct = default) => StartAsync(false, ct);

    private async Task<bool> StartAsync(bool resume, CancellationToken ct = default)
    {
        if (Running) return true;
        Problem = null;
        if (Ffmpeg.Exe is null) { Fail("FFmpeg est introuvable : réinstallez Weltero."); return false; }

        Encoder = await Ffmpeg.DetectEncoderAsync(settings.Monitor, ct);
        if (Encoder is null)
        {
            Fail("Aucun encodeur vidéo ne fonctionne sur ce PC (pilote de carte graphique à mettre à jour ?).");
            return false;
        }

        if (!resume) CleanOldSessions();
        session = Paths.Dir(Path.Combine(Paths.Buffer, "session-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")));
        int sess;
        lock (gate)
        {
            if (!resume)
            {
                // On a fresh start, earlier chunks and their files are dropped, and the spill file is
                // closed so that new chunks go to one of the new session. Chunks pinned by a save
                // leave the list, and the save drops them when it is done. On a resume they stay
                // available for saving.
                CloseSpill();
                foreach (var c in chunks) if (c.Pins == 0) Drop(c);
                chunks.Clear();
            }
            sess = ++sessionNo;
            pat = pmt = null; pmtPid = videoPid = -1; current = null;
        }
        // Clears the restart guard taken by Restart, so a later failure of this launch can restart
        // again.
        restarting = 0;
        testFrozen = false;
        stderrTail = "";
        runCts = new CancellationTokenSource();

        try
        {
            if (settings.GameAudio) gameFeed = TryFeed(AudioFeed.Source.Game);
            if (settings.Microphone) micFeed = TryFeed(AudioFeed.Source.Microphone);

            feedStarts.Clear();
            async Task<AudioFeed?> Begin(AudioFeed? f)
            {
                if (f is null) return null;
                try { feedStarts[f] = await f.BeginAsync(); return f; }
                catch (Exception ex)
                {
                    Paths.Log($"Son indisponible : {ex.Message}");
                    f.Dispose();
                    return null;
                }
            }
            gameFeed = await Begin(gameFeed);
            micFeed = await Begin(micFeed);

            var psi = Ffmpeg.StartInfo(Ffmpeg.Exe, BuildArgs(), redirectInput: true);
            ffmpeg = Process.Start(psi)!;
            ffmpeg.EnableRaisingEvents = true;
            ffmpeg.Exited += OnFfmpegExited;
            _ = ReadErrorsAsync(ffmpeg);
            var p = ffmpeg;
            _ = Task.Run(() => ReadStreamAsync(p, sess));

            var feeds = new List<Task>();
            if (gameFeed is not null) feeds.Add(gameFeed.StartWhenConnectedAsync(runCts.Token));
            if (micFeed is not null) feeds.Add(micFeed.StartWhenConnectedAsync(runCts.Token));
            var connect = Task.WhenAll(feeds);
            // Audio devices get 8 s to connect. The start fails if they don't, or if FFmpeg has
            // already exited.
            if (await Task.WhenAny(connect, Task.Delay(8000, ct)) != connect || ffmpeg.HasExited)
                throw new InvalidOperationException("la capture n'a pas démarré : " + Ffmpeg.Last(stderrTail));
            await connect;

            lastSegmentAt = DateTime.Now;
            Running = true;
            poll = new System.Threading.Timer(_ => Poll(), null, 200, 200);
            Paths.Log($"Capture démarrée : écran {settings.Monitor}, {settings.Fps} i/s, {Encoder}, son du jeu {gameFeed?.DeviceName ?? "non"}, micro {micFeed?.DeviceName ?? "non"}, tampon en mémoire (max {Budget >> 20} Mo)");
            StateChanged?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            Paths.Log("Démarrage de la capture : " + ex);
            StopInternal();
            Fail("La capture n'a pas pu démarrer : " + ex.Message);
            return false;
        }
    }

    /// <summary>Une source de son qui ne peut pas s'ouvrir ne doit pas empêcher le reste de démarrer.</summary>
    private AudioFeed? TryFeed(AudioFeed.Source s)
    {
        try { return new AudioFeed(s); }
        catch (Exception ex) { Paths.Log($"Son {s} indisponible : {ex.Message}"); return null; }
    }

    private List<string> BuildArgs()
    {
        // Origine des PTS : la seconde entière courante, moins deux secondes.
        double Unix(DateTime utc) => (utc - DateTime.UnixEpoch).TotalSeconds;
        // The PTS origin is floored to a whole second, then moved back 2 s. A clock at 1000.7 s
        // gives an origin of 998, so the first packets carry a PTS of about 2.7 s.
        double origin = Math.Floor(Unix(DateTime.UtcNow)) - 2;
        originUnix = origin;
        minLatA = minLatV = double.MaxValue;
        latCount = 0;
        audioPid = -1;

        var a = new List<string>
        {
            "-hide_banner", "-loglevel", Environment.GetEnvironmentVariable("WELTERO_FFLOG") ?? "warning",
            "-nostats",
            "-y",
            // Horloge murale : les PTS valent le temps de l'horloge du PC, en
            // secondes depuis 1970, ce qui les rend mesurables depuis C#.
            "-copyts", "-use_wallclock_as_timestamps", "1",
            "-f", "lavfi", "-i", $"ddagrab=output_idx={settings.Monitor}:framerate={settings.Fps}:draw_mouse=1",
        };

        // Input index i+1 in the filter graph depends on this order, game first and then
        // microphone. InputArgs must be added in the same order.
        var feeds = new[] { gameFeed, micFeed }.Where(f => f is not null).Select(f => f!).ToList();
        foreach (var f in feeds)
            // Chaque flux prend pour origine l'instant où il a démarré, dans le
            // même repère que la vidéo.
            a.AddRange(f.InputArgs(Unix(feedStarts[f])));

        a.AddRange(["-map", "0:v"]);
        a.AddRange(Ffmpeg.VideoFilterArgs(Encoder!));
        a.AddRange(Ffmpeg.EncoderArgs(Encoder!, settings.Quality, settings.Fps));

        if (feeds.Count > 0)
        {
            var graph = new StringBuilder();
            for (int i = 0; i < feeds.Count; i++)
                graph.Append($"[{i + 1}:a]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo[s{i}];");

            if (feeds.Count == 2)
            {
                // Trois pistes : le mélange, puis le jeu seul et le micro seul.
                graph.Append("[s0]asplit=2[g1][g2];[s1]asplit=2[m1][m2];");
                // normalize=0 : sans cela, amix divise le niveau de chaque entrée
                // par le nombre d'entrées.
                graph.Append("[g1][m1]amix=inputs=2:normalize=0:dropout_transition=0[mix]");
                a.AddRange(["-filter_complex", graph.ToString(),
                            "-map", "[mix]", "-map", "[g2]", "-map", "[m2]",
                            "-metadata:s:a:0", "title=Jeu et micro",
                            "-metadata:s:a:1", "title=Jeu", "-metadata:s:a:2", "title=Micro"]);
            }
            else
            {
                a.AddRange(["-filter_complex", graph.ToString().TrimEnd(';'),
                            "-map", "[s0]", "-metadata:s:a:0", "title=" + (gameFeed is not null ? "Jeu" : "Micro")]);
            }
            a.AddRange(["-c:a", "aac", "-b:a", "160k"]);
        }

        // Subtracting the origin brings wall-clock PTS values back near zero. It must match
        // originUnix, or the measured delays are off by the difference.
        a.AddRange(["-output_ts_offset", (-origin).ToString("0", CultureInfo.InvariantCulture),
                    "-f", "mpegts", "-flush_packets", "1", "pipe:1"]);
        return a;
    }

    // ---------------------------------------------------------------- lecture ---

    private async Task ReadErrorsAsync(Process p)
    {
        try
        {
            string? line;
            while ((line = await p.StandardError.ReadLineAsync()) != null)
            {
                // Only the last 2000 characters of FFmpeg's stderr are kept, for error messages.
                stderrTail = (stderrTail + "\n" + line).Length > 2000
                    ? (stderrTail + "\n" + line)[^2000..] : stderrTail + "\n" + line;
                if (!string.IsNullOrWhiteSpace(line)
                    && !line.Contains("Ignoring maximum wav data size")
                    && !line.Contains("Guessed Channel Layout"))
                    Paths.Log("FFmpeg : " + line.Trim());
                // Lines from a replaced process are logged but never trigger a restart of the
                // current one.
                if (p == ffmpeg)
                {
                    if (line.Contains("AcquireNextFrame failed") || line.Contains("Error during demuxing"))
                        Restart("l'écran n'est plus accessible");
                }
            }
        }
        catch { }
    }

    private async Task ReadStreamAsync(Process p, int sess)
    {
        var buf = new byte[Packet * 1024];
        int have = 0;
        try
        {
            var stream = p.StandardOutput.BaseStream;
            while (true)
            {
                // Reads fill the space after the leftover bytes. The buffer holds 1024 packets,
                // and at most 187 bytes are ever carried over.
                int n = await stream.ReadAsync(buf.AsMemory(have), default);
                if (n <= 0) break;
                have += n;
                int o = 0;
                var now = Now;
                lock (gate)
                {
                    while (have - o >= Packet)
                    {
                        // A byte that is not the TS sync byte 0x47 is skipped one at a time until
                        // packet alignment is found again, so a stray or truncated packet never
                        // shifts every following one.
                        if (buf[o] != 0x47) { o++; continue; }
                        // Packets from an earlier FFmpeg process are ignored once sessionNo has
                        // moved on, so a dying reader never appends to the new session's chunks.
                        if (sess == sessionNo && !testFrozen) OnPacket(buf, o, now);
                        o += Packet;
                    }
                }
                // The unfinished packet at the end moves to the front of the buffer, and the next
                // read completes it.
                Buffer.BlockCopy(buf, o, buf, 0, have - o);
                have -= o;
            }
        }
        catch (Exception ex)
        {
            if (sess == sessionNo && Running) Paths.Log("Lecture de la capture : " + ex.Message);
        }
    }

    private void OnPacket(byte[] b, int o, DateTime now)
    {
        // The PID is the 13 bits spread over bytes 1 and 2. The 0x40 bit of byte 1 marks the first
        // packet of a PES or section.
        int pid = ((b[o + 1] & 0x1F) << 8) | b[o + 2];
        bool start = (b[o + 1] & 0x40) != 0;
        // Champ d'adaptation : présent si le bit 2 de afc est levé.
        int afc = b[o + 3] >> 4 & 3;
        // When the adaptation field is present, its length byte plus that many bytes come before
        // the payload.
        int p = o + 4 + ((afc & 2) != 0 ? 1 + b[o + 4] : 0);

        if (pid == 0 && start) { pat = b[o..(o + Packet)]; ParsePat(b, p, o + Packet); }
        else if (pid == pmtPid && start) { pmt = b[o..(o + Packet)]; ParsePmt(b, p, o + Packet); }

        // Délai entre l'instant de réception d'un paquet et son PTS, exprimés
        // dans la même horloge.
        if (start && (pid == videoPid || pid == audioPid))
        {
            if (Pts(b, p, o + Packet) is { } pts)
            {
                // Receive time and PTS go into the same Unix scale. Monotonic elapsed time plus
                // the monotonic start's Unix instant, minus the PTS origin, gives how long after
                // its timestamp a packet arrived.
                double lat = (now - clockStart).TotalSeconds + (clockStartUnix - originUnix) - pts;
                if (pid == videoPid) minLatV = Math.Min(minLatV, lat);
                else minLatA = Math.Min(minLatA, lat);
                // Only the minimum is kept. It is logged once, after the 600th timestamped packet
                // of this launch.
                if (++latCount == 600)
                    Paths.Log($"Délais de base : image {minLatV * 1000:0} ms, son {minLatA * 1000:0} ms");
            }
        }

        // Un nouveau segment commence à chaque image-clé (indicateur d'accès aléatoire).
        if (pid == videoPid && start && (afc & 2) != 0 && b[o + 4] > 0 && (b[o + 5] & 0x40) != 0
            && pat is not null && pmt is not null)
        {
            // A new chunk needs a random access indicator (flag 0x40 of a non-empty adaptation
            // field) and a known PAT and PMT. This way every chunk starts on a key frame and
            // carries its own tables.
            if (current is not null) Finish(current, now);
            // The PAT and PMT are copied into the chunk, so a chunk written on its own, or first
            // in a run, can still be demuxed.
            current = new Chunk { Session = sessionNo, WallStart = now, Headers = [.. pat, .. pmt], Pts = Pts(b, p, o + Packet) ?? 0 };
            chunks.Add(current);
        }
        if (current is not null) Append(current, b, o);
    }

    private static double? Pts(byte[] b, int p, int end)
    {
        // A PTS is read only from a PES header (start code 00 00 01) whose PTS flag is set. At
        // least 14 bytes must be there. Otherwise the result is null.
        if (p + 14 > end || b[p] != 0 || b[p + 1] != 0 || b[p + 2] != 1 || (b[p + 7] & 0x80) == 0) return null;
        long v = ((long)(b[p + 9] >> 1 & 7) << 30) | ((long)b[p + 10] << 22) | ((long)(b[p + 11] >> 1) << 15)
                 | ((long)b[p + 12] << 7) | (long)(b[p + 13] >> 1);
        // The PTS is 33 bits at 90 kHz. For example, 900000 ticks gives 10 s.
        return v / 90000.0;
    }

    private void ParsePat(byte[] b, int p, int end)
    {
        if (p >= end) return;
        p += 1 + b[p];
        if (p + 8 > end || b[p] != 0) return;
        int len = ((b[p + 1] & 0x0F) << 8) | b[p + 2];
        // Each program entry is 4 bytes and starts after the 8-byte section header. The 4-byte CRC
        // counted in len is left out. Program number 0 points to the network PID, so it is
        // skipped. Only the first real program is used.
        for (int q = p + 8; q + 4 <= Math.Min(end, p + 3 + len - 4); q += 4)
            if ((b[q] << 8 | b[q + 1]) != 0) { pmtPid = ((b[q + 2] & 0x1F) << 8) | b[q + 3]; break; }
    }

    private void ParsePmt(byte[] b, int p, int end)
    {
        if (p >= end) return;
        p += 1 + b[p];
        // Table id 2 is a PMT. The program info descriptors (pil bytes) are skipped. After that,
        // each stream entry takes 5 bytes plus its own descriptors.
        if (p + 12 > end || b[p] != 2) return;
        int len = ((b[p + 1] & 0x0F) << 8) | b[p + 2];
        int pil = ((b[p + 10] & 0x0F) << 8) | b[p + 11];
        int stop = Math.Min(end, p + 3 + len - 4);
        for (int q = p + 12 + pil; q + 5 <= stop;)
        {
            byte type = b[q];
            int pid = ((b[q + 1] & 0x1F) << 8) | b[q + 2];
            int es = ((b[q + 3] & 0x0F) << 8) | b[q + 4];
            // Only the first H.264 stream (type 0x1B) and the first AAC stream (type 0x0F) are
            // tracked. In a three-track recording, the latencies come from the first audio track
            // only.
            if (type == 0x1B && videoPid < 0) videoPid = pid;
            if (type == 0x0F && audioPid < 0) audioPid = pid;
            q += 5 + es;
        }
    }

    // ------------------------------------------------------- écriture/lecture ---

    private void Append(Chunk c, byte[] b, int o)
    {
        // A block holds 348 whole packets (65424 bytes), so a packet never straddles two blocks.
        if (c.Blocks.Count == 0 || c.Used == BlockSize)
        {
            c.Blocks.Add(pool.TryTake(out var blk) ? blk : new byte[BlockSize]);
            c.Used = 0;
        }
        Buffer.BlockCopy(b, o, c.Blocks[^1], c.Used, Packet);
        c.Used += Packet;
        c.Length += Packet;
        ramBytes += Packet;
    }

    private void Finish(Chunk c, DateTime now)
    {
        c.WallEnd = now;
        c.Done = true;
        lastSegmentAt = DateTime.Now;
        restarts = 0;

        // During a recording, each finished chunk from 3 s before the start onward goes to disk at
        // once, so the recording is not bounded by the RAM budget.
        if (Recording && c.WallEnd > RecordStart - TimeSpan.FromSeconds(3)) Spill(c);

        // Au-delà du budget, on envoie les plus vieux sur le disque.
        while (ramBytes > Budget)
        {
            // Only finished, unpinned chunks still in RAM can be spilled, oldest first. The loop
            // stops if none is left or a write fails, rather than spinning.
            var old = chunks.FirstOrDefault(x => x.Done && x.InRam && x.Pins == 0);
            if (old is null || !Spill(old)) break;
        }
    }

    /// <summary>Vide la RAM d'un segment dans le fichier courant du lancement.</summary>
    private bool Spill(Chunk c)
    {
        if (!c.InRam) return true;
        // A pinned chunk is being read by a save, and an unfinished one is still being appended.
        // Moving either would cut short what the reader sees.
        if (c.Pins > 0 || !c.Done) return false; // en cours d'écriture : ne pas toucher
        try
        {
            // Fichiers de 60 segments, dans le dossier de la session.
            if (spill is null || spill.Count >= 60)
            {
                CloseSpill();
                string path = Path.Combine(Paths.Dir(session), "tampon_" + (++fileNo).ToString("00000") + ".ts");
                spill = new SpillFile
                {
                    Path = path,
                    Writer = new FileStream(path, FileMode.Create, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete, 0x10000),
                };
            }
            // The offset is taken before writing. It is where this chunk's bytes start in the
            // shared file.
            long offset = spill.Writer!.Position;
            for (int i = 0; i < c.Blocks.Count; i++)
                spill.Writer.Write(c.Blocks[i], 0, i == c.Blocks.Count - 1 ? c.Used : BlockSize);
            spill.Writer.Flush();
            c.Disk = spill;
            c.Offset = offset;
            spill.Refs++;
            spill.Count++;
        }
        catch (Exception ex)
        {
            Paths.Log("Tampon sur le disque impossible : " + ex.Message);
            CloseSpill();
            return false;
        }
        // RAM is freed only after the write and the flush have succeeded. After a failure the
        // chunk stays in memory unchanged.
        Release(c);
        return true;
    }

    private void CloseSpill()
    {
        if (spill is null) return;
        try { spill.Writer?.Dispose(); } catch { }
        spill.Writer = null;
        if (spill.Refs == 0) try { File.Delete(spill.Path); } catch { }
        spill = null;
    }

    private void Release(Chunk c)
    {
        if (c.Blocks.Count == 0) return;
        ramBytes -= c.Length;
        // At most 512 blocks (about 32 MB) are pooled. Any extra blocks are left to the GC.
        foreach (var blk in c.Blocks) if (pool.Count < 512) pool.Add(blk);
        c.Blocks.Clear();
        c.Used = 0;
    }

    private void Drop(Chunk c)
    {
        Release(c);
        var sp = c.Disk;
        if (sp is not null)
        {
            c.Disk = null;
            // The file is deleted only when no chunk refers to it and its writer is closed. A file
            // still being filled stays, and CloseSpill removes it later.
            if (--sp.Refs == 0 && sp.Writer is null) try { File.Delete(sp.Path); } catch { }
        }
    }

    /// <summary>
    /// Écrit les en-têtes puis les morceaux d'une même session, depuis la
    /// mémoire ou depuis le disque.
    /// </summary>
    private static async Task WriteRunAsync(Stream dest, List<Chunk> run, CancellationToken ct)
    {
        // Every chunk in a run comes from one session, so the first chunk's PAT/PMT apply to the
        // whole run.
        await dest.WriteAsync(run[0].Headers, ct);
        FileStream? src = null;
        SpillFile? srcOf = null;
        var buf = new byte[1 << 20];
        try
        {
            foreach (var c in run)
            {
                var sp = c.Disk;
                if (sp is not null)
                {
                    // Consecutive chunks from the same spill file share one open stream. Each
                    // chunk still seeks to its own offset.
                    if (!ReferenceEquals(srcOf, sp))
                    {
                        src?.Dispose();
                        src = new FileStream(sp.Path, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete, 0x10000, useAsync: true);
                        srcOf = sp;
                    }
                    src!.Position = c.Offset;
                    long left = c.Length;
                    while (left > 0)
                    {
                        int n = await src.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)), ct);
                        // A short read means the file lost data. Failing here keeps a silently cut
                        // clip from being produced.
                        if (n <= 0) throw new IOException("morceau incomplet sur le disque");
                        await dest.WriteAsync(buf.AsMemory(0, n), ct);
                        left -= n;
                    }
                }
                else
                {
                    for (int i = 0; i < c.Blocks.Count; i++)
                        await dest.WriteAsync(c.Blocks[i].AsMemory(0, i == c.Blocks.Count - 1 ? c.Used : BlockSize), ct);
                }
            }
        }
        finally
        {
            src?.Dispose();
        }
    }

    // --------------------------------------------------------------- redémarrage ---

    private void OnFfmpegExited(object? s, EventArgs e)
    {
        if (!Running || s != ffmpeg) return;
        int code = -1;
        try { code = ((Process)s!).ExitCode; } catch { }
        Restart($"FFmpeg s'est arrêté (code {code})");
    }

    /// <summary>Relance la capture une seule fois à la fois (plusieurs signaux arrivent souvent ensemble).</summary>
    private void Restart(string reason)
    {
        // The exchange lets only the first of several near-simultaneous signals restart. The flag
        // goes back to 0 at the next StartAsync or when giving up.
        if (!Running || Interlocked.Exchange(ref restarting, 1) == 1) return;
        Paths.Log("La capture s'est interrompue (" + reason + ") : " + Ffmpeg.Last(stderrTail));
        _ = Task.Run(() =>
        {
            StopInternal();
            // restarts goes back to 0 each time a chunk finishes. So only failures with no
            // finished segment in between count toward the limit of 3.
            if (++restarts <= 3)
            {
                // Le pilote est occupé (jeu qui démarre, changement d'écran) : on retente
                // assez vite pour limiter le trou dans la capture.
                Problem = "La capture a été interrompue, elle redémarre…";
                StateChanged?.Invoke();
                _ = Task.Delay(2000).ContinueWith(async _ =>
                {
                    if (disposed) return;
                    // resume keeps the buffered chunks. The new process gets a new session number,
                    // and saving treats it as a separate run.
                    if (!await StartAsync(resume: true)) RetryRestart();
                });
            }
            else
            {
                restarting = 0;
                Fail("La capture s'arrête sans cesse. Redémarrez Weltero ; si cela continue, signalez le bug.");
            }
        });
    }

    private void RetryRestart()
    {
        // Plafonné comme Restart : sans cela un échec permanent (écran débranché,
        // sortie protégée) relancerait FFmpeg toutes les 3 s.
        if (disposed) return;
        if (++restarts <= 3)
            _ = Task.Delay(3000).ContinueWith(async _ =>
            {
                if (!disposed && !Running && !await StartAsync(resume: true)) RetryRestart();
            });
        else
            Fail("La capture n'arrive pas à redémarrer. Redémarrez Weltero ; si cela continue, signalez le bug.");
    }

    internal void TestKill() { try { ffmpeg?.Kill(entireProcessTree: true); } catch { } }
    private bool testFrozen;

    /// <summary>FFmpeg reste vivant mais le flux n'avance plus (jeu exclusif, pilote bloqué).</summary>
    internal void TestStall() => testFrozen = true;

    /// <summary>Nombre de dossiers de session sur le disque (0 une fois tout nettoyé).</summary>
    internal int TestSessions => Directory.GetDirectories(Paths.Buffer, "session-*").Length;

    private void Fail(string message)
    {
        Problem = message;
        Paths.Log(message);
        StateChanged?.Invoke();
    }

    // ------------------------------------------------------------------ tampon ---

    private void Poll()
    {
        // Garde-fou des exceptions du minuteur : un échec ne doit pas geler le
        // tampon sans laisser de trace.
        try
        {
            Cleanup();
            // Le flux peut s'être figé sans que FFmpeg ne quitte : on repart alors
            // sur un autre lancement plutôt que de laisser le tampon au point mort.
            if (Running && DateTime.Now - lastSegmentAt > TimeSpan.FromSeconds(8))
                Restart("plus aucune image depuis 8 s");
        }
        catch (Exception ex) { Paths.Log("Tampon : " + ex.Message); }
    }

    /// <summary>Supprime les morceaux trop anciens pour le tampon ou un enregistrement en cours.</summary>
    private void Cleanup()
    {
        // Chunks are kept for the replay length (at least 5 s) plus 10 s. With 30 s, anything that
        // ended more than 40 s ago can go.
        var keep = Now - TimeSpan.FromSeconds(Math.Max(settings.ReplaySeconds, 5) + 10);
        lock (gate)
        {
            // An active recording keeps everything from 3 s before its start, the same margin used
            // for spilling.
            if (Recording && RecordStart - TimeSpan.FromSeconds(3) < keep) keep = RecordStart - TimeSpan.FromSeconds(3);
            // Each save in progress holds its own start time, so its chunks cannot be dropped
            // mid-save.
            foreach (var f in protectFrom) if (f < keep) keep = f;
            // Removal stops at the first chunk that must stay. Chunks are in capture order, so
            // nothing newer is checked past it.
            while (chunks.Count > 0 && chunks[0].Done && chunks[0].Pins == 0 && chunks[0].WallEnd < keep)
            {
                Drop(chunks[0]);
                chunks.RemoveAt(0);
            }
        }
    }

    // ----------------------------------------------------------- sauvegarde ---

    /// <summary>Enregistre les <paramref name="seconds"/> dernières secondes du tampon.</summary>
    public Task<string> SaveReplayAsync(string output, int seconds, CancellationToken ct = default)
    {
        var now = Now;
        return SaveRangeAsync(output, now - TimeSpan.FromSeconds(seconds), now, ct);
    }

    public void StartRecording()
    {
        if (!Running || Recording) return;
        lock (gate)
        {
            RecordStart = Now;
            Recording = true;
            // Les morceaux récents partent sur le disque dès maintenant, pour que
            // l'enregistrement ne soit pas limité par la mémoire.
            foreach (var c in chunks)
                if (c.Done && c.WallEnd > RecordStart - TimeSpan.FromSeconds(3)) Spill(c);
        }
        Paths.Log("Enregistrement démarré");
        StateChanged?.Invoke();
    }

    public async Task<string> StopRecordingAsync(string output, CancellationToken ct = default)
    {
        if (!Recording) throw new InvalidOperationException("Aucun enregistrement en cours.");
        var from = RecordStart;
        var to = Now;
        // Le début de l'enregistrement est protégé du nettoyage, qui sinon
        // effacerait des morceaux pendant la sauvegarde.
        lock (gate) protectFrom.Add(from);
        Recording = false;
        StateChanged?.Invoke();
        try { return await SaveRangeAsync(output, from, to, ct); }
        finally { lock (gate) protectFrom.Remove(from); }
    }

    public TimeSpan RecordingElapsed => Recording ? Now - RecordStart : TimeSpan.Zero;

    private readonly List<DateTime> protectFrom = [];

    private async Task<string> SaveRangeAsync(string output, DateTime from, DateTime to, CancellationToken ct)
    {
        lock (gate)
        {
            if (!Running && chunks.Count == 0) throw new InvalidOperationException("La capture n'est pas active.");
        }
        lock (gate) protectFrom.Add(from);
        List<Chunk> parts = [];
        var list = new List<string>();
        try
        {
            // Attendre que la fin soit dans les morceaux terminés.
            var settle = DateTime.Now + TimeSpan.FromSeconds(4);
            while (true)
            {
                lock (gate) { if (chunks.Any(x => x.Done && x.WallEnd >= to)) break; }
                if (DateTime.Now > settle) break;
                await Task.Delay(100, ct);
            }

            lock (gate)
            {
                // Morceaux qui recouvrent l'intervalle demandé.
                parts = chunks.Where(c => c.Done && c.WallEnd > from && c.WallStart < to + TimeSpan.FromSeconds(0.05)).ToList();
                // Un fichier peut avoir disparu (disque débranché, disque plein) :
                // on retire ces morceaux plutôt que de faire échouer toute la sauvegarde.
                parts.RemoveAll(c => c.Disk is not null && !File.Exists(c.Disk.Path));
                // Pins stop spilling and cleanup from touching these chunks until the finally
                // block below.
                foreach (var c in parts) c.Pins++;
            }

            if (parts.Count == 0)
                throw new InvalidOperationException("Rien n'a encore été capturé : réessayez dans quelques secondes.");

            // Morceaux regroupés par session de FFmpeg : chaque série est un flux continu.
            var runs = new List<List<Chunk>>();
            foreach (var c in parts)
            {
                // Only neighbouring chunks of the same session form a run, because timestamps
                // restart with each FFmpeg process.
                if (runs.Count > 0 && runs[^1][^1].Session == c.Session) runs[^1].Add(c);
                else runs.Add([c]);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            var partial = output + ".partiel.mp4";
            try
            {
                if (runs.Count == 1)
                {
                    // Une seule session : les morceaux passent directement par l'entrée de FFmpeg.
                    var duration = to - parts[0].WallStart;
                    List<string> cmd = ["-hide_banner", "-loglevel", "error", "-y", "-f", "mpegts", "-i", "pipe:0",
                                        "-map", "0", "-c", "copy"];
                    // -t is added only when it actually cuts something: the end falls more than
                    // 0.02 s before the last chunk's end, and the duration is over 0.05 s.
                    if (duration.TotalSeconds > 0.05 && duration.TotalSeconds < (parts[^1].WallEnd - parts[0].WallStart).TotalSeconds - 0.02)
                        // Durée en secondes, au format invariant.
                        cmd.AddRange(["-t", duration.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture)]);
                    cmd.AddRange(["-movflags", "+faststart", partial]);
                    var (code, err) = await RunWithInputAsync(cmd, parts, ct);
                    if (code != 0 || !File.Exists(partial))
                        throw new InvalidOperationException("assemblage impossible : " + Ffmpeg.Last(err));
                }
                else
                {
                    // Plusieurs sessions : chaque série est copiée dans un fichier, puis
                    // l'ensemble est assemblé par le démultiplexeur concat.
                    var pieces = new List<(string Path, DateTime Start, double Dur, double Pts)>();
                    foreach (var run in runs)
                    {
                        var piece = Path.Combine(Paths.Cache, $"morceaux-{Guid.NewGuid():N}.ts");
                        list.Add(piece);
                        await using (var fs = new FileStream(piece, FileMode.Create, FileAccess.Write, FileShare.Read, 0x10000, useAsync: true))
                        {
                            await WriteRunAsync(fs, run, ct);
                        }
                        pieces.Add((piece, run[0].WallStart, (run[^1].WallEnd - run[0].WallStart).TotalSeconds, run[0].Pts));
                    }

                    // Script ffconcat : chaque morceau est borné par inpoint/outpoint à partir de ses PTS.
                    var script = Path.Combine(Paths.Cache, $"assemblage-{Guid.NewGuid():N}.txt");
                    list.Add(script);
                    var spec = new StringBuilder("ffconcat version 1.0\n");
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        // Single quotes in paths are closed, escaped and reopened, as the ffconcat
                        // quoting expects.
                        spec.Append("file '").Append(pieces[i].Path.Replace("'", "'\\''")).Append("'\n");
                        // Pieces before the last are shortened by 10 ms so that neighbouring
                        // pieces don't overlap. The last one stops at the requested end. For
                        // example, a 12 s piece that started 9.5 s before "to" gets 9.5 s.
                        double dur = i == pieces.Count - 1 ? Math.Min(pieces[i].Dur, (to - pieces[i].Start).TotalSeconds) : pieces[i].Dur - 0.010;
                        // Pieces of 0.05 s or less get no bounds and are concatenated whole.
                        if (dur > 0.05)
                            spec.Append("duration ").Append(dur.ToString("0.000", CultureInfo.InvariantCulture))
                                .Append("\ninpoint ").Append(pieces[i].Pts.ToString("0.000", CultureInfo.InvariantCulture))
                                .Append("\noutpoint ").Append((pieces[i].Pts + dur).ToString("0.000", CultureInfo.InvariantCulture)).Append('\n');
                    }
                    // UTF-8 sans BOM, pour que l'en-tête ffconcat ouvre le fichier.
                    await File.WriteAllTextAsync(script, spec.ToString(), new UTF8Encoding(false), ct);
                    var (code, _, err) = await Ffmpeg.RunAsync(
                        ["-hide_banner", "-loglevel", "error", "-y", "-f", "concat", "-safe", "0", "-i", script,
                         "-map", "0", "-c", "copy", "-movflags", "+faststart", partial], ct, timeout: TimeSpan.FromMinutes(20));
                    if (code != 0 || !File.Exists(partial)) throw new InvalidOperationException("assemblage impossible : " + Ffmpeg.Last(err));
                }
                // The output is replaced only after FFmpeg has succeeded, so a failed save never
                // overwrites an existing file.
                File.Move(partial, output, overwrite: true);
            }
            finally
            {
                try { if (File.Exists(partial)) File.Delete(partial); } catch { }
            }
            Paths.Log($"Clip enregistré : {output} ({parts.Count} morceaux, {parts.Count(c => c.InRam)} en mémoire)");
            return output;
        }
        finally
        {
            lock (gate)
            {
                foreach (var c in parts) if (--c.Pins == 0 && !chunks.Contains(c)) Drop(c);
                protectFrom.Remove(from);
            }
            foreach (var f in list) try { File.Delete(f); } catch { }
        }
    }

    /// <summary>Envoie des morceaux binaires sur stdin d'un processus FFmpeg et récupère son code et ses erreurs.</summary>
    private static async Task<(int Code, string Error)> RunWithInputAsync(
        List<string> args, List<Chunk> parts, CancellationToken ct)
    {
        using var p = Process.Start(Ffmpeg.StartInfo(Ffmpeg.Exe, args, redirectInput: true))!;
        // stderr and stdout are drained while stdin is written. Otherwise a full pipe could block
        // FFmpeg and this writer together.
        var err = p.StandardError.ReadToEndAsync(ct);
        var output = p.StandardOutput.ReadToEndAsync(ct);
        // Borné : sans garde-fou, un FFmpeg bloqué (pilote, disque) aurait gelé
        // définitivement l'assemblage.
        using var guard = CancellationTokenSource.CreateLinkedTokenSource(ct);
        guard.CancelAfter(TimeSpan.FromMinutes(30));
        try
        {
            try
            {
                // Si FFmpeg s'arrête (fichier illisible, argument refusé), stdin se ferme :
                // l'erreur d'écriture est ignorée.
                var input = p.StandardInput.BaseStream;
                await WriteRunAsync(input, parts, guard.Token);
                await input.FlushAsync(guard.Token);
            }
            catch (IOException) { }
            // Closing stdin signals end of input, and FFmpeg then finishes the MP4.
            try { p.StandardInput.Close(); }
            catch { }
            await p.WaitForExitAsync(guard.Token);
        }
        catch (OperationCanceledException)
        {
            // Délai dépassé ou annulation : FFmpeg est arrêté.
            try { p.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        await output;
        return (p.ExitCode, await err);
    }

    // ----------------------------------------------------------------- arrêt ---

    public void Stop()
    {
        if (Recording) { Recording = false; Paths.Log("Enregistrement abandonné : la capture a été arrêtée"); }
        StopInternal();
        StateChanged?.Invoke();
    }

    private void StopInternal()
    {
        Running = false;
        poll?.Dispose();
        poll = null;
        runCts?.Cancel();
        if (ffmpeg is not null)
        {
            try
            {
                if (!ffmpeg.HasExited)
                {
                    // 'q' asks FFmpeg to stop cleanly. It is killed if it hasn't exited after 3 s,
                    // or if the write fails.
                    ffmpeg.StandardInput.Write('q');
                    ffmpeg.StandardInput.Flush();
                    if (!ffmpeg.WaitForExit(3000)) ffmpeg.Kill(entireProcessTree: true);
                }
            }
            catch { try { ffmpeg.Kill(entireProcessTree: true); } catch { } }
            ffmpeg.Dispose();
            ffmpeg = null;
        }
        gameFeed?.Dispose(); gameFeed = null;
        micFeed?.Dispose(); micFeed = null;
        lock (gate)
        {
            // A chunk with no closing key frame would end mid-GOP, so it is removed.
            if (current is { Done: false })
            {
                // Morceau à moitié écrit au moment de l'arrêt : on l'abandonne pour ne pas le mélanger au suivant.
                chunks.Remove(current);
                Drop(current);
            }
            current = null;
            // Raising sessionNo makes the old reader's remaining packets ignored. The next start
            // takes a higher number still.
            sessionNo++;
        }
    }

    private void CleanOldSessions()
    {
        // The folders that hold files of chunks pinned by a save in progress stay.
        HashSet<string?> kept;
        lock (gate) kept = [.. chunks.Where(c => c.Pins > 0 && c.Disk is not null).Select(c => Path.GetDirectoryName(c.Disk!.Path))];
        foreach (var d in Directory.EnumerateDirectories(Paths.Buffer, "session-*"))
            if (!kept.Contains(d)) try { Directory.Delete(d, true); } catch { }
    }

    public void Dispose()
    {
        disposed = true;
        Stop();
        lock (gate)
        {
            // Chunks pinned by a save in progress stay, along with their files. The save's finally
            // block only unpins them.
            foreach (var c in chunks) if (c.Pins == 0) Drop(c);
            chunks.RemoveAll(c => c.Pins == 0);
            CloseSpill();
        }
        try { if (session.Length > 0) CleanOldSessions(); } catch { }
    }
    private bool disposed;
}
