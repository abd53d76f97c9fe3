/*
 * Defines the readiness levels a checked area can have, plus a fixed notice that reminds the
 * operator of legal and contractual duties when running the assistant.
 */
namespace Einsatzklar.Core.Testmodus;

/// <summary>Bereitschaftsstand eines Bereichs.</summary>
public enum BereitschaftsStatus
{
    Bereit,

    Fehlt,

    NichtLokalPruefbar,

    NichtPraktischGetestet,

    PraktischNachgewiesen
}

/// <summary>Hinweis an den Betreiber zu seinen Pflichten.</summary>
public static class Betreiberhinweis
{
    /// <summary>
    /// Joining only literals with + keeps the whole text a compile-time constant, as a const field
    /// requires.
    /// </summary>
    public const string Text = "Hinweis für den Betreiber: "
        + "Beim Einsatz von Einsatzklar sind Sie für die Einhaltung der Datenschutz-, Informations- und sonstigen rechtlichen Pflichten verantwortlich, "
        + "insbesondere für die Information der Anrufer über den KI-Assistenten und für die Verträge mit den genutzten Anbietern "
        + "(Claude, Azure, Twilio, HubSpot, E-Mail). "
        + "Die Pflichten des Herstellers bleiben davon unberührt.";
}
