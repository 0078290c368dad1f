/*
 * Starts the application. A first argument naming a self-test or the screenshot tool runs that
 * routine, and its integer result becomes the exit code. Otherwise a named mutex keeps a single
 * running instance, and a second launch signals a named event that brings the first instance's
 * window forward. The normal path then runs the startup update check, builds Core, the main window
 * and the tray, ties Core's state changes to the tray tooltip, and starts capture. Quit and
 * InstallUpdateNow share one shutdown order: settle any ongoing recording, close the window,
 * dispose tray and core, then install a downloaded update.
 */
using System.Windows;
using System.Windows.Threading;
using Weltero.Services;

namespace Weltero;

public partial class App : Application
{
    Mutex? single;
    EventWaitHandle? showSignal;
    Core? core;
    MainWindow? window;
    Tray? tray;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        // Unhandled exceptions on the UI dispatcher are logged and marked handled, so the process
        // keeps running instead of terminating.
        DispatcherUnhandledException += (_, ex) =>
        {
            Paths.Log("ERREUR NON PRÉVUE : " + ex.Exception);
            ex.Handled = true;
        };

        // Each switch is compared for exact equality with the first argument and needs at least
        // one more argument. With fewer arguments, none of these branches match and normal startup
        // follows.
        if (args.Length >= 2 && args[0] == "--selftest-capture")
        {
            Shutdown(await Tests.CaptureTest.RunAsync(args[1]));
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-restart")
        {
            Shutdown(await Tests.RestartTest.RunAsync(args[1]));
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-sync")
        {
            Shutdown(await Tests.SyncTest.RunAsync(args[1]));
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-overlay")
        {
            Shutdown(await Tests.OverlayTest.RunAsync(args[1]));
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-editor")
        {
            // The third argument is optional here and is passed as null when absent.
            Shutdown(await Tests.EditorTest.RunAsync(args[1], args.Length > 2 ? args[2] : null));
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-edit")
        {
            Shutdown(await Tests.EditTest.RunAsync(args[1], args.Length > 2 ? args[2] : null));
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-trim")
        {
            Shutdown(await Tests.TrimTest.RunAsync(args[1], args.Length > 2 ? args[2] : null));
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-app")
        {
            Shutdown(await Tests.AppTest.RunAsync(args[1]));
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest")
        {
            Shutdown(await Tests.SelfTest.RunAsync(args[1]));
            return;
        }
        // The screenshot tool needs two arguments after the switch, so three in all.
        if (args.Length >= 3 && args[0] == "--screenshot")
        {
            Shutdown(await Tests.Screenshot.RunAsync(args[1], args[2]));
            return;
        }

        // The mutex is requested as initially owned; first is true only when this call created it,
        // so any later process gets false.
        single = new Mutex(true, "Weltero-instance-unique", out bool first);
        // AutoReset means each Set releases one waiter and then the event resets itself, so every
        // second launch produces exactly one show request.
        showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Weltero-afficher");
        if (!first)
        {
            // Une instance tourne déjà : on lui demande de s'afficher et on sort.
            showSignal.Set();
            Shutdown();
            return;
        }
        // The wait repeats (executeOnlyOnce is false) with no timeout (-1) on a thread-pool
        // thread. Each signal posts ShowWindow to the UI dispatcher, because the window can only
        // be touched there.
        ThreadPool.RegisterWaitForSingleObject(showSignal, (_, _) =>
            Dispatcher.BeginInvoke(ShowWindow), null, -1, false);

        Paths.Log($"Démarrage de Weltero {BugReport.Version}");

        var discreet = args.Contains("--discret");
        // Les tests automatiques (WELTERO_NO_UPDATE=1) lancent l'exécutable à chaque
        // passage : il ne doit pas vérifier les mises à jour.
        var update = Environment.GetEnvironmentVariable("WELTERO_NO_UPDATE") != "1";
        // A true result means an update was installed. The mutex is released before shutdown so
        // that another process can own it as the first instance.
        if (update && await UpdateGateAsync(discreet))
        {
            single.ReleaseMutex();
            Shutdown();
            return;
        }

        Services.Startup.Refresh();
        core = new Core();
        window = new MainWindow(core);
        MainWindow = window;
        tray = new Tray(core, ShowWindow, Quit);
        // Tooltip priority: recording wins over an active replay buffer, which wins over the plain
        // name.
        core.StateChanged += () =>
            tray?.SetTooltip(core.Engine.Recording ? "Weltero · enregistrement en cours"
                : core.Engine.Running ? "Weltero · rejouer actif (" + core.Settings.HotkeyReplay + ")"
                : "Weltero");
        // With "--discret" anywhere in the arguments, the window stays hidden and the update
        // splash is skipped too.
        if (!discreet) window.Show();
        await core.StartAsync();
        SelfUpdate.Start();
    }

    /// <summary>
    /// Vérifie les mises à jour au démarrage et attend le résultat : si une mise à
    /// jour a été installée, l'application redémarre sur la nouvelle version.
    /// </summary>
    async Task<bool> UpdateGateAsync(bool discreet)
    {
        // Report calls go through Dispatcher.BeginInvoke so the splash is updated on the UI
        // thread, whichever thread calls back. Any exception counts as "no update installed" and
        // startup continues. The finally block closes the splash in every case.
        UpdateSplash? splash = null;
        if (!discreet)
        {
            splash = new UpdateSplash();
            splash.Show();
        }
        try
        {
            return await SelfUpdate.UpdateAtStartupAsync(
                (text, progress) => Dispatcher.BeginInvoke(() => splash?.Report(text, progress)),
                discreet);
        }
        catch (Exception ex)
        {
            Paths.Log("Mise à jour au démarrage : " + ex.Message);
            return false;
        }
        finally { splash?.Close(); }
    }

    void ShowWindow()
    {
        if (window == null) return;
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    async void Quit()
    {
        // If startup has not built core and window, there is nothing to save or dispose, so the
        // app shuts down directly.
        if (core == null || window == null)
        {
            Shutdown();
            return;
        }
        if (core.Engine.Recording)
        {
            // Un enregistrement en cours ne doit rien perdre.
            ShowWindow();
            // Choices map to indexes: 0 cancels and keeps the app running, 1 quits and drops the
            // recording, 2 stops and saves it through ToggleRecordingAsync before shutting down.
            int choice = await window.Ask(
                "Un enregistrement est en cours", "Voulez-vous l'enregistrer avant de quitter ?",
                "Annuler", "Quitter sans garder", "Enregistrer et quitter");
            if (choice == 0) return;
            if (choice == 2) await core.ToggleRecordingAsync();
        }
        window.Quitting = true;
        window.Close();
        tray?.Dispose();
        core.Dispose();
        // An update that was already downloaded is installed on a normal quit, without restarting
        // the app.
        if (SelfUpdate.Ready != null) SelfUpdate.Install(restart: false);
        Paths.Log("Weltero fermé");
        Shutdown();
    }

    /// <summary>
    /// Installe la mise à jour déjà téléchargée maintenant, sans attendre que
    /// l'utilisateur quitte. L'enregistrement, s'il y en a un, est gardé.
    /// </summary>
    public async void InstallUpdateNow()
    {
        if (core == null || window == null || SelfUpdate.Ready == null) return;
        if (core.Engine.Recording)
        {
            // Only two choices exist here. 0 cancels; 1 saves the recording and proceeds, so the
            // recording is never discarded.
            int choice = await window.Ask(
                "Un enregistrement est en cours", "Il sera enregistré avant la mise à jour.",
                "Annuler", "Enregistrer et mettre à jour");
            if (choice == 0) return;
            await core.ToggleRecordingAsync();
        }
        window.Quitting = true;
        window.Close();
        tray?.Dispose();
        core.Dispose();
        SelfUpdate.Install(restart: true);
        Paths.Log("Weltero fermé pour installer sa mise à jour");
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // After Quit or InstallUpdateNow, tray and core are disposed a second time here.
        // Exceptions are swallowed so the mutex is still disposed and exit completes.
        try { tray?.Dispose(); } catch { }
        try { core?.Dispose(); } catch { }
        single?.Dispose();
        base.OnExit(e);
    }
}
