using System.Text.Json;
using Einsatzklar.Infrastructure.Telefonie;

namespace Einsatzklar.Infrastructure.Programm;

/// <summary>
/// Der Integrationstest: ein Abnahmelauf in einem eigenen Testordner, der nur eingehende Anrufe des
/// Testkontos an die Testrufnummer annimmt. Im Endkundenpaket ist der Schalter gesperrt
/// (<see cref="Endkundenpaket.GesperrteSchalter"/>).
/// </summary>
public static class Integrationstest
{
    /// <summary>Schalter mit Testordner: <c>--integrationstest "C:\Einsatzklar-Integrationstest"</c>.</summary>
    public const string Schalter = "--integrationstest";

    /// <summary>
    /// Die Testkonfiguration im Testordner, als JSON mit <c>BasisUrl</c>, <c>AccountSid</c>,
    /// <c>Testrufnummer</c> und <c>Erlaubnisliste</c>.
    /// </summary>
    public const string KonfigurationsDatei = "integrationstest.json";

    /// <summary>
    /// Lets property names in the file match regardless of case, e.g. "basisUrl" or "BASISURL".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptionen = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Wie lange ein zugelassener Anruf Zeit hat, sich mit dem Token zu melden; wie im Normalbetrieb.</summary>
    public static TimeSpan TokenGueltigkeit => TwilioTelefonie.TokenGueltigkeit;

    /// <summary>Höchstdauer eines Testanrufs, passend zum Sprachbudget je Anruf (180 s Audio).</summary>
    public static TimeSpan MaxAnrufdauer { get; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Wertet <c>--integrationstest</c> aus. <c>null</c> = nicht aktiv. Ist der Schalter angegeben, wird der
    /// Testordner wie ein Abnahmeordner geprüft und die Testkonfiguration daraus gelesen; sonst wird der
    /// Start verweigert.
    /// </summary>
    public static (AbnahmeKonfiguration, IntegrationstestKonfiguration)? AusArgumenten(
        string[] argumente, string[] geschuetzteOrdner)
    {
        var ordner = Abnahmemodus.Wert(argumente, Schalter);
        // Without the switch there is no integration test; the caller then treats it as a normal
        // start.
        if (ordner is null) return null;

        // The folder goes through the same checks as an acceptance folder. The flag is required
        // later: the service setup refuses an integration test unless it is set.
        var abnahme = Abnahmemodus.Pruefen(ordner, geschuetzteOrdner) with { Integrationstest = true };
        // The configuration file is looked up in the folder path returned by the check, not in the
        // raw argument.
        return (abnahme, KonfigurationLesen(Path.Combine(abnahme.Ordner, KonfigurationsDatei)));
    }

    private static IntegrationstestKonfiguration KonfigurationLesen(string datei)
    {
        IntegrationstestKonfiguration? test;
        try
        {
            test = JsonSerializer.Deserialize<IntegrationstestKonfiguration>(File.ReadAllText(datei), JsonOptionen);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Missing, unreadable or malformed files all become the same exception type as a
            // failed folder check, so startup rejects them all the same way.
            throw new AbnahmeKonfigurationException($"Die Testkonfiguration {datei} fehlt oder ist nicht lesbar ({e.Message}).");
        }

        // A JSON "null" document deserialises to null. An empty Erlaubnisliste is accepted; only a
        // missing one is rejected.
        if (test is null || string.IsNullOrWhiteSpace(test.BasisUrl) || string.IsNullOrWhiteSpace(test.AccountSid)
            || string.IsNullOrWhiteSpace(test.Testrufnummer) || test.Erlaubnisliste is null)
            throw new AbnahmeKonfigurationException(
                $"In der Testkonfiguration {datei} fehlt BasisUrl, AccountSid, Testrufnummer oder Erlaubnisliste.");
        return test;
    }
}
