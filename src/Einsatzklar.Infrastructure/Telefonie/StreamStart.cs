namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>Startmeldung des Twilio-Medienstroms: Strom, Anruf und eigene Parameter.</summary>
public sealed record StreamStart(string StreamSid, string CallSid, IReadOnlyDictionary<string, string> Parameter);
