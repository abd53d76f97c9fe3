namespace Einsatzklar.Core.Dialog;

/// <summary>Eine Nachricht des bisher geführten Gesprächs als Dialogkontext.</summary>
public record DialogNachricht(Sprecher Sprecher, string Text);

/// <summary>
/// Zeigt an, dass eine Aussage des Anrufers zurückgenommen wurde.
/// </summary>
public sealed class AussageZurueckgenommenException : OperationCanceledException
{
    /// <summary>
    /// Handlers that catch OperationCanceledException also catch this exception, which has a fixed
    /// message.
    /// </summary>
    public AussageZurueckgenommenException() : base("Aussage zurückgenommen.") { }
}
