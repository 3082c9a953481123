/*
 * Drives installation of a Windows service from an embedded package: on load it locates the
 * package, reads the service state through ServiceWindows, and either reports the installed
 * version and pings the local control endpoint or offers to install at once. Every long action is
 * wrapped in Occuper(true)/Occuper(false), which sets the shared _occupe flag that disables the
 * buttons, makes the two-second refresh tick do nothing and makes Window_Closing refuse to close.
 * Installing runs stop, extract, create-or-reconfigure, shortcuts, start, then a ping retried for
 * up to 20 seconds. Uninstalling stops and deletes the service, its shortcuts and a per-user Run
 * value, and can also delete the package's own files. Ecrire can be called from worker threads
 * because it re-posts itself to the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace FendeZo.Setup;

/// <summary>
/// Installe le paquet (FendeZo.Service.exe embarqué) comme service Windows, vérifie son pilotage, le met
/// à jour ou le retire.
/// </summary>
public partial class FenetreInstallation : Window
{
    /// <summary>Pilotage : ping HTTP local du service, 3 s au plus.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// Log lines bound to the Journal list; it is only changed on the UI thread, through Ecrire.
    /// </summary>
    private readonly ObservableCollection<LigneJournal> _journal = new();
    /// <summary>
    /// Refresh timer: each tick re-reads the service state unless an operation is running, so the
    /// display can lag the real service by up to two seconds.
    /// </summary>
    private readonly DispatcherTimer _minuterie = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Null when no package was found; install and file removal check it before use.
    /// </summary>
    private Paquet? _paquet;
    /// <summary>
    /// Last snapshot returned by ServiceWindows.Lire; most decisions read this cached copy, which
    /// AfficherEtat replaces.
    /// </summary>
    private EtatService _etat = new();
    /// <summary>
    /// Set only through Occuper; while true, buttons are disabled, timer ticks are ignored and
    /// closing is refused.
    /// </summary>
    private bool _occupe;
    /// <summary>La zone de texte a-t-elle bougé à la main ? Alors on ne la remet plus de force après chaque lecture.</summary>
    private bool _dossierModifie;

    public FenetreInstallation()
    {
        InitializeComponent();
        Journal.ItemsSource = _journal;
        // Only edits made while the box has keyboard focus count as manual, so text set by code
        // while focus is elsewhere does not lock the box.
        DossierBox.TextChanged += (_, _) => { if (DossierBox.IsKeyboardFocused) _dossierModifie = true; };
        // Skipping ticks while busy keeps the timer from rewriting the display in the middle of an
        // install or uninstall.
        _minuterie.Tick += (_, _) => { if (!_occupe) AfficherEtat(); };
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Trouver returns null when there is no package and puts the reason in ouPaquet, which is
        // then logged as a warning.
        _paquet = Paquet.Trouver(out var ouPaquet);
        if (_paquet is null)
        {
            TextePaquet.Text = $"Installateur v{Paquet.VersionInstallateur()} — SANS paquet à installer.";
            TextePaquet.Foreground = Pinceau("StateWarning");
            Ecrire(ouPaquet, "StateWarning");
        }
        else
        {
            TextePaquet.Text = $"Installe FendeZo v{_paquet.Version} — {_paquet.Fichiers.Count} fichiers, "
                             + (_paquet.RuntimeEmbarque ? "runtime .NET 8 inclus (rien d'autre à installer)." : "SANS runtime .NET 8 (à installer à part).");
        }
        TexteDonnees.Text = $"Configuration et journaux : {ServiceWindows.DossierDonnees}  (jamais touchés par l'installateur)";

        // Must run before the default folder is chosen, because it fills _etat with the installed
        // folder, if any.
        AfficherEtat();
        // Par défaut : le dossier actuel s'il y a une installation ; sinon Program Files\FendeZo.
        DossierBox.Text = _etat.Dossier
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FendeZo");
        // Started only after the first state read, so the first tick never races the initial
        // display.
        _minuterie.Start();

        if (_etat.Installe)
        {
            Ecrire($"Service installé dans {_etat.Dossier ?? "?"}, version {_etat.VersionInstallee ?? "?"}.");
            // TimeSpan.Zero makes TesterAsync try the ping exactly once.
            Occuper(true);
            try { await TesterAsync(TimeSpan.Zero); }
            finally { Occuper(false); }

            // The versions are compared as plain strings; any difference, in either direction, is
            // offered as an update.
            if (_paquet is not null && _etat.VersionInstallee is not null && _etat.VersionInstallee != _paquet.Version)
                Ecrire($"Mise à jour possible : v{_etat.VersionInstallee} → v{_paquet.Version} (bouton « Mettre à jour »).", "StateInfo");
            return;
        }

        AfficherPilotage(null, "service non installé");
        // Without a package there is nothing to install, so the window only shows the state.
        if (_paquet is null) return;

        Ecrire("Service absent.");
        // Yes installs at once into the folder shown; No moves focus to the folder box so another
        // path can be typed.
        if (MessageBox.Show(this,
                $"Le service FendeZo n'est pas installé sur cette machine.\n\n" +
                $"L'installer maintenant dans :\n{DossierBox.Text}\n\n" +
                $"Oui : installer et démarrer.\nNon : choisir un autre dossier, puis « Installer et démarrer ».",
                "FendeZo — installation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            await InstallerAsync();
        else
            DossierBox.Focus();
    }

    /// <summary>
    /// Closing is refused while an operation runs, so a half-done install or uninstall is not
    /// abandoned.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_occupe) return;
        MessageBox.Show(this, "Opération en cours : attendez la fin avant de fermer.", "FendeZo — installation", MessageBoxButton.OK, MessageBoxImage.Information);
        e.Cancel = true;
    }

    // ------------------------------------------------------------------ affichage

    private void AfficherEtat()
    {
        // Fresh read each time; every other method that needs the service state reads the _etat
        // left here.
        _etat = ServiceWindows.Lire();
        if (!_etat.Installe)
        {
            TexteService.Text = "non installé";
            PastilleService.Fill = Pinceau("TextMuted");
            TexteProgramme.Text = "—";
            TexteDemarrage.Text = "—";
        }
        else
        {
            // A null Statut with Installe true means the service is registered but its state
            // cannot be read, which the message attributes to a pending deletion.
            var (texte, couleur) = _etat.Statut switch
            {
                ServiceControllerStatus.Running      => ("en marche", "StateOk"),
                ServiceControllerStatus.Stopped      => ("arrêté", "StateDanger"),
                ServiceControllerStatus.StartPending => ("démarrage…", "StateWarning"),
                ServiceControllerStatus.StopPending   => ("arrêt…", "StateWarning"),
                null => ("installé, état illisible (suppression en attente ?)", "StateWarning"),
                _    => (_etat.Statut.ToString() ?? "?", "StateWarning"),
            };
            TexteService.Text = texte;
            PastilleService.Fill = Pinceau(couleur);
            // The installed executable path is shown with a warning when that file no longer
            // exists on disk.
            TexteProgramme.Text = $"{_etat.Exe ?? "?"}   —   v{_etat.VersionInstallee ?? "?"}"
                                + (_etat.Exe is not null && !File.Exists(_etat.Exe) ? "   (FICHIER ABSENT)" : "");
            TexteDemarrage.Text = _etat.Demarrage ?? "?";
        }
        // Ne jamais s'acharner quand l'utilisateur est en train de choisir le dossier.
        if (!_dossierModifie && _etat.Dossier is not null && !_occupe) DossierBox.Text = _etat.Dossier;
        // Buttons depend on both the new snapshot and _occupe, so they are re-evaluated after
        // every read.
        ActiverBoutons();
    }

    /// <summary>
    /// Button rules: nothing starts while busy; installing needs a package; start needs a stopped
    /// service and stop a running one.
    /// </summary>
    private void ActiverBoutons()
    {
        var libre = !_occupe;
        BoutonInstaller.IsEnabled = libre && _paquet is not null;
        // Label example: installed v1.2 with package v1.3 gives "Mettre à jour (v1.2 → v1.3)";
        // equal versions or an unknown installed version give "Réinstaller".
        BoutonInstaller.Content = !_etat.Installe
            ? "Installer et démarrer"
            : _paquet is not null && _etat.VersionInstallee is not null && _etat.VersionInstallee != _paquet.Version
                ? $"Mettre à jour (v{_etat.VersionInstallee} → v{_paquet.Version})"
                : "Réinstaller";
        BoutonDemarrer.IsEnabled = libre && _etat.Installe && _etat.Arrete;
        BoutonArreter.IsEnabled = libre && _etat.Installe && _etat.EnMarche;
        BoutonTester.IsEnabled = libre;
        // The Open button follows the presence of FendeZo.exe in the current folder; an invalid
        // typed path raises ArgumentException and counts as absent.
        BoutonOuvrir.IsEnabled = libre && FenetrePresente();
        BoutonDesinstaller.IsEnabled = libre && _etat.Installe;
        BoutonParcourir.IsEnabled = libre;
        DossierBox.IsEnabled = libre;
        RaccourcisBox.IsEnabled = libre;
    }

    private bool FenetrePresente()
    {
        // DossierCourant prefers the installed folder over the typed text, so the Open button
        // checks the real installation when there is one.
        try { return File.Exists(Path.Combine(DossierCourant(), "FendeZo.exe")); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Dossier d'installation utilisé : celui du service installé, sinon ce qui est dans la zone de texte.</summary>
    private string DossierCourant() => _etat.Dossier ?? DossierBox.Text.Trim();

    // ------------------------------------------------------------------ pilotage

    private async Task<bool> TesterAsync(TimeSpan attente)
    {
        // The port comes from ServiceWindows and the ping targets the loopback address only;
        // attente sets how long failed attempts are retried.
        var port = ServiceWindows.PortPilotage();
        var adresse = $"http://127.0.0.1:{port}/api/v1/ping";
        // Example: attente of 20 s retries about once a second, each try lasting up to the 3 s
        // client timeout, until the deadline passes; the deadline is checked after each attempt,
        // so at least one try is always made.
        var limite = DateTime.UtcNow + attente;
        AfficherPilotage(null, $"test de 127.0.0.1:{port}…");

        // Keeps the reason for the most recent failure to explain why the ping gave up.
        string? erreurDernier = null;
        while (true)
        {
            try
            {
                // A non-success HTTP status throws here like a network error and is retried the
                // same way.
                var contenu = await Http.GetStringAsync(adresse);
                var logiciel = Champ(contenu, "software");
                var version = Champ(contenu, "version");
                var machine = Champ(contenu, "machine");

                // A reply without a "software" field still counts as FendeZo; only a non-null name
                // lacking "Mover" (case ignored) proves another program holds the port, and then
                // retrying until the deadline cannot help.
                if (logiciel is not null && logiciel.IndexOf("Mover", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    erreurDernier = $"le port {port} est tenu par un autre logiciel ({logiciel})";
                    break; // inutile d'insister : un autre a pris le port
                }

                AfficherEtat(); // si le service a fini de démarrer entre-temps
                var texte = $"répond sur 127.0.0.1:{port} — FendeZo v{version ?? "?"}" + (machine is null ? "" : $" ({machine})");
                // An answer while the service is not running means a FendeZo process outside the
                // service holds the port, so this reports failure even though the ping succeeded.
                if (!_etat.EnMarche)
                {
                    AfficherPilotage(false, texte + " — mais le SERVICE est arrêté : c'est un Mover lancé en console ?");
                    Ecrire($"Pilotage : {texte}, alors que le service est arrêté (Mover en console ?).", "StateWarning");
                    return false;
                }

                var versionAttendue = _etat.VersionInstallee is null || version is null
                                   || version.StartsWith(_etat.VersionInstallee);
                AfficherPilotage(true, texte + (versionAttendue ? "" : " — version différente du programme installé (redémarrer le service)"));
                Ecrire($"Service opérationnel : {texte}.", versionAttendue ? "StateOk" : "StateWarning");
                return true;
            }
            catch (Exception ex)
            {
                // The client's 3 s timeout surfaces as TaskCanceledException; it is reported as no
                // reply rather than as a cancellation.
                erreurDernier = ex is TaskCanceledException ? "pas de réponse en 3 s" : Message(ex);
            }

            if (DateTime.UtcNow >= limite) break;
            await Task.Delay(1000);
        }

        // State is re-read so that a stopped service is given as the reason instead of the last
        // network error.
        AfficherEtat();
        var pourquoi = _etat is { Installe: true, EnMarche: false } ? "service arrêté" : erreurDernier;
        AfficherPilotage(false, $"ne répond pas sur 127.0.0.1:{port} — {pourquoi}");
        Ecrire($"Pilotage : pas de réponse sur 127.0.0.1:{port} — {pourquoi}.", _etat.Installe ? "StateDanger" : "TextSecondary");
        // A running service that does not answer gets an extra line pointing to the service's log
        // folder.
        if (_etat.EnMarche)
            Ecrire($"Le service tourne mais ne répond pas : voir son journal dans {Path.Combine(ServiceWindows.DossierDonnees, "Journaux")}.", "StateDanger");
        return false;
    }

    /// <summary>
    /// Tri-state indicator: true is green, false is red, null is neutral for untested or not
    /// applicable.
    /// </summary>
    private void AfficherPilotage(bool? ok, string texte)
    {
        TextePilotage.Text = texte;
        PastillePilotage.Fill = Pinceau(ok == true ? "StateOk" : ok == false ? "StateDanger" : "TextMuted");
    }

    /// <summary>Un champ de la réponse du ping ({software, version, machine}) — expression régulière, pas de JSON en dépendance.</summary>
    private static string? Champ(string json, string nom)
    {
        // Matches the quoted key, optional spaces, a colon and a quoted string value with
        // backslash escapes, case ignored; the first match wins. Example: "machine": "PC-01"
        // yields PC-01, while a numeric or missing value yields null. The key is inserted into the
        // pattern as is, so callers pass plain words.
        var m = Regex.Match(json, "\"" + nom + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase);
        return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
    }

    // ------------------------------------------------------------------ installer

    private async void Installer_Click(object sender, RoutedEventArgs e) => await InstallerAsync();

    /// <summary>
    /// Install or reinstall: validate the folder, check the runtime, close control windows, then
    /// stop, copy, register, add shortcuts, start and ping, each step logged.
    /// </summary>
    private async Task InstallerAsync()
    {
        if (_paquet is null) return;
        // ValiderDossier shows its own message on refusal, so a null here just ends the install.
        var dossier = ValiderDossier(DossierBox.Text);
        if (dossier is null) return;

        // The question is asked only when the package lacks the runtime and no 8.x desktop runtime
        // folder is found; answering No cancels.
        if (!_paquet.RuntimeEmbarque && !RuntimeDotNet8Present()
            && MessageBox.Show(this,
                   "Le paquet n'embarque pas le runtime .NET 8 et cette machine ne l'a pas.\n" +
                   "Le service ne démarrera pas sans le « .NET 8 Desktop Runtime x64 ».\n\n" +
                   "Installer quand même ?",
                   "FendeZo — installation", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        if (!FermerFenetresPilotage()) return; // la fenêtre de pilotage est ouverte et on n'a pas voulu la fermer

        // The folder of the existing installation is kept to warn at the end if the new install
        // went elsewhere.
        var ancienDossier = _etat.Dossier;
        var exe = Path.Combine(dossier, "FendeZo.Service.exe");
        // Read here on the UI thread, because the checkbox cannot be read from the worker task.
        var raccourcis = RaccourcisBox.IsChecked == true;
        // Records whether this run stopped the service, so only a service it stopped is restarted
        // after a failure.
        bool arrete = false;
        Occuper(true);
        try
        {
            try
            {
                // Stopping, copying and registering run off the UI thread; Ecrire and Avancer post
                // their updates back to the dispatcher.
                await Task.Run(() =>
                {
                    var avant = ServiceWindows.Lire();
                    // This read comes from the worker, not _etat; a registered service with an
                    // unreadable state is refused before anything is stopped or copied.
                    if (avant.Installe && avant.Statut is null)
                        throw new InvalidOperationException("le service est marqué pour suppression (fenêtre « Services » ouverte ?). "
                                                          + "Fermer la console des services, ou redémarrer Windows, puis recommencer.");
                    if (avant.Installe && !avant.Arrete)
                    {
                        Ecrire("Arrêt du service (une copie en cours est interrompue ; son fichier provisoire sera supprimé)…");
                        // Up to 60 s for the service to reach the stopped state; a timeout throws
                        // and is handled below.
                        ServiceWindows.Arreter(TimeSpan.FromSeconds(60));
                        arrete = true;
                        Ecrire("Service arrêté.", "StateOk");
                    }

                    Ecrire($"Copie de {_paquet.Fichiers.Count} fichiers vers {dossier}…");
                    // Avancer receives the per-file progress and updates the bar.
                    _paquet.Extraire(dossier, Avancer);
                    Ecrire("Fichiers copiés.", "StateOk");

                    // Registers the service for the new executable, or updates an existing
                    // registration, logging each change in green.
                    ServiceWindows.CreerOuReconfigurer(exe, t => Ecrire(t, "StateOk"));
                });
            }
            catch (Exception ex)
            {
                Ecrire($"ÉCHEC : {Message(ex)}", "StateDanger");
                // The restart attempt reads the state again and runs only if the registered
                // executable still exists.
                if (arrete) await RedemarrerApresEchecAsync();
                return;
            }

            // Extraction left the bar in determinate mode; it goes back to indeterminate for the
            // remaining steps.
            Avancement.IsIndeterminate = true;
            try
            {
                // Old shortcuts are always removed first, so unchecking the box leaves none; a
                // shortcut failure is only a warning and the install goes on.
                SupprimerRaccourcis();
                if (raccourcis)
                {
                    CreerRaccourcis(Path.Combine(dossier, "FendeZo.exe"), dossier);
                    Ecrire("Raccourcis de la fenêtre de pilotage créés (bureau et menu Démarrer).", "StateOk");
                }
            }
            catch (Exception ex) { Ecrire($"Raccourcis non créés : {Message(ex)}", "StateWarning"); }

            try
            {
                await Task.Run(() =>
                {
                    Ecrire("Démarrage du service…");
                    ServiceWindows.Demarrer(TimeSpan.FromSeconds(30));
                    Ecrire("Service démarré.", "StateOk");
                });
            }
            catch (Exception ex)
            {
                // A failed start ends the install without a ping, the logged error being the last
                // word.
                Ecrire($"ÉCHEC du démarrage : {Message(ex)}", "StateDanger");
                return;
            }

            if (ancienDossier is not null && !MemeDossier(ancienDossier, dossier))
                Ecrire($"L'ancienne installation reste dans {ancienDossier} : à supprimer à la main.", "StateWarning");

            // Cleared so the refresh timer may again put the installed folder into the box.
            _dossierModifie = false;
            Ecrire("Vérification du pilotage…");
            // Up to 20 s allows for the time the service needs to start answering after it reports
            // running.
            if (await TesterAsync(TimeSpan.FromSeconds(20)))
                Ecrire("Installation terminée. Ensuite : « Ouvrir la fenêtre de pilotage », puis « Importer… » une configuration ou « Nouveau process… ».", "StateOk");
        }
        finally { Occuper(false); }
    }

    /// <summary>
    /// Called only after this install stopped the service and then failed, to put the previous
    /// installation back into service.
    /// </summary>
    private async Task RedemarrerApresEchecAsync()
    {
        try
        {
            // Fresh state: the failed step may have changed the registration, so the cached _etat
            // is not used.
            var etat = ServiceWindows.Lire();
            if (!etat.Installe || etat.Exe is null || !File.Exists(etat.Exe)) return;
            Ecrire("Redémarrage du service arrêté pour la mise à jour…");
            await Task.Run(() => ServiceWindows.Demarrer(TimeSpan.FromSeconds(30)));
            Ecrire("Service redémarré (installation inchangée ou incomplète : corriger puis recommencer).", "StateWarning");
        }
        catch (Exception ex)
        {
            Ecrire($"Service NON redémarré : {Message(ex)}", "StateDanger");
        }
    }

    /// <summary>Le dossier exact que prendra l'installation, ou null (et un message) s'il n'est pas valable.</summary>
    private string? ValiderDossier(string? saisie)
    {
        // Checks run in order and the first refusal wins; any exception from path handling becomes
        // an "invalid path" refusal.
        string? refus = null;
        string? dossier = null;
        try
        {
            // Surrounding spaces and quotes from a pasted path are removed, e.g. "D:\Apps\FendeZo"
            // in quotes becomes D:\Apps\FendeZo.
            saisie = (saisie ?? "").Trim().Trim('"');
            const string exemple = @"C:\Program Files\FendeZo";
            // Only a drive-letter path such as C:\... or C:/... passes; empty, UNC and relative
            // inputs are refused with a message.
            if (saisie.Length == 0) refus = "Indiquez le dossier d'installation.";
            else if (saisie.StartsWith(@"\\")) refus = "Un dossier réseau ne convient pas : le service (compte SYSTEM) doit être installé sur un disque local.";
            else if (!Path.IsPathRooted(saisie) || saisie.Length < 3 || saisie[1] != ':' || (saisie[2] != '\\' && saisie[2] != '/'))
                refus = $"Indiquez un chemin complet, par exemple {exemple}.";
            else
            {
                // Normalised to a full path without a trailing backslash; all later checks and the
                // returned value use this form.
                dossier = Path.GetFullPath(saisie).TrimEnd('\\');
                var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
                // Example: D:\ becomes D: after trimming, length 2, so it is refused with the
                // suggestion D:\FendeZo.
                if (dossier.Length <= 3 || Path.GetPathRoot(dossier)!.TrimEnd('\\') == dossier)
                    refus = $"Pas à la racine d'un disque : indiquez un dossier, par exemple {dossier.Substring(0, 2)}\\FendeZo.";
                else if (MemeDossier(dossier, windows) || dossier.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase))
                    refus = "Pas dans le dossier de Windows.";
                else if (new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                             .Select(Environment.GetFolderPath).Any(d => d.Length > 0 && MemeDossier(d, dossier)))
                    refus = $"Pas directement dans Program Files : indiquez un dossier à part, par exemple {Path.Combine(dossier, "FendeZo")}.";
                else if (_paquet!.Dossier is not null && MemeDossier(_paquet.Dossier, dossier))
                    refus = "C'est le dossier d'où vient le paquet : choisissez un autre dossier d'installation.";
            }
        }
        catch (Exception ex) { refus = $"Chemin invalide : {ex.Message}"; }

        // Refusals are shown as a warning and give null, so the caller just stops.
        if (refus is not null)
        {
            MessageBox.Show(this, refus, "FendeZo — installation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        // A non-empty folder without FendeZo.Service.exe needs confirmation; a folder that already
        // holds the service is a reinstall and passes silently.
        if (Directory.Exists(dossier)
            && !File.Exists(Path.Combine(dossier!, "FendeZo.Service.exe"))
            && Directory.EnumerateFileSystemEntries(dossier!).Any()
            && MessageBox.Show(this,
                   $"Le dossier {dossier} existe et contient déjà autre chose.\n\nY installer FendeZo quand même ?",
                   "FendeZo — installation", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return null;
        // Null only when the user declined the non-empty-folder question; otherwise the normalised
        // folder.
        return dossier;
    }

    /// <summary>
    /// Full paths compared case-insensitively without trailing backslashes, so C:\Program Files\
    /// equals c:\program files; GetFullPath can throw on an invalid path.
    /// </summary>
    private static bool MemeDossier(string a, string b)
        => string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looks only for an 8.x folder of the desktop runtime under Program Files\dotnet; other
    /// install locations are not searched.
    /// </summary>
    private static bool RuntimeDotNet8Present()
    {
        var racine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"dotnet\shared\Microsoft.WindowsDesktop.App");
        return Directory.Exists(racine) && Directory.EnumerateDirectories(racine, "8.*").Any();
    }

    /// <summary>
    /// Remplacer FendeZo.exe verrouillé (fenêtre ouverte) aboutit à un « Accès refusé » ;
    /// on ferme donc avec l'accord explicite.
    /// </summary>
    private bool FermerFenetresPilotage()
    {
        // All processes named FendeZo; they are disposed in the finally block whatever happens.
        var fenetres = Process.GetProcessesByName("FendeZo");
        try
        {
            // No window open means nothing to close and no question asked.
            if (fenetres.Length == 0) return true;
            if (MessageBox.Show(this,
                    $"La fenêtre de pilotage FendeZo est ouverte ({fenetres.Length}).\n" +
                    "Elle doit être fermée pour remplacer les fichiers.\n\nLa fermer maintenant ?",
                    "FendeZo — installation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;

            // D'abord un arrêt propre, demandé par le drapeau de la fenêtre.
            try
            {
                // A named event in the session's Local namespace; setting it asks every window
                // that listens on it to quit.
                using var drapeau = EventWaitHandle.OpenExisting(@"Local\FendeZo.Fenetre.Quitter");
                drapeau.Set();
            }
            catch { /* le drapeau n'existe pas : WM_CLOSE puis Kill prennent le relais */ }

            foreach (var fenetre in fenetres)
            {
                try
                {
                    // Each process gets 5 s after the flag, then 5 s after WM_CLOSE, then is
                    // killed, so one process can take up to about 15 s; these waits run on the UI
                    // thread.
                    if (!fenetre.WaitForExit(5000))
                    {
                        fenetre.CloseMainWindow();           // WM_CLOSE = arrêt propre (filet si le drapeau est illisible)
                        if (!fenetre.WaitForExit(5000)) { fenetre.Kill(); fenetre.WaitForExit(5000); }
                    }
                }
                catch (Exception ex) { Ecrire($"Fenêtre de pilotage non fermée : {ex.Message}", "StateWarning"); }
            }
            Ecrire("Fenêtre de pilotage fermée.");
            return true;
        }
        finally { foreach (var fenetre in fenetres) fenetre.Dispose(); }
    }

    // ------------------------------------------------------------------ autres boutons

    private async void Demarrer_Click(object sender, RoutedEventArgs e)
    {
        // Executer clears the busy state when it finishes, so it is set again here for the 20 s
        // ping after a successful start.
        if (!await Executer("Démarrage du service…", () => ServiceWindows.Demarrer(TimeSpan.FromSeconds(30)), "Service démarré.")) return;
        Occuper(true);
        try { await TesterAsync(TimeSpan.FromSeconds(20)); }
        finally { Occuper(false); }
    }

    private async void Arreter_Click(object sender, RoutedEventArgs e)
    {
        // Stopping is confirmed first because it interrupts a copy in progress.
        if (MessageBox.Show(this,
                "Arrêter le service FendeZo ?\n\nPlus aucune copie ni purge tant qu'il est arrêté ; une copie en cours est interrompue.",
                "FendeZo — installation", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (await Executer("Arrêt du service…", () => ServiceWindows.Arreter(TimeSpan.FromSeconds(60)), "Service arrêté."))
            AfficherPilotage(null, "service arrêté");
    }

    private async void Tester_Click(object sender, RoutedEventArgs e)
    {
        // A single ping attempt, with the buttons disabled meanwhile.
        Occuper(true);
        try { await TesterAsync(TimeSpan.Zero); }
        finally { Occuper(false); }
    }

    private void Ouvrir_Click(object sender, RoutedEventArgs e)
    {
        // Uses the installed folder when there is one, otherwise the typed folder, as the Open
        // button's check does.
        var dossier = DossierCourant();
        var exe = Path.Combine(dossier, "FendeZo.exe");
        // Shell execution starts FendeZo.exe as a separate process; any launch error is logged.
        try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dossier, UseShellExecute = true }); }
        catch (Exception ex) { Ecrire($"Fenêtre de pilotage non ouverte : {ex.Message}", "StateDanger"); }
    }

    /// <summary>
    /// Runs one blocking service action off the UI thread between a start and an end log line;
    /// returns false after logging the failure.
    /// </summary>
    private async Task<bool> Executer(string debut, Action action, string fin)
    {
        Occuper(true);
        try
        {
            Ecrire(debut);
            await Task.Run(action);
            Ecrire(fin, "StateOk");
            return true;
        }
        catch (Exception ex)
        {
            Ecrire($"ÉCHEC : {Message(ex)}", "StateDanger");
            return false;
        }
        finally { Occuper(false); }
    }

    private async void Desinstaller_Click(object sender, RoutedEventArgs e)
    {
        // Captured from the snapshot before any dialog, so the files question and deletion use the
        // folder the service ran from.
        var dossier = _etat.Dossier;
        if (MessageBox.Show(this,
                $"Désinstaller le service FendeZo ?\n\nLes copies et la purge s'arrêtent.\n" +
                $"La configuration et les journaux sont GARDÉS dans :\n{ServiceWindows.DossierDonnees}",
                "FendeZo — désinstallation", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // Control windows are closed before the service is removed, so their files are not locked
        // during deletion.
        if (!FermerFenetresPilotage()) return;

        // True only when the folder exists, the user agrees and a package is present; without a
        // package the question still appears, but its text says the folder will be left alone.
        bool fichiers = dossier is not null && Directory.Exists(dossier)
            && MessageBox.Show(this,
                   $"Supprimer aussi les fichiers du logiciel dans\n{dossier} ?\n\n" +
                   (_paquet is not null ? "Seuls les fichiers installés par FendeZo sont supprimés." : "Impossible sans paquet : le dossier sera laissé tel quel."),
                   "FendeZo — désinstallation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
            && _paquet is not null;

        Occuper(true);
        try
        {
            await Task.Run(() =>
            {
                // A fresh read; a service already marked for deletion cannot be stopped or deleted
                // again, so the uninstall stops here with a message.
                if (ServiceWindows.Lire().Statut is null)
                    throw new InvalidOperationException("le service est déjà marqué pour suppression : fermer la console des services, ou redémarrer Windows.");
                Ecrire("Arrêt du service…");
                // The stop must complete within 60 s before deletion, otherwise the exception ends
                // the uninstall.
                ServiceWindows.Arreter(TimeSpan.FromSeconds(60));
                ServiceWindows.Supprimer();
                Ecrire("Service supprimé.", "StateOk");
            });
            AfficherPilotage(null, "service non installé");
            SupprimerRaccourcis();
            Ecrire("Raccourcis supprimés.", "StateOk");
            // Removes the "FendeZo" value from the current user's Run key; a missing key or value
            // is not an error, and any other failure is only a warning.
            try { using var cle = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true); cle?.DeleteValue("FendeZo", throwOnMissingValue: false); }
            catch (Exception ex) { Ecrire($"Lancement à l'ouverture de session non retiré : {Message(ex)}", "StateWarning"); }

            if (fichiers)
            {
                // File deletion runs off the UI thread; the count tells how many entries remain at
                // the top of the folder.
                var restants = await Task.Run(() => SupprimerFichiers(dossier!));
                if (restants == 0) Ecrire("Fichiers du logiciel supprimés.", "StateOk");
                else Ecrire($"{restants} élément(s) laissé(s) dans {dossier} (fichiers d'une autre version, ou ajoutés à la main).", "StateWarning");
            }
            Ecrire($"Désinstallation terminée. Configuration et journaux gardés dans {ServiceWindows.DossierDonnees}.", "StateOk");
        }
        catch (Exception ex) { Ecrire($"ÉCHEC : {Message(ex)}", "StateDanger"); }
        finally { Occuper(false); }
    }

    /// <summary>
    /// Retire du dossier les seuls fichiers du paquet, puis les sous-dossiers devenus vides : rien d'autre n'y est touché.
    /// </summary>
    private int SupprimerFichiers(string dossier)
    {
        // Each relative path from the package is resolved with Paquet.Cible; a file that cannot be
        // deleted is logged and skipped.
        foreach (var fichier in _paquet!.Fichiers) // les fichiers d'abord : un dossier non vide reste en place
        {
            try
            {
                var chemin = Paquet.Cible(dossier, fichier);
                if (File.Exists(chemin)) File.Delete(chemin);
            }
            catch (Exception ex) { Ecrire($"Non supprimé : {fichier} — {ex.Message}", "StateWarning"); }
        }

        // Every ancestor folder of each package file is collected, e.g. "runtimes\win\lib\x.dll"
        // adds runtimes\win\lib, runtimes\win and runtimes.
        var dossiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var fichier in _paquet.Fichiers)
            for (var sous = Path.GetDirectoryName(fichier); !string.IsNullOrEmpty(sous); sous = Path.GetDirectoryName(sous))
                dossiers.Add(sous);
        // Longest paths first, so a child folder is removed before its parent is tested for
        // emptiness.
        foreach (var sous in dossiers.OrderByDescending(d => d.Length)) // le plus profond d'abord
        {
            try
            {
                var chemin = Paquet.Cible(dossier, sous);
                if (Directory.Exists(chemin)
                    && (File.GetAttributes(chemin) & FileAttributes.ReparsePoint) == 0   // jonction/lien : on n'y touche pas
                    && !Directory.EnumerateFileSystemEntries(chemin).Any())
                    Directory.Delete(chemin);
            }
            catch { /* il reste un fichier d'une autre version : on le laisse */ }
        }

        // Counts only top-level entries; the installation folder itself is deleted only when
        // nothing is left, and a failure there is ignored.
        var restants = Directory.EnumerateFileSystemEntries(dossier).Count();
        if (restants == 0)
            try { Directory.Delete(dossier); } catch { }
        return restants;
    }

    /// <summary>Dossiers où l'installateur met un raccourci « FendeZo » : bureau et menu Démarrer, notre sous-dossier seulement.</summary>
    private static string[] EmplacementsRaccourcis() =>
    [
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "FendeZo")
    ];

    /// <summary>
    /// Un raccourci .lnk par emplacement, par WScript.Shell en late binding : aucune référence COM à ajouter au projet.
    /// </summary>
    private static void CreerRaccourcis(string exe, string dossier)
    {
        // WScript.Shell is created by ProgID; the COM object is released in the finally block.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        try
        {
            foreach (var emplacement in EmplacementsRaccourcis())
            {
                // Creates the Start menu subfolder if missing; the desktop folder normally exists
                // already.
                Directory.CreateDirectory(emplacement);
                // CreateShortcut only prepares the link; Save writes the .lnk file.
                dynamic lien = shell.CreateShortcut(Path.Combine(emplacement, "FendeZo.lnk"));
                try
                {
                    lien.TargetPath = exe;
                    lien.WorkingDirectory = dossier;
                    lien.Description = "FendeZo — fenêtre de pilotage";
                    // Icon index 0 of the executable itself.
                    lien.IconLocation = exe + ",0";
                    lien.Save();
                }
                finally { Marshal.FinalReleaseComObject(lien); }
            }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    /// <summary>
    /// Each location is handled separately, so a failure in one still lets the other be cleaned.
    /// </summary>
    private void SupprimerRaccourcis()
    {
        foreach (var emplacement in EmplacementsRaccourcis())
        {
            try
            {
                var lien = Path.Combine(emplacement, "FendeZo.lnk");
                if (File.Exists(lien)) File.Delete(lien);
                // Only the FendeZo Start menu subfolder is removed, and only when empty; the
                // shared desktop folder never matches this test.
                if (emplacement.EndsWith("FendeZo") && Directory.Exists(emplacement) && !Directory.EnumerateFileSystemEntries(emplacement).Any())
                    Directory.Delete(emplacement);
            }
            catch (Exception ex) { Ecrire($"Raccourci non supprimé dans {emplacement} : {ex.Message}", "StateWarning"); }
        }
    }

    private void Parcourir_Click(object sender, RoutedEventArgs e)
    {
        // The WinForms folder dialog is used from WPF and disposed after use.
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Dossier d'installation de FendeZo",
            ShowNewFolderButton = true,
        };
        // Opens at the typed folder if it exists, else at its parent; an unreadable path opens at
        // the default place.
        try { if (Directory.Exists(DossierBox.Text.Trim())) dlg.SelectedPath = DossierBox.Text.Trim(); else if (Directory.Exists(Path.GetDirectoryName(DossierBox.Text.Trim()) ?? "")) dlg.SelectedPath = Path.GetDirectoryName(DossierBox.Text.Trim()); }
        catch (ArgumentException) { /* chemin saisi illisible : on ouvre au niveau par défaut */ }
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        var dossier = dlg.SelectedPath;   // dossier déjà nommé « FendeZo » ou contenant le service : pris tel quel ; sinon un sous-dossier y est ajouté
        // A chosen folder is kept as is when it already holds the service or is named FendeZo;
        // otherwise \FendeZo is appended, e.g. D:\Apps becomes D:\Apps\FendeZo.
        if (!File.Exists(Path.Combine(dossier, "FendeZo.Service.exe")) && !string.Equals(Path.GetFileName(dossier.TrimEnd('\\')), "FendeZo", StringComparison.OrdinalIgnoreCase))
            dossier = Path.Combine(dossier, "FendeZo");
        DossierBox.Text = dossier;
        // Marks the box as edited so the refresh timer does not overwrite the chosen folder.
        _dossierModifie = true;
    }

    // ------------------------------------------------------------------ interface

    private void Occuper(bool occupe)
    {
        // On release the state is re-read, which also updates the buttons; on entry the buttons
        // are only disabled.
        _occupe = occupe;
        Avancement.Visibility = occupe ? Visibility.Visible : Visibility.Hidden;
        Avancement.IsIndeterminate = occupe;
        Cursor = occupe ? System.Windows.Input.Cursors.AppStarting : null;
        if (!occupe) AfficherEtat();
        else ActiverBoutons();
    }

    /// <summary>Avancement de l'extraction : le thread d'UI n'est sollicité qu'un appel sur dix (et au dernier).</summary>
    private void Avancer(int fait, int total)
    {
        // Called from the extraction thread; example with total 95: updates are posted at 10, 20,
        // … 90 and 95 only.
        if (fait != total && fait % 10 != 0) return;
        Dispatcher.BeginInvoke(() =>
        {
            Avancement.IsIndeterminate = false;
            // The value is a fraction from 0 to 1; an empty package shows as complete.
            Avancement.Value = total == 0 ? 1 : (double)fait / total;
        });
    }

    private void Ecrire(string texte, string couleur = "TextPrimary")
    {
        // From another thread the call re-posts itself to the dispatcher, so lines keep the order
        // in which they were posted.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => Ecrire(texte, couleur)); return; }
        // Each line is prefixed with the local time as HH:mm:ss.
        _journal.Add(new LigneJournal { Texte = DateTime.Now.ToString("HH:mm:ss") + "  " + texte, Couleur = Pinceau(couleur) });
        // Scrolls so the newest line stays visible.
        Journal.ScrollIntoView(_journal[_journal.Count - 1]);
    }

    /// <summary>
    /// A missing or non-brush resource falls back to gray instead of failing.
    /// </summary>
    private static Brush Pinceau(string cle)
        => System.Windows.Application.Current.TryFindResource(cle) as Brush ?? Brushes.Gray;

    private static string Message(Exception ex)
    {
        // Wrapper exceptions are peeled off to show the underlying cause.
        while ((ex is AggregateException or TargetInvocationException or HttpRequestException) && ex.InnerException is not null)
            ex = ex.InnerException;
        // A service state-change timeout is shown with the folder of the service's logs.
        if (ex is System.ServiceProcess.TimeoutException)
            return $"le service n'a pas changé d'état à temps (voir son journal dans {Path.Combine(ServiceWindows.DossierDonnees, "Journaux")})";
        // A Win32 inner error from the service controller is appended to its message for the
        // system's own explanation.
        if (ex is InvalidOperationException && ex.InnerException is System.ComponentModel.Win32Exception w)
            return $"{ex.Message} — {w.Message}";
        return ex.Message;
    }
}
