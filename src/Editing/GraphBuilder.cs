using System.Globalization;
using System.IO;
using System.Text;
using Weltero.Services;

namespace Weltero.Editing;

/// <summary>Construit le graphe FFmpeg (filter_complex) d'un montage — ou d'une
/// plage seulement (rendu partiel).
///
/// Formats :
///  - les pistes vidéo sont composées par overlay sur un fond noir ;
///  - un graphe partiel remplit les trous avec ce fond noir ;
///  - le son des segments suit le montage (fondus/transitions, ajustement de
///    vitesse : atempo) ;
///  - les pistes audio joignent le mixage quand l'audio est demandé ; le texte suit
///    les styles enrichis.
/// </summary>
public sealed class GraphBuilder
{
    private readonly Project project;
    private readonly int width, height, fps;
    private readonly double from;
    private readonly bool withAudio;

    private readonly List<string> inputs = new();
    private readonly StringBuilder fc = new();
    private int inputCount, labelCount;

    public GraphBuilder(Project project, int width, int height, int fps, double from = 0, bool withAudio = true)
    {
        this.project = project;
        this.width = width;
        this.height = height;
        this.fps = fps;
        this.from = Math.Max(0, from);
        this.withAudio = withAudio;
    }

    /// <summary>
    /// A single counter serves every prefix, so each label in the graph is unique whatever its
    /// prefix.
    /// </summary>
    private string L(string prefix) => $"{prefix}{labelCount++}";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Invariant culture with at most three decimals keeps the '.' separator that filter syntax
    /// needs: 1.23456 → "1.235", 2.0 → "2".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", Inv);

    /// <summary>Looks proposés (filtres dans LookFilter).</summary>
    public static readonly string[] Looks = { "Couleurs vives", "Noir et blanc", "Cinéma", "Rétro" };

    public static string LookFilter(string look) => look switch
    {
        "Couleurs vives" => "hue=s=1.45," + Contrast(1.08) + ",",
        "Noir et blanc" => "hue=s=0," + Contrast(1.1) + ",",
        "Cinéma" => "hue=s=0.85," + Contrast(1.12, -4) + ",vignette=PI/5,",
        "Rétro" => "colorchannelmixer=.393:.769:.189:0:.349:.686:.168:0:.272:.534:.131," + Contrast(1.05) + ",noise=alls=12:allf=t,",
        _ => "",
    };

    /// <summary>
    /// Luma becomes (y−128)·factor + 128 + shift, clipped to 0–255. With factor 1.1, y = 200 gives
    /// 207.2; chroma is left unchanged.
    /// </summary>
    private static string Contrast(double factor, double shift = 0)
        => $"lutyuv=y='clip((val-128)*{N(factor)}+{N(128 + shift)},0,255)':u=val:v=val";

    /// <summary>Entrée avec réglages.</summary>
    private int AddInput(string file, double ss, double t)
    {
        // -ss before -i seeks the input itself. -t asks for 0.15 s more than the needed source
        // length; the audio atrim and the overlay on the fixed-length background bound what is
        // actually used.
        inputs.AddRange(new[] { "-hwaccel", "auto", "-ss", N(ss), "-t", N(t + 0.15), "-i", file });
        return inputCount++;
    }

