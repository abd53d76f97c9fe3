using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Einsatzklar.Core.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebSockets;

namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>
/// Medienstrom der Twilio-Sitzung — WebSocket und Tonformat des Anrufs zugleich.
/// Senden, Empfangen, Beenden und der Abruf der <c>start</c>-Meldung laufen auf
/// verschiedenen Aufgaben; der Sendekanal ist durch eine Sperre geschützt.
/// </summary>
public sealed class TwilioMedienStrom : IAudioEingabe, IAudioAusgabe
{
    /// <summary>μ-law-Strom des Telefons: 8000 Abtastwerte zu je 1 Byte je Sekunde.</summary>
    private const int BytesProSekundeTelefon = 8000;

    /// <summary>
    /// Größe je ausgehender <c>media</c>-Meldung — 100 ms.
    ///
    /// Zugleich die Stelle, an der eine Leerung greift: vor jeder Meldung wird die Generation geprüft.
    /// </summary>
    private const int StueckBytes = 800;

    private static readonly TimeSpan Vorlauf = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan Netzlaufzeit = TimeSpan.FromMilliseconds(150);

    /// <summary>Spielraum über das erwartete Wiedergabeende hinaus, in dem die Quittung einer
    /// Marke noch erwartet wird.</summary>
    public static readonly TimeSpan QuittungsSpielraum = TimeSpan.FromSeconds(2);

    private readonly Channel<ReadOnlyMemory<byte>> _eingang =
        Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
    private readonly TaskCompletionSource<StreamStart> _start =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _beendet =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Func<string, CancellationToken, Task> _senden;
    private readonly SemaphoreSlim _sendeSperre = new(1, 1);
    private readonly TimeProvider _zeit;

    /// <summary>Quittungen der ausgehenden Marken.</summary>
    public TwilioQuittungen Quittungen { get; }

    // Wiedergabezustand — geschützt durch _sperre.
    private readonly Lock _sperre = new();
    private long _wiedergabeEnde;
    private long _generation;
    private long? _abschnitt;
    private bool _gesendetSeitClear;

    /// <param name="senden">Sendet eine Textnachricht in die Telefonverbindung.</param>
    /// <param name="zeit">
    /// Zeitquelle der Wiedergabeabschätzung; ohne Angabe die Systemzeit.
    /// </param>
    public TwilioMedienStrom(Func<string, CancellationToken, Task> senden,
        TimeProvider? zeit = null)
    {
        _senden = senden;
        _zeit = zeit ?? TimeProvider.System;
        _wiedergabeEnde = _zeit.GetTimestamp();
        Quittungen = new TwilioQuittungen(_zeit);
    }

    /// <summary>Erfüllt, sobald die Telefongegenstelle das Start-Ereignis geschickt hat.</summary>
    public Task<StreamStart> Gestartet => _start.Task;

    /// <summary>Erfüllt, sobald die Telefongegenstelle die Leitung aufgelegt hat.</summary>
    public Task Beendet => _beendet.Task;

