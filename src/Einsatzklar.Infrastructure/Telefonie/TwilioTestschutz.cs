/*
 * Contract for guarding Twilio test calls: refuse a start based on the options, judge request
 * fields, issue a token for an admitted decision, and redeem it by call and account SID.
 */
using System.Collections.Generic;

namespace Einsatzklar.Infrastructure.Telefonie;

public interface ITwilioTestschutz
{
    int Port { get; }
    string BasisUrl { get; }

    string? StartVerweigert(TwilioOptionen optionen);

    TestEntscheidung Pruefen(IReadOnlyDictionary<string, string> felder);

    string TokenAusstellen(TestEntscheidung zugelassen);

    TestEntscheidung TokenEinloesen(string token, string callSid, string accountSid);
}
