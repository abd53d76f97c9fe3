/*
 * Covers the setup pages and the main navigation: each test renders one page in a fresh
 * Seitenumgebung, fills fields found by their label through Bedienung and checks both the page's
 * message and where the value landed. Settings are checked twice where possible: through Neustart,
 * which rereads the settings file as a new start would, and through singletons such as Betrieb or
 * AnnahmeEinstellungen, which must reflect the change at once. Database content is read back
 * through its managing service. The layout test matches every navigation link against the route
 * templates of the page types.
 */
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Dialog;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Telefonie;
using Einsatzklar.Core.Vorlagen;
using Einsatzklar.Core.Wissen;
using Einsatzklar.Desktop.Layout;
using Einsatzklar.Desktop.Pages;
using Microsoft.AspNetCore.Components;

namespace Einsatzklar.Desktop.Tests;

/// <summary>Die Seiten der Einrichtung und die Navigation.</summary>
public class EinrichtungTests
{
    private static readonly TimeSpan Frist = Seitenumgebung.Frist;

    [Fact]
    public async Task Einrichtungsassistent_merkt_sich_den_Schritt_und_endet_bei_den_Vorgaengen()
    {
        await using var s = new Seitenumgebung();
        var seite = s.Render<Einrichtungsassistent>();
        // The wizard opens at step 1 of 10 with the business-name field.
        Assert.Contains("Schritt 1 von 10", seite.Find("p.hinweis").TextContent);
        Assert.NotNull(seite.Feld("Name des Betriebs"));

        await seite.Knopf("Weiter").ClickAsync(new());
        seite.WaitForAssertion(() => Assert.Contains("Branche des Betriebs", seite.Markup), Frist);
        // One Weiter is enough to write the step to the settings file, so a fresh read gives "2".
        Assert.Equal("2", s.Neustart()["Einrichtung:Schritt"]);

        await seite.Knopf("Assistent beenden").ClickAsync(new());
        Assert.Equal("http://localhost/vorgaenge", s.Dienst<NavigationManager>().Uri);
    }

    [Fact]
    public async Task Betriebsbereitschaft_listet_was_fehlt()
    {
        // Only the model key and the business name are supplied, so just those two rows may read
        // "bereit".
        await using var s = new Seitenumgebung(("Anthropic:ApiKey", "sk-test"), ("Betrieb:Name", "Muster Haustechnik"));
        var seite = s.Render<BetriebsbereitschaftSeite>();
        // Takes the row with four cells whose second cell names the item and returns its third
        // cell; the length check skips rows laid out differently.
        string Stand(string punkt) => seite.FindAll("tr")
            .First(z => z.Children.Length == 4 && z.Children[1].TextContent == punkt).Children[2].TextContent;

        // Waits on the first row because the readiness state appears only after loading.
        seite.WaitForAssertion(() => Assert.Equal("bereit", Stand("Claude (Sprachmodell)")), Frist);
        Assert.Equal("bereit", Stand("Name des Betriebs"));
        Assert.Equal("fehlt", Stand("Notdienstnummer"));
        Assert.Equal("fehlt", Stand("Azure Speech (Sprache)"));
        Assert.Equal("fehlt", Stand("CRM (HubSpot)"));
    }

    [Fact]
    public async Task Einstellungen_Betrieb_schreibt_die_Angaben_in_die_Einstellungsdatei()
    {
        await using var s = new Seitenumgebung();
        var seite = s.Render<Einstellungen>(p => p.Add(e => e.Bereich, "betrieb"));
        await seite.Feld("Name des Betriebs").Eingeben("Muster Haustechnik");
        await seite.Feld("Telefonnummer des Betriebs").Eingeben("04121 123456");
        await seite.Knopf("Speichern").ClickAsync(new());

        Assert.Contains("Gespeichert.", seite.Find(".meldung").TextContent);
        var gelesen = Seitenumgebung.BetriebAus(s.Neustart());
        Assert.Equal("Muster Haustechnik", gelesen.Name);
        // The number is stored normalised: "04121 123456" becomes "+494121123456", the leading 0
        // replaced by +49 and the space dropped.
        Assert.Equal("+494121123456", gelesen.Telefonnummer);
        // The registered Betrieb instance must carry the new name too, so running code sees it
        // without a restart.
        Assert.Equal("Muster Haustechnik", s.Dienst<Betrieb>().Name);
    }

