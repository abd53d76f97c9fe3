using Einsatzklar.Core.Domain;

namespace Einsatzklar.Core.Vorlagen;

/// <summary>Art eines Feldes einer Vorlage.</summary>
public enum FeldTyp { Text, Telefonnummer, Email, Adresse, Datum, JaNein, Auswahl }
