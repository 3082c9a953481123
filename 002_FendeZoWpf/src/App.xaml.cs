using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FendeZo.Wpf;

/// <summary>
/// L'application client. Un seul exemplaire par session : un second lancement ne l'ouvre
/// pas une seconde fois, il ressort l'exemplaire qui tourne.
///
/// Le dialogue passe par des événements nommés : le processus qui se lance signale au
/// premier qu'il doit s'afficher, puis se ferme.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The mutex name decides what counts as one session: the Local\ prefix keeps the
    /// single-instance rule per logon session, so another user's window does not block this one.
    /// </summary>
    const string NomInstance = @"Local\FendeZo.Fenetre";
    const string NomReveil = @"Local\FendeZo.Fenetre.Afficher";
    const string NomQuitter = @"Local\FendeZo.Fenetre.Quitter";

    Mutex? _instance;
    EventWaitHandle? _reveil, _quitter;
    RegisteredWaitHandle? _attente, _attenteQuitter;

    protected override void OnStartup(StartupEventArgs e)
    {
        bool premier;
        try
        {
            // Taking ownership in the constructor means premier is true only for the process that
            // created the mutex; a later launch gets the existing one without owning it.
            _instance = new Mutex(true, NomInstance, out premier);
        }
        catch (UnauthorizedAccessException)
        {
            // A mutex that exists but cannot be opened is treated as another instance already
            // running, so this launch stops instead of opening a second window.
            premier = false;
        }

        if (!premier)
        {
            // Lancé réduit (démarrage automatique) : pas la peine de ressortir la fenêtre.
            if (!e.Args.Contains("--reduite", StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // Lets the running instance bring its window to the front when woken; without
                    // it Windows may only flash the taskbar button.
                    AllowSetForegroundWindow(TousLesProcessus);
                    using var ev = EventWaitHandle.OpenExisting(NomReveil);
                    ev.Set();
                }
                catch { /* le premier est peut-être en train de se fermer */ }
            }

            // This process never owned the mutex, so it is only closed here, never released.
            _instance?.Dispose();
            _instance = null;
            Shutdown();
            return;
        }

        // Registered only in the instance that stays open, once for every TextBox in the
        // application.
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(SelectionnerAuFocusClavier));

        base.OnStartup(e);

        // Une seule fenêtre, créée ici et réaffichée à chaque réveil.
        MainWindow fenetre = new();
        MainWindow = fenetre;

        // AutoReset: each Set from a second launch wakes exactly one callback, and the wait
        // re-arms itself because executeOnlyOnce is false.
        _reveil = new EventWaitHandle(false, EventResetMode.AutoReset, NomReveil);
        _attente = ThreadPool.RegisterWaitForSingleObject(_reveil,
            (_, _) => Dispatcher.BeginInvoke(fenetre.Afficher), null, Timeout.Infinite, false);

        _quitter = new EventWaitHandle(false, EventResetMode.AutoReset, NomQuitter);
        // executeOnlyOnce is true: quitting happens once, and the wait is not re-armed afterwards.
        _attenteQuitter = ThreadPool.RegisterWaitForSingleObject(_quitter,
            (_, _) => Dispatcher.BeginInvoke(fenetre.QuitterPourDeBon), null, Timeout.Infinite, true);

        SessionEnding += (s, en) => fenetre.QuitterPourDeBon();

        // Demarrer receives whether the launch was minimised, the same switch that keeps a second
        // launch from surfacing the window.
        fenetre.Demarrer(e.Args.Contains("--reduite", StringComparer.OrdinalIgnoreCase));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Waits are unregistered before their handles are disposed, so no callback fires on a
        // closed handle.
        _attente?.Unregister(null);
        _attenteQuitter?.Unregister(null);
        _reveil?.Dispose();
        _quitter?.Dispose();

        if (_instance != null)
        {
            // ReleaseMutex throws if this thread does not own the mutex; the error is ignored so
            // Dispose still runs.
            try { _instance.ReleaseMutex(); } catch { }
            _instance.Dispose();
        }
        base.OnExit(e);
    }

    /// <summary>
    /// Selectionner tout à l'entrée dans un champ. Au clavier (Tab) — à la souris le
    /// clic pose déjà le curseur et la sélection serait jetée dans la foulée.
    /// Les champs à retours à la ligne sont laissés tels quels : là on entre du texte à
    /// la suite, pas du texte à remplacer.
    /// </summary>
    static void SelectionnerAuFocusClavier(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox box) return;
        if (box.AcceptsReturn) return;
        // A mouse click would place the caret right after and drop the selection, so only keyboard
        // entry selects all.
        if (Mouse.LeftButton == MouseButtonState.Pressed) return;

        box.SelectAll();
    }

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int processId);
    const int TousLesProcessus = -1;   // (DWORD)-1, c'est littéral chez Microsoft
}
