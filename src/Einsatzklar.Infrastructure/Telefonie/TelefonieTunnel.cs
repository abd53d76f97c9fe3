using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Einsatzklar.Infrastructure.Telefonie;

public enum TunnelZustand
{
    Gesperrt, NichtEingerichtet, TelefonieUnvollstaendig, ProgrammFehlt, Ungueltig,
    Verbindet, Verbunden, ExternVerbunden, NichtAngemeldet, Getrennt, Gestoppt
}

/// <summary>Startet einen Prozess; in Tests durch eine Attrappe ersetzbar.</summary>
public interface ITunnelProzessStarter
{
    /// <summary>
    /// Arguments come as a list and the environment as a map, so callers never assemble one
    /// command-line string.
    /// </summary>
    ITunnelProzess Starten(string programm, IReadOnlyList<string> argumente, IReadOnlyDictionary<string, string> umgebung);
}

public interface ITunnelProzess : IDisposable
{
    /// <summary>Je abgeschlossener Zeile, ohne Zeilenumbruch.</summary>
    event Action<string>? Zeile;
    /// <summary>Wird abgeschlossen, sobald der Prozess endet.</summary>
    Task Beendet { get; }
    void Beenden();
}

public interface IStromSteuerung
{
    DateTimeOffset? ZugelassenUm(string anrufId);
    bool LokalTrennen(string anrufId);
}