    public Result Build()
    {
        // 0) fond noir du rendu partiel
        double dur = Math.Max(0.04, project.Duration - from);
        string bg = L("v");
        // This background is the bottom of the overlay chain, so its duration sets the video
        // length.
        fc.Append($"color=c=black:s={width}x{height}:r={fps}:d={N(dur)},format=yuv420p[{bg}];\n");

        List<string> audios = new();
        if (withAudio)
        {
            string sil = L("a");
            // The silence goes first so that amix with duration=first makes the mix exactly dur
            // long.
            fc.Append($"anullsrc=r=48000:cl=stereo,atrim=0:{N(dur)}[{sil}];\n");
            audios.Add(sil);
        }

        string current = bg;

        // 1) pistes vidéo
        foreach (var track in project.Tracks.Where(t => t.Kind == TrackKind.Video).Reverse())
        {
            var items = track.Items.OrderBy(i => i.Start).ToList();
            for (int k = 0; k < items.Count; k++)
            {
                var it = items[k];
                // The 1 ms tolerance drops items that end at or just before the start of the
                // range.
                if (it.End <= from + 0.001 || !File.Exists(it.File)) continue;
                var next = k + 1 < items.Count ? items[k + 1] : null;
                current = AddVideoItem(it, next, current, track, audios);
            }
        }

        // 2) pistes audio
        if (withAudio)
        {
            foreach (var track in project.Tracks.Where(t => t.Kind == TrackKind.Audio && !t.Muted))
                foreach (var it in track.Items.Where(i => i.End > from + 0.001 && File.Exists(i.File)))
                    AddAudio(it, track.Volume, audios, AddSource(it, out double l), l, null);
        }

        // 3) texte
        foreach (var track in project.Tracks.Where(t => t.Kind == TrackKind.Text))
            foreach (var it in track.Items.Where(i => i.End > from + 0.001 && i.Text.Trim().Length > 0))
                current = AddText(it, current);

        // 4) sorties
        fc.Append($"[{current}]format=yuv420p[vout]");
        if (withAudio)
        {
            // normalize=0 + alimiter : crête limitée à environ −0,3 dBFS.
            fc.Append(";\n");
            fc.Append(string.Concat(audios.Select(a => $"[{a}]")));
            fc.Append($"amix=inputs={audios.Count}:normalize=0:duration=first,alimiter=limit=0.97:level=false[aout]");
        }

        // graphe → fichier (évite les problèmes d'échappement en ligne de commande)
        string path = Path.Combine(Paths.Cache, $"graphe-{Guid.NewGuid():N}.txt");
        File.WriteAllText(path, fc.ToString(), new System.Text.UTF8Encoding(false));

        return new Result(inputs, path, dur, true, withAudio);
    }

    /// <summary>Entrée d'un segment, à partir de la part encore visible du rendu.</summary>
    private int AddSource(Item it, out double local)
    {
        double into = Math.Max(0, from - it.Start);          // décalage dans le segment, en secondes de montage
        local = Math.Max(0, it.Start - from);                // début du segment dans la sortie
        double ss = it.In + into * it.Speed;                 // In est en secondes sources, comme l'original
        double srcLen = (it.Length - into) * it.Speed;       // durée source restante
        return AddInput(it.File, ss, srcLen);                // (un clip vitesse 2× avance 2(durée−into) en s de source)
    }

    /// <summary>Un segment vidéo : mise à l'échelle, correction, fondus, composition.</summary>
    private string AddVideoItem(Item it, Item next, string under, Track track, List<string> audioLabels)
    {
        int idx = AddSource(it, out double local);
        double into = Math.Max(0, from - it.Start);
        double len = it.Length - into;

        // Dividing PTS by the speed plays the clip faster: at speed 2 a source second lasts half a
        // second. fps then sets the output rate.
        var v = new StringBuilder(
            $"[{idx}:v:0]setpts=(PTS-STARTPTS)/{N(it.Speed)},fps={fps},");

        // Cadrage : la source est mise à l'échelle selon le zoom, rognée au format
        // de sortie si le zoom dépasse 1, puis centrée sur fond noir.
        double z = it.Zoom;
        // This scales to fit a box of zoom × output size. Crop only applies above 1, and pad
        // centres whatever remains smaller.
        v.Append($"scale=w={N(width * z)}:h={N(height * z)}:force_original_aspect_ratio=decrease:force_divisible_by=2,");
        if (z > 1.001)
            v.Append($"crop=w='min(iw,{width})':h='min(ih,{height})',");
        v.Append($"pad={width}:{height}:(ow-iw)/2:(oh-ih)/2:color=black,setsar=1,");

        v.Append(LookFilter(it.Look));
        // An alpha plane is needed for fade with alpha=1 to dissolve into the layer below.
        v.Append("format=yuva420p,");

        // fondus / transitions en entrée, au tempo du montage
        double tr = Math.Clamp(it.TransitionLength, 0.1, Math.Max(0.1, it.Length / 2));
        if (into < tr)
        {
            // A render starting mid-transition keeps only the rest: tr 1, into 0.4 → 0.6 s,
            // starting at frame 0.
            double d = tr - into;
            v.Append(it.Transition switch
            {
                "Fondu enchaîné" => $"fade=t=in:st=0:d={N(d)}:alpha=1,",
                "Fondu au noir" => $"fade=t=in:st=0:d={N(d)},",
                "Flash" => $"fade=t=in:st=0:d={N(d)}:color=white,",
                _ => "",
            });
        }
        // fondus personnalisés
        if (it.FadeIn > 0 && into < it.FadeIn)
            v.Append($"fade=t=in:st=0:d={N(it.FadeIn - into)},");
        // « Fondu au noir » seulement s'il relie au segment qui suit
        // (sinon les clips seraient un à un séparés par un écran noir)
        if (next != null && next.Transition == "Fondu au noir"
            && Math.Abs(next.Start - it.End) < 0.05)
        {
            double e = Math.Clamp(next.TransitionLength, 0.1, Math.Max(0.1, next.Length / 2));
            // The fade ends at the visible end. If len < e it starts at 0 and lasts len.
            v.Append($"fade=t=out:st={N(Math.Max(0, len - e))}:d={N(Math.Min(e, len))},");
        }
        if (it.FadeOut > 0)
            v.Append($"fade=t=out:st={N(Math.Max(0, len - it.FadeOut))}:d={N(Math.Min(it.FadeOut, len))},");

        string clip = L("v");
        // Shifting to the output start comes last, so the fades above use clip-local time from 0.
        v.Append($"setpts=PTS+{N(local)}/TB[{clip}];\n");
        fc.Append(v);

        // composition (glissement : le clip entre par la droite, au tempo du montage)
        string x = "0";
        if (it.Transition == "Glissement" && into < tr)
        {
            // At t = local, x is W·(1 − into/tr), and x reaches 0 after tr − into. With into 0 and
            // tr 1, x is W/2 at local + 0.5.
            x = $"'if(lt(t-{N(local)},{N(tr - into)}),W*(1-(t-{N(local)}+{N(into)})/{N(tr)}),0)'";
        }
        string outv = L("v");
        // eval=frame : position recalculée à chaque image
        fc.Append($"[{under}][{clip}]overlay=x={x}:y=0:eof_action=pass:eval=frame[{outv}];\n");

        if (withAudio && !track.Muted && it.Volume > 0.001 && it.AudioStreams > 0)
            AddAudio(it, track.Volume, audioLabels, idx, local, next);
        return outv;
    }

