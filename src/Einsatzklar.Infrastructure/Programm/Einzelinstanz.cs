namespace Einsatzklar.Infrastructure.Programm;

/// <summary>
/// Hält die Einzelinstanz des Telefonassistenten über einen benannten Systemmutex. <c>Local\</c>
/// beschränkt ihn auf die aktuelle Anmeldung.
/// </summary>
public sealed class Einzelinstanz : IDisposable
{
    /// <summary>
    /// The handle keeps the name alive. Later calls to Anfordern with the same name report IstErste
    /// false until every handle is closed.
    /// </summary>
    private readonly System.Threading.Mutex _mutex;

    private Einzelinstanz(System.Threading.Mutex mutex, bool istErste)
    {
        _mutex = mutex;
        IstErste = istErste;
    }

    /// <summary><c>true</c>, wenn der Mutex mit dieser Instanz neu angelegt wurde.</summary>
    public bool IstErste { get; }

    /// <summary>
    /// Der Mutexname aus Domäne und Benutzername; Zeichen außer Buchstaben und Ziffern werden durch
    /// <c>_</c> ersetzt.
    /// </summary>
    public static string StandardName =>
        @"Local\Einsatzklar-Telefonassistent-" +
        new string((Environment.UserDomainName + "-" + Environment.UserName)
            .Select(z => char.IsLetterOrDigit(z) ? z : '_').ToArray());

    /// <returns>Die Einzelinstanz mit Sperre; <see cref="IstErste"/> nach dem Anfordern.</returns>
    public static Einzelinstanz Anfordern(string name)
    {
        // The mutex is not acquired (false); only the created flag is used to detect another
        // instance.
        var mutex = new System.Threading.Mutex(false, name, out var neu);
        return new Einzelinstanz(mutex, neu);
    }

    /// <summary>
    /// Closing the handle releases this instance's hold on the name.
    /// </summary>
    public void Dispose() => _mutex.Dispose();
}