    /// <summary>
    /// Liefert die eingehenden Tonstücke des Anrufs im internen Format, bis der Strom endet.
    /// </summary>
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> AufnehmenAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var stueck in _eingang.Reader.ReadAllAsync(cancellationToken))
            yield return stueck;
    }

    /// <summary>
    /// Sendet <paramref name="audio"/> in Stücken an Twilio und kehrt kurz vor dem geschätzten
    /// Ende der Wiedergabe zurück.
    ///
    /// <para>
    /// Schließt an eine noch laufende Wiedergabe an. Abbruch während des Sendens oder Wartens
    /// leert den bei Twilio gepufferten Ton.
    /// </para>
    /// </summary>
    public async Task AbspielenAsync(ReadOnlyMemory<byte> audio,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var streamSid = (await _start.Task).StreamSid;
        var mulaw = TelefonAudio.ZuTelefon(audio.Span);

        long generation;
        long wiedergabeEnde;
        using (_sperre.EnterScope())
        {
            generation = _generation;
            // Die neue Wiedergabe schließt an das Ende der noch laufenden an. Das Ende gilt schon
            // während des Sendens, damit eine Leerung auch die bereits gesendeten Stücke erfasst.
            var beginn = Math.Max(_zeit.GetTimestamp(), _wiedergabeEnde);
            var dauer = TimeSpan.FromSeconds(mulaw.Length / (double)BytesProSekundeTelefon);
            _wiedergabeEnde = beginn + (long)(dauer.TotalSeconds * _zeit.TimestampFrequency);
            wiedergabeEnde = _wiedergabeEnde;
        }

        try
        {
            for (var offset = 0; offset < mulaw.Length; offset += StueckBytes)
            {
                await _sendeSperre.WaitAsync(cancellationToken);
                try
                {
                    // Geleert, während wir auf die Sperre warteten: dann ist dieses Stück
                    // nie zu Twilio gelangt und darf auch nicht dorthin.
                    if (Interlocked.Read(ref _generation) != generation)
                        throw new GeleertException();

                    using (_sperre.EnterScope()) { _gesendetSeitClear = true; }
                    await _senden(MediaNachricht(streamSid,
                            mulaw.AsSpan(offset, Math.Min(StueckBytes, mulaw.Length - offset))),
                        cancellationToken);
                }
                finally { _sendeSperre.Release(); }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            await LeerenAsync(streamSid);
            throw;
        }

        // Nach dem letzten Stück geleert: es bleibt nichts abzuwarten, was noch gespielt würde.
        using (_sperre.EnterScope())
        {
            if (_generation != generation) { wiedergabeEnde = _wiedergabeEnde; }
        }

        try
        {
            var rest = _zeit.GetElapsedTime(_zeit.GetTimestamp(), wiedergabeEnde) - Vorlauf;
            if (rest > TimeSpan.Zero)
                await Task.Delay(rest, _zeit, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Abbruch während des Wartens: bereits gesendeter Ton wird verworfen.
            await LeerenAsync(streamSid);
            throw;
        }
    }

    /// <summary>
    /// Wartet, bis die Wiedergabe endgültig abgelaufen ist — mit <see cref="Netzlaufzeit"/>
    /// zusätzlich, wegen des Wegs von uns zu Twilio.
    /// </summary>
    /// <exception cref="OperationCanceledException">Das Warten wurde abgebrochen.</exception>
    public async Task WiedergabeAbwartenAsync(CancellationToken cancellationToken = default)
    {
        long wiedergabeEnde;
        using (_sperre.EnterScope()) { wiedergabeEnde = _wiedergabeEnde; }

        var rest = _zeit.GetElapsedTime(_zeit.GetTimestamp(), wiedergabeEnde) + Netzlaufzeit;
        try
        {
            if (rest > TimeSpan.Zero)
                await Task.Delay(rest, _zeit, cancellationToken);
        }
        catch (OperationCanceledException) when (_start.Task.IsCompletedSuccessfully)
        {
            // Abbruch nach dem Start: gepufferten Ton verwerfen.
            await LeerenAsync(_start.Task.Result.StreamSid);
            throw;
        }
    }

    /// <summary>
    /// Leert alles an Twilio bereits Übergebene — <c>clear</c> samt neuer Generation und
    /// zurückgesetztem Wiedergabeende.
    /// </summary>
    /// <param name="streamSid">Welche Telefonverbindung die Anweisung erhält.</param>
    /// <param name="nurWennGepuffert">
    /// Nichts tun, wenn seit der letzten Leerung nichts gesendet wurde oder die Wiedergabe
    /// bereits abgelaufen ist.
    /// </param>
    internal async Task LeerenAsync(string streamSid, bool nurWennGepuffert = false)
    {
        using (_sperre.EnterScope())
        {
            if (nurWennGepuffert
                && (!_gesendetSeitClear || _wiedergabeEnde <= _zeit.GetTimestamp()))
            { return; }

            _wiedergabeEnde = _zeit.GetTimestamp();
            _generation++;
            _gesendetSeitClear = false;
        }

        // Nach der Beendigung wird kein <c>clear</c> mehr gesendet — es gibt dann nichts
        // mehr zu leeren.
        if (_beendet.Task.IsCompleted) return;

        await _sendeSperre.WaitAsync(CancellationToken.None);
        try
        {
            // Vor dem Senden bei den Quittungen vermerken.
            Quittungen.ClearGesendet();
            await _senden(JsonSerializer.Serialize(new { @event = "clear", streamSid }),
                CancellationToken.None);
        }
        catch (Exception)
        {
            // Eine fehlgeschlagene Leerung wird nicht weitergemeldet.
        }
        finally { _sendeSperre.Release(); }
    }

    /// <inheritdoc />
    public void AbschnittBeginnen()
    {
        using (_sperre.EnterScope()) { _abschnitt = _generation; }
    }

    /// <summary>
    /// Schließt den mit <see cref="AbschnittBeginnen"/> geöffneten Abschnitt ab, indem eine
    /// Marke hinter den gesendeten Ton gesetzt wird.
    ///
    /// <para>
    /// Liefert die Marke, oder <c>null</c>, wenn der Strom nicht läuft oder seit dem Öffnen
    /// geleert wurde.
    /// </para>
    /// </summary>
    public async Task<string?> AbschnittAbschliessenAsync(CancellationToken cancellationToken = default)
    {
        if (!_start.Task.IsCompletedSuccessfully || _beendet.Task.IsCompleted)
        { return null; }
        var streamSid = _start.Task.Result.StreamSid;

        await _sendeSperre.WaitAsync(cancellationToken);
        try
        {
            long wiedergabeEnde;
            using (_sperre.EnterScope())
            {
                var abschnitt = _abschnitt;
                _abschnitt = null;
                wiedergabeEnde = _wiedergabeEnde;
                // Geleert seit dem Öffnen: das Gepufferte fiel dabei fort.
                if (abschnitt != _generation) { return null; }
            }
            // Inzwischen beendet.
            if (_beendet.Task.IsCompleted) { return null; }

            var marke = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
            var bis = _zeit.GetElapsedTime(_zeit.GetTimestamp(), wiedergabeEnde);

            // Vor dem Senden anmelden, damit die Quittung nicht vor der Anmeldung eintrifft.
            Quittungen.MarkeAngemeldet(marke,
                (bis > TimeSpan.Zero ? bis : TimeSpan.Zero) + QuittungsSpielraum);
            // Sendefehler: die Marke bleibt unquittiert.
            try
            {
                await _senden(MarkNachricht(streamSid, marke), CancellationToken.None);
            }
            catch (Exception) { }
            return marke;
        }
        finally { _sendeSperre.Release(); }
    }

    /// <inheritdoc />
    public bool AbschnitteBelegbar => true;

    /// <inheritdoc />
    public bool AbschnittBelegt(string beleg) => Quittungen.Belegt(beleg);

    /// <inheritdoc />
    public bool AusgabeAktiv => _start.Task.IsCompletedSuccessfully && !_beendet.Task.IsCompleted;

    /// <inheritdoc />
    public bool AbschnittOffen(string beleg) => AusgabeAktiv && Quittungen.Offen(beleg);

    /// <summary>Verwirft gepufferten Ton, falls seit der letzten Leerung noch welcher aussteht.</summary>
    public Task WiedergabeVerwerfenAsync() => _start.Task.IsCompletedSuccessfully
        ? LeerenAsync(_start.Task.Result.StreamSid, true)
        : Task.CompletedTask;

    /// <summary>Twilio-Nachricht mit einer Marke; Twilio meldet sie zurück, sobald der Ton davor
    /// abgespielt ist.</summary>
    public static string MarkNachricht(string streamSid, string marke) =>
        JsonSerializer.Serialize(new { @event = "mark", streamSid, mark = new { name = marke } });

    /// <summary>
    /// Twilio-Nachricht mit einem Stück μ-law-Ton.
    /// </summary>
    public static string MediaNachricht(string streamSid, ReadOnlySpan<byte> mulaw) =>
        JsonSerializer.Serialize(
            new { @event = "media", streamSid, media = new { payload = Convert.ToBase64String(mulaw) } });

    /// <summary>
    /// Verarbeitet eine Textnachricht aus dem Twilio-WebSocket.
    /// </summary>
    public void Verarbeiten(string json)
    {
        using var dokument = JsonDocument.Parse(json);
        var wurzel = dokument.RootElement;
        switch (wurzel.GetProperty("event").GetString())
        {
            case "start":
                var teil = wurzel.GetProperty("start");
                var parameter = new Dictionary<string, string>();
                if (teil.TryGetProperty("customParameters", out var eigene))
                {
                    foreach (var eintrag in eigene.EnumerateObject())
                    { parameter[eintrag.Name] = eintrag.Value.GetString() ?? ""; }
                }
                _start.TrySetResult(new StreamStart(
                    teil.GetProperty("streamSid").GetString()!,
                    teil.GetProperty("callSid").GetString()!,
                    parameter));
                break;

            case "media":
                var medien = wurzel.GetProperty("media");
                if (medien.TryGetProperty("track", out var spur) && spur.GetString() != "inbound")
                { break; }   // ausgehend zurückgespielter Ton nie aufzeichnen
                var mulaw = Convert.FromBase64String(medien.GetProperty("payload").GetString()!);
                // In das interne Format umwandeln.
                _eingang.Writer.TryWrite(TelefonAudio.ZuIntern(mulaw));
                break;

            case "mark":
                Quittungen.MarkeEmpfangen(wurzel.TryGetProperty("mark", out var markierung)
                    && markierung.TryGetProperty("name", out var name) ? name.GetString() : null);
                break;

            case "stop":
                Beenden();
                break;
        }
    }

    /// <summary>Beendet die Sitzung. Aus <see cref="Verarbeiten"/> oder von außen aufgerufen.</summary>
    public void Beenden()
    {
        _eingang.Writer.TryComplete();
        _start.TrySetCanceled();
        _beendet.TrySetResult();
        Quittungen.SitzungBeenden();
    }

    /// <summary>Die Wiedergabe wurde durch eine Leerung verworfen.</summary>
    private sealed class GeleertException : OperationCanceledException
    {
        public GeleertException() : base("Wiedergabe durch clear verworfen.") { }
    }
}