    [Fact]
    public async Task Einstellungen_Gespraechsgestaltung_speichert_die_Auswahl()
    {
        await using var s = new Seitenumgebung();
        var seite = s.Render<Einstellungen>(p => p.Add(e => e.Bereich, "gestaltung"));
        // No Speichern click follows, so the choice must be saved on the change event alone.
        await seite.Feld("Gesprächsstil").Eingeben(nameof(Gespraechsstil.FreundlichLocker));

        Assert.Equal(Gespraechsstil.FreundlichLocker, Seitenumgebung.BetriebAus(s.Neustart()).Gestaltung.Stil);
        Assert.Equal(Gespraechsstil.FreundlichLocker, s.Dienst<Betrieb>().Gestaltung.Stil);
    }

    [Fact]
    public async Task Einstellungen_Datenschutz_loescht_abgelaufene_Gespraechsverlaeufe()
    {
        await using var s = new Seitenumgebung();
        var verwaltung = s.Dienst<AuftragsVerwaltung>();
        var alt = new Auftrag { Kunde = new Kunde { Name = "Anna" }, Anliegen = "Rohrbruch", Gespraechsverlauf = "Anrufer: Wasser!" };
        await verwaltung.AblegenAsync(alt);
        // Released 200 and completed 100 days ago, which lies past the 90-day retention the page
        // saves.
        alt.Freigeben(DateTimeOffset.Now.AddDays(-200));
        alt.Erledigen(DateTimeOffset.Now.AddDays(-100));
        await verwaltung.SpeichernAsync(alt);
        var seite = s.Render<Einstellungen>(p => p.Add(e => e.Bereich, "datenschutz"));

        // Saving the privacy section also deletes transcripts past retention; the message reports
        // one.
        await seite.Knopf("Speichern").ClickAsync(new());

        Assert.Contains("1 abgelaufene Gesprächsverläufe wurden gelöscht.", seite.Markup);
        // Only the transcript is cleared; the order itself still loads.
        Assert.Null((await verwaltung.LadenAsync(alt.Id)).Gespraechsverlauf);
        // Nothing was typed, so 90 is what the page writes with its preset values.
        Assert.Equal("90", s.Neustart()["Datenschutz:VerlaufAufbewahrungTage"]);
    }

    [Fact]
    public async Task Branche_wird_gewaehlt_und_ihre_Weiterverarbeitung_gespeichert()
    {
        await using var s = new Seitenumgebung();
        var seite = s.Render<BranchenSeite>();
        // Feld throws while the label is not rendered yet, so WaitForAssertion retries until it
        // appears.
        seite.WaitForAssertion(() => seite.Feld("Branche des Betriebs"), Frist);
        await seite.Feld("Branche des Betriebs").Eingeben(Standardvorlagen.Immobilienverwaltung);
        await seite.Feld("Weiterverarbeitung").Eingeben(nameof(Weiterverarbeitung.NurSpeichern));
        await seite.Knopf("Speichern und als Branche wählen").ClickAsync(new());

        Assert.Contains("Gewählte Branche: Immobilienverwaltung.", seite.Markup);
        var aktiv = await s.Dienst<BranchenVerwaltung>().AktiveAsync();
        Assert.Equal(Standardvorlagen.Immobilienverwaltung, aktiv.Schluessel);
        // The chosen industry has exactly one task, whose processing is now NurSpeichern.
        Assert.Equal(Weiterverarbeitung.NurSpeichern, Assert.Single(aktiv.Aufgaben).Weiterverarbeitung);

        // A second page in the same context must show the setting just saved.
        var weiter = s.Render<WeiterverarbeitungSeite>();
        weiter.WaitForAssertion(() => Assert.Contains("nur speichern (keine E-Mail, kein CRM)", weiter.Find("table.liste").TextContent), Frist);
        Assert.Contains("Aufgabe (Immobilienverwaltung)", weiter.Find("table.liste").TextContent);
    }

