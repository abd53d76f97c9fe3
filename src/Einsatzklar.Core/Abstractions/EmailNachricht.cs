namespace Einsatzklar.Core.Abstractions;

/// <summary>
/// Eine zu versendende E-Mail – der uhrenunabhängige Kern (ADR-0002), koppelt
/// nicht an die Mail-Bibliothek.
/// </summary>
public sealed record EmailNachricht(
    string Betreff,
    string Text);
