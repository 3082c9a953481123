/*
 * Holds a configuration document: a format tag that defaults to FormatAttendu, version, date and
 * machine, log retention days (90 by default) and a list of per-process settings.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FendeZo.Commun;

public sealed class DocumentConfiguration
{
    public const string FormatAttendu = "fendezo-configuration";

    public string Format { get; set; } = FormatAttendu;

    public string Version { get; set; } = "";
    public DateTime Date { get; set; }
    public string Machine { get; set; } = "";

    public int JoursJournaux { get; set; } = 90;

    public List<ReglagesProcess> Process { get; set; } = new();
}
