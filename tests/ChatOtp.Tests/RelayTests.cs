/*
 * Tests of sending and polling through the relay stand-in, with the program's own Invitation and
 * Connection on both sides.
 */
namespace ChatOtp.Tests;

[Collection("Relay")]
public class RelayTests(RelayFixture relay) {
    (Connection Renrono, Connection Telmerio) Pair() {
        // Both invitations are disposed when Pair returns, while the two connections go on being
        // used by the calling test.
        using var invitation = Invitation.Create(relay.Address);
        using var joined = Invitation.Parse(invitation.Export());
        return (new(invitation, Person.Renrono, invitation.Export()), new(joined, Person.Telmerio, joined.Export()));
    }

    [Fact]
    public async Task MessagesArriveInOrderOnceAndPresenceShows() {
        var (renrono, telmerio) = Pair();
        using (renrono) using (telmerio) {
            await renrono.SendAsync(renrono.Seal("first"));
            await renrono.SendAsync(renrono.Seal("second"));

            var inbox = await telmerio.PollAsync();
            Assert.Equal(["first", "second"], inbox.Messages.Select(telmerio.Open));
            // An empty second poll shows the connection sends back the position from the first, so
            // nothing is delivered twice.
            Assert.Empty((await telmerio.PollAsync()).Messages);
            // Telmerio has just polled, within the relay's six-second window; Renrono's poll here
            // marks him seen in turn, so Telmerio's next poll reports him online.
            Assert.True((await renrono.PollAsync()).PeerOnline);
            Assert.True((await telmerio.PollAsync()).PeerOnline);
        }
    }

    [Fact]
    public async Task TelmerioReachesRenronoAndNotHimself() {
        var (renrono, telmerio) = Pair();
        using (renrono) using (telmerio) {
            await telmerio.SendAsync(telmerio.Seal("reply"));

            // The relay puts a posted envelope in the other person's inbox, so the sender's own
            // stays empty.
            Assert.Empty((await telmerio.PollAsync()).Messages);
            Assert.Equal(["reply"], (await renrono.PollAsync()).Messages.Select(renrono.Open));
        }
    }

    [Fact]
    public async Task SendAsyncThrowsWhenTheRelayRefuses() {
        using var invitation = Invitation.Create(relay.Address);
        using var renrono = new Connection(invitation, Person.Renrono, "");
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            renrono.SendAsync(new Envelope(Guid.NewGuid(), new byte[11], new byte[1], new byte[16])));
    }
}
