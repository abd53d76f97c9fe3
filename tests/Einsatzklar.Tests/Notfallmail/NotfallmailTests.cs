/*
 * Tests when AuftragsVerwaltung sends an emergency mail right at filing (AblegenAsync) and what
 * FreigebenAsync sends afterwards, using an in-memory store, a mail stub and a CRM stub. On filing
 * the mail is flagged as unchecked. After release, a corrected mail follows only if the address or
 * a type field changed, judged against a fingerprint stored on the job. Further cases cover every
 * condition that suppresses the immediate mail, a missing mail service and a failing send.
 */
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Vorlagen;
using Einsatzklar.Tests.Kern;

namespace Einsatzklar.Tests.Notfallmail;

public class NotfallmailTests
{
    /// <summary>
    /// xUnit creates a new class instance per test, so every test starts with an empty store and
    /// mail stub.
    /// </summary>
    private readonly SpeicherAblage _ablage = new();
    private readonly MailAttrappe _mail = new();

    /// <summary>
    /// Builds the service under test; sofort maps to NotfallmailSofort, and branchen is only set
    /// where a custom template is needed.
    /// </summary>
    private AuftragsVerwaltung Verwaltung(bool sofort = true, BranchenVerwaltung? branchen = null)
        => new(_ablage, new CrmAttrappe(), _mail, new AuftragsEinstellungen { NotfallmailSofort = sofort }, branchen: branchen);

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task Notfall_geht_beim_Ablegen_ungeprueft_raus_und_nach_der_Freigabe_nur_korrigiert(bool geaendert, bool feldGeaendert)
    {
        var verwaltung = Verwaltung();
        // The field is kept in a variable so the test can change its value after filing to
        // simulate a correction.
        var feld = new VorgangFeld { Schluessel = "heizungsart", Bezeichnung = "Heizungsart", Typ = FeldTyp.Text, Wert = "Gas" };
        var auftrag = Vorgaenge.Neu(dringlichkeit: Dringlichkeit.Notfall, felder: [feld]);

        await verwaltung.AblegenAsync(auftrag);

        var erste = Assert.Single(_mail.Gesendet);
        Assert.StartsWith("[NOTFALL – ungeprüft]", erste.Betreff);
        Assert.Contains("noch NICHT geprüft", erste.Text);
        Assert.Equal(AuftragStatus.ZuPruefen, _ablage.Auftraege[auftrag.Id].Status);
        Assert.NotNull(auftrag.NotfallmailGesendetAm);
        // The fingerprint of the content as mailed is stored on the job; release later compares
        // against it.
        Assert.Equal(AuftragsMail.Fingerabdruck(auftrag), auftrag.NotfallmailFingerabdruck);
        Assert.Equal(2, _ablage.Speicherungen);

        Assert.Contains("Heizungsart: Gas", erste.Text);
        // The three theory rows cover no change, a changed address and a changed type field.
        if (geaendert) auftrag.Einsatzadresse = "Nebenstraße 7, 12345 Berlin";
        // Auch eine Angabe aus dem Vorgangstyp stand in der Notfall-Mail.
        if (feldGeaendert) feld.Wert = "Öl";
        // Release sends a second mail only when the current content differs from what the
        // emergency mail showed.
        await verwaltung.FreigebenAsync(auftrag);

        if (geaendert || feldGeaendert)
        {
            Assert.Equal(2, _mail.Gesendet.Count);
            Assert.StartsWith("[NOTFALL – korrigiert]", _mail.Gesendet[1].Betreff);
            Assert.Contains(geaendert ? "Nebenstraße 7" : "Heizungsart: Öl", _mail.Gesendet[1].Text);
        }
        else
        {
            Assert.Single(_mail.Gesendet);
            // Without any change no second mail goes out, and the emergency mail counts as the
            // regular one, so EmailGesendetAm takes its timestamp.
            Assert.Equal(auftrag.NotfallmailGesendetAm, auftrag.EmailGesendetAm);
        }
    }

    /// <summary>
    /// Each row switches off exactly one precondition: the switch, Notfall urgency (Dringend
    /// instead), the phone channel (TestChat instead), a configured mail service, or processing
    /// beyond storing (NurSpeichern).
    /// </summary>
    [Theory]
    [InlineData(false, Dringlichkeit.Notfall, Kanal.Telefon, true, false)]
    [InlineData(true, Dringlichkeit.Dringend, Kanal.Telefon, true, false)]
    [InlineData(true, Dringlichkeit.Notfall, Kanal.TestChat, true, false)]
    [InlineData(true, Dringlichkeit.Notfall, Kanal.Telefon, false, false)]
    [InlineData(true, Dringlichkeit.Notfall, Kanal.Telefon, true, true)]
    public async Task Ohne_Schalter_Notfall_Mailversand_oder_Mail_in_der_Weiterverarbeitung_geht_beim_Ablegen_nichts_raus(
        bool sofort, Dringlichkeit dringlichkeit, Kanal kanal, bool mailKonfiguriert, bool nurSpeichern)
    {
        var branche = Standardvorlagen.Standard();
        // The job below refers to the first task of the standard template, so that task's
        // processing mode is the one in effect.
        branche.Aufgaben[0].Weiterverarbeitung = nurSpeichern ? Weiterverarbeitung.NurSpeichern : Weiterverarbeitung.EmailUndCrm;
        _mail.IstKonfiguriert = mailKonfiguriert;
        var auftrag = Vorgaenge.Neu(kanal, dringlichkeit, branche.Aufgaben[0].Schluessel);

        await Verwaltung(sofort, new BranchenVerwaltung(new BranchenAttrappe(branche))).AblegenAsync(auftrag);

        Assert.Empty(_mail.Gesendet);
        Assert.Null(auftrag.NotfallmailGesendetAm);
        Assert.Same(auftrag, _ablage.Auftraege[auftrag.Id]);
    }

    [Fact]
    public async Task Ohne_Mailversand_wird_der_Notfall_nur_abgelegt()
    {
        // No mail service at all is passed; filing must still store the emergency.
        var verwaltung = new AuftragsVerwaltung(_ablage, new CrmAttrappe(), null, new AuftragsEinstellungen { NotfallmailSofort = true });
        var auftrag = Vorgaenge.Neu(dringlichkeit: Dringlichkeit.Notfall);

        await verwaltung.AblegenAsync(auftrag);

        Assert.Same(auftrag, _ablage.Auftraege[auftrag.Id]);
        Assert.Null(auftrag.NotfallmailGesendetAm);
    }

    [Fact]
    public async Task Fehlgeschlagene_Notfallmail_wird_vermerkt_und_der_Vorgang_bleibt_abgelegt()
    {
        var verwaltung = Verwaltung();
        var auftrag = Vorgaenge.Neu(dringlichkeit: Dringlichkeit.Notfall);
        // Every send now throws, simulating an unreachable mail server.
        _mail.Fehler = new InvalidOperationException("SMTP nicht erreichbar");

        await verwaltung.AblegenAsync(auftrag);

        Assert.Same(auftrag, _ablage.Auftraege[auftrag.Id]);
        // The send error is recorded on the job instead of aborting filing.
        Assert.Equal("SMTP nicht erreichbar", auftrag.EmailFehler);
        Assert.Null(auftrag.NotfallmailGesendetAm);

        _mail.Fehler = null;
        // Since no emergency mail went out earlier, release sends the plain "[NOTFALL]" subject,
        // marked neither unchecked nor corrected.
        await verwaltung.FreigebenAsync(auftrag);
        Assert.StartsWith("[NOTFALL]", Assert.Single(_mail.Gesendet).Betreff);
    }
}