    private void AddAudio(Item it, double trackVolume, List<string> labels,
        int idx, double local, Item? next)
    {
        double into = Math.Max(0, from - it.Start);
        double len = it.Length - into;
        // The chosen stream is clamped to an index that exists.
        int stream = Math.Clamp(it.AudioStream, 0, Math.Max(0, it.AudioStreams - 1));

        var a = new StringBuilder($"[{idx}:a:{stream}]asetpts=PTS-STARTPTS,aresample=48000,aformat=channel_layouts=stereo,");
        // vitesse sans changement de hauteur (atempo : 0,5–2 par étage)
        double sp = it.Speed;
        // Each atempo stage accepts 0.5–2, so stages are chained: speed 5 → 2, 2, 1.25, and 0.3 →
        // 0.5, 0.6.
        while (sp > 2.0001) { a.Append("atempo=2,"); sp /= 2; }
        while (sp < 0.4999) { a.Append("atempo=0.5,"); sp *= 2; }
        if (Math.Abs(sp - 1) > 0.001) a.Append($"atempo={N(sp)},");

        a.Append($"volume={N(it.Volume * trackVolume)},");
        double tr = Math.Clamp(it.TransitionLength, 0.1, Math.Max(0.1, it.Length / 2));
        if (it.Transition is "Fondu enchaîné" or "Fondu au noir" && into < tr)
            a.Append($"afade=t=in:st=0:d={N(tr - into)},");
        // « Fondu au noir » seulement s'il relie au segment qui suit
        // (sinon les clips seraient un à un séparés par un silence)
        if (next != null && next.Transition == "Fondu au noir"
            && Math.Abs(next.Start - it.End) < 0.05)
        {
            double e = Math.Clamp(next.TransitionLength, 0.1, Math.Max(0.1, next.Length / 2));
            a.Append($"afade=t=out:st={N(Math.Max(0, len - e))}:d={N(Math.Min(e, len))},");
        }
        if (it.FadeIn > 0 && into < it.FadeIn)
            a.Append($"afade=t=in:st=0:d={N(it.FadeIn - into)},");
        if (it.FadeOut > 0)
            a.Append($"afade=t=out:st={N(Math.Max(0, len - it.FadeOut))}:d={N(Math.Min(it.FadeOut, len))},");

        // The audio is trimmed to the visible length, then delayed to its output start in
        // milliseconds on all channels.
        a.Append($"atrim=0:{N(len)},adelay={N(local * 1000)}:all=1");
        string lbl = L("a");
        a.Append($"[{lbl}];\n");
        fc.Append(a);
        labels.Add(lbl);
    }

