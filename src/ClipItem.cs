/*
 * Wraps a Clip for WPF binding, turning its fields into display text and brushes looked up from
 * application resources by key. The constructor starts an asynchronous thumbnail load that later
 * publishes a decoded image through Thumb. Refresh re-raises notifications for the text and star
 * properties so bound views reread them after the Clip changes.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Weltero.Services;

namespace Weltero
{
    public sealed class ClipItem : INotifyPropertyChanged
    {
        public Clip Clip { get; }
        public ClipItem(Clip c) { Clip = c; LoadThumb(); }

        public string Title => Clip.Title;
        public string Sub => $"{Clip.Game} · {Clip.Created:HH:mm}";
        public string Kind => Clip.Kind;
        /// <summary>
        /// Kinds other than the two listed fall back to RecSoft; FindResource throws if a key is
        /// missing.
        /// </summary>
        public Brush KindBrush => (Brush)Application.Current.FindResource(
            Clip.Kind switch { "Rejouer" => "GlaceSoft", "Montage" => "BraiseSoft", _ => "RecSoft" });
        bool selected;
        public bool Selected { get => selected; set { selected = value; Notify(nameof(Selected)); } }
        /// <summary>
        /// Durations of an hour or more add an hours field: 3725 s gives 1:02:05, while 95 s gives
        /// 1:35.
        /// </summary>
        public string DurationText => Clip.Duration >= 3600 ? System.TimeSpan.FromSeconds(Clip.Duration).ToString(@"h\:mm\:ss") : System.TimeSpan.FromSeconds(Clip.Duration).ToString(@"m\:ss");

        public Brush StarFill => Clip.Favorite
            ? (Brush)Application.Current.FindResource("Braise") : Brushes.Transparent;
        public Brush StarStroke => Clip.Favorite
            ? (Brush)Application.Current.FindResource("Braise")
            : (Brush)Application.Current.FindResource("TextSoft");

        /// <summary>
        /// The constructor does not await this; with no path or a failed decode, Thumb stays null.
        /// </summary>
        public async void LoadThumb()
        {
            var path = await ClipLibrary.ThumbnailAsync(Clip);
            if (path == null) return;
            try
            {
                Thumb = await System.Threading.Tasks.Task.Run(() =>
                {
                    var bmp = new BitmapImage();
                    using (var fs = File.OpenRead(path))
                    {
                        bmp.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the file can be closed
                        // afterwards.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.DecodePixelWidth = 480;
                        bmp.StreamSource = fs;
                        bmp.EndInit();
                        // Freezing lets the bitmap built on a worker thread be used by the UI
                        // thread.
                        bmp.Freeze();
                        return bmp;
                    }
                });
                Notify(nameof(Thumb));
            }
            catch { }
        }

        public ImageSource? Thumb { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        public void Refresh()
        {
            foreach (var p in new[] { nameof(Title), nameof(Sub), nameof(StarFill), nameof(StarStroke), nameof(DurationText) })
                Notify(p);
        }
        void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
