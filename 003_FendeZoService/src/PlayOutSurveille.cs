namespace FendeZo.Service;

/// <summary>
/// Un Play-Out surveillé : son adresse, son port et le process qui s'en sert.
/// </summary>
internal sealed record PlayOutSurveille(string Adresse, int Port, string ProcessId, string NomProcess);
