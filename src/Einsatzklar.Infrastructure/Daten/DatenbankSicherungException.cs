/*
 * Signals a failed data backup, carrying a message and an optional underlying cause.
 */
namespace Einsatzklar.Infrastructure.Daten;

/// Eine Datensicherung ist fehlgeschlagen.
public sealed class DatenbankSicherungException : Exception
{
    public DatenbankSicherungException(string meldung, Exception? ursache = null) : base(meldung, ursache)
    {
    }
}
