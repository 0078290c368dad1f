using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Weltero.Editing
{
    /// <summary>
    /// Un clip dans sa piste : une tranche d'un fichier, avec sa vitesse, sa place
    /// et les retouches qui lui sont propres. Position et durée sont en secondes
    /// de montage, la durée telle qu'elle sera lue — pas celle du fichier.
    /// </summary>
    public sealed class Item
    {
        /// <summary>
        /// A new id on every construction; Copy replaces it, so a copied clip never shares the id
        /// of its original.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>Fichier d'où vient le contenu ; vide pour les clips de titre.</summary>
        public string File { get; set; } = "";
        public string Name { get; set; } = "";

        // Où il se place sur la piste, et quelle durée il occupe (vitesse comprise).
        public double Start { get; set; }
        public double Length { get; set; }

        [JsonIgnore] public double End => Start + Length;

        // Quelle tranche du fichier il prend, et à quel rythme.
        public double In { get; set; }                       // seconde de la source où il commence
        /// <summary>
        /// Seconds of source consumed: 4 s on the timeline at speed 2 uses 8 s of the file.
        /// </summary>
        [JsonIgnore] public double SourceUsed => Length * Speed;
        public double SourceLength { get; set; }             // durée du fichier, en secondes
        public double Speed { get; set; } = 1;               // 1 = normal, 2 = deux fois plus vite

        // Les pistes son du fichier.
        public int AudioStream { get; set; }
        public int AudioStreams { get; set; } = 1;
        public double Volume { get; set; } = 1;
        public double Zoom { get; set; } = 1;                // gros plan, centré

        public string Look { get; set; } = "";               // Project.Looks
        public string Transition { get; set; } = "";         // arrivée du clip
        public double TransitionLength { get; set; } = 0.5;  // secondes

        public double FadeIn { get; set; }
        public double FadeOut { get; set; }

        // Une ligne posée dessus.
        public string Text { get; set; } = "";
        public string TextStyle { get; set; } = "Bandeau";   // Project.TextStyles
        public string TextColor { get; set; } = "#FFFFFF";

        /// <summary>
        /// A deep copy through JSON, with a fresh id.
        /// </summary>
        public Item Copy() => JsonSerializer.Deserialize<Item>(JsonSerializer.Serialize(this))!.WithNewId();
        private Item WithNewId() { Id = Guid.NewGuid().ToString("N"); return this; }
    }

    /// <summary>Une rangée du montage : une piste vidéo, l'audio à part.</summary>
    public sealed class Track
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public TrackKind Kind { get; set; }
        public string Name { get; set; } = "";
        public double Volume { get; set; } = 1;
        public bool Muted { get; set; }
        public List<Item> Items { get; set; } = new();
    }

    /// <summary>
    /// Un montage : des pistes dont les clips sont tranchés dans les vidéos.
    /// La durée est déduite des pistes. Enregistré en JSON lisible.
    /// </summary>
    public sealed class Project
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Nouveau montage";
        public DateTime Created { get; set; } = DateTime.Now;
        public DateTime Modified { get; set; } = DateTime.Now;

        public int Width { get; set; } = 1920;
        public int Height { get; set; } = 1080;
        public int Fps { get; set; } = 60;

        public List<Track> Tracks { get; set; } = new();

        /// <summary>
        /// The end of the latest clip on any track; 0 when there are no clips.
        /// </summary>
        [JsonIgnore] public double Duration => Tracks.SelectMany(t => t.Items).Select(i => i.End).DefaultIfEmpty(0).Max();

        /// <summary>Un montage neuf : une piste de textes, une de vidéo, une de musique.</summary>
        public static Project CreateDefault(string name) => new()
        {
            Name = name,
            Tracks =
            {
                new Track { Kind = TrackKind.Text,  Name = "Textes" },
                new Track { Kind = TrackKind.Video, Name = "Vidéo" },
                new Track { Kind = TrackKind.Audio, Name = "Musique" }
            }
        };

        /// <summary>
        /// Throws when there is no video track; Repair guarantees one for projects loaded from
        /// files.
        /// </summary>
        public Track MainVideo => Tracks.First(t => t.Kind == TrackKind.Video);

        public static string Folder => Services.Paths.Dir(Path.Combine(Services.Paths.AppData, "montages"));

        public static readonly string[] Looks = { "", "Couleurs vives", "Noir et blanc", "Cinéma", "Rétro" };
        public static readonly string[] Transitions = { "", "Fondu enchaîné", "Fondu au noir", "Glissement", "Flash" };
        public static readonly string[] TextStyles = { "Bandeau", "Titre", "Sous-titre", "Légende" };

        private string FilePath => Path.Combine(Folder, Id + ".json");

        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public string ToJson() => JsonSerializer.Serialize(this, Json);
        public static Project FromJson(string json) => JsonSerializer.Deserialize<Project>(json, Json)!;

        public void Save()
        {
            Modified = DateTime.Now;
            var tmp = FilePath + ".tmp";
            // Écrit à côté puis remplace : une écriture interrompue ne gâche pas le fichier en place.
            File.WriteAllText(tmp, ToJson());
            // Overwrites in one step; the temporary file holds the full text before the old file
            // is replaced.
            File.Move(tmp, FilePath, overwrite: true);
        }

        public static List<Project> LoadAll()
        {
            var list = new List<Project>();
            foreach (var file in Directory.EnumerateFiles(Folder, "*.json"))
            {
                try
                {
                    var p = FromJson(File.ReadAllText(file));
                    // The file name wins over the id stored inside, so Save and Delete address the
                    // file that was read.
                    p.Id = Path.GetFileNameWithoutExtension(file);
                    // An unreadable file is logged and skipped, so one bad project does not stop
                    // the others from loading.
                    p.Repair();
                    list.Add(p);
                }
                catch (Exception ex) { Services.Paths.Log($"Montage illisible {file} : {ex.Message}"); }
            }
            return list.OrderByDescending(p => p.Modified).ToList();
        }

        public void Delete()
        {
            try { File.Delete(FilePath); } catch (Exception ex) { Services.Paths.Log("Suppression du montage : " + ex.Message); }
        }

        /// <summary>
        /// Remet en état un montage lu d'un fichier : listes absentes, clips vides,
        /// valeurs hors bornes.
        /// </summary>
        public void Repair()
        {
            Tracks ??= new List<Track>();
            Tracks.RemoveAll(t => t is null);
            // Une piste vidéo est nécessaire (MainVideo).
            if (!Tracks.Any(t => t.Kind == TrackKind.Video))
                Tracks.Insert(0, new Track { Kind = TrackKind.Video, Name = "Vidéo" });
            foreach (var track in Tracks)
            {
                track.Items ??= new List<Item>();
                // Un clip sans durée, ou sans fichier hors des pistes de texte, est retiré.
                track.Items.RemoveAll(i => i is null || i.Length <= 0.01 || (track.Kind != TrackKind.Text && string.IsNullOrEmpty(i.File)));
                foreach (var item in track.Items)
                {
                    // Non-finite values such as NaN reset to the default before clamping, since
                    // Math.Clamp would keep NaN.
                    item.Speed = Math.Clamp(double.IsFinite(item.Speed) ? item.Speed : 1, 0.25, 4);
                    item.Volume = Math.Clamp(double.IsFinite(item.Volume) ? item.Volume : 1, 0, 2);
                    item.Zoom = Math.Clamp(double.IsFinite(item.Zoom) ? item.Zoom : 1, 1, 3);
                    item.Start = Math.Max(0, item.Start);
                    item.In = Math.Max(0, item.In);
                    // Un null venu d'un fichier écrit à la main reprend la valeur par défaut.
                    item.Text ??= ""; item.Look ??= "";
                    item.Transition ??= ""; item.TextStyle ??= "Bandeau";
                    item.TextColor ??= "#FFFFFF"; item.Name ??= "";
                }
            }
            // Des dimensions ou une cadence hors bornes reprennent les valeurs par défaut.
            Width = Width is >= 320 and <= 3840 ? Width : 1920;
            Height = Height is >= 240 and <= 3840 ? Height : 1080;
            // Only 30 and 60 are accepted; any other rate becomes 60.
            Fps = Fps == 30 || Fps == 60 ? Fps : 60;
        }
    }

    /// <summary>
    /// Modifications annulables : la pile ne voit que des montages entiers,
    /// conservés en JSON.
    /// </summary>
    public sealed class History
    {
        private readonly Stack<string> undo = new();
        private readonly Stack<string> redo = new();

        public bool CanUndo => undo.Count > 0;
        public bool CanRedo => redo.Count > 0;

        public void Push(Project p)
        {
            undo.Push(p.ToJson());
            // Au-delà de cent états, les plus anciens sont oubliés.
            if (undo.Count > 100)
            {
                // The stack enumerates newest first: the 100 newest are taken and reversed so
                // pushing them back restores the order.
                var kept = undo.Take(100).Reverse().ToList();
                undo.Clear(); foreach (var k in kept) undo.Push(k);
            }
            // A new edit makes the undone states unreachable, so redo is emptied.
            redo.Clear();
        }

        public Project? Undo(Project current)
        {
            if (!CanUndo) return null;
            // The current state goes on the opposite stack before restoring, so the step can be
            // reversed.
            redo.Push(current.ToJson());
            return Restore(undo.Pop(), current);
        }

        public Project? Redo(Project current)
        {
            if (!CanRedo) return null;
            undo.Push(current.ToJson());
            return Restore(redo.Pop(), current);
        }

        private static Project Restore(string json, Project current)
        {
            var p = Project.FromJson(json);
            // The stored id is replaced with the current one so a restored state still saves to
            // the same file.
            p.Id = current.Id;   // même montage, fichier inchangé
            return p;
        }
    }
}
