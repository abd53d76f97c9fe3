/*
 * Connects orders to HubSpot through its CRM v3 REST API: a customer is found by phone number or
 * created as a contact, and an order is posted as an HTML note associated with a contact ID. Every
 * request goes through SendenAsync, which refuses to send without an access token, posts JSON over
 * the single HttpClient and turns failed responses into HubSpotFehler via Fehler.
 * AuftragUebertragenAsync needs the customer's CrmId to be set and throws otherwise;
 * KundeFindenOderAnlegenAsync returns such a contact ID. The lookup re-checks every search hit's
 * stored number and refuses to choose between duplicate contacts.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Telefonie;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Einsatzklar.Infrastructure.Crm;

/// <summary>
/// CRM-Anbindung über die HubSpot-API (Version 3).
///
/// Ein <b>Kontakt</b> ist der Kunde, eine <b>Notiz</b> der Auftrag. Die Notiz wird
/// dem Kontakt zugeordnet.
///
/// Kein Anmelde-Ablauf: Es wird der Schlüssel einer privaten App
/// (<see href="https://developers.hubspot.com/docs/api/private-apps"/>)
/// im Authorization-Header mitgeschickt.
/// </summary>
public sealed class HubSpotCrmAdapter : ICrmAdapter, IDisposable
{
    // Eingebaute Zuordnungsart 202 (Notiz → Kontakt).
    private const int NotizZuKontakt = 202;

    /// <summary>
    /// Owned by this instance and released in Dispose; its base address and authorization header
    /// are fixed once in the constructor.
    /// </summary>
    private readonly HttpClient _http;
    private readonly HubSpotOptionen _optionen;
    private readonly ILogger _logger;

    /// <summary>
    /// Uses a fresh HttpClientHandler; the other overload lets a caller supply any handler, such as
    /// a stub.
    /// </summary>
    public HubSpotCrmAdapter(IOptions<HubSpotOptionen> optionen, ILogger<HubSpotCrmAdapter> logger)
        : this(optionen, logger, new HttpClientHandler())
    { }

    public HubSpotCrmAdapter(IOptions<HubSpotOptionen> optionen, ILogger<HubSpotCrmAdapter> logger,
        HttpMessageHandler handler)
    {
        // Options are read once here, so a token added later only takes effect in a new instance.
        _optionen = optionen.Value;
        _logger = logger;

        // Trailing slashes are trimmed and exactly one is appended, so relative paths such as
        // "crm/v3/objects/contacts" are appended to the last segment of the base path instead of
        // replacing it.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(_optionen.BasisUrl.TrimEnd('/') + "/"),
            Timeout     = TimeSpan.FromSeconds(30),
        };

        // Without a token no header is set; SendenAsync then throws before any request is made.
        if (IstKonfiguriert)
        {
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _optionen.AccessToken.Trim());
        }
    }

    public string  Name          => "HubSpot";
    public bool    IstKonfiguriert => !string.IsNullOrWhiteSpace(_optionen.AccessToken);

    /// <summary>
    /// Null when configured; otherwise this text becomes the exception message in SendenAsync.
    /// </summary>
    public string? Hinweis => IstKonfiguriert
        ? null
        : "HubSpot ist nicht eingerichtet: Es fehlt der Schlüssel \"HubSpot:AccessToken\" in den User " +
          "Secrets. Freigaben werden gespeichert, aber nicht übertragen.";

    // ──────────────────────────────────────────────────────────────────────────
    // Kunde
    // ──────────────────────────────────────────────────────────────────────────

    public async Task<string> KundeFindenOderAnlegenAsync(Kunde kunde, CancellationToken cancellationToken = default)
    {
        // Erst über die Rufnummer suchen, in allen ihren Schreibweisen.
        if (!string.IsNullOrWhiteSpace(kunde.Telefonnummer))
        {
            // Returns the ID of the single matching contact. With duplicates it throws a Conflict
            // HubSpotFehler, so no new contact is created.
            var vorhanden = await KontaktSuchenAsync(kunde.Telefonnummer, cancellationToken);
            if (vorhanden is not null)
                return vorhanden;
        }

        // For example "a b c" becomes first name "a b" and last name "c".
        var (vorname, nachname) = NameAufteilen(kunde.Name);

        var eigenschaften = new JsonObject
        {
            ["firstname"] = vorname,
            ["lastname"]  = nachname,
        };

        // Stores the normalized comparison form when the number can be normalized, otherwise the
        // trimmed raw text.
        if (!string.IsNullOrWhiteSpace(kunde.Telefonnummer))
            eigenschaften["phone"] = Rufnummer.Vergleichsform(kunde.Telefonnummer) ?? kunde.Telefonnummer.Trim();
        if (!string.IsNullOrWhiteSpace(kunde.Email))
            eigenschaften["email"] = kunde.Email;
        if (!string.IsNullOrWhiteSpace(kunde.Adresse))
            eigenschaften["address"] = kunde.Adresse;

        // Without a phone number no search runs, so every call creates a new contact. The new
        // contact's ID is taken from the response's "id".
        var antwort = await SendenAsync("crm/v3/objects/contacts",
            new JsonObject { ["properties"] = eigenschaften }, cancellationToken);

        _logger.LogInformation("HubSpot-Kontakt angelegt");
        return Id(antwort);
    }

    public async Task AuftragUebertragenAsync(Auftrag auftrag, CancellationToken cancellationToken = default)
    {
        // The note must be associated with an existing contact, so a missing CrmId stops the
        // transfer before any request is sent.
        if (string.IsNullOrWhiteSpace(auftrag.Kunde.CrmId))
            throw new InvalidOperationException("Der Kunde ist noch nicht im CRM angelegt.");

        // Die Notiz hält den Auftrag als Text fest:
        //   hs_note_body   – der Text selbst,
        //   hs_timestamp   – der Zeitpunkt der Freigabe, sonst der Anlage,
        //   dazu die Zuordnung zum Kontakt des Kunden.
        var eigenschaften = new JsonObject
        {
            ["hs_timestamp"] = (auftrag.FreigegebenAm ?? auftrag.ErstelltAm).ToUniversalTime().ToString("O"),
            ["hs_note_body"] = NotizText(auftrag),
        };

        // One association entry links the note to the contact, using the built-in category with
        // type 202.
        var inhalt = new JsonObject
        {
            ["properties"] = eigenschaften,
            ["associations"] = new JsonArray
            {
                new JsonObject
                {
                    ["to"]    = new JsonObject { ["id"] = auftrag.Kunde.CrmId },
                    ["types"] = new JsonArray
                    {
                        new JsonObject
                        {
                            ["associationCategory"] = "HUBSPOT_DEFINED",
                            ["associationTypeId"]   = NotizZuKontakt,
                        },
                    },
                },
            },
        };

        // The response body is not used; any failure is raised as an exception by SendenAsync.
        await SendenAsync("crm/v3/objects/notes", inhalt, cancellationToken);
        _logger.LogInformation("HubSpot-Notiz angelegt");
    }

    /// <summary>
    /// Der Notiz-Text als HTML. Der Zeitstempel der Notiz ist durch das
    /// <c>hs_timestamp</c>-Feld mitgegeben.
    /// </summary>
    public static string NotizText(Auftrag auftrag)
    {
        // Every dynamic value passes through Html, which encodes it and turns null into "–". The
        // parts are concatenated without separators.
        var zeilen = new List<string>
        {
            $"<p><strong>Auftrag vom Telefonassistenten</strong> ({Html(KanalText(auftrag.Kanal))}, " +
                $"{auftrag.ErstelltAm:dd.MM.yyyy HH:mm})</p>",
            $"<p>{Html(auftrag.Zusammenfassung)}</p>",
            "<ul>",
            $"<li>Anliegen: {Html(auftrag.Anliegen)}</li>",
            $"<li>Dringlichkeit: {Html(auftrag.Dringlichkeit.ToString())}</li>",
        };

        // Gewerk and Rueckrufwunsch are left out when null, while the other fields show "–"
        // instead.
        if (auftrag.Gewerk is not null)
            zeilen.Add($"<li>Gewerk: {Html(auftrag.Gewerk)}</li>");

        zeilen.Add($"<li>Einsatzadresse: {Html(auftrag.Einsatzadresse)}</li>");
        zeilen.Add($"<li>Rückrufnummer: {Html(auftrag.Kunde.Telefonnummer)}</li>");

        if (auftrag.Rueckrufwunsch is not null)
            zeilen.Add($"<li>Erreichbarkeit: {Html(auftrag.Rueckrufwunsch)}</li>");

        zeilen.Add("</ul>");
        return string.Concat(zeilen);
    }

    /// <summary>
    /// Enum values not listed fall back to their member name.
    /// </summary>
    private static string KanalText(Kanal kanal) => kanal switch
    {
        Kanal.Telefon => "Anruf",
        Kanal.TestChat  => "Test-Chat",
        Kanal.Sms   => "SMS",
        Kanal.WhatsApp => "WhatsApp",
        _           => kanal.ToString(),
    };

    // ──────────────────────────────────────────────────────────────────────────
    // Suche
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Sucht nach einem vorhandenen Kontakt mit genau dieser Rufnummer, gleich in
    /// welcher Schreibweise sie dort steht. Die Suche umfasst die Felder
    /// <c>phone</c> <b>und</b> <c>mobilephone</c>, mit allen Schreibweisen der
    /// Nummer als eine ODER-Bedingung.
    ///
    /// Die Übereinstimmung wird <b>nachgeprüft</b>, nicht der Trefferliste
    /// geglaubt: nur Kontakte, deren gespeicherte Nummer wirklich passt, zählen.
    /// </summary>
    private async Task<string?> KontaktSuchenAsync(string telefon, CancellationToken cancellationToken)
    {
        // Every spelling returned by Rufnummer.Schreibweisen goes into one value list for the IN
        // filter.
        var werte = new JsonArray(Rufnummer.Schreibweisen(telefon).Select(s => (JsonNode?)JsonValue.Create(s)).ToArray());

        // Each filter gets a DeepClone of the value list, because a JsonNode can belong to only
        // one parent, and reusing werte in both groups would throw.
        JsonObject Regel(string eigenschaft) => new()
        {
            ["filters"] = new JsonArray
            {
                new JsonObject
                {
                    ["propertyName"] = eigenschaft, ["operator"] = "IN", ["values"] = werte.DeepClone(),
                },
            },
        };

        // One filter group per field, phone and mobilephone. Only the first 10 hits are returned
        // and checked.
        var anfrage = new JsonObject
        {
            ["filterGroups"] = new JsonArray { Regel("phone"), Regel("mobilephone") },
            ["properties"]   = new JsonArray { "firstname", "lastname", "phone", "mobilephone" },
            ["limit"] = 10,
        };

        var antwort = await SendenAsync("crm/v3/objects/contacts/search", anfrage, cancellationToken);
        // A response without a results array counts as no match, so the caller creates a new
        // contact.
        if (antwort["results"] is not JsonArray treffer)
            return null;

        // Only hits whose stored phone or mobilephone really equals the searched number count. IDs
        // are deduplicated, so the same contact returned twice counts once.
        var kandidaten = treffer.OfType<JsonObject>()
            .Where(t => GleicheNummer(telefon, Text(t["properties"]?["phone"])) ||
                        GleicheNummer(telefon, Text(t["properties"]?["mobilephone"])))
            .Select(Id)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Mehrere Kontakte mit derselben Rufnummer: keine Zuordnung, die Dubletten
        // müssen erst in HubSpot zusammengeführt werden.
        if (kandidaten.Count > 1)
        {
            // Two or more distinct contacts end the lookup with HTTP 409 and category
            // "MEHRDEUTIG", and nothing is created.
            _logger.LogWarning("HubSpot: {Anzahl} Kontakte mit derselben Rufnummer, keine Zuordnung", kandidaten.Count);
            throw new HubSpotFehler(HttpStatusCode.Conflict, "MEHRDEUTIG",
                $"In HubSpot gibt es {kandidaten.Count} Kontakte mit dieser Rufnummer. Es wurde nichts zugeordnet und kein Kontakt angelegt. " +
                $"Bitte die Dubletten in HubSpot zusammenführen und danach erneut übertragen.");
        }

        // With zero candidates this returns null, with one it returns that contact's ID.
        return kandidaten.SingleOrDefault();
    }

    /// <summary>
    /// Gleichheit über die Vergleichsform der Rufnummer; lässt sich die gesuchte
    /// Nummer nicht in diese Form bringen, zählt der wörtliche Vergleich.
    /// </summary>
    internal static bool GleicheNummer(string gesucht, string? gespeichert) =>
        !string.IsNullOrWhiteSpace(gespeichert) && (Rufnummer.Vergleichsform(gesucht) is null
            ? string.Equals(gesucht.Trim(), gespeichert.Trim(), StringComparison.Ordinal)
            : Rufnummer.Gleich(gesucht, gespeichert));

    /// <summary>
    /// Only string JSON values are returned; numbers, objects and missing nodes give null, which
    /// GleicheNummer treats as no match.
    /// </summary>
    private static string? Text(JsonNode? knoten) => knoten is JsonValue wert && wert.TryGetValue<string>(out var text) ? text : null;

    // ──────────────────────────────────────────────────────────────────────────
    // Technik
    // ──────────────────────────────────────────────────────────────────────────

    private async Task<JsonNode> SendenAsync(string pfad, JsonObject inhalt, CancellationToken cancellationToken)
    {
        // Every request path checks the token here first.
        if (!IstKonfiguriert)
            throw new InvalidOperationException(Hinweis);

        using var antwort = await _http.PostAsJsonAsync(pfad, inhalt, cancellationToken);
        // The body is read before the status check so that Fehler can extract category, message
        // and scopes from it.
        var text = await antwort.Content.ReadAsStringAsync(cancellationToken);

        if (!antwort.IsSuccessStatusCode)
            throw Fehler(antwort.StatusCode, text);

        // A body of the JSON literal null parses to null and leads to this error; text that is not
        // JSON throws from Parse itself.
        return JsonNode.Parse(text) ?? throw new HubSpotFehler(antwort.StatusCode, null, "HubSpot hat eine leere Antwort geliefert.");
    }

    private HubSpotFehler Fehler(HttpStatusCode status, string text)
    {
        // These stay null or empty when the body cannot be parsed, and the message then relies on
        // the status code alone.
        string? kategorie = null;
        string? meldung = null;
        var scopes = new List<string>();

        try
        {
            var doc = JsonNode.Parse(text);
            // GetValue throws InvalidOperationException for non-string values; the catch keeps
            // whatever was read before the failure.
            kategorie = doc?["category"]?.GetValue<string>();
            meldung   = doc?["message"]?.GetValue<string>();

            // Scopes are collected from every errors[].context, under both the granular and the
            // plain key.
            if (doc?["errors"] is JsonArray fehler)
            foreach (var satz in fehler.Select(f => f?["context"]).OfType<JsonObject>())
            foreach (var feldname in new[] { "requiredGranularScopes", "requiredScopes" })
            {
                if (satz[feldname] is JsonArray feld)
                    scopes.AddRange(feld.Select(x => x?.GetValue<string>()).OfType<string>());
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            // Der Rumpf war keine JSON-Antwort der API – dann zählt der Status-Code.
        }

        // Only the status and category are logged, never the body or the message.
        _logger.LogWarning("HubSpot antwortet mit {Status} ({Kategorie})", (int)status, kategorie);

        var grund = status switch
        {
            HttpStatusCode.Unauthorized    => "Der HubSpot-Schlüssel ist ungültig oder abgelaufen.",
            HttpStatusCode.Forbidden       => "Dem HubSpot-Schlüssel fehlen Berechtigungen (Scopes).",
            HttpStatusCode.TooManyRequests => "HubSpot meldet zu viele Anfragen, bitte später erneut übertragen.",
            _                              => "HubSpot hat die Übertragung abgelehnt.",
        };

        // Duplicates are dropped; for scopes a, a, b the text gains " Benötigt: a, b.".
        if (scopes.Count > 0)
            grund += " Benötigt: " + string.Join(", ", scopes.Distinct()) + ".";

        // For example, 403 with the message "m" gives the reason text followed by "(HTTP 403: m)";
        // without a message it gives "(HTTP 403)".
        return new HubSpotFehler(status, kategorie, meldung is null ? $"{grund} (HTTP {(int)status})" : $"{grund} (HTTP {(int)status}: {meldung})");
    }

    /// <summary>
    /// Used for the create response and for each search hit. A hit without an ID fails the whole
    /// lookup, reported with status OK because the request itself succeeded.
    /// </summary>
    private static string Id(JsonNode objekt) =>
        objekt["id"]?.GetValue<string>()
        ?? throw new HubSpotFehler(HttpStatusCode.OK, null, "HubSpot hat keine ID geliefert.");

    // ──────────────────────────────────────────────────────────────────────────
    // Namensabgleich
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// HubSpot trennt Vorname und Nachname: das letzte Wort wird der Nachname,
    /// alles davor der Vorname. Ohne Namen heißt der Kontakt "Unbekannt".
    /// </summary>
    public static (string Vorname, string Nachname) NameAufteilen(string name)
    {
        // Splits only on spaces and drops empty entries, so repeated spaces do not create empty
        // name parts.
        var teile = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

        return teile.Length switch
        {
            0 => ("", "Unbekannt"),
            1 => ("", teile[0]),
            _ => (string.Join(' ', teile[..^1]), teile[^1]),
        };
    }

    /// <summary>
    /// HttpClient disposes its handler by default, so an injected handler is disposed as well.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Null becomes "–" before encoding.
    /// </summary>
    internal static string Html(string? text) => WebUtility.HtmlEncode(text ?? "–");
}
