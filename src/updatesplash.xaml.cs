using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Weltero;

public partial class UpdateSplash : Window
{
    public UpdateSplash()
    {
        InitializeComponent();
        // ActualWidth is still zero before layout, so the bar only starts once the window is
        // loaded and the track has been measured.
        Loaded += (_, _) => SetProgress(null);
    }

    public void SetProgress(double? progress)
    {
        if (progress is null)
        {
            Fill.Width = 0;
            Runner.Visibility = Visibility.Visible;
            // If the track is not yet measured, the end is kept at 1 so the animation still has a
            // positive distance to run.
            var end = Math.Max(1, Track.ActualWidth);
            RunnerMove.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-70, end, TimeSpan.FromSeconds(1.2))
                    { RepeatBehavior = RepeatBehavior.Forever });
            return;
        }
        // Passing null removes the running animation so the runner stops before the fill takes
        // over.
        RunnerMove.BeginAnimation(TranslateTransform.XProperty, null);
        Runner.Visibility = Visibility.Hidden;
        Fill.Width = Math.Clamp(progress.Value, 0, 1) * Track.ActualWidth;
    }

    public void Report(string message, double? progress)
    {
        Message.Text = message;
        // on ne réinitialise la barre que quand la mesure (ou l'absence de mesure) est connue —
        // quand la taille du téléchargement est inconnue, on conserve l'animation en cours
        bool runnerShown = Runner.Visibility == Visibility.Visible;
        // Repeated reports with no known size keep the current animation instead of restarting it
        // from the left.
        if (progress is null && runnerShown) return;
        SetProgress(progress);
    }
}