    private string AddText(Item it, string under)
    {
        // s is negative for text that started before the range. Alpha ramps over 0.3 s at each
        // end: s = −0.1 gives about 0.33 at t = 0.
        double s = it.Start - from, e = it.End - from;
        double st = Math.Max(0, s);
        string alpha = $"'min(1,max(0,if(lt(t,{N(s + 0.3)}),(t-({N(s)}))/0.3,if(gt(t,{N(e - 0.3)}),({N(e)}-t)/0.3,1))))'";
        string en = $"'between(t,{N(st)},{N(e)})'";

        // The text goes through a file with expansion=none, so its characters are never read as
        // filter or expansion syntax.
        string tf = Path.Combine(Paths.Cache, $"texte-{Guid.NewGuid():N}.txt");
        string content = it.TextStyle is "Bandeau" or "Titre" ? it.Text.Trim().ToUpperInvariant() : it.Text.Trim();
        File.WriteAllText(tf, content, new System.Text.UTF8Encoding(false));

        string color = ColorArg(it.TextColor);
        double H = height, W = width;
        var (font, style) = it.TextStyle switch
        {
            "Titre" => (Fonts.Bold, $"fontsize={N(H * 0.095)}:x=(w-text_w)/2:y=(h-text_h)/2:shadowcolor=black@0.6:shadowx={N(H * 0.004)}:shadowy={N(H * 0.004)}"),
            "Sous-titre" => (Fonts.SemiBold, $"fontsize={N(H * 0.045)}:x=(w-text_w)/2:y=h-text_h-{N(H * 0.08)}:box=1:boxcolor=black@0.55:boxborderw={N(H * 0.014)}"),
            "Légende" => (Fonts.Medium, $"fontsize={N(H * 0.034)}:x={N(W * 0.04)}:y={N(H * 0.06)}:box=1:boxcolor=0x0D0E12@0.7:boxborderw={N(H * 0.012)}"),
            _ => (Fonts.Bold, $"fontsize={N(H * 0.07)}:x={N(W * 0.045)}:y={N(H * 0.74)}:shadowcolor=black@0.5:shadowx={N(H * 0.003)}:shadowy={N(H * 0.003)}"),
        };

        string v = L("v");
        var sb = new StringBuilder($"[{under}]");
        // The accent bar sits just under the default text line, which starts at 0.74·H.
        if (it.TextStyle is "Bandeau" or null or "")
            sb.Append($"drawbox=x={N(W * 0.047)}:y={N(H * 0.74 + H * 0.085)}:w={N(W * 0.08)}:h={N(Math.Max(2, H * 0.008))}:color=0xFF5C35:t=fill:enable={en},");
        sb.Append($"drawtext=fontfile='{Escape(font)}':textfile='{Escape(tf)}':expansion=none:"
            + $"fontcolor={color}:alpha={alpha}:enable={en}:{style}[{v}];\n");
        fc.Append(sb);
        return v;
    }

    private static string ColorArg(string hex)
    {
        string h = (hex ?? "").Trim().TrimStart('#');
        // "#ff8800" → "0xff8800". Anything that is not six hex digits falls back to white.
        return h.Length == 6 && h.All(Uri.IsHexDigit) ? "0x" + h : "white";
    }

    private static string Escape(string path)
    {
        if (path.Contains('\''))
            path = ShortPath(path);   // « ' » casse textfile='…' : 8.3 ou rien
        // A bare drive colon would end the option value, so it is escaped, and backslashes become
        // '/'.
        return path.Replace('\\', '/').Replace(":", "\\:");
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetShortPathName(string longPath, System.Text.StringBuilder shortPath, int size);

    private static string ShortPath(string p)
    {
        var sb = new StringBuilder(1024);
        // The call returns 0 on failure, and the path is then kept as is.
        return GetShortPathName(p, sb, sb.Capacity) > 0 ? sb.ToString() : p;
    }

    public sealed record Result(List<string> InputArgs, string FilterFile, double Duration,
        bool HasVideoOut, bool HasAudioOut);
}
