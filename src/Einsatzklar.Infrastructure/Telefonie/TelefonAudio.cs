namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>Umsetzung zwischen Telefonie und dem internen Audioformat.
///
/// <para>Twilio liefert und erwartet Sprache als µ-law mit 8 kHz (Codec PCMU). Intern
/// wird 16-Bit-PCM mit 16 kHz verwendet. Beim Hochrechnen wird zwischen benachbarten
/// Abtastwerten gemittelt, beim Herunterrechnen je zwei Abtastwerte; einen Tiefpass
/// gibt es nicht.</para></summary>
public static class TelefonAudio
{
    /// <summary>µ-law-Kodierung (G.711).</summary>
    private const int Bias = 0x84;
    /// <summary>
    /// 32635 + 0x84 = 32767, so adding the bias stays within 15 bits.
    /// </summary>
    private const int Obergrenze = 32635;

    /// <summary>Aus µ-law-Telefonaudio (8 kHz) wird internes Audio (16 kHz, PCM16, mono).</summary>
    public static byte[] ZuIntern(ReadOnlySpan<byte> mulaw)
    {
        var n = mulaw.Length;
        // Each µ-law byte becomes two 16-bit samples, which is 4 bytes. 160 bytes (20 ms) become
        // 640.
        var ziel = new byte[n * 4];
        // The samples use the machine's byte order.
        var abtastwerte = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(ziel.AsSpan());
        for (var i = 0; i < n; i++)
        {
            var aktuell = Dekodieren(mulaw[i]);
            // The last sample has no successor and is repeated.
            var folgend = i + 1 < n ? Dekodieren(mulaw[i + 1]) : aktuell;
            abtastwerte[2 * i] = aktuell;
            abtastwerte[2 * i + 1] = (short)((aktuell + folgend) / 2);
        }
        return ziel;
    }

    /// <summary>Aus internem Audio (16 kHz, PCM16, mono) wird µ-law-Telefonaudio (8 kHz).</summary>
    public static byte[] ZuTelefon(ReadOnlySpan<byte> pcm16k)
    {
        var abtastwerte = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(
            pcm16k[..(pcm16k.Length / 2 * 2)]);
        var ziel = new byte[abtastwerte.Length / 2];
        for (var i = 0; i < ziel.Length; i++)
            ziel[i] = Kodieren((short)((abtastwerte[2 * i] + abtastwerte[2 * i + 1]) / 2));
        return ziel;
    }

    public static byte Kodieren(short abtastwert)
    {
        var wert = (int)abtastwert;
        var vorzeichen = (wert >> 8) & 0x80;
        // -32768 becomes 32768 and is then clamped to Obergrenze.
        if (vorzeichen != 0) wert = -wert;
        if (wert > Obergrenze) wert = Obergrenze;
        wert += Bias;
        var exponent = 7;
        var maske = 0x4000;
        while (exponent > 0 && (wert & maske) == 0)
        {
            exponent--;
            maske >>= 1;
        }
        var mantisse = (wert >> (exponent + 3)) & 0x0F;
        return (byte)~(vorzeichen | (exponent << 4) | mantisse);
    }

    public static short Dekodieren(byte mulaw)
    {
        var wert = ~mulaw & 0xFF;
        var vorzeichen = wert & 0x80;
        var exponent = (wert >> 4) & 0x07;
        // Byte 0x00 gives sign, exponent 7 and mantissa 15: (120 + 132) << 7 = 32256, minus 132,
        // which is -32124.
        var abbild = (((wert & 0x0F) << 3) + Bias) << exponent;
        var betrag = abbild - Bias;
        return (short)(vorzeichen != 0 ? -betrag : betrag);
    }
}
