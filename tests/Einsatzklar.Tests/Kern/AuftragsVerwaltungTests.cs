/*
 * Tests how the order service moves an order from storage through release to CRM transfer and
 * mail, using the in-memory fakes. Release is the gate: unreleased orders and test-chat orders may
 * be neither mailed nor transferred. Failures of mail or CRM are kept on the released order for a
 * later retry. The task's configured follow-up decides which of the two steps a release triggers.
 */
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Vorlagen;

namespace Einsatzklar.Tests.Kern;

public class AuftragsVerwaltungTests
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test starts with empty fakes.
    /// </summary>
    private readonly SpeicherAblage _ablage = new();
    private readonly CrmAttrappe _crm = new();
    private readonly MailAttrappe _mail = new();

    private AuftragsVerwaltung Verwaltung(BranchenVerwaltung? branchen = null) => new(_ablage, _crm, _mail, branchen: branchen);

    [Fact]
    public async Task Freigeben_legt_ab_uebertraegt_ins_CRM_und_mailt_die_gepruefte_Fassung()
    {
        var auftrag = Vorgaenge.Neu();
        var verwaltung = Verwaltung();
        // Filing an order alone does not send mail.
        await verwaltung.AblegenAsync(auftrag);
        Assert.Empty(_mail.Gesendet);

        await verwaltung.FreigebenAsync(auftrag);

        Assert.Equal(AuftragStatus.Freigegeben, _ablage.Auftraege[auftrag.Id].Status);
        // The CRM's customer id is written to the order, and the very same instance is
        // transferred.
        Assert.Equal("kunde-1", auftrag.Kunde.CrmId);
        Assert.Same(auftrag, Assert.Single(_crm.Uebertragen));
        Assert.NotNull(auftrag.CrmUebertragenAm);
        var mail = Assert.Single(_mail.Gesendet);
        Assert.Contains("Erika Muster", mail.Betreff);
        Assert.Contains("Geprüft und freigegeben am", mail.Text);
        Assert.NotNull(auftrag.EmailGesendetAm);
    }

    [Fact]
    public async Task Ungepruefte_Vorgaenge_gehen_weder_per_Mail_noch_ins_CRM()
    {
        var auftrag = Vorgaenge.Neu();
        var verwaltung = Verwaltung();

        await Assert.ThrowsAsync<InvalidOperationException>(() => verwaltung.EmailSendenAsync(auftrag));
        await Assert.ThrowsAsync<InvalidOperationException>(() => verwaltung.UebertragenAsync(auftrag));

        Assert.Empty(_mail.Gesendet);
        Assert.Empty(_crm.Uebertragen);
    }

    [Fact]
    public async Task Testvorgaenge_werden_nie_freigegeben_gemailt_oder_uebertragen()
    {
        var auftrag = Vorgaenge.Neu(Kanal.TestChat);
        var verwaltung = Verwaltung();

        // Every step is refused with its own exception, and the order stays in review.
        await Assert.ThrowsAsync<TestauftragGesperrtException>(() => verwaltung.FreigebenAsync(auftrag));
        await Assert.ThrowsAsync<TestauftragGesperrtException>(() => verwaltung.EmailSendenAsync(auftrag));
        await Assert.ThrowsAsync<TestauftragGesperrtException>(() => verwaltung.UebertragenAsync(auftrag));

        Assert.Equal(AuftragStatus.ZuPruefen, auftrag.Status);
        Assert.Empty(_mail.Gesendet);
        Assert.Empty(_crm.Uebertragen);
    }

    [Fact]
    public async Task Fehlschlaege_bleiben_am_freigegebenen_Vorgang_und_lassen_sich_wiederholen()
    {
        var auftrag = Vorgaenge.Neu();
        var verwaltung = Verwaltung();
        // The CRM fake fails at the customer lookup, so the transfer itself is never reached.
        _mail.Fehler = new InvalidOperationException("SMTP nicht erreichbar");
        _crm.Fehler = new HttpRequestException("CRM nicht erreichbar");

        // The release still completes and stores the status; each failure message is kept on the
        // order instead of being thrown.
        await verwaltung.FreigebenAsync(auftrag);

        Assert.Equal(AuftragStatus.Freigegeben, _ablage.Auftraege[auftrag.Id].Status);
        Assert.Equal("SMTP nicht erreichbar", auftrag.EmailFehler);
        Assert.Equal("CRM nicht erreichbar", auftrag.CrmFehler);

        // A manual resend succeeds and clears the stored mail error.
        _mail.Fehler = null;
        await verwaltung.EmailSendenAsync(auftrag);
        Assert.Null(auftrag.EmailFehler);
        Assert.Single(_mail.Gesendet);
    }

    /// <summary>
    /// Each row sets the follow-up of the task and expects mail, CRM transfer, or neither.
    /// </summary>
    [Theory]
    [InlineData(Weiterverarbeitung.NurSpeichern, false, false)]
    [InlineData(Weiterverarbeitung.Email, true, false)]
    [InlineData(Weiterverarbeitung.Crm, false, true)]
    public async Task Freigeben_folgt_der_Weiterverarbeitung_der_Aufgabe(Weiterverarbeitung weiter, bool mail, bool crm)
    {
        var branche = Standardvorlagen.Standard();
        // Changes the follow-up of that task in the template that the branch fake then serves.
        branche.Aufgaben.Single(a => a.Schluessel == "shk_auftrag").Weiterverarbeitung = weiter;
        var verwaltung = Verwaltung(new BranchenVerwaltung(new BranchenAttrappe(branche)));
        var auftrag = Vorgaenge.Neu(aufgabe: "shk_auftrag");

        await verwaltung.FreigebenAsync(auftrag);

        Assert.Equal(AuftragStatus.Freigegeben, auftrag.Status);
        Assert.Equal(mail, _mail.Gesendet.Count == 1);
        Assert.Equal(crm, _crm.Uebertragen.Count == 1);
        // When mail is not part of the task's follow-up, a manual send is refused as well.
        if (!mail)
            await Assert.ThrowsAsync<InvalidOperationException>(() => verwaltung.EmailSendenAsync(auftrag));
    }
}
