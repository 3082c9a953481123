/*
 * Parses the command line, then starts the engine either as a Windows service or in a console loop
 * that prints new journal lines until Ctrl+C. A --port value must parse as an integer from 1 to
 * 65535, or the process exits with code 2 before anything starts. A valid port is passed as the
 * optional port to MoteurMover in both modes. Without --console, ServiceBase.Run blocks until the
 * service manager stops the service.
 */
using System.ServiceProcess;
using FendeZo.Commun;

namespace FendeZo.Service;

internal static class Program
{
    public const string NomService = "FendeZo";

    /// <summary>
    /// Lance FendeZo en service Windows.
    /// | <c>--console</c> garde le mode diagnostic (Ctrl+C s'arrête proprement).
    /// | <c>--port N</c> force le port de pilotage.
    /// </summary>
    private static int Main(string[] args)
    {
        int? port = null;
        string? valeurPort = Valeur(args, "--port");
        if (valeurPort is not null)
        {
            if (!int.TryParse(valeurPort, out int p) || p is < 1 or > 65535)
            {
                System.Console.Error.WriteLine("Port invalide : entre 1 et 65535.");
                return 2;
            }
            port = p;
        }

        if (args.Any(a => string.Equals(a, "--console", StringComparison.OrdinalIgnoreCase)))
            return Console(port);

        ServiceBase.Run(new ServiceMover(port));
        return 0;
    }

    private static string? Valeur(string[] args, string nom)
    {
        int index = Array.FindIndex(args, a => string.Equals(a, nom, StringComparison.OrdinalIgnoreCase));
        // Returns the argument that follows the first case-insensitive match of the name, so
        // ["--port", "8080"] gives "8080". A trailing "--port" with nothing after it gives null
        // and is treated as if the option were absent.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    private static int Console(int? port)
    {
        MoteurMover moteur = new(port);
        moteur.Demarrer();

        System.Console.WriteLine($"FendeZo {MoteurMover.Version} — mode console. Ctrl+C pour arrêter.");
        System.Console.WriteLine($"Données : {Dossiers.Racine}");

        ManualResetEventSlim fin = new();
        // Setting e.Cancel keeps the process alive after Ctrl+C, so the loop can end and Arreter
        // can run.
        System.Console.CancelKeyPress += (_, e) => { e.Cancel = true; fin.Set(); };

        long dernier = 0;
        // Wait(500) polls the journal every half second and returns true once fin is set.
        while (!fin.Wait(500))
        {
            foreach (LigneJournal ligne in moteur.Journal.Depuis(dernier == 0 ? -1 : dernier))
            {
                // Skips any line numbered at or below the last one printed, so the same line is
                // never printed twice across polls.
                if (ligne.Numero <= dernier)
                    continue;
                dernier = ligne.Numero;
                // Info lines are printed with no prefix, and other levels appear uppercased before
                // a dash.
                System.Console.WriteLine($"{ligne.Heure:HH:mm:ss}  [{ligne.Process}]  {(ligne.Niveau == "info" ? "" : ligne.Niveau.ToUpperInvariant() + " — ")}{ligne.Texte}");
            }
        }

        moteur.Arreter();
        return 0;
    }
}

internal sealed class ServiceMover : ServiceBase
{
    private MoteurMover? _moteur;
    private readonly int? _port;

    public ServiceMover(int? port)
    {
        _port = port;
        ServiceName = Program.NomService;
        CanStop = true;
        CanShutdown = true;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        _moteur = new MoteurMover(_port);
        _moteur.Demarrer();
    }

    protected override void OnStop()
    {
        // Asks the service manager for 30 more seconds to stop; if the request throws, it is
        // ignored so Arreter still runs.
        try { RequestAdditionalTime(30_000); } catch { }
        _moteur?.Arreter();
        _moteur = null;
    }

    /// <summary>
    /// A machine shutdown follows the same path as a normal stop.
    /// </summary>
    protected override void OnShutdown() => OnStop();
}
