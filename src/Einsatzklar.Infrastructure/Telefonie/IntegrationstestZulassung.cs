/*
 * Gates incoming Twilio webhook calls for the integration-test instance and issues single-use
 * tokens for the calls it admits. The flow is Pruefen, then TokenAusstellen, then TokenEinloesen,
 * then AnrufBeendet. Pruefen checks the webhook fields against the test configuration and reserves
 * the only slot with an expiry time. TokenAusstellen stores a nonce with its decision and returns
 * the nonce plus an HMAC. TokenEinloesen consumes that nonce, checks it and keeps the slot with no
 * expiry. The slot map and the lock flag are guarded by _sperre; open tokens sit in a concurrent
 * dictionary.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Einsatzklar.Infrastructure.Programm;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>Lässt in der Testinstanz nur eingehende Twilio-Anrufe des Testkontos an die
/// Testrufnummer von zugelassenen Anrufern zu, höchstens einen zugleich, und stellt dafür
/// einmalig einlösbare, signierte Token aus. Ein Notausstieg sperrt alle weiteren
/// Anrufe.</summary>
public sealed class IntegrationstestZulassung : ITwilioTestschutz
{
    /// <summary>Das Format einer Twilio-Anruf-ID.</summary>
    private static readonly Regex AnrufSid = new Regex("^CA[0-9a-f]{32}$", RegexOptions.CultureInvariant);
    private readonly IntegrationstestKonfiguration _test;
    private readonly IntegrationstestZustand _zustand;
    private readonly ILogger _logger;
    private readonly Func<DateTimeOffset> _jetzt;
    private readonly TimeSpan _tokenGueltigkeit;
    /// <summary>
    /// The HMAC key is drawn once per instance and never stored, so tokens from another instance or
    /// from before a restart never verify.
    /// </summary>
    private readonly byte[] _schluessel = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, (TestEntscheidung Entscheidung, DateTimeOffset Ablauf)>
        _offen = new(StringComparer.Ordinal);
    private readonly object _sperre = new();
    /// <summary>
    /// A timestamp means the call has been admitted but its token is not yet redeemed, and the slot
    /// lapses then; null means a redeemed call holds the slot until AnrufBeendet.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset?> _belegt = new(StringComparer.Ordinal);
    private bool _gesperrt;

    public IntegrationstestZulassung(IntegrationstestKonfiguration test, IntegrationstestZustand zustand,
        ILogger<IntegrationstestZulassung> logger)
        : this(test, zustand, logger, () => DateTimeOffset.UtcNow,
            Integrationstest.TokenGueltigkeit, 5181)
    {
    }

    internal IntegrationstestZulassung(IntegrationstestKonfiguration test,
        IntegrationstestZustand zustand, ILogger logger, Func<DateTimeOffset> jetzt,
        TimeSpan tokenGueltigkeit, int port)
    {
        // Refusing the normal-operation port here, and again in StartVerweigert, keeps a test
        // instance from ever sharing that port.
        if (port == 5180) throw new ArgumentOutOfRangeException(nameof(port),
            "Der Integrationstest nutzt nie den Port des Normalbetriebs.");
        _test = test;
        _zustand = zustand;
        _logger = logger;
        _jetzt = jetzt;
        _tokenGueltigkeit = tokenGueltigkeit;
        Port = port;
    }

    /// <summary>Port dieser Testinstanz.</summary>
    public int Port { get; }

    /// <summary>Die öffentliche Adresse der Testinstanz.</summary>
    public string BasisUrl => _test.BasisUrl;

    /// <summary>Der gemeinsame Zustand mit dem Dashboard.</summary>
    public IntegrationstestZustand Zustand => _zustand;

    /// <summary>Wie viele zugelassene Anrufe gerade einen Platz belegen (höchstens
    /// einer). Für das Dashboard.</summary>
    public int Belegt { get { lock (_sperre) { Aufraeumen(); return _belegt.Count; } } }

    /// <summary>Ob diese Testinstanz starten darf; null, wenn ja, sonst der Grund.
    /// Weicht die Konfiguration von der Testkonfiguration ab, startet die Testinstanz
    /// nicht.</summary>
    public string? StartVerweigert(TwilioOptionen optionen)
    {
        if (Port == 5180 || optionen.LokalerPort != Port)
            return $"Der Integrationstest läuft nur auf Port {Port}.";
        if (!optionen.SignaturPruefen)
            return "Die Signaturprüfung darf im Integrationstest nicht abgeschaltet sein.";
        // Trailing slashes are trimmed only from the configured address, and the comparison is
        // ordinal, so case and every other character must match BasisUrl exactly.
        if (!string.Equals(optionen.OeffentlicheUrl?.TrimEnd('/'), _test.BasisUrl, StringComparison.Ordinal))
            return "Die öffentliche Adresse weicht von der Testkonfiguration ab.";
        if (!string.Equals(optionen.Rufnummer, _test.Testrufnummer, StringComparison.Ordinal))
            return "Die Rufnummer weicht von der Testrufnummer ab.";
        if (!string.Equals(optionen.AccountSid, _test.AccountSid, StringComparison.Ordinal))
            return "Das Twilio-Konto der Zugangsdaten ist nicht das zugelassene Testkonto.";
        // Die Testinstanz nimmt nur eingehende Anrufe entgegen.
        if (!string.IsNullOrWhiteSpace(optionen.TestZielnummer))
            return "Ausgehende Testanrufe sind im Integrationstest nicht vorgesehen.";
        if (_zustand.SitzungAbgelaufen(_jetzt()))
            return "Die Testsitzung dieses Ordners ist beendet; für einen neuen Test einen neuen Testordner verwenden.";
        return null;
    }

    public TestEntscheidung Pruefen(IReadOnlyDictionary<string, string> felder)
    {
        // Wert treats an empty value the same as a missing field, so any empty required field
        // rejects the call as incomplete.
        if (Wert(felder, "AccountSid") is not { } konto || Wert(felder, "CallSid") is not { } anruf ||
            Wert(felder, "Direction") == null || Wert(felder, "To") == null || Wert(felder, "From") == null)
            return Ablehnen("unvollständig");
        if (!Gleich(konto, _test.AccountSid)) return Ablehnen("falsches Konto");
        if (!AnrufSid.IsMatch(anruf)) return Ablehnen("ungültige Anruf-ID");
        if (!string.Equals(Wert(felder, "Direction"), "inbound", StringComparison.Ordinal))
            return Ablehnen("nicht eingehend");
        if (!string.Equals(Wert(felder, "To"), _test.Testrufnummer, StringComparison.Ordinal))
            return Ablehnen("falsche Zielrufnummer");
        var anrufer = Wert(felder, "From")!;
        if (!_test.Erlaubnisliste.Contains(anrufer, StringComparer.Ordinal))
            return Ablehnen("Anrufer nicht zugelassen");
        // Nur hier belegt ein zugelassener Anruf einen Platz; wird sein Token nicht
        // eingelöst, wird der Platz nach Ablauf der Token-Gültigkeit wieder frei.
        lock (_sperre)
        {
            Aufraeumen();
            var jetzt = _jetzt();
            // Checking the lock flag and the session inside the lock makes a concurrent Sperren
            // take effect for every Pruefen that enters after it.
            if (_gesperrt || _zustand.SitzungAbgelaufen(jetzt)) return Ablehnen("Sitzung beendet");
            if (_belegt.ContainsKey(anruf)) return Ablehnen("Anruf bereits bekannt");
            // Only one slot exists: a second allowed caller is rejected while the first call's
            // token is still unredeemed and unexpired, or while the call is still running.
            if (_belegt.Count >= 1) return Ablehnen("bereits ein Anruf aktiv");
            // Der Anruf wird gezählt, bevor er den Platz belegt.
            if (!_zustand.AnrufZaehlen(jetzt)) return Ablehnen("Anrufgrenze erreicht oder Zustand nicht speicherbar");
            _belegt[anruf] = jetzt.Add(_tokenGueltigkeit);
        }
        return new TestEntscheidung(true, "zugelassen", anruf, konto, anrufer);
    }

    public string TokenAusstellen(TestEntscheidung zugelassen)
    {
        if (!zugelassen.Zugelassen || zugelassen.CallSid == null || zugelassen.AccountSid == null)
            throw new InvalidOperationException("Token nur für zugelassene Anrufe.");
        // The nonce is 16 random bytes, giving 32 hex characters, and the HMAC-SHA256 is 32 bytes,
        // giving 64 hex characters; these are the lengths TokenEinloesen demands.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var ablauf = _jetzt() + _tokenGueltigkeit;
        // The decision and expiry are kept on the server under the nonce, so redeeming needs both
        // the stored entry and a MAC that matches it.
        _offen[nonce] = (zugelassen, ablauf);
        return $"{nonce}.{Convert.ToHexString(Mac(nonce, zugelassen.CallSid, zugelassen.AccountSid, ablauf))}";
    }

    public TestEntscheidung? TokenEinloesen(string token, string callSid, string accountSid)
    {
        var teile = token.Split('.');
        if (teile.Length != 2 || teile[0].Length != 32 || teile[1].Length != 64) return null;
        // Ein Token ist nur einmal einlösbar.
        if (!_offen.TryRemove(teile[0], out var angelegt)) return null;
        byte[] abgegeben;
        try { abgegeben = Convert.FromHexString(teile[1]); }
        catch (FormatException) { Freigeben(angelegt.Entscheidung.CallSid); return null; }
        var soll = Mac(teile[0], angelegt.Entscheidung.CallSid!, angelegt.Entscheidung.AccountSid!,
            angelegt.Ablauf);
        if (!CryptographicOperations.FixedTimeEquals(abgegeben, soll)
            || _jetzt() > angelegt.Ablauf
            || !Gleich(callSid, angelegt.Entscheidung.CallSid!)
            || !Gleich(accountSid, angelegt.Entscheidung.AccountSid!))
        {
            // On any mismatch, the slot of the stored call is released, not the slot of the
            // callSid that was passed in.
            Freigeben(angelegt.Entscheidung.CallSid);
            return null;
        }
        // Ein eingelöster Anruf behält seinen Platz ohne Ablauf, bis er beendet wird.
        lock (_sperre)
        {
            // A slot that has already lapsed in Aufraeumen or been released makes redemption fail,
            // even with a valid MAC.
            if (!_belegt.ContainsKey(callSid)) return null;
            _belegt[callSid] = null;
        }
        return angelegt.Entscheidung;
    }

    public void AnrufBeendet(string callSid) => Freigeben(callSid);

    /// <summary>Der Notausstieg: danach wird kein weiterer Anruf mehr zugelassen.</summary>
    public void Sperren()
    {
        lock (_sperre) _gesperrt = true;
    }

    private void Freigeben(string callSid)
    {
        lock (_sperre) _belegt.Remove(callSid);
    }

    private void Aufraeumen()
    {
        var jetzt = _jetzt();
        // ConcurrentDictionary allows removal while it is being enumerated. _belegt is copied with
        // ToList first, because a Dictionary cannot change during enumeration.
        foreach (var (k, v) in _offen)
            if (v.Ablauf < jetzt) _offen.TryRemove(k, out _);
        foreach (var (sid, ablauf) in _belegt.ToList())
            if (ablauf is { } spaetestens && spaetestens < jetzt) _belegt.Remove(sid);
    }

    private TestEntscheidung Ablehnen(string grund)
    {
        _logger.LogInformation("INTEGRATIONSTEST: Zulassung verweigert ({Grund})", grund);
        return new TestEntscheidung(false, grund, null, null, null);
    }

    /// <summary>Bindet das Token an Nonce, CallSid, AccountSid und Ablauf.</summary>
    private byte[] Mac(string nonce, string callSid, string accountSid, DateTimeOffset ablauf)
    {
        // The expiry goes in as UtcTicks, so the offset of the clock value does not change the
        // MAC. The joined text has the form nonce|CallSid|AccountSid|ticks.
        var traeger = new object[] { nonce, callSid, accountSid, ablauf.UtcTicks };
        return HMACSHA256.HashData(_schluessel, Encoding.UTF8.GetBytes(string.Join('|', traeger)));
    }

    /// <summary>
    /// FixedTimeEquals returns false when the byte lengths differ, so strings of different lengths
    /// never count as equal.
    /// </summary>
    private static bool Gleich(string a, string b)
    {
        var ba = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        return CryptographicOperations.FixedTimeEquals(ba, bb);
    }

    private static string? Wert(IReadOnlyDictionary<string, string> felder, string name)
        => felder.TryGetValue(name, out var wert) && !string.IsNullOrEmpty(wert) ? wert : null;
}
