/*
 * Runs one phone call between a caller and a language-model session, and turns what was captured
 * into orders (Auftrag). Each caller utterance goes through AnruferSagtAsync. It records the
 * utterance and checks it for phone numbers and hazards, then builds one model input from the
 * utterance and several status notes. It then calls the model up to MaxRunden times and runs each
 * requested tool through Ausfuehren. The tool handlers write concerns, contact data and urgency
 * into the shared GespraechsErfassung. Weiterleiten, a successful Beenden or a model refusal sets
 * _abschlussAngefordert, and the end of that turn then calls Abschliessen, which builds one order
 * per concern. A snapshot taken before each utterance lets a withdrawn or unheard answer be rolled
 * back, and the *Festhalten/Vermerken methods append later caller speech and notes to orders that
 * already exist.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Telefonie;
using Einsatzklar.Core.Vorlagen;
using Einsatzklar.Core.Wissen;

namespace Einsatzklar.Core.Dialog;

/// <summary>
/// Ein Telefonat. Die Anwendung führt das Gespräch mit dem Sprachmodell. Sie nimmt Anliegen und
/// Kontaktangaben über Werkzeuge auf und erzeugt am Ende je Anliegen einen Auftrag.
/// </summary>
public sealed class TelefonDialog
{
    /// <summary>Obergrenze der Modellaufrufe je Anruferaussage.</summary>
    public const int MaxRunden = 6;
    /// <summary>
    /// Spoken when the model flags its answer as refused; the same turn also sets a forwarding
    /// reason (if none exists yet) and requests the end of the call.
    /// </summary>
    public const string AbgelehntAntwort = "Dabei kann ich Ihnen leider nicht weiterhelfen.";
    /// <summary>
    /// Spoken when a turn produced no text at all and the call has not been forwarded.
    /// </summary>
    public const string LeereAntwort = "Entschuldigung, können Sie das bitte noch einmal sagen?";
    public const string AbschiedAntwort =
        "Vielen Dank, ein Mitarbeiter meldet sich bei Ihnen. Auf Wiederhören!";

    /// <summary>Satz der Weiterleitung, wenn ein Verbindungsversuch möglich ist.</summary>
    public const string VerbindungsversuchAntwort = "Ich versuche jetzt, Sie mit einem Mitarbeiter zu verbinden.";

    /// <summary>Satz der Weiterleitung ohne Verbindungsversuch.</summary>
    public const string OhneVerbindungAntwort = "Ihr Anliegen wird für den Betrieb festgehalten.";

    /// <summary>Satz der Weiterleitung eines Notfalls ohne Verbindungsversuch.</summary>
    public const string NotfallOhneVerbindungAntwort =
        "Ihr Notfall wird für den Betrieb festgehalten. Bitte rufen Sie bei Gefahr die 112 an.";
    /// <summary>
    /// This sentence and the next, joined with a space, equal NotfallOhneVerbindungAntwort. They
    /// are spoken separately so that only the 112 sentence is marked as a safety section.
    /// </summary>
    public const string NotfallFestgehaltenSatz = "Ihr Notfall wird für den Betrieb festgehalten.";
    public const string NotfallGefahrSatz = "Bitte rufen Sie bei Gefahr die 112 an.";

    /// <summary>Wird gesagt, wenn bei einer Weiterleitung im Notfall sonst nichts gesagt würde.</summary>
    public const string SicherheitsAntwort =
        "Bitte bringen Sie sich in Sicherheit: Verlassen Sie bei Gefahr sofort das Gebäude und " +
        "rufen Sie von draußen die 112 an.";

    /// <summary>Wird nachgeschoben, wenn das Modell beim Weiterleiten dem Anrufer noch nichts gesagt hat.</summary>
    public const string HinweiseNachfordern =
        "Du hast dem Anrufer noch nichts gesagt. Sag ihm jetzt in wenigen Sätzen, was er tun soll, " +
        "bei einem Notfall die Sicherheitshinweise. Sag nicht, dass du ihn verbindest oder " +
        "weiterleitest; das übernimmt die Anwendung. Rufe keine Werkzeuge mehr auf.";

    /// <summary>Feldschlüssel der Dringlichkeit.</summary>
    private const string DringlichkeitFeld = "dringlichkeit";
    /// <summary>
    /// Used twice: as the tool argument that holds a concern number (Weiterleiten, Beenden,
    /// AngabenSpeichern) and as the field key for a concern's description text.
    /// </summary>
    private const string AnliegenFeld = "anliegen";
    /// <summary>
    /// Description of the fallback concern that Abschliessen creates when none was taken up.
    /// Abschied and the order notes compare against this exact text to leave it out.
    /// </summary>
    private const string NichtErfasst = "nicht erfasst";

    /// <summary>Antwort auf Beenden, solange die gesprochene Antwort mit einer Frage an den Anrufer endet.</summary>
    public const string NochNichtBeendet =
        "Noch nicht beendet: Deine Antwort endet mit einer Frage an den Anrufer. Warte seine Antwort " +
        "ab und rufe Beenden danach erneut auf, zusammen mit einer kurzen Verabschiedung ohne Frage.";

    /// <summary>
    /// The model session, opened once in the constructor with the prompt and the tool set built
    /// from the same Branche. Every model call and the warm-up go through it.
    /// </summary>
    private readonly ILlmSitzung _sitzung;
    private readonly TimeProvider _zeit;
    /// <summary>
    /// Only holds opening hours that are marked as captured. Otherwise it is null, and the start
    /// note of the first utterance then gets null for the open/closed state.
    /// </summary>
    private readonly Oeffnungszeiten? _oeffnungszeiten;
    private readonly Kanal _kanal;
    /// <summary>
    /// Set by Weiterleiten, by a Beenden that is not held back, or by a refusal. It is never reset.
    /// It stops the model loop, suppresses the number question and makes the current turn end with
    /// Abschliessen.
    /// </summary>
    private bool _abschlussAngefordert;

    /// <summary>Ob der Kanal einen Verbindungsversuch zu einem Mitarbeiter unternehmen kann.</summary>
    public bool VerbindungsversuchMoeglich { get; init; }

    /// <summary>
    /// Der Satz zur Weiterleitung: der Verbindungsversuch, sonst der Satz ohne Verbindung,
    /// bei einem Notfall mit dem Hinweis auf die 112.
    /// </summary>
    public string Weiterleitungssatz => VerbindungsversuchMoeglich ? VerbindungsversuchAntwort
        : Erfassung.IstNotfall ? NotfallOhneVerbindungAntwort
        : OhneVerbindungAntwort;

    /// <summary>
    /// Convenience overload that uses the standard branch template and no business knowledge, so no
    /// opening hours are known.
    /// </summary>
    public TelefonDialog(ILlmClient llm, Betrieb betrieb, Kanal kanal = Kanal.TestChat, TimeProvider? zeit = null)
        : this(llm, betrieb, Standardvorlagen.Standard(), kanal, zeit, null)
    {
    }

    /// <param name="zeit">Uhr für Tageszeit und Öffnungsstand; ohne Vorgabe die Systemuhr.</param>
    public TelefonDialog(ILlmClient llm, Betrieb betrieb, Branche branche, Kanal kanal = Kanal.TestChat, TimeProvider? zeit = null,
        Betriebswissen? wissen = null)
    {
        _zeit = zeit ?? TimeProvider.System;
        var oeffnungszeiten = wissen?.Oeffnungszeiten;
        _oeffnungszeiten = oeffnungszeiten is { IstErfasst: true } ? oeffnungszeiten : null;
        _kanal = kanal;
        Betrieb = betrieb;
        // The dialog keeps the result of Kopie(). Erfassung, the system prompt and the tool
        // definitions below are all built from this same instance.
        Branche = branche.Kopie();
        Erfassung = new GespraechsErfassung(Branche);
        _sitzung = llm.SitzungStarten(PromptGenerator.Erstellen(betrieb, Branche, wissen), DialogWerkzeuge.Fuer(Branche));
        // The greeting is the first history entry. AntwortNichtGesprochen only removes entries
        // while more than one remain, so it always keeps this one.
        _verlauf.Add(new DialogNachricht(Sprecher.Assistent, SystemPrompt.Begruessung(betrieb)));
    }

    public Betrieb Betrieb { get; }

    /// <summary>Die Branche, deren Aufgaben dieses Gespräch bearbeitet.</summary>
    public Branche Branche { get; }

    /// <summary>Die Rufnummer des Anrufers, sofern der Kanal sie kennt.</summary>
    public string? Anrufernummer { get; init; }

    /// <summary>Ob zwischen zwei Modellaufrufen ein Füllsatz gesprochen werden darf.</summary>
    public bool FuellsatzBeiZweiterRunde { get; init; }

    /// <summary>
    /// Shared capture state. It is read and written by the tool handlers, the number recognition,
    /// the filler check and Abschliessen.
    /// </summary>
    public GespraechsErfassung Erfassung { get; }

    public IReadOnlyList<DialogNachricht> Verlauf => _verlauf;

    /// <summary>
    /// Becomes true only through Abschliessen or the empty-call path of VorzeitigBeenden. From then
    /// on AnruferSagtAsync throws.
    /// </summary>
    public bool IstBeendet { get; private set; }

    /// <summary>Anzahl der Modellaufrufe zur letzten Aussage.</summary>
    public int ModellaufrufeLetzteAussage { get; private set; }

    /// <summary>Die Aufträge, die beim Abschluss des Gesprächs entstanden sind.</summary>
    public IReadOnlyList<Auftrag> Auftraege { get; private set; } = [];

    /// <summary>
    /// One id per conversation; every order created by Abschliessen carries it, so the orders of
    /// one call can be grouped.
    /// </summary>
    private readonly Guid _gespraechId = Guid.NewGuid();

    /// <summary>Werkzeugergebnisse, die mit der nächsten Aussage an das Modell gehen.</summary>
    private List<WerkzeugErgebnis> _offeneErgebnisse = [];
    /// <summary>
    /// The spoken history as caller/assistant pairs after the greeting. Abschliessen turns it into
    /// the text stored in each order.
    /// </summary>
    private readonly List<DialogNachricht> _verlauf = [];

    /// <summary>Die erste Aussage bekommt den Gesprächsbeginn mit Tageszeit und Nummer.</summary>
    private bool _ersteAussage = true;

    /// <summary>Bereits erkannte Gefahrenarten; jede wird nur einmal angesagt.</summary>
    private readonly HashSet<Gefahr> _soforthinweise = [];
    /// <summary>
    /// Hazards that were new in the latest utterance. They are kept so that a rollback can remove
    /// their kinds from _soforthinweise again.
    /// </summary>
    private List<Gefahr> _soforthinweiseLetzteAussage = [];

    /// <summary>Schützt den Zustand der Füllsätze.</summary>
    private readonly Lock _fuellsatzSperre = new();

    /// <summary>Die Füllsätze, abwechselnd verwendet.</summary>
    public static readonly string[] Fuellsaetze = ["Einen Moment bitte.", "Einen Augenblick bitte."];

    /// <summary>Obergrenze der Füllsätze je Gespräch.</summary>
    public const int MaxFuellsaetzeJeGespraech = 3;
    /// <summary>
    /// Counts fillers claimed in the whole call. It is only read or changed while _fuellsatzSperre
    /// is held.
    /// </summary>
    private int _fuellsaetzeImGespraech;

    /// <summary>Anzahl bereits beanspruchter Füllsätze im laufenden Gespräch.</summary>
    public int FuellsaetzeImGespraech
    {
        get
        {
            // The lock makes the read consistent with FuellsatzBeanspruchen, which changes the
            // counter under the same lock.
            using var sperre = _fuellsatzSperre.EnterScope();
            return _fuellsaetzeImGespraech;
        }
    }

    /// <summary>Beansprucht atomar einen Füllsatz; false, wenn gerade keiner gesprochen werden darf.</summary>
    public bool FuellsatzBeanspruchen()
    {
        using var sperre = _fuellsatzSperre.EnterScope();
        // A filler is refused when one is already claimed for this turn, when safety sentences are
        // running, when the limit of 3 is reached, or when the call is over, an emergency or
        // forwarded.
        if (_fuellsatzImZug || _sicherheitImZug || _fuellsaetzeImGespraech >= MaxFuellsaetzeJeGespraech ||
            IstBeendet || Erfassung.IstNotfall || Erfassung.IstWeitergeleitet) return false;
        // Marks this turn as having its filler. The flag is cleared at the next utterance unless
        // that utterance continues an interrupted one.
        _fuellsatzImZug = true;
        _fuellsaetzeImGespraech++;
        return true;
    }
    /// <summary>
    /// Rotating index into Fuellsaetze. The values 0, 1, 2 pick the first, the second and again the
    /// first sentence, through the modulo.
    /// </summary>
    private int _naechsterFuellsatz;
    /// <summary>
    /// True once a filler was claimed in the current turn. AnruferSagtAsync clears it at the start
    /// of a new utterance, but not when _zugWirdFortgesetzt is set.
    /// </summary>
    private bool _fuellsatzImZug;
    /// <summary>Gerade laufen Sicherheitshinweise; dann gibt es keinen Füllsatz.</summary>
    private bool _sicherheitImZug;
    /// <summary>Die nächste Aussage setzt eine unterbrochene fort; ein beanspruchter Füllsatz bleibt dann bestehen.</summary>
    private bool _zugWirdFortgesetzt;

    /// <summary>Vermerk, wenn die Ausgabe der Sicherheitshinweise abgebrochen wurde.</summary>
    public const string SicherheitshinweiseUnvollstaendigVermerk = "Sicherheitshinweise möglicherweise unvollständig ausgegeben.";
    /// <summary>
    /// Kept so that orders created later by Abschliessen get the note too. The method that sets it
    /// only updates orders that already exist.
    /// </summary>
    private bool _sicherheitMoeglicherweiseUnvollstaendig;

    /// <summary>Vermerk, wenn der Anrufer nach der Abschlussansage eine mögliche Gefahr meldet.</summary>
    public const string GefahrNachAbschlussansageVermerk = "Nach der Abschlussansage wurde eine mögliche Gefahr gemeldet (siehe Gesprächsverlauf).";
    /// <summary>
    /// If a summary already contains any one of these three notes, none of the others is added, so
    /// each order carries at most one hazard note from these methods.
    /// </summary>
    private static readonly string[] GefahrVermerke =
    [
        GefahrNachAbschlussVermerk,
        GefahrWaehrendAbschlussVermerk,
        GefahrNachAbschlussansageVermerk
    ];

    /// <summary>Sprecher im Gesprächsverlauf für den Anrufer nach der Abschlussansage.</summary>
    public const string NachAbschlussansageSprecher = "Anrufer (nach der Abschlussansage)";
    /// <summary>
    /// Makes GefahrNachAbschlussansageFesthalten take effect once per call; later calls return
    /// without changes.
    /// </summary>
    private bool _gefahrNachAbschlussansageFestgehalten;

    /// <summary>Vermerk, wenn der Anrufer während der Abschlussantwort eine mögliche Gefahr meldet.</summary>
    public const string GefahrWaehrendAbschlussVermerk = "Während der Abschlussantwort wurde eine mögliche Gefahr gemeldet (siehe Gesprächsverlauf).";

    /// <summary>Vermerk, wenn der Anrufer nach einer vorbereiteten Abschluss- oder Weiterleitungsantwort eine mögliche Gefahr meldet.</summary>
    public const string GefahrNachAbschlussVermerk = "Nach einer vorbereiteten Abschluss- oder Weiterleitungsantwort wurde eine mögliche Gefahr gemeldet (siehe Gesprächsverlauf).";

    /// <summary>Sprecher im Gesprächsverlauf für den Anrufer nach der vorbereiteten Abschlussantwort.</summary>
    public const string NachAbschlussSprecher = "Anrufer (nach vorbereiteter Abschlussantwort)";
    /// <summary>
    /// Appended to the entry of GefahrNachAbschlussFesthalten so that the stored history shows the
    /// prepared last answer was never heard.
    /// </summary>
    public const string AbschlussNichtGesprochen = "(Die vorbereitete letzte Antwort des Assistenten wurde nicht gesprochen.)";
    /// <summary>
    /// Once flag for GefahrNachAbschlussFesthalten, set before the orders are updated.
    /// </summary>
    private bool _gefahrNachAbschlussFestgehalten;

    /// <summary>Vermerk, wenn der Anrufer nach den Sicherheitshinweisen noch gesprochen hat.</summary>
    public const string NachSicherheitshinweisenGesprochenVermerk = "Der Anrufer hat nach den Sicherheitshinweisen noch gesprochen (siehe Gesprächsverlauf).";
    /// <summary>
    /// Speaker label for each line that NachDenSicherheitshinweisenGesagt adds to the order
    /// histories.
    /// </summary>
    public const string NachSicherheitshinweisenSprecher = "Anrufer (nach den Sicherheitshinweisen)";
    /// <summary>
    /// Once flag, so the speech after the safety notes is copied into the orders a single time
    /// only.
    /// </summary>
    private bool _nachSicherheitshinweisenUebernommen;

    /// <summary>Hinweis an das Modell, wenn seine letzte Antwort nicht vorgespielt wurde.</summary>
    public const string NichtGesprochenHinweis =
        "[Hinweis, nur für dich: Deine letzte Antwort wurde dem Anrufer nicht vorgespielt, weil er " +
        "noch weitergesprochen hat. Es folgt seine ganze Aussage am Stück; beantworte sie als Ganzes.]";
    /// <summary>
    /// A note waiting to be put in front of the next model input. It is cleared when used and
    /// restored if that utterance is withdrawn.
    /// </summary>
    private string? _hinweis;
    /// <summary>
    /// International form of the number that the last assistant answer asked the caller to confirm.
    /// The next utterance consumes it in NummerAusAussage, whatever that utterance says.
    /// </summary>
    private string? _gefragteNummer;

    /// <summary>Telefonstand vor der letzten Aussage, um ihn bei einer Rücknahme wiederherzustellen.</summary>
    private (string? Telefon, string? Kandidat, string? Gefragt)? _telefonVorAussage;

    /// <summary>Vom Kanal gemeldeter Stand der Sicherheitshinweise, der mit der nächsten Aussage an das Modell geht.</summary>
    private (Sicherheitsstand Stand, IReadOnlyList<string> Nicht)? _sicherheitsstand;
    /// <summary>
    /// The safety state that went out with the latest utterance. A rollback puts it back into
    /// _sicherheitsstand, unless the channel has reported a newer one since.
    /// </summary>
    private (Sicherheitsstand Stand, IReadOnlyList<string> Nicht)? _sicherheitsstandLetzteAussage;

    /// <summary>
    /// Die letzte Antwort wurde nicht vorgespielt, weil der Anrufer weitergesprochen hat. Antwort und Aussage
    /// fallen aus dem Verlauf, und die nächste Aussage geht mit einem Hinweis als Ganzes an das Modell.
    /// </summary>
    public bool AntwortNichtGesprochen()
    {
        // After the end of the call nothing is rolled back, and false tells the channel so.
        if (IstBeendet) return false;
        // Removes the unheard answer and then the caller utterance before it, but never the
        // greeting. Example: [greeting, caller, assistant] becomes [greeting]; [greeting] stays
        // unchanged.
        if (_verlauf.Count > 1 && _verlauf[^1].Sprecher == Sprecher.Assistent)
            _verlauf.RemoveAt(_verlauf.Count - 1);
        if (_verlauf.Count > 1 && _verlauf[^1].Sprecher == Sprecher.Anrufer)
            _verlauf.RemoveAt(_verlauf.Count - 1);
        // The next utterance starts with this note, so the model answers the whole caller
        // utterance as one.
        _hinweis = NichtGesprochenHinweis;
        // Undoes the phone, hazard and safety changes of the removed utterance, so that its
        // re-sent form is evaluated again from the same state.
        TelefonstandZuruecksetzen();
        // Keeps a filler already claimed in this turn, so the continued utterance cannot claim a
        // second one.
        ZugFortsetzen();
        return true;
    }
    private void ZugFortsetzen()
    {
        lock (_fuellsatzSperre)
        {
            // Read and cleared under the same lock at the start of the next AnruferSagtAsync.
            _zugWirdFortgesetzt = true;
        }
    }
    /// <summary>Die Antwort wurde nicht vollständig gehört; eine darin gestellte Nummernfrage gilt nicht.</summary>
    public void AntwortNichtVollstaendigGehoert()
    {
        // Only the pending question is dropped; the candidate number and the confirmed number stay
        // as they are.
        _gefragteNummer = null;
    }
    /// <summary>Setzt Telefonstand, Gefahrenhinweise und Sicherheitsstand auf den Stand vor der letzten Aussage zurück.</summary>
    private void TelefonstandZuruecksetzen()
    {
        // There is only one snapshot. After a rollback it is null, so a second rollback without a
        // new utterance changes nothing.
        if (_telefonVorAussage is not { } vorher) return;
        Erfassung.TelefonZuruecksetzen(vorher.Telefon, vorher.Kandidat);
        _gefragteNummer = vorher.Gefragt;
        _telefonVorAussage = null;
        // Removes the hazard kinds announced by the withdrawn utterance, so the re-sent utterance
        // announces them again.
        _soforthinweise.ExceptWith(_soforthinweiseLetzteAussage.Select(Gefahrensignal.Art));
        _soforthinweiseLetzteAussage = [];
        // ??= keeps a state the channel reported after the withdrawn utterance; otherwise the
        // state that was used is put back.
        _sicherheitsstand ??= _sicherheitsstandLetzteAussage;
        _sicherheitsstandLetzteAussage = null;
    }

    /// <summary>Meldet, wie weit die Sicherheitshinweise technisch ausgegeben wurden; gilt für die nächste Aussage.</summary>
    public void SicherheitsstandMelden(Sicherheitsstand stand, IReadOnlyList<string> nichtBelegt)
        => _sicherheitsstand = (stand, [.. nichtBelegt]);

    /// <summary>Hält eine Aussage nach der Abschlussansage in allen Aufträgen fest, höchstens einmal je Gespräch.</summary>
    public void GefahrNachAbschlussansageFesthalten(string aussage, string gesprochen)
    {
        // Trimmed first, so an utterance of only spaces counts as empty and sets no flag.
        var text = aussage.Trim();
        // Only when orders already exist; before Abschliessen there is nothing to append to, and
        // the once flag stays unset.
        if (_gefahrNachAbschlussansageFestgehalten || Auftraege.Count == 0 || text.Length == 0) return;
        _gefahrNachAbschlussansageFestgehalten = true;
        // Long utterances are cut to 500 characters: 600 characters become the first 499 plus an
        // ellipsis.
        if (text.Length > 500) text = text[..499] + "…";
        // The entry pairs the caller's words with what the assistant said in reply, under the
        // special speaker label.
        var eintrag = $"{NachAbschlussansageSprecher}: {text}\nAssistent: {gesprochen}";
        foreach (var auftrag in Auftraege)
        {
            // Appends to the stored history with a newline, or starts it if it is empty.
            auftrag.Gespraechsverlauf = string.IsNullOrEmpty(auftrag.Gespraechsverlauf)
                ? eintrag
                : auftrag.Gespraechsverlauf + "\n" + eintrag;
            // Ordinal search for any of the three hazard notes, so an order never gets a second
            // one.
            if (!GefahrVermerke.Any(v => auftrag.Zusammenfassung.Contains(v, StringComparison.Ordinal)))
                auftrag.Zusammenfassung = (auftrag.Zusammenfassung + " " + GefahrNachAbschlussansageVermerk).Trim();
        }
    }

    /// <summary>Vermerkt in allen Aufträgen eine Gefahr, die während der Abschlussantwort gemeldet wurde.</summary>
    public void GefahrWaehrendAbschlussVermerken()
    {
        // Only changes orders that already exist; unlike the two Festhalten methods it has no once
        // flag and adds no history entry.
        foreach (var auftrag in Auftraege)
        {
            if (!GefahrVermerke.Any(v => auftrag.Zusammenfassung.Contains(v, StringComparison.Ordinal)))
                auftrag.Zusammenfassung = (auftrag.Zusammenfassung + " " + GefahrWaehrendAbschlussVermerk).Trim();
        }
    }

    /// <summary>Die noch nicht angesagten Gefahren einer Aussage nach dem Gesprächsende.</summary>
    public IReadOnlyList<Gefahr> NeueGefahrNachAbschluss(string aussage)
    {
        // Before the end of the call the list is always empty; hazards during the call go through
        // AnruferSagtAsync.
        if (!IstBeendet) return [];
        // HashSet.Add is false for kinds already announced, so only new kinds pass, and they are
        // recorded as announced at the same time.
        return Gefahrensignal.Erkennen(aussage).Where(g => _soforthinweise.Add(Gefahrensignal.Art(g))).ToList();
    }

    /// <summary>Hält eine Aussage nach der vorbereiteten Abschlussantwort in allen Aufträgen fest, höchstens einmal je Gespräch.</summary>
    public void GefahrNachAbschlussFesthalten(string aussage, string gesprochen)
    {
        // Same guards as GefahrNachAbschlussansageFesthalten, with its own once flag.
        var text = aussage.Trim();
        if (_gefahrNachAbschlussFestgehalten || Auftraege.Count == 0 || text.Length == 0) return;
        _gefahrNachAbschlussFestgehalten = true;
        // Same cut at 500 characters as the method above.
        if (text.Length > 500) text = text[..499] + "…";
        // Three lines: the caller's words, the assistant reply, and the note that the prepared
        // last answer was not spoken.
        var eintrag = $"{NachAbschlussSprecher}: {text}\nAssistent: {gesprochen}\n{AbschlussNichtGesprochen}";
        foreach (var auftrag in Auftraege)
        {
            auftrag.Gespraechsverlauf = string.IsNullOrEmpty(auftrag.Gespraechsverlauf)
                ? eintrag
                : auftrag.Gespraechsverlauf + "\n" + eintrag;
            // Shares the three-note check, so a note from one of the other methods blocks this
            // one.
            if (!GefahrVermerke.Any(v => auftrag.Zusammenfassung.Contains(v, StringComparison.Ordinal)))
                auftrag.Zusammenfassung = (auftrag.Zusammenfassung + " " + GefahrNachAbschlussVermerk).Trim();
        }
    }

    /// <summary>Übernimmt, was der Anrufer nach den Sicherheitshinweisen noch gesagt hat, einmalig in alle Aufträge.</summary>
    public void NachDenSicherheitshinweisenGesagt(IReadOnlyList<string> aussagen)
    {
        // An empty list, an earlier copy or the absence of orders leaves everything unchanged, and
        // only a real copy sets the flag.
        if (aussagen.Count == 0 || _nachSicherheitshinweisenUebernommen || Auftraege.Count == 0) return;
        _nachSicherheitshinweisenUebernommen = true;
        // Each utterance becomes its own labelled line.
        var eintrag = string.Join("\n", aussagen.Select(a => NachSicherheitshinweisenSprecher + ": " + a));
        foreach (var auftrag in Auftraege)
        {
            auftrag.Gespraechsverlauf = string.IsNullOrEmpty(auftrag.Gespraechsverlauf)
                ? eintrag
                : auftrag.Gespraechsverlauf + "\n" + eintrag;
            // This note is separate from the three hazard notes and is checked on its own.
            if (!auftrag.Zusammenfassung.Contains(NachSicherheitshinweisenGesprochenVermerk, StringComparison.Ordinal))
                auftrag.Zusammenfassung = (auftrag.Zusammenfassung + " " + NachSicherheitshinweisenGesprochenVermerk).Trim();
        }
    }

    /// <summary>Vermerkt, dass die Sicherheitshinweise möglicherweise unvollständig ausgegeben wurden.</summary>
    public void SicherheitshinweiseMoeglicherweiseUnvollstaendig()
    {
        // The flag reaches orders that Abschliessen builds later; the loop covers orders that
        // exist now.
        _sicherheitMoeglicherweiseUnvollstaendig = true;
        foreach (var auftrag in Auftraege)
        {
            if (!auftrag.Zusammenfassung.Contains(SicherheitshinweiseUnvollstaendigVermerk, StringComparison.Ordinal))
                auftrag.Zusammenfassung = (auftrag.Zusammenfassung + " " + SicherheitshinweiseUnvollstaendigVermerk).Trim();
        }
    }

    /// <summary>Der Hinweis an das Modell zum gemeldeten Stand der Sicherheitshinweise.</summary>
    private static string SicherheitsstandHinweis((Sicherheitsstand Stand, IReadOnlyList<string> Nicht) stand) => stand.Stand switch
    {
        Sicherheitsstand.TechnischVollstaendig =>
            "[Hinweis, nur für dich: Die Sicherheitshinweise der Anwendung wurden technisch vollständig ausgegeben; " +
            "ob der Anrufer sie gehört oder verstanden hat, ist damit nicht belegt. Wiederhole sie nicht.]",
        Sicherheitsstand.Wiederaufnahme =>
            "[Hinweis, nur für dich: Die Sicherheitshinweise der Anwendung wurden unterbrochen und sind technisch nicht " +
            "vollständig ausgegeben. Die Anwendung spricht dem Anrufer jetzt einmalig diese Sätze erneut vor: " +
            string.Join(" ", stand.Nicht.Select(s => "„" + s + "“")) +
            " Wiederhole sie nicht und widersprich ihnen nicht; einen weiteren Wiederholungsversuch gibt es nicht.]",
        Sicherheitsstand.WiederaufnahmeVerbraucht =>
            "[Hinweis, nur für dich: Die Sicherheitshinweise der Anwendung sind technisch weiterhin nicht vollständig " +
            "ausgegeben; der einzige Wiederholungsversuch ist bereits verbraucht. Behaupte nicht, dass der Anrufer sie " +
            "gehört hat, und wiederhole sie nicht.]",
        _ =>
            "[Hinweis, nur für dich: Die Sicherheitshinweise der Anwendung sind technisch nicht als vollständig " +
            "ausgegeben bestätigt. Behaupte nicht, dass der Anrufer sie gehört hat; wiederhole sie nicht und " +
            "widersprich ihnen nicht.]"
    };

    /// <summary>
    /// Lets the session prepare before the first utterance. Any failure, including cancellation, is
    /// swallowed.
    /// </summary>
    public async Task VorwaermenAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Because the catch below takes every exception, a cancelled warm-up also returns
            // normally.
            await _sitzung.VorwaermenAsync(cancellationToken);
        }
        catch (Exception)
        {
            // Vorwärmen ist nur eine Optimierung; ein Fehler zeigt sich beim ersten echten Aufruf.
        }
    }

    /// <param name="zuruecknehmen">Nimmt die Aussage zurück, solange der erste Modellaufruf läuft.</param>
    /// <param name="gesprochen">Erhält die Antwort in Stücken, sobald sie vorliegen.</param>
    public async Task<string> AnruferSagtAsync(
        string text, CancellationToken cancellationToken = default, CancellationToken zuruecknehmen = default,
        Action<string>? gesprochen = null, Action? satzende = null, Action<bool>? sicherheitsabschnitt = null)
    {
        // Every call after the end throws; late speech has to go through the Festhalten/Vermerken
        // methods.
        if (IstBeendet)
        {
            throw new InvalidOperationException("Das Gespräch ist bereits beendet.");
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Die Aussage des Anrufers ist leer.", nameof(text));
        }

        // The utterance is appended before any model call. Until the first call returns, it is the
        // last history entry, which is what AussageZuruecknehmen removes.
        _verlauf.Add(new DialogNachricht(Sprecher.Anrufer, text.Trim()));
        // Snapshot for rollback: confirmed number, candidate and pending number question as they
        // were before this utterance.
        _telefonVorAussage = (Erfassung.Telefon, Erfassung.TelefonKandidat, _gefragteNummer);
        // Runs before the status note is built, so a number confirmed in this utterance already
        // shows as confirmed in Erfassungsstand.
        NummerAusAussage(text.Trim());
        // Only hazard kinds not announced before count. Add records them at once, so a repeat
        // later in the call does not trigger them again.
        _soforthinweiseLetzteAussage = [.. Gefahrensignal.Erkennen(text).Where(g => _soforthinweise.Add(Gefahrensignal.Art(g)))];
        // The final order is: start note, pending note, utterance, safety-state note, hazard note,
        // capture status. The inserts below at index 1 and 0 build it: [text, stand] becomes
        // [text, hazard, stand], then [text, safety, hazard, stand], then [note, text, …], then
        // [start, note, text, …].
        var eingabe = new List<string>(2) { text.Trim(), Erfassungsstand() };
        if (_soforthinweiseLetzteAussage.Count > 0)
            eingabe.Insert(1, Gefahrensignal.HinweisAnClaude(_soforthinweiseLetzteAussage));
        // The reported safety state is used by exactly one utterance and kept in case it has to be
        // restored.
        _sicherheitsstandLetzteAussage = _sicherheitsstand;
        _sicherheitsstand = null;
        // Only in the Wiederaufnahme state are the unconfirmed sentences replayed, and that
        // happens before the model is called.
        IReadOnlyList<string> sicherheitshinweise =
            _sicherheitsstandLetzteAussage is { } letzte && letzte.Stand == Sicherheitsstand.Wiederaufnahme ? letzte.Nicht : [];
        if (_sicherheitsstandLetzteAussage is { } lage)
            eingabe.Insert(1, SicherheitsstandHinweis(lage));
        // The note is taken here but can be restored by AussageZuruecknehmen.
        var hinweis = _hinweis;
        if (hinweis is not null)
        {
            eingabe.Insert(0, hinweis);
            _hinweis = null;
        }

        // Remembered so that a withdrawn first utterance gets the start note again when it is
        // re-sent.
        var warErsteAussage = _ersteAussage;
        if (_ersteAussage)
        {
            // The start note tells the model the time of day, whether the business is open and the
            // caller's number; it is sent only with the first utterance.
            var jetzt = Wissen.Ortszeit.Jetzt(_zeit);
            eingabe.Insert(0, SystemPrompt.Gespraechsbeginn(_oeffnungszeiten?.IstGeoeffnet(jetzt), Anrufernummer,
                Wissen.Oeffnungsstand.Satz(_oeffnungszeiten, jetzt)));
            _ersteAussage = false;
        }

        // Tool results left over from the last turn go out with this input. The local copy lets a
        // withdrawal put them back.
        var offeneErgebnisse = _offeneErgebnisse;
        var eingabeMitErgebnissen = new LlmEingabe(offeneErgebnisse, eingabe);
        _offeneErgebnisse = [];
        var teile = new List<string>();
        var hinweiseNachgefordert = false;
        // Counts model calls for this utterance only, so it is reset before the loop.
        ModellaufrufeLetzteAussage = 0;
        var ausgegeben = false;
        var neuerTeil = true;
        // Under the filler lock: a new turn clears the filler claim unless it continues an
        // interrupted one, and marks safety sentences as running so no filler can start.
        lock (_fuellsatzSperre)
        {
            if (!_zugWirdFortgesetzt)
                _fuellsatzImZug = false;
            _zugWirdFortgesetzt = false;
            _sicherheitImZug = sicherheitshinweise.Count > 0 || _soforthinweiseLetzteAussage.Count > 0;
        }
        // Passes streamed text to the channel. The first piece of a new part loses its leading
        // spaces and gets exactly one space if something was already output, e.g. "Hallo."
        // followed by "  Wie" gives " Wie".
        void Anfuegen(string vorgelesen)
        {
            if (vorgelesen.Length == 0) return;
            if (neuerTeil && ausgegeben)
                vorgelesen = " " + vorgelesen.TrimStart();
            else if (neuerTeil)
                vorgelesen = vorgelesen.TrimStart();
            // A piece made only of spaces outputs nothing and leaves neuerTeil set, so the next
            // real piece is still handled as a new part.
            if (vorgelesen.Length == 0) return;
            neuerTeil = false;
            ausgegeben = true;
            gesprochen?.Invoke(vorgelesen);
        }
        // Speaks an app-owned sentence as its own part. Sentence ends are signalled before and
        // after, and safety sentences are bracketed with true/false.
        void Satz(string satz, bool sicherheit = false)
        {
            teile.Add(satz);
            satzende?.Invoke();
            if (sicherheit) sicherheitsabschnitt?.Invoke(true);
            neuerTeil = true;
            Anfuegen(satz);
            neuerTeil = true;
            satzende?.Invoke();
            if (sicherheit) sicherheitsabschnitt?.Invoke(false);
        }
        // Puts back everything this utterance changed before its first model call: history entry,
        // open results, start note, pending note and phone/hazard/safety state.
        void AussageZuruecknehmen()
        {
            // Removes the last history entry, the caller utterance added above; nothing else adds
            // to the history before the first call returns.
            _verlauf.RemoveAt(_verlauf.Count - 1);
            _offeneErgebnisse = offeneErgebnisse;
            _ersteAussage = warErsteAussage;
            _hinweis = hinweis;
            TelefonstandZuruecksetzen();
        }
        // Replayed safety sentences and new hazard hints are spoken before the model is called, so
        // they do not depend on its answer.
        foreach (var aussage in sicherheitshinweise)
            Satz(aussage, sicherheit: true);
        foreach (var gefahr in _soforthinweiseLetzteAussage)
            Satz(Gefahrensignal.Hinweis(gefahr), sicherheit: true);
        // True when this turn already spoke safety sentences; it blocks the filler later.
        var soforthinweis = _soforthinweiseLetzteAussage.Count > 0 || sicherheitshinweise.Count > 0;
        // At most 6 calls per utterance. Tool results of each round go back to the model as the
        // input of the next round.
        for (var runde = 0; runde < MaxRunden; runde++)
        {
            ModellaufrufeLetzteAussage++;
            neuerTeil = true;
            LlmAntwort antwort;
            if (runde == 0)
            {
                // Nur der erste Aufruf lässt sich zurücknehmen; danach ist die Aussage beantwortet.
                using var erste = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, zuruecknehmen);
                try
                {
                    // Streamed pieces are spoken as they arrive through Anfuegen.
                    antwort = await _sitzung.SendenAsync(eingabeMitErgebnissen, erste.Token,
                        stueck => Anfuegen(stueck));
                }
                catch (OperationCanceledException) when (zuruecknehmen.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                    // A withdrawal (zuruecknehmen cancelled, the main token not) rolls the
                    // utterance back and keeps the filler claim, then throws
                    // AussageZurueckgenommenException.
                    AussageZuruecknehmen();
                    ZugFortsetzen();
                    throw new AussageZurueckgenommenException();
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Any other failure of the first call also rolls back, so the utterance can be
                    // sent again. If the main token was cancelled, no rollback happens and the
                    // exception just propagates.
                    AussageZuruecknehmen();
                    throw;
                }
            }
            else
            {
                // Die Ergebnisse bleiben bei einem Fehler für den nächsten Versuch erhalten.
                try
                {
                    // Later rounds use only the main token, so a withdrawal no longer applies once
                    // the model has answered.
                    antwort = await _sitzung.SendenAsync(eingabeMitErgebnissen, cancellationToken, stueck => Anfuegen(stueck));
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Keeps the results of the previous round as open results, so they go out with
                    // the next utterance after the exception.
                    _offeneErgebnisse = [.. eingabeMitErgebnissen.Ergebnisse];
                    throw;
                }
            }

            if (antwort.Abgelehnt)
            {
                // ??= keeps an earlier forwarding reason. A refusal always ends the call with
                // AbgelehntAntwort and no further rounds.
                Erfassung.WeiterleitungGrund ??= "Anfrage wurde von der KI abgelehnt";
                _abschlussAngefordert = true;
                Satz(AbgelehntAntwort);
                break;
            }

            // Only non-blank model text counts as spoken; teile is the whole spoken answer of this
            // turn.
            if (!string.IsNullOrWhiteSpace(antwort.Text))
            {
                teile.Add(antwort.Text.Trim());
            }

            // No tool calls means the model is done for this utterance.
            if (antwort.Aufrufe.Count == 0)
            {
                break;
            }

            // Every call of a round runs in order. The round's text is passed along so that
            // Beenden can see whether it ends with a question.
            var ergebnisse = antwort.Aufrufe.Select(aufruf => Ausfuehren(aufruf, antwort.Text)).ToList();

            if (_abschlussAngefordert)
            {
                // Forwarded but nothing said yet: one extra round asks the model for instructions,
                // if a round remains. With MaxRunden 6 that is only up to runde 4, since runde 5
                // is the last.
                if (Erfassung.IstWeitergeleitet && teile.Count == 0 && !hinweiseNachgefordert && runde < MaxRunden - 1)
                {
                    hinweiseNachgefordert = true;
                    eingabeMitErgebnissen = new LlmEingabe(ergebnisse, [HinweiseNachfordern]);
                    continue;
                }

                // Spoken text or a forward ends the loop. A Beenden without text falls through and
                // the app speaks its own goodbye.
                if (!string.IsNullOrWhiteSpace(antwort.Text) || Erfassung.IstWeitergeleitet)
                {
                    break;
                }

                Satz(Abschied());
                break;
            }

            // A tool error, or an emergency not yet forwarded, forces another round even if the
            // model has already spoken.
            var nachfassen = ergebnisse.Any(e => e.IstFehler) || Erfassung.IstNotfall && !Erfassung.IstWeitergeleitet;
            // Parsed as (text && !nachfassen) || last round. The results of this round have not
            // gone to the model yet, so they are kept for the next utterance.
            if (!string.IsNullOrWhiteSpace(antwort.Text) && !nachfassen || runde == MaxRunden - 1)
            {
                _offeneErgebnisse = ergebnisse;
                break;
            }

            // Der Füllsatz ersetzt nie die Sicherheitshinweise.
            if (FuellsatzBeiZweiterRunde
                && teile.Count == 0
                && soforthinweis == false
                && !Erfassung.IstNotfall
                && !Erfassung.IstWeitergeleitet
                && FuellsatzBeanspruchen())
                Satz(Fuellsaetze[_naechsterFuellsatz++ % Fuellsaetze.Length]);
            // The next round sends only the tool results, with no new text.
            eingabeMitErgebnissen = new LlmEingabe(ergebnisse, []);
        }

        // Nothing spoken: without forwarding the caller is asked to repeat; in a forwarded
        // emergency a safety sentence is spoken; in a plain forward nothing is added, since the
        // forward sentence follows.
        if (teile.Count == 0)
        {
            if (!Erfassung.IstWeitergeleitet || Erfassung.IstNotfall)
            {
                Satz(!Erfassung.IstWeitergeleitet ? LeereAntwort : SicherheitsAntwort,
                    sicherheit: Erfassung.IstWeitergeleitet);
            }
        }

        // The forward sentence comes after everything else in this turn. Only a Weiterleiten (or a
        // refusal that set a reason) makes IstWeitergeleitet true together with the close request.
        if (Erfassung.IstWeitergeleitet && _abschlussAngefordert)
        {
            // For the emergency case the sentence is split in two, so only the 112 part is marked
            // as safety.
            if (Weiterleitungssatz == NotfallOhneVerbindungAntwort)
            {
                Satz(NotfallFestgehaltenSatz);
                Satz(NotfallGefahrSatz, sicherheit: true);
            }
            else
            {
                Satz(Weiterleitungssatz);
            }
        }
        // The joined parts are both the return value and the assistant history entry.
        var resultat = string.Join(" ", teile);
        _verlauf.Add(new DialogNachricht(Sprecher.Assistent, resultat));
        // Remembers a number question in this answer for the next utterance, unless the call is
        // ending.
        _gefragteNummer = _abschlussAngefordert ? null : Nummernfrage(resultat);
        // Abschliessen runs after the answer is added to the history, so the orders contain it.
        if (_abschlussAngefordert) Abschliessen();
        return resultat;
    }

    private WerkzeugErgebnis Ausfuehren(WerkzeugAufruf aufruf, string gesprochen)
    {
        JsonElement argumente;
        try
        {
            // Missing properties or wrong JSON kinds anywhere in the handlers throw, and the catch
            // at the end turns that into a schema error.
            argumente = aufruf.Argumente;
            switch (aufruf.Name)
            {
                case "AnliegenAufnehmen":
                    return AnliegenAufnehmen(aufruf, argumente);

                case "AngabenSpeichern":
                    return AngabenSpeichern(aufruf, argumente);

                case "Weiterleiten":
                    {
                        // A missing or blank reason is stored as "ohne Angabe".
                        var grund = Wert(argumente, "grund") ?? "ohne Angabe";
                        // Ohne genannte Nummer gilt das zuletzt aufgenommene Anliegen.
                        var nummer = Zahl(argumente, AnliegenFeld);
                        // A number that matches no concern gives null, and then the last concern
                        // is used too.
                        var ziel = nummer > 0 ? Finden(nummer) : null;
                        ziel ??= Erfassung.Anliegen.LastOrDefault();
                        // For an emergency forward with no concern at all, the reason becomes the
                        // description of a new concern under the fallback task.
                        if (Wahrheitswert(argumente, "notfall"))
                        {
                            ziel ??= Erfassung.AnliegenAufnehmen(Erfassung.Auffangaufgabe, grund).Item1;
                            ziel.Dringlichkeit = Dringlichkeit.Notfall;
                            // ??= keeps a reason stated earlier.
                            ziel.DringlichkeitBegruendung ??= grund;
                            // The field is set to "Notfall" only when the task has a selection
                            // field for urgency that offers exactly that option.
                            var feld = ziel.Aufgabe.Felder.FirstOrDefault(f =>
                                f.Schluessel == DringlichkeitFeld && f.Typ == FeldTyp.Auswahl);
                            var wert = feld?.Auswahlwerte.FirstOrDefault(w => w == "Notfall");
                            if (feld is not null && wert is not null)
                            {
                                ziel.Werte[feld.Schluessel] = wert;
                            }
                        }

                        // Each Weiterleiten overwrites the forwarding reason.
                        Erfassung.WeiterleitungGrund = grund;
                        _abschlussAngefordert = true;
                        return Ok(aufruf, "Weiterleitung wird eingeleitet.");
                    }

                case "Beenden":
                    // Returned as an error, so the model gets another round and the list of what
                    // is still missing.
                    if (!Erfassung.IstVollstaendig)
                    return Fehler(aufruf, "Noch nicht vollständig. " + Fehlend());
                    // Jede Zusammenfassung gehört zu dem Anliegen, dessen Nummer sie nennt.
                    foreach (var eintrag in argumente.GetProperty("zusammenfassungen").EnumerateArray())
                    {
                        // Summaries with an unknown number or a blank text are skipped without
                        // error.
                        var nummer = eintrag.GetProperty(AnliegenFeld).GetInt32();
                        var anliegen = Finden(nummer);
                        if (anliegen is not null && Wert(eintrag, "text") is { } text)
                            anliegen.Zusammenfassung = text;
                    }
                    // A spoken text ending in '?' yields a normal result with NochNichtBeendet,
                    // and no close is requested. The summaries above are stored anyway. Otherwise
                    // the tuple sets the flag and returns its second item.
                    return EndetMitFrage(gesprochen)
                        ? Ok(aufruf, NochNichtBeendet)
                        : (_abschlussAngefordert = true, Ok(aufruf, "Aufnahme abgeschlossen.")).Item2;
                default:
                    // An unknown tool name is an error result, so the model is told and gets
                    // another round.
                    return Fehler(aufruf, $"Unbekanntes Werkzeug {aufruf.Name}.");
            }
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return Fehler(aufruf, "Die Argumente passen nicht zum Schema.");
        }
    }

    /// <summary>Nimmt ein Anliegen auf oder ändert ein bestehendes; die Dringlichkeit kann gleich mitkommen.</summary>
    private WerkzeugErgebnis AnliegenAufnehmen(WerkzeugAufruf aufruf, JsonElement argumente)
    {
        // Wert requires the property; only a task among the active tasks is accepted, and the
        // error lists the allowed keys.
        var schluessel = Wert(argumente, "aufgabe");
        var aufgabe = Erfassung.AktiveAufgaben.FirstOrDefault(a => a.Schluessel == schluessel);
        if (aufgabe is null)
        {
            return Fehler(aufruf, "Unbekannte Aufgabe. Erlaubt sind: "
                + string.Join(", ", Erfassung.AktiveAufgaben.Select(a => a.Schluessel)) + ".");
        }

        var beschreibung = Wert(argumente, "beschreibung");
        if (beschreibung is null)
        {
            return Fehler(aufruf, "Die Beschreibung des Anliegens fehlt.");
        }

        // Urgency and its reason are optional; blank values count as missing.
        var einstufung = Optional(argumente, DringlichkeitFeld);
        var begruendung = Optional(argumente, "dringlichkeit_begruendung");
        // Checked before anything is stored, so an invalid urgency leaves the concern untouched.
        if (EinstufungPruefen(aufgabe, einstufung, begruendung) is { } fehler)
            return Fehler(aufruf, fehler);

        // Mit einer Nummer wird das bestehende Anliegen geändert statt ein neues angelegt.
        var nummer = Zahl(argumente, "nummer");
        // A positive number edits the existing concern in place; zero or less creates a new one.
        if (nummer > 0)
        {
            if (Finden(nummer) is not { } vorhanden)
                return Fehler(aufruf, $"Es gibt kein Anliegen {nummer}. {Erfassungsstand()}");
            // Nur der aus der Beschreibung vorbelegte Wert folgt der neuen Beschreibung.
            if (vorhanden.Werte.GetValueOrDefault(AnliegenFeld) == vorhanden.Beschreibung)
                vorhanden.Werte.Remove(AnliegenFeld);
            // When the task changes, values whose keys the new task lacks are dropped before
            // switching.
            if (vorhanden.Aufgabe.Schluessel != aufgabe.Schluessel)
            {
                foreach (var veralteterSchluessel in vorhanden.Werte.Keys
                    .Where(k => aufgabe.Felder.All(f => f.Schluessel != k))
                    .ToList())
                    vorhanden.Werte.Remove(veralteterSchluessel);
                vorhanden.Aufgabe = aufgabe;
            }
            vorhanden.Beschreibung = beschreibung;
            // Fills the description field only if the task has one and it is now empty.
            AnliegenVorbelegen(vorhanden);
            return MitEinstufung(aufruf, vorhanden, einstufung, begruendung, $"Anliegen {nummer} geändert.");
        }

        // Erfassung may recognise a duplicate and return the existing concern with neu = false;
        // its urgency is still applied below.
        var (anliegen, neu) = Erfassung.AnliegenAufnehmen(aufgabe, beschreibung);
        if (!neu)
            return MitEinstufung(aufruf, anliegen, einstufung, begruendung,
                $"Dieses Anliegen ist schon als Anliegen {anliegen.Nummer} aufgenommen und wurde nicht doppelt angelegt.");
        // Only new concerns are prefilled here; an existing one keeps its values.
        AnliegenVorbelegen(anliegen);
        return MitEinstufung(aufruf, anliegen, einstufung, begruendung, $"Anliegen {anliegen.Nummer} aufgenommen ({aufgabe.Name}).");
    }

    /// <summary>Der optionale Textwert aus den Argumenten; fehlt er oder ist er leer, gibt es keinen.</summary>
    private static string? Optional(JsonElement argumente, string name)
        => argumente.TryGetProperty(name, out var wert)
            && wert.ValueKind == JsonValueKind.String
            && wert.GetString()?.Trim() is { Length: > 0 } text ? text : null;

    /// <summary>
    /// Prüft Einstufung und Begründung, bevor die Aufnahme sie speichert. Eine Begründung gibt es nur
    /// zusammen mit einer Dringlichkeit. Gibt die Fehlermeldung zurück, bei gültigen Werten null.
    /// </summary>
    private static string? EinstufungPruefen(Aufgabe aufgabe, string? einstufung, string? begruendung)
    {
        // A reason without an urgency is rejected; with neither, there is nothing to check.
        if (einstufung is null)
            return begruendung is null ? null : "dringlichkeit_begruendung: nur zusammen mit einer Dringlichkeit.";
        // Urgency is only allowed if the task has a selection field with the urgency key.
        var feld = aufgabe.Felder.FirstOrDefault(f => f.Schluessel == DringlichkeitFeld && f.Typ == FeldTyp.Auswahl);
        if (feld is null)
            return $"dringlichkeit: Die Aufgabe {aufgabe.Schluessel} hat keine Dringlichkeit.";
        var pruefung = FeldValidierung.Pruefen(feld, einstufung);
        // Invalid, or valid without a value: the validator's message is returned, or a generic
        // "<label>: ungültig.".
        return pruefung is { Gueltig: false } or { Wert: null } ? pruefung.Fehler ?? $"{feld.Bezeichnung}: ungültig." : null;
    }

    /// <summary>Speichert die Einstufung am Anliegen und meldet das Ergebnis samt Erfassungsstand.</summary>
    private WerkzeugErgebnis MitEinstufung(WerkzeugAufruf aufruf, Anliegen anliegen, string? einstufung, string? begruendung, string text)
    {
        // Without an urgency the result is just the text plus the capture status.
        if (einstufung is null) return Ok(aufruf, text + " " + Erfassungsstand());
        var angabe = new List<(string, string)> { (DringlichkeitFeld, einstufung) };
        if (begruendung is not null) angabe.Add(("dringlichkeit_begruendung", begruendung));
        // Goes through AngabenUebernehmen, so urgency is stored and mapped exactly as through
        // AngabenSpeichern.
        var (_, abgelehnt, notfall) = AngabenUebernehmen(anliegen, angabe);
        if (abgelehnt.Count > 0)
            return Fehler(aufruf, $"{text} Nicht gespeichert: {string.Join(" ", abgelehnt)} {Erfassungsstand()}");
        // A new emergency tells the model to give safety instructions and forward.
        if (notfall)
            return Ok(aufruf, text + " Notfall erfasst. Gib jetzt die Sicherheitshinweise und rufe Weiterleiten auf.");
        return Ok(aufruf, text + " " + Erfassungsstand());
    }

    /// <summary>
    /// Copies the description into the description field when the task has that field and it is
    /// still empty.
    /// </summary>
    private static void AnliegenVorbelegen(Anliegen anliegen)
    {
        if (anliegen.Aufgabe.Felder.Any(f => f.Schluessel == AnliegenFeld) && !anliegen.Werte.ContainsKey(AnliegenFeld))
            anliegen.Werte[AnliegenFeld] = anliegen.Beschreibung;
    }

    private WerkzeugErgebnis AngabenSpeichern(WerkzeugAufruf aufruf, JsonElement argumente)
    {
        // The property is required; zero or less means "no concern", and then only contact fields
        // can be stored.
        var nummer = Zahl(argumente, AnliegenFeld);
        Anliegen? anliegen = null;
        if (nummer > 0 && (anliegen = Finden(nummer)) is null)
        {
            // A positive number that matches no concern rejects the whole call.
            return Fehler(aufruf, $"Es gibt kein Anliegen {nummer}. Nimm es zuerst mit {nameof(AnliegenAufnehmen)} auf. {Erfassungsstand()}");
        }

        var angaben = new List<(string, string)>();
        foreach (var angabe in argumente.GetProperty("angaben").EnumerateArray())
        {
            // A missing field name becomes "", which matches no field and is rejected below.
            var feld = Wert(angabe, "feld") ?? "";
            var wert = Wert(angabe, "wert");
            // Entries with a missing or blank value are skipped without counting as rejected.
            if (wert is not null) angaben.Add((feld, wert));
        }
        // Valid entries are stored even if others are rejected; the error reports both counts.
        var (gesetzt, abgelehnt, notfall) = AngabenUebernehmen(anliegen, angaben);
        if (abgelehnt.Count > 0)
        {
            return Fehler(aufruf, $"{gesetzt} Angabe(n) gespeichert. Nicht gespeichert: "
                + $"{string.Join(" ", abgelehnt)} {Erfassungsstand()}");
        }

        // On an emergency the result gives the instruction instead of the capture status.
        return notfall
            ? Ok(aufruf, "Notfall erfasst. Gib jetzt die Sicherheitshinweise und rufe Weiterleiten auf.")
            : Ok(aufruf, "Gespeichert. " + Erfassungsstand());
    }

    /// <summary>
    /// Übernimmt die Angaben in das Anliegen, in die Kontaktdaten oder als Begründung der Dringlichkeit.
    /// Liefert die Zahl der gespeicherten Angaben, die Ablehnungen und ob ein neuer Notfall erfasst wurde.
    /// </summary>
    private (int Gesetzt, List<string> Abgelehnt, bool Notfall) AngabenUebernehmen(
        Anliegen? anliegen, IEnumerable<(string Schluessel, string Wert)> angaben)
    {
        // Each entry is handled on its own, so one bad entry does not stop the rest.
        var abgelehnt = new List<string>();
        var gesetzt = 0;
        var notfall = false;
        foreach (var (schluessel, wert) in angaben)
        {
            // The urgency reason is not a task field; it needs a concern whose task has an
            // urgency.
            if (schluessel == "dringlichkeit_begruendung")
            {
                if (anliegen is null || !GespraechsErfassung.HatDringlichkeit(anliegen.Aufgabe))
                    abgelehnt.Add(schluessel + ": nur zu einem Anliegen mit Dringlichkeit.");
                else
                {
                    anliegen.DringlichkeitBegruendung = wert;
                    gesetzt++;
                }
                continue;
            }
            Aufgabe? ziel;
            FeldDefinition? feld;
            // Without a concern, the first active task that has a field with this key is used;
            // only contact roles are accepted later.
            if (anliegen is null)
            {
                // Ohne Anliegen wird das Feld in allen aktiven Aufgaben gesucht.
                (ziel, feld) = Erfassung.AktiveAufgaben
                    .SelectMany(x => x.Felder.Where(f => f.Schluessel == schluessel).Select(f => (x, f)))
                    .FirstOrDefault();
            }
            else
            {
                ziel = anliegen.Aufgabe;
                feld = anliegen.Aufgabe.Felder.FirstOrDefault(f => f.Schluessel == schluessel);
            }
            // The reject message depends on whether a concern was given.
            if (ziel is null || feld is null)
            {
                abgelehnt.Add(anliegen is null
                    ? schluessel + ": ohne Anliegen sind nur Kontaktangaben möglich (Name, Rückrufnummer, E-Mail)."
                    : schluessel + ": unbekanntes Feld, erlaubt sind "
                    + string.Join(", ", anliegen.Aufgabe.Felder.Select(f => f.Schluessel)) + ".");
                continue;
            }
            // The stored text is the validator's output, not the raw argument.
            var pruefung = FeldValidierung.Pruefen(feld, wert);
            if (!pruefung.Gueltig || pruefung.Wert is null)
            {
                abgelehnt.Add(pruefung.Fehler ?? feld.Bezeichnung + ": ungültig.");
                continue;
            }
            // A field without a contact role belongs to a concern; without a concern it is
            // rejected.
            var rolle = GespraechsErfassung.Rolle(ziel, feld);
            if (rolle is null && anliegen is null)
            {
                abgelehnt.Add(schluessel + ": ohne Anliegen sind nur Kontaktangaben möglich (Name, Rückrufnummer, E-Mail).");
                continue;
            }
            // A callback number only becomes a candidate; the caller still has to confirm it (see
            // NummerAusAussage).
            if (rolle is Kontaktrolle.Rueckrufnummer)
                RueckrufnummerVormerken(pruefung.Wert);
            else if (rolle is not null)
                Erfassung.KontaktSetzen(rolle.Value, pruefung.Wert);
            else
            {
                // Safe to dereference here: with a null concern, a field without a role was
                // rejected above.
                anliegen!.Werte[feld.Schluessel] = pruefung.Wert;
                // Die Einstufung gilt zugleich als Dringlichkeit des Anliegens.
                if (feld.Typ == FeldTyp.Auswahl && feld.Schluessel == DringlichkeitFeld
                    && Enum.TryParse<Dringlichkeit>(pruefung.Wert, out var dringlichkeit))
                {
                    anliegen.Dringlichkeit = dringlichkeit;
                    // A new emergency is only reported while the call is not yet forwarded.
                    notfall |= dringlichkeit == Dringlichkeit.Notfall && !Erfassung.IstWeitergeleitet;
                }
            }
            gesetzt++;
        }
        return (gesetzt, abgelehnt, notfall);
    }

    /// <summary>Merkt eine genannte Rückrufnummer vor, sofern sie nicht schon die bestätigte ist.</summary>
    private void RueckrufnummerVormerken(string wert)
    {
        // A number equal in international form to the confirmed one is not made a candidate again.
        if (Erfassung.Telefon is { } telefon && Rufnummer.International(telefon) == Rufnummer.International(wert))
            return;
        Erfassung.TelefonKandidat = wert;
    }

    /// <summary>
    /// Wertet eine Nummer in der Aussage des Anrufers aus und bestätigt bei Zustimmung die zuvor erfragte Rückrufnummer.
    /// </summary>
    private void NummerAusAussage(string text)
    {
        // The pending question is used up by this utterance whatever it says.
        var gefragt = _gefragteNummer;
        _gefragteNummer = null;
        // Numbers that cannot be put in international form are dropped, and repeats of the same
        // number count once.
        var nummern = Vorlesen.Nummern(text)
            .Select(n => (Roh: n, International: Rufnummer.International(n)))
            .Where(n => n.International is not null)
            .DistinctBy(n => n.International)
            .ToList();
        // Exactly one number becomes the candidate, if the callback field accepts it.
        if (nummern.Count == 1)
        {
            if (Rueckrufwert(nummern[0].Roh) is { } wert)
                RueckrufnummerVormerken(wert);
        }
        else if (nummern.Count > 1)
        {
            // Several different numbers make it unclear which one is meant, so the candidate is
            // cleared.
            Erfassung.TelefonKandidat = null;
        }

        // Confirmation needs both a pending number question and a short, unqualified yes.
        if (gefragt is null || !IstZustimmung(text))
            return;
        // The candidate comes first; without one and without a confirmed number, the caller's own
        // number is checked.
        var bestaetigt = Erfassung.TelefonKandidat ?? (Erfassung.Telefon is null ? Rueckrufwert(Anrufernummer) : null);
        // Example: the assistant asked "Ist die 030 1234 richtig?" and _gefragteNummer holds its
        // international form. "Ja, genau." then confirms the candidate if it has the same form.
        if (bestaetigt is not null && Rufnummer.International(bestaetigt) == gefragt)
        {
            Erfassung.KontaktSetzen(Kontaktrolle.Rueckrufnummer, bestaetigt);
            Erfassung.TelefonKandidat = null;
        }
    }

    /// <summary>Die Nummer in der Form des Rückruffelds; null, wenn es keins gibt oder die Nummer ungültig ist.</summary>
    private string? Rueckrufwert(string? roh)
    {
        // A null number, for example an unknown caller number, gives null.
        if (roh is null)
        {
            return null;
        }

        // The first field with the callback role among the active tasks decides the format;
        // without such a field no number is accepted.
        var feld = Erfassung.AktiveAufgaben
            .SelectMany(x => x.Felder.Where(f => GespraechsErfassung.Rolle(x, f) == Kontaktrolle.Rueckrufnummer))
            .FirstOrDefault();
        if (feld is null) { return null; }
        var pruefung = FeldValidierung.Pruefen(feld, roh);
        return pruefung.Gueltig ? pruefung.Wert : null;
    }

    /// <summary>Die Nummer, nach deren Bestätigung die Antwort zuletzt fragt; sonst null.</summary>
    public static string? Nummernfrage(string antwort)
    {
        // Splits into sentences at whitespace after '.', '!' or '?'.
        var sätze = Regex.Split(antwort.Trim(), @"(?<=[.!?])\s+").Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        // Only an answer whose last sentence is a question can ask for confirmation.
        if (sätze.Count == 0 || !sätze[^1].EndsWith('?'))
            return null;
        // A request to repeat the number asks for a new number, not a confirmation.
        if (Wiederholungsbitte.IsMatch(antwort))
            return null;
        // Nur genau eine Nummer in der Antwort kann gemeint sein.
        var nummern = Vorlesen.Nummern(antwort).Select(Rufnummer.International).Distinct().ToList();
        // Exactly one distinct number must appear; a number without an international form also
        // gives null.
        if (nummern is not [var nummer] || nummer is null)
            return null;
        var letzter = sätze[^1];
        // Steht die Nummer in der Frage selbst, muss die Frage sie bestätigen lassen.
        if (Vorlesen.Nummern(letzter).Any())
            return Bestaetigungswort.IsMatch(letzter) ? nummer : null;
        // Sonst zählt nur eine kurze Bestätigungsfrage direkt nach dem Satz mit der Nummer.
        var kurzeBestaetigung = letzter.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 6;
        return sätze.Count >= 2 && Vorlesen.Nummern(sätze[^2]).Any() && kurzeBestaetigung
            && KurzeBestaetigungsfrage.IsMatch(letzter) && Bestaetigungskern.IsMatch(letzter)
            ? nummer : null;
    }

    /// <summary>
    /// Must start with a consent word, contain no hedge, negation, digit, number word or '?', and
    /// have at most 10 words. "Ja, genau." passes; "Ja, aber die Null am Ende" does not.
    /// </summary>
    public static bool IstZustimmung(string aussage)
        => Zustimmung.IsMatch(aussage) && !Einschraenkung.IsMatch(aussage) && aussage.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 10;

    /// <summary>
    /// Concern numbers are looked up, not used as list positions; an unknown number gives null.
    /// </summary>
    private Anliegen? Finden(int nummer) => Erfassung.Anliegen.FirstOrDefault(x => x.Nummer == nummer);

    /// <summary>
    /// Beendet das Gespräch vorzeitig, etwa wenn der Anrufer auflegt. Die erfassten Angaben werden zu Aufträgen;
    /// ohne jede Angabe entsteht keiner.
    /// </summary>
    public void VorzeitigBeenden()
    {
        // Repeated calls do nothing.
        if (IstBeendet)
        {
            return;
        }

        // With no concern, no contact data, no forward and no caller number, the call ends without
        // any order.
        if (Erfassung is { Anliegen.Count: 0, Name: null, Telefon: null, Email: null, IstWeitergeleitet: false } && Anrufernummer is null)
        {
            IstBeendet = true;
            return;
        }

        // Otherwise orders are built even though data are missing; each order notes that the call
        // ended early.
        Abschliessen(vorzeitig: true);
    }

    /// <summary>Erzeugt je Anliegen einen Auftrag und beendet das Gespräch.</summary>
    /// <param name="vorzeitig">Das Gespräch endet, bevor alle Angaben erfasst sind.</param>
    private void Abschliessen(bool vorzeitig = false)
    {
        var e = Erfassung;
        // A fallback concern makes sure at least one order comes out.
        if (e.Anliegen.Count == 0)
        {
            e.AnliegenAufnehmen(e.Auffangaufgabe, NichtErfasst);
        }

        // Every entry that is not the caller is labelled as the assistant.
        var verlauf = string.Join("\n", _verlauf.Select(n => (n.Sprecher == Sprecher.Anrufer ? "Anrufer" : "Assistent") + ": " + n.Text));
        // All orders of one close share the same creation time.
        var zeitpunkt = _zeit.GetLocalNow();
        var auftraege = new List<Auftrag>();
        foreach (var anliegen in e.Anliegen)
        {
            var id = Guid.NewGuid();
            var fehlend = e.FehlendePflichtfelder(anliegen);
            var anliegenText = AnliegenText(anliegen);
            var adresse = ErsterWert(anliegen, FeldTyp.Adresse);
            var hinweise = new List<string>();
            // The notes are joined in this order into the summary: early end, safety notes
            // possibly incomplete, forward, summary or description, missing fields, unconfirmed
            // number.
            if (vorzeitig) hinweise.Add("Gespräch vorzeitig beendet, Angaben unvollständig.");
            if (_sicherheitMoeglicherweiseUnvollstaendig) hinweise.Add(SicherheitshinweiseUnvollstaendigVermerk);
            if (e.IstWeitergeleitet) hinweise.Add(MitSatzzeichen("An einen Menschen weitergeleitet: " + e.WeiterleitungGrund));
            // A model summary wins; otherwise the description is used unless it is the
            // placeholder; a placeholder without a forward gives "Anliegen nicht erfasst.".
            if (anliegen.Zusammenfassung is { } zusammenfassung) hinweise.Add(MitSatzzeichen(zusammenfassung));
            else if (anliegenText != NichtErfasst) hinweise.Add(MitSatzzeichen(anliegenText));
            else if (!e.IstWeitergeleitet) hinweise.Add("Anliegen nicht erfasst.");
            if (fehlend.Count > 0) hinweise.Add("Fehlende Pflichtangaben: " + string.Join(", ", fehlend.Select(f => f.Bezeichnung)) + ".");
            // An unconfirmed candidate is reported, worded by whether a confirmed number also
            // exists.
            if (e.TelefonKandidat is { } kandidat)
                hinweise.Add(e.Telefon is null ? "Rückrufnummer genannt, aber nicht bestätigt: " + kandidat + "."
                                               : "Weitere Rückrufnummer genannt, aber nicht bestätigt: " + kandidat + ".");
            // One order per concern, in concern order via Reihenfolge.
            auftraege.Add(new Auftrag
            {
                Id = id,
                GespraechId = _gespraechId,
                Reihenfolge = anliegen.Nummer,
                Aufgabe = anliegen.Aufgabe.Schluessel,
                Unvollstaendig = null,
                Felder = Feldwerte(anliegen, id),
                Kunde = new Kunde
                {
                    Name = e.Name ?? "unbekannt",
                    Telefonnummer = e.Telefon ?? Anrufernummer,
                    Email = e.Email,
                    Adresse = adresse
                },
                Anliegen = anliegenText,
                Gewerk = e.Werte(anliegen).GetValueOrDefault("gewerk"),
                Einsatzadresse = adresse,
                Rueckrufwunsch = ErsterWert(anliegen, FeldTyp.Datum),
                Dringlichkeit = anliegen.Dringlichkeit.GetValueOrDefault(),
                Kanal = _kanal,
                Zusammenfassung = string.Join(" ", hinweise),
                Gespraechsverlauf = verlauf,
                ErstelltAm = zeitpunkt
            });
        }

        // The orders are published before the end flag, so code that sees IstBeendet also finds
        // them.
        Auftraege = auftraege;
        IstBeendet = true;
    }

    /// <summary>Die Feldwerte eines Anliegens je Feld der Aufgabe, bei einer Dringlichkeit samt Begründung.</summary>
    private List<VorgangFeld> Feldwerte(Anliegen anliegen, Guid id)
    {
        // One entry per task field, with the value as Erfassung resolves it.
        var felder = anliegen.Aufgabe.Felder
            .Select(f => new VorgangFeld
            {
                VorgangId = id,
                Schluessel = f.Schluessel,
                Bezeichnung = f.Bezeichnung,
                Typ = f.Typ,
                Wert = Erfassung.Wert(anliegen, f),
                Reihenfolge = f.Reihenfolge
            })
            .ToList();
        // Tasks with an urgency also get the reason as an extra field, even if it is empty.
        if (GespraechsErfassung.HatDringlichkeit(anliegen.Aufgabe))
        {
            felder.Add(new VorgangFeld
            {
                VorgangId = id,
                Schluessel = "dringlichkeit_begruendung",
                Bezeichnung = "Begründung der Dringlichkeit",
                Typ = FeldTyp.Text,
                Wert = anliegen.DringlichkeitBegruendung,
                Reihenfolge = felder.Count == 0 ? 1 : felder.Max(f => f.Reihenfolge) + 1
            });
        }
        return felder;
    }

    /// <summary>
    /// The description field wins; otherwise the description the concern was taken up with is used.
    /// </summary>
    private string AnliegenText(Anliegen anliegen) =>
        Erfassung.Werte(anliegen).GetValueOrDefault(AnliegenFeld) ?? anliegen.Beschreibung;

    /// <summary>Der erste vorhandene Wert eines Feldes des angegebenen Typs.</summary>
    private string? ErsterWert(Anliegen anliegen, FeldTyp typ) =>
        anliegen.Aufgabe.Felder.Where(f => f.Typ == typ).Select(f => Erfassung.Wert(anliegen, f)).FirstOrDefault(w => w is not null);

    /// <summary>
    /// The app's own goodbye when the model ends without text: summary, place, callback number and
    /// farewell.
    /// </summary>
    private string Abschied()
    {
        var erfassung = Erfassung;
        // The wording follows the business's form of address (du or Sie).
        var du = Betrieb.Gestaltung.Anrede == Anrede.Du;
        // One sentence per concern, without the placeholder, each ending in a punctuation mark.
        var saetze = erfassung.Anliegen.Select(AnliegenText).Where(t => t != NichtErfasst).Select(MitSatzzeichen).ToList();
        var zusammenfassung = "Ich fasse kurz zusammen: " + (saetze.Count > 0 ? string.Join(" ", saetze)
            : du ? "Dein Anliegen ist notiert." : "Ihr Anliegen ist notiert.");
        // The place is only named when exactly one distinct address was captured.
        var adressen = erfassung.Anliegen.Select(x => ErsterWert(x, FeldTyp.Adresse)).OfType<string>().Distinct().ToList();
        if (adressen.Count == 1) zusammenfassung += " Einsatzort ist " + adressen[0] + ".";
        // The callback is promised with no concerns, or when any task plans a callback, and the
        // number is read out only if it is confirmed.
        var rueckruf = erfassung.Anliegen.Count == 0 || erfassung.Anliegen.Any(x => GespraechsErfassung.SiehtRueckrufVor(x.Aufgabe));
        if (rueckruf && erfassung.Telefon is not null)
            zusammenfassung += du
                ? " Wir rufen dich unter " + Vorlesen.Telefonnummer(erfassung.Telefon) + " zurück."
                : " Wir rufen Sie unter " + Vorlesen.Telefonnummer(erfassung.Telefon) + " zurück.";
        // The business's farewell text depends on whether a callback was announced.
        return zusammenfassung + " " + Betrieb.Gestaltung.VerabschiedungText(rueckruf);
    }

    private string Fehlend()
    {
        var erfassung = Erfassung;
        // Without concerns, Beenden reports only that.
        if (erfassung.Anliegen.Count == 0)
            return "Es wurde noch kein Anliegen aufgenommen.";
        // One sentence per concern, complete or listing what is missing.
        return string.Join(" ", erfassung.Anliegen
            .Select(x => new { Anliegen = x, Fehlend = FehlendFuer(x) })
            .Select(x => x.Fehlend.Count == 0
                ? $"Anliegen {x.Anliegen.Nummer} ({x.Anliegen.Aufgabe.Schluessel}) ist vollständig."
                : $"Bei Anliegen {x.Anliegen.Nummer} ({x.Anliegen.Aufgabe.Schluessel}) fehlt noch: {string.Join(", ", x.Fehlend)}."));
    }

    /// <summary>Was an einem Anliegen noch fehlt: Pflichtfelder und gegebenenfalls die Begründung der Dringlichkeit.</summary>
    private List<string> FehlendFuer(Anliegen anliegen)
    {
        // Missing fields are listed with label and key so the model can use the key in
        // AngabenSpeichern.
        var fehlend = Erfassung.FehlendePflichtfelder(anliegen).Select(f => f.Bezeichnung + " (" + f.Schluessel + ")").ToList();
        // Also lists a missing urgency reason when Erfassung reports one.
        if (Erfassung.BegruendungFehlt(anliegen)) fehlend.Add("Begründung der Dringlichkeit (dringlichkeit_begruendung)");
        return fehlend;
    }

    /// <summary>Der Kontakt- und Erfassungsstand als Hinweis an das Modell.</summary>
    private string Erfassungsstand()
    {
        var erfassung = Erfassung;
        // Four states: confirmed; confirmed with another number pending; named only; missing.
        var rueckruf = erfassung.Telefon is not null
            ? erfassung.TelefonKandidat is not null
                ? "bestätigt; eine andere Nummer wurde genannt, noch nicht bestätigt"
                : "bestätigt"
            : erfassung.TelefonKandidat is not null ? "genannt, noch nicht bestätigt" : "fehlt";
        var kontakt = $"Kontakt: Name {erfassung.Name ?? "fehlt"}, Rückrufnummer {rueckruf}.";
        // While data are missing, the model is told to store what was already said instead of
        // asking again.
        var vollstaendig = erfassung.IstVollstaendig
            ? "Alle Pflichtangaben aller Anliegen sind erfasst."
            : Fehlend() + " Hat der Anrufer davon schon etwas genannt (auch früher im Gespräch), speichere es jetzt mit dem passenden Werkzeug, statt erneut danach zu fragen.";
        return "[Erfassungsstand, nur für dich] " + kontakt + " " + vollstaendig;
    }

    /// <summary>
    /// Only a question mark at the very end counts; trailing whitespace is ignored.
    /// </summary>
    private static bool EndetMitFrage(string text) => text.TrimEnd().EndsWith('?');

    private static string MitSatzzeichen(string text)
    {
        text = text.Trim();
        // For example "Heizung defekt" becomes "Heizung defekt.", while text already ending in
        // '.', '!' or '?' stays unchanged.
        return text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') ? text : text + ".";
    }

    /// <summary>
    /// A missing property throws KeyNotFoundException and a non-string kind throws
    /// InvalidOperationException; a blank string gives null.
    /// </summary>
    private static string? Wert(JsonElement argumente, string name) =>
        argumente.GetProperty(name).GetString()?.Trim() is { Length: > 0 } wert ? wert : null;

    /// <summary>
    /// A missing property or a non-number throws, which Ausfuehren turns into an error result.
    /// </summary>
    private static int Zahl(JsonElement argumente, string name) => argumente.GetProperty(name).GetInt32();
    private static bool Wahrheitswert(JsonElement argumente, string name) => argumente.GetProperty(name).GetBoolean();

    /// <summary>
    /// Results carry the call's id; the bool marks an error, which makes the loop call the model
    /// again.
    /// </summary>
    private static WerkzeugErgebnis Ok(WerkzeugAufruf aufruf, string text) => new(aufruf.Id, text, false);
    private static WerkzeugErgebnis Fehler(WerkzeugAufruf aufruf, string text) => new(aufruf.Id, text, true);

    /// <summary>
    /// Matches "noch einmal", "nochmal" or "wiederholen" within 50 characters of
    /// "Nummer"/"Rufnummer", in either order, inside one sentence.
    /// </summary>
    private static readonly Regex Wiederholungsbitte = new(
        @"(noch\s*(ein)?mal|nochmal|wiederholen)[^.?!]{0,50}(Nummer|Rufnummer)"
      + @"|(Nummer|Rufnummer)[^.?!]{0,50}(noch\s*(ein)?mal|nochmal|wiederholen)",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Words that make a question containing a number a confirmation question.
    /// </summary>
    private static readonly Regex Bestaetigungswort = new(
        @"\b(stimmt|stimmen|richtig|korrekt|passt|erreichen|erreichbar|zurückrufen|Rückruf\w*|Nummer|Rufnummer|Telefonnummer|Handynummer)\b",
        RegexOptions.IgnoreCase);
    /// <summary>Kurze Bestätigungsfragen wie „Stimmt das so?“, die sich auf eine eben genannte Nummer beziehen.</summary>
    private static readonly Regex KurzeBestaetigungsfrage = new(
        @"^(stimmt|stimmen|ist|passt|richtig|korrekt|habe|hab)\b[^?]{0,40}\?$",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// The confirming core that a short follow-up question must also contain.
    /// </summary>
    private static readonly Regex Bestaetigungskern = new(@"\b(stimmt|stimmen|richtig|korrekt|passt)\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Only non-word characters may come before the consent word, so "Ja" has to open the
    /// utterance.
    /// </summary>
    private static readonly Regex Zustimmung = new(
        @"^\W*(ja|jawohl|jap|jo|genau|richtig|korrekt|stimmt|exakt|passt|das stimmt|das ist richtig|das ist korrekt|das passt|ganz genau)\b",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Any hedge, negation, number word, digit or question mark rules out consent, so a caller
    /// giving a different number is not taken as agreeing.
    /// </summary>
    private static readonly Regex Einschraenkung = new(
        @"\b(nein|nee|nö|nicht|kein\w*|falsch|aber|sondern|doch|anders|andere\w*|eigentlich|moment|warte\w*"
      + @"|korrigier\w*|Korrektur|stopp|halt|vielleicht|glaube|oder|null|eins|zwei|drei|vier|fünf|sechs|sieben|acht|neun)\b|\?|\d",
        RegexOptions.IgnoreCase);
}
