/*
 * Tests order release and the HubSpot contact lookup against a LokalerServer standing in for
 * HubSpot. The first test adds a local netDumbster SMTP server. When no contact is found,
 * releasing an order runs a search, a contact creation and an associated note, in that order. It
 * then mails the order to the office and records no error. The theory shows that a single match in
 * a different number format is reused. Several matches make the lookup throw, and in neither case
 * is a contact created.
 */
using System.Text.Json.Nodes;
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Domain;
using Einsatzklar.Infrastructure.Crm;
using Einsatzklar.Infrastructure.Email;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using netDumbster.smtp;
using Einsatzklar.Tests.Kern;

namespace Einsatzklar.Tests.Telefonie;

public sealed class FreigabeTests
{
    private const string Suche = "/crm/v3/objects/contacts/search";

    /// <summary>
    /// The adapter talks to the local server given as its base URL, using a dummy token.
    /// </summary>
    private static HubSpotCrmAdapter HubSpot(LokalerServer server) => new(
        Options.Create(new HubSpotOptionen { BasisUrl = server.Adresse, AccessToken = "pat-test" }), NullLogger<HubSpotCrmAdapter>.Instance);

    private static Kunde Anrufer() => new() { Name = "Erika Mustermann", Telefonnummer = "+491701234567" };

    [Fact]
    public async Task Freigabe_legt_den_Kontakt_in_HubSpot_an_notiert_den_Vorgang_und_mailt_ihn()
    {
        // The search finds nothing, contact creation returns id 501, and every other path returns
        // 901; in this test that path is the note.
        await using var hubspot = await LokalerServer.StartenAsync((pfad, _) => ("application/json", pfad switch
        {
            Suche => """{"results":[]}""",
            "/crm/v3/objects/contacts" => """{"id":"501"}""",
            _ => """{"id":"901"}""",
        }));
        using var crm = HubSpot(hubspot);
        // netDumbster needs a concrete port number, so a free one is looked up first.
        var port = LokalerServer.FreierPort();
        using var smtp = SimpleSmtpServer.Start(port);
        var mail = new SmtpEmailVersand(new FesteOptionen<EmailOptionen>(new EmailOptionen
        {
            SmtpHost = "127.0.0.1", SmtpPort = port, Verschluesselung = "None", Anmelden = false,
            Absender = "assistent@betrieb.example", Empfaenger = "buero@betrieb.example",
        }), NullLogger<SmtpEmailVersand>.Instance);
        var auftrag = new Auftrag { Kunde = Anrufer(), Anliegen = "Heizung kalt", Kanal = Kanal.Telefon };
        using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(8));

        await new AuftragsVerwaltung(new SpeicherAblage(), crm, mail).FreigebenAsync(auftrag, zeit.Token);

        // Neither step failed, and the customer takes the id 501 returned by the creation request.
        Assert.Equal((null, null, "501"), (auftrag.CrmFehler, auftrag.EmailFehler, auftrag.Kunde.CrmId));
        Assert.Equal([Suche, "/crm/v3/objects/contacts", "/crm/v3/objects/notes"], hubspot.Anfragen.Select(a => a.Pfad));
        var notiz = JsonNode.Parse(hubspot.Anfragen[2].Rumpf)!;
        // The note is linked to the contact just created, not to the note's own id 901.
        Assert.Equal("501", (string?)notiz["associations"]![0]!["to"]!["id"]);
        Assert.Contains("Heizung kalt", (string?)notiz["properties"]!["hs_note_body"]);
        var post = Assert.Single(smtp.ReceivedEmail);
        Assert.Equal("buero@betrieb.example", post.ToAddresses.Single().Address);
        Assert.NotNull(auftrag.EmailGesendetAm);
    }

    /// <summary>Ein Treffer mit der Nummer in anderer Schreibweise wird übernommen; bei Dubletten wird
    /// nichts zugeordnet. Angelegt wird in keinem Fall.</summary>
    [Theory]
    [InlineData("""[{"id":"77","properties":{"phone":"0170 1234567"}}]""", "77")]
    [InlineData("""[{"id":"77","properties":{"phone":"0170 1234567"}},{"id":"78","properties":{"mobilephone":"0049 170 1234567"}}]""", null)]
    public async Task Vorhandener_Kontakt_wird_wiederverwendet_Dubletten_werden_nicht_zugeordnet(string treffer, string? erwartet)
    {
        // Each request, whatever its path, returns the given match list as "results".
        await using var hubspot = await LokalerServer.StartenAsync((_, _) => ("application/json", $$"""{"results":{{treffer}}}"""));
        using var crm = HubSpot(hubspot);

        // With two matches, "0170 1234567" and "0049 170 1234567", both the same number as the
        // caller's "+491701234567", the lookup throws HubSpotFehler. With only the first it
        // returns "77".
        if (erwartet is null)
            await Assert.ThrowsAsync<HubSpotFehler>(() => crm.KundeFindenOderAnlegenAsync(Anrufer()));
        else
            Assert.Equal(erwartet, await crm.KundeFindenOderAnlegenAsync(Anrufer()));
        // Both cases send the search request alone, so no contact is ever created.
        Assert.Equal([Suche], hubspot.Anfragen.Select(a => a.Pfad));
    }
}
