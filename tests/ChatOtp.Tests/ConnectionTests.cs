/*
 * Tests of the invitation and the sealing of messages, without a relay: the code round trip, the
 * key labels by name, the rules that reject invitations and relay addresses, and how Open refuses
 * a replay or a changed id.
 */
namespace ChatOtp.Tests;

/// <summary>
/// Renrono uses the invitation he created and Telmerio one parsed back from its export, so both
/// sides must derive the same Code and read each other; the impostor claims Renrono with the parsed
/// invitation and must not read a message Renrono sealed, getting null from Open instead of an
/// exception.
/// </summary>
public class ConnectionTests {
    [Fact]
    public void AnExportedInvitationLetsBothPeopleReadEachOther() {
        using var created = Invitation.Create("http://127.0.0.1:5057");
        using var parsed = Invitation.Parse(created.Export());
        using var renrono = new Connection(created, Person.Renrono, created.Export());
        using var telmerio = new Connection(parsed, Person.Telmerio, parsed.Export());
        using var impostor = new Connection(parsed, Person.Renrono, parsed.Export());

        Assert.Equal(renrono.Code, telmerio.Code);
        Assert.Equal("Hello, Telmerio", telmerio.Open(renrono.Seal("Hello, Telmerio")));
        Assert.Equal("Hello, Renrono", renrono.Open(telmerio.Seal("Hello, Renrono")));
        Assert.Null(impostor.Open(renrono.Seal("Same name, other key")));
    }

    /// <summary>
    /// Each code must make Parse throw FormatException rather than return an invitation.
    /// </summary>
    [Theory]
    [InlineData("aHR0cHM6Ly9yZWxheS5leGFtcGxlLmNvbQ.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("CHATOTP1.aHR0cHM6Ly9yZWxheS5leGFtcGxlLmNvbQ.AAAA")]
    [InlineData("CHATOTP1.aHR0cDovL3JlbGF5LmV4YW1wbGUuY29t.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    public void ParseRefusesABrokenInvitation(string code) =>
        Assert.Throws<FormatException>(() => Invitation.Parse(code));

    /// <summary>
    /// Only an https address or an http one on the loopback address is accepted; a user name,
    /// query, fragment or path is rejected even over https.
    /// </summary>
    [Theory]
    [InlineData("https://relay.example.com", true)]
    [InlineData("http://127.0.0.1:5057", true)]
    [InlineData("http://relay.example.com", false)]
    [InlineData("https://user@relay.example.com", false)]
    [InlineData("https://relay.example.com/?a=1", false)]
    [InlineData("https://relay.example.com/#top", false)]
    [InlineData("https://relay.example.com/chat", false)]
    public void TryParseRelayAcceptsHttpsAndLoopbackHttpOnly(string address, bool accepted) =>
        Assert.Equal(accepted, Wire.TryParseRelay(address, out _));

    [Fact]
    public void OpenRefusesAReplayAndAChangedId() {
        using var invitation = Invitation.Create("https://relay.example.com");
        // The empty third argument is enough here, since these connections never reach a relay.
        using var renrono = new Connection(invitation, Person.Renrono, "");
        using var telmerio = new Connection(invitation, Person.Telmerio, "");
        var envelope = renrono.Seal("once");

        // The changed id is tried before the genuine envelope, so its refusal cannot come from
        // replay detection; it must fail on its own.
        Assert.Null(telmerio.Open(envelope with { Id = Guid.NewGuid() }));
        Assert.Equal("once", telmerio.Open(envelope));
        // The same envelope a second time is a replay and must give null.
        Assert.Null(telmerio.Open(envelope));
    }
}
