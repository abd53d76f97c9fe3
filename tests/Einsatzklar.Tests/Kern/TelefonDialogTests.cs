/*
 * Tests drive TelefonDialog with a scripted model (SkriptLlm) whose answers contain tool calls,
 * and check what the dialog makes of them. They cover how the calls become a recorded job
 * (Auftrag), how a gas emergency is answered and forwarded, and how a premature end request is
 * rejected and followed up. Each test passes one caller utterance through AnruferSagtAsync, then
 * inspects the returned reply text, the dialog state, Auftraege and the inputs the model received.
 */
using Einsatzklar.Core.Dialog;
using Einsatzklar.Core.Domain;
using static Einsatzklar.Tests.Kern.SkriptLlm;

namespace Einsatzklar.Tests.Kern;

public class TelefonDialogTests
{
    /// <summary>
    /// Shared business passed to every dialog in this class; only its name is set.
    /// </summary>
    private static readonly Betrieb Betrieb = new() { Name = "Muster Haustechnik" };

    [Fact]
    public async Task Werkzeugaufrufe_des_Modells_werden_zum_Vorgang()
    {
        // One scripted model turn made of a spoken reply and two tool calls. AngabenSpeichern uses
        // anliegen = 1 and is expected to fill the concern that AnliegenAufnehmen opened with
        // nummer = 0 in the same turn, as the name and address assertions show.
        var llm = new SkriptLlm(() => Antwort("Unter welcher Nummer erreichen wir Sie?",
            ("AnliegenAufnehmen", new { aufgabe = "shk_auftrag", beschreibung = "Heizung komplett ausgefallen", nummer = 0,
                dringlichkeit = "dringend", dringlichkeit_begruendung = "Heizung im ganzen Haus aus" }),
            ("AngabenSpeichern", new { anliegen = 1, angaben = new[]
            {
                new { feld = "name", wert = "Erika Muster" },
                new { feld = "adresse", wert = "Hauptstraße 5, 12345 Berlin" },
            } })));
        // The model never supplies a phone number, so the Kunde.Telefonnummer assertion shows the
        // number is taken from Anrufernummer.
        var dialog = new TelefonDialog(llm, Betrieb, Kanal.Telefon) { Anrufernummer = "+491701234567" };

        var antwort = await dialog.AnruferSagtAsync("Meine Heizung ist ausgefallen, hier ist Erika Muster.");
        // The dialog ends without the model ever calling Beenden. The assertions expect the job to
        // stay ZuPruefen and its summary to note the early end.
        dialog.VorzeitigBeenden();

        Assert.Equal("Unter welcher Nummer erreichen wir Sie?", antwort);
        var auftrag = Assert.Single(dialog.Auftraege);
        Assert.Equal("shk_auftrag", auftrag.Aufgabe);
        Assert.Equal("Erika Muster", auftrag.Kunde.Name);
        Assert.Equal("+491701234567", auftrag.Kunde.Telefonnummer);
        Assert.Equal("Hauptstraße 5, 12345 Berlin", auftrag.Einsatzadresse);
        Assert.Equal("Heizung komplett ausgefallen", auftrag.Anliegen);
        // The model sends the urgency as the lowercase string "dringend"; it must arrive as the
        // enum value.
        Assert.Equal(Dringlichkeit.Dringend, auftrag.Dringlichkeit);
        Assert.Equal(Kanal.Telefon, auftrag.Kanal);
        Assert.Equal(AuftragStatus.ZuPruefen, auftrag.Status);
        Assert.Contains("vorzeitig beendet", auftrag.Zusammenfassung);
        // The urgency justification is not dropped but kept as an extra field on the job.
        Assert.Contains(auftrag.Felder, f => f.Schluessel == "dringlichkeit_begruendung" && f.Wert == "Heizung im ganzen Haus aus");
    }

    [Fact]
    public async Task Gasgeruch_bringt_Sicherheitshinweis_Notfallvorgang_und_Weiterleitung()
    {
        // Scripted turn that opens an emergency concern and immediately forwards it with notfall =
        // true.
        var llm = new SkriptLlm(() => Antwort("Bitte verlassen Sie sofort das Haus.",
            ("AnliegenAufnehmen", new { aufgabe = "shk_auftrag", beschreibung = "Gasgeruch im Keller", nummer = 0,
                dringlichkeit = "Notfall", dringlichkeit_begruendung = "Gasgeruch" }),
            ("Weiterleiten", new { grund = "Gasgeruch", notfall = true, anliegen = 1 })));
        // With a connection attempt possible, the reply is expected to end with the fixed
        // VerbindungsversuchAntwort text.
        var dialog = new TelefonDialog(llm, Betrieb, Kanal.Telefon) { VerbindungsversuchMoeglich = true };

        var antwort = await dialog.AnruferSagtAsync("Bei uns im Keller riecht es stark nach Gas.");

        // Only the start and end of the reply are checked, both fixed texts; the model's own
        // sentence in between is not checked.
        Assert.StartsWith(Gefahrensignal.GasHinweis, antwort);
        Assert.EndsWith(TelefonDialog.VerbindungsversuchAntwort, antwort);
        // Forwarding ends the dialog and marks the capture as forwarded within this single
        // utterance.
        Assert.True(dialog.IstBeendet);
        Assert.True(dialog.Erfassung.IstWeitergeleitet);
        var auftrag = Assert.Single(dialog.Auftraege);
        Assert.Equal(Dringlichkeit.Notfall, auftrag.Dringlichkeit);
        Assert.Contains("An einen Menschen weitergeleitet: Gasgeruch.", auftrag.Zusammenfassung);
    }

    [Fact]
    public async Task Beenden_wird_abgewiesen_und_nachgefasst_solange_Pflichtangaben_fehlen()
    {
        // Two scripted answers. The first opens a concern with empty urgency and calls Beenden at
        // once, although no name was given. The second only asks again.
        var llm = new SkriptLlm(
            () => Antwort("Wie ist Ihr Name?",
                ("AnliegenAufnehmen", new { aufgabe = "shk_auftrag", beschreibung = "Wasserhahn tropft", nummer = 0,
                    dringlichkeit = "", dringlichkeit_begruendung = "" }),
                ("Beenden", new { zusammenfassungen = new[] { new { anliegen = 1, text = "Wasserhahn tropft." } } })),
            () => Antwort("Wie ist Ihr Name, bitte?"));
        var dialog = new TelefonDialog(llm, Betrieb, Kanal.Telefon);

        var antwort = await dialog.AnruferSagtAsync("Mein Wasserhahn tropft.");

        // Because a required detail is missing, Beenden is refused. The dialog calls the model a
        // second time within the same AnruferSagtAsync, and the reply ends with that second
        // answer.
        Assert.False(dialog.IstBeendet);
        Assert.EndsWith("Wie ist Ihr Name, bitte?", antwort);
        // Eingaben[1] is the input of the second model call. It must contain exactly one tool
        // result with AufrufId "w1", flagged as an error and starting with "Noch nicht
        // vollständig.".
        var ergebnis = Assert.Single(llm.Eingaben[1].Ergebnisse, e => e.AufrufId == "w1");
        Assert.True(ergebnis.IstFehler);
        Assert.StartsWith("Noch nicht vollständig.", ergebnis.Inhalt);
    }
}
