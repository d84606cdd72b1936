/*
 * Stand-in for the ChatOTP relay server, which is not part of this project. It keeps every
 * channel's two inboxes in memory: a posted envelope goes into the other person's inbox, and a poll
 * returns what came after the caller's position, together with whether the other person has polled
 * lately. Listens on http://127.0.0.1:5057 unless --urls names another address.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc;

const string ChannelHeader = "X-ChatOTP-Channel";
const int InboxCapacity = 100, MaxMessageBytes = 4500;
var onlineWindow = TimeSpan.FromSeconds(6);
var instance = Guid.NewGuid();
var channels = new ConcurrentDictionary<string, Channel>();

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5057");
var app = builder.Build();

app.MapPost("/chatotp/v1/outbox/{sender:int}", (int sender, Envelope envelope, HttpRequest request) => {
    if (Find(request, sender) is not { } channel || envelope.Id == Guid.Empty ||
        envelope.Nonce?.Length != 12 || envelope.Tag?.Length != 16 ||
        envelope.Ciphertext is not { Length: > 0 and <= MaxMessageBytes }) return Results.BadRequest();
    lock (channel) channel.Inboxes[1 - sender].Add(envelope);
    return Results.Accepted();
});

app.MapGet("/chatotp/v1/inbox/{person:int}", (int person, [FromQuery(Name = "instance")] Guid known, long after,
    HttpRequest request) => {
    if (Find(request, person) is not { } channel) return Results.BadRequest();
    lock (channel) {
        channel.Seen[person] = DateTime.UtcNow;
        var inbox = channel.Inboxes[person];
        // A position from another run of the relay means nothing here, so the inbox is read again.
        var start = known == instance ? (int)Math.Clamp(after, 0, inbox.Count) : 0;
        var messages = inbox.Skip(start).Take(InboxCapacity).ToArray();
        var peerOnline = DateTime.UtcNow - channel.Seen[1 - person] < onlineWindow;
        return Results.Ok(new Inbox(instance, start + messages.Length, peerOnline, messages));
    }
});

app.Run();

Channel? Find(HttpRequest request, int person) =>
    person is 0 or 1 && request.Headers[ChannelHeader].ToString() is { Length: > 0 } name
        ? channels.GetOrAdd(name, _ => new Channel()) : null;

record Envelope(Guid Id, byte[]? Nonce, byte[]? Ciphertext, byte[]? Tag);
record Inbox(Guid Instance, long Position, bool PeerOnline, Envelope[] Messages);

sealed class Channel {
    public readonly List<Envelope>[] Inboxes = [[], []];
    public readonly DateTime[] Seen = [DateTime.MinValue, DateTime.MinValue];
}