    [Fact]
    public async Task Wissensbasis_speichert_einen_Eintrag()
    {
        await using var s = new Seitenumgebung();
        var seite = s.Render<Wissensbasis>();
        seite.WaitForAssertion(() => seite.Knopf("Leistung hinzufügen"), Frist);
        await seite.Knopf("Leistung hinzufügen").ClickAsync(new());
        await seite.Feld("Titel").Eingeben("Wartung");
        await seite.Feld("Beschreibung").Eingeben("Wir warten Gasthermen aller Hersteller.");
        await seite.Knopf("Wissensbasis speichern").ClickAsync(new());

        Assert.Contains("Wissensbasis gespeichert.", seite.Markup);
        var eintrag = Assert.Single((await s.Dienst<WissensVerwaltung>().LadenAsync()).Eintraege);
        Assert.Equal(("Wartung", "Wir warten Gasthermen aller Hersteller."), (eintrag.Titel, eintrag.Inhalt));
    }

    [Fact]
    public async Task Telefonie_speichert_Oeffnungszeiten_und_Annahmeart()
    {
        await using var s = new Seitenumgebung();
        var seite = s.Render<TelefonieSeite>();
        // Waits for the time inputs; the first two are begin and end of the window the assertion
        // below places on Monday.
        seite.WaitForAssertion(() => Assert.NotEmpty(seite.FindAll("input[type=time]")), Frist);
        await seite.FindAll("input[type=time]")[0].Eingeben("08:00:00");
        await seite.FindAll("input[type=time]")[1].Eingeben("12:00:00");
        await seite.Knopf("Öffnungszeiten speichern").ClickAsync(new());

        Assert.Contains("Öffnungszeiten gespeichert.", seite.Markup);
        var fenster = Assert.Single((await s.Dienst<WissensVerwaltung>().LadenAsync()).Oeffnungszeiten.Fenster);
        Assert.Equal((DayOfWeek.Monday, new TimeOnly(8, 0), new TimeOnly(12, 0)), (fenster.Wochentag, fenster.Beginn, fenster.Ende));

        // Saved on change alone; read back both from the file and from the singleton.
        await seite.Feld("Betriebsart").Eingeben(nameof(Annahmeart.AusserhalbOeffnungszeiten));
        Assert.Equal(Annahmeart.AusserhalbOeffnungszeiten, Seitenumgebung.AnnahmeAus(s.Neustart()).Annahmeart);
        Assert.Equal(Annahmeart.AusserhalbOeffnungszeiten, s.Dienst<AnnahmeEinstellungen>().Annahmeart);
    }

    [Fact]
    public async Task Hauptlayout_fuehrt_zu_jeder_Seite_und_markiert_die_aktuelle()
    {
        await using var s = new Seitenumgebung();
        // A placeholder body checks that the layout renders its Body content.
        var layout = s.Render<MainLayout>(p => p.Add(l => l.Body, b => b.AddMarkupContent(0, "<h1>Inhalt</h1>")));
        var ziele = layout.FindAll("nav a").Select(a => a.GetAttribute("href")!).ToList();
        // Route templates of all page types split into segments, e.g. "/x/{y}" becomes ["x",
        // "{y}"].
        var routen = new[]
            {
                typeof(Auftraege), typeof(Anrufe), typeof(TestChat), typeof(Sprachtest), typeof(Testvorgaenge),
                typeof(Einrichtungsassistent), typeof(BetriebsbereitschaftSeite), typeof(Einstellungen), typeof(BranchenSeite),
                typeof(Wissensbasis), typeof(TelefonieSeite), typeof(WeiterverarbeitungSeite),
            }
            .SelectMany(t => t.GetCustomAttributes(typeof(RouteAttribute), false).Cast<RouteAttribute>())
            .Select(r => r.Template.Trim('/').Split('/')).ToList();
        // Equal segment count, and each route segment is a parameter or the same text: "x/z"
        // matches "/x/{y}" but not "/x".
        bool Passt(string[] route, string[] ziel) => route.Length == ziel.Length
            && route.Zip(ziel).All(t => t.First.StartsWith('{') || t.First == t.Second);

        // Fifteen links against twelve page types, so some pages are reached by several links.
        Assert.Equal(15, ziele.Count);
        // Links are split without trimming, so an href with a leading slash yields an empty first
        // segment and matches no route.
        Assert.All(ziele, ziel => Assert.Contains(routen, route => Passt(route, ziel.Split('/'))));
        Assert.Contains("<h1>Inhalt</h1>", layout.Markup);

        // After navigating, only the Telefonie link may carry the active class.
        s.Dienst<NavigationManager>().NavigateTo("telefonie");
        layout.WaitForAssertion(() => Assert.Equal(["Telefonie"], layout.FindAll("nav a.active").Select(a => a.TextContent)), Frist);
    }
}
