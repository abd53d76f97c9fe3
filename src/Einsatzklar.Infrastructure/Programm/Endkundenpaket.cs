namespace Einsatzklar.Infrastructure.Programm;

/// <summary>
/// Kennzeichnung des Endkundenpakets und Sperre interner Testschalter darin.
/// </summary>
public static class Endkundenpaket
{
    /// <summary>Metadatenschlüssel, der ein Paket als Endkundenpaket kennzeichnet.</summary>
    public const string MetadatenSchluessel = "Endkunde";

    /// <summary>Wert des Metadatenschlüssels für ein Endkundenpaket.</summary>
    public const string MetadatenWert = "true";

    /// <summary>Titel der Startmeldung, wenn ein gesperrter Schalter angegeben ist.</summary>
    public const string Titel = "Einsatzklar – interner Testmodus gesperrt";

    /// <summary>Die im Endkundenpaket gesperrten Schalter.</summary>
    public static readonly IReadOnlyList<string> GesperrteSchalter = ["--integrationstest"];

    /// <summary>
    /// Der erste gesperrte Schalter auf der Kommandozeile, allein oder als <c>Schalter=Wert</c>;
    /// sonst <c>null</c>.
    /// </summary>
    public static string? GesperrterSchalter(IReadOnlyList<string> argumente)
    {
        // The arguments are scanned in order, and the first blocked switch found is reported.
        foreach (var arg in argumente)
        {
            // Surrounding whitespace is ignored, so " --integrationstest " is caught too.
            var a = arg.Trim();
            // Only the exact switch or "switch=value" matches; "--integrationstest-x" does not.
            foreach (var schalter in GesperrteSchalter)
                if (a.Equals(schalter, StringComparison.OrdinalIgnoreCase) ||
                    a.StartsWith(schalter + "=", StringComparison.OrdinalIgnoreCase))
                    return schalter;
        }

        // null means no blocked switch, and the start may continue.
        return null;
    }

    /// <summary>Die Meldung an den Anwender.</summary>
    public static string Meldung(string schalter) =>
        $"Der Schalter {schalter} startet einen internen Testmodus. Dieser ist im Installationspaket nicht enthalten.\n\n" +
        "Einsatzklar wird nicht gestartet. Es wurde nichts verändert.";
}
