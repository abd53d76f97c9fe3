namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>
/// Die Entscheidung eines geprüften Aufrufs: zugelassen oder nicht, mit Begründung und
/// optionalen Kennungen des Anrufs.
/// </summary>
public sealed record TestEntscheidung(
    bool Zugelassen,
    string Grund,
    string? CallSid = null,
    string? AccountSid = null,
    string? Anrufer = null);
