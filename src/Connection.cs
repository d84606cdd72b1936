/*
 * Turns an invitation into a working two-party link. Invitation creates or parses the shareable
 * code and derives purpose-labelled keys from its 32-byte secret with HKDF. Connection takes three
 * of those keys: a relay channel name and one AES-GCM key for each direction. It then seals
 * outgoing text, posts it, polls the relay inbox from a remembered cursor and opens each incoming
 * envelope at most once. Secrets and derived keys are zeroed on disposal, and disposing a
 * Connection also cancels its pending requests.
 */
namespace ChatOtp;

using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal sealed class Invitation : IDisposable {
    const string Prefix = "CHATOTP1.";
    readonly byte[] secret;

    public Invitation(Uri relay, byte[] secret) {
        this.secret = secret;
        Relay = relay;
    }

    public Uri Relay { get; }

    public static Invitation Create(string address) {
        return new(ParseRelay(address), RandomNumberGenerator.GetBytes(32));
    }

    public static Invitation Parse(string code) {
        code = code.Trim();
        if (!code.StartsWith(Prefix, StringComparison.Ordinal) || code.Length > 4096)
            throw new FormatException("Paste the full ChatOTP invitation.");
        var parts = code[Prefix.Length..].Split('.');
        // The secret is 32 bytes, which is 43 base64url characters without padding (43 × 6 = 258
        // bits), so any other length is rejected before decoding.
        if (parts.Length != 2 || parts[1].Length != 43)
            throw new FormatException("This invitation is incomplete or invalid.");
        var relay = ParseRelay(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[0])));
        var secret = Base64Url.DecodeFromChars(parts[1]);
        if (secret.Length != 32) {
            CryptographicOperations.ZeroMemory(secret);
            throw new FormatException("This invitation is incomplete or invalid.");
        }
        return new(relay, secret);
    }

    /// <summary>
    /// Produces the form Parse reads back: the prefix, base64url of the relay URI, a dot, then
    /// base64url of the secret.
    /// </summary>
    public string Export() =>
        $"{Prefix}{Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Relay.AbsoluteUri))}.{Base64Url.EncodeToString(secret)}";

    /// <summary>
    /// The same secret and purpose give the same key on both computers, while different purposes
    /// give unrelated keys.
    /// </summary>
    public byte[] Derive(string purpose) => HKDF.DeriveKey(HashAlgorithmName.SHA256,
        secret, 32, info: Encoding.ASCII.GetBytes("ChatOTP v1 " + purpose));

    public void Dispose() => CryptographicOperations.ZeroMemory(secret);

    static Uri ParseRelay(string address) {
        if (!Wire.TryParseRelay(address, out var relay))
            throw new FormatException("Enter the relay's HTTPS address, such as https://chat.example.com. HTTP is available for testing on this PC.");
        return relay;
    }
}

internal sealed class Connection : IDisposable {
    static readonly HttpClient Http;

    readonly byte[] sendKey;
    readonly byte[] receiveKey;
    readonly string channel;
    readonly CancellationTokenSource lifetime = new();
    readonly HashSet<Guid> received = [];
    Guid inboxInstance;
    long inboxPosition;

    public Connection(Invitation invitation, Person self, string code) {
        Relay = invitation.Relay;
        Self = self;
        Code = code;
        var channelKey = invitation.Derive("relay channel");
        channel = Convert.ToHexString(channelKey);
        CryptographicOperations.ZeroMemory(channelKey);
        // Keys are labelled by the sender's name, so Renrono's send key equals Telmerio's receive
        // key and the other way round. Two people who chose the same name derive mismatched keys and
        // cannot open each other's messages.
        sendKey = invitation.Derive($"messages from {Self}");
        receiveKey = invitation.Derive($"messages from {Peer}");
    }

    static Connection() {
        // Redirects are not followed, so requests carrying the channel header go only to the
        // invitation's relay. Responses larger than the poll buffer fail instead of being read.
        Http = new(new HttpClientHandler { AllowAutoRedirect = false }) {
            Timeout = TimeSpan.FromSeconds(10),
            MaxResponseContentBufferSize = Wire.PollBufferBytes
        };
    }

    public Person Self { get; }
    public Person Peer => Self == Person.Renrono ? Person.Telmerio : Person.Renrono;
    public string Code { get; }
    public Uri Relay { get; }
    public bool Polling { get; set; }
    public bool Ready { get; set; }
    public bool Sending { get; set; }

    public Envelope Seal(string message) {
        var id = Guid.NewGuid();
        var plaintext = Encoding.UTF8.GetBytes(message);
        try {
            var envelope = new Envelope(id, RandomNumberGenerator.GetBytes(Wire.NonceBytes),
                new byte[plaintext.Length], new byte[Wire.TagBytes]);
            using var aes = new AesGcm(sendKey, Wire.TagBytes);
            // The id is authenticated as associated data, so an envelope whose id was changed
            // fails to open; the ciphertext has the same length as the plaintext.
            aes.Encrypt(envelope.Nonce, plaintext, envelope.Ciphertext, envelope.Tag, id.ToByteArray());
            return envelope;
        } finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    public string? Open(Envelope envelope) {
        // Malformed fields and ids that were already opened are rejected before any decryption,
        // which is how replays are ignored.
        if (envelope.Id == Guid.Empty || envelope.Nonce?.Length != Wire.NonceBytes ||
            envelope.Ciphertext is not { Length: > 0 and <= Wire.MaxMessageBytes } ||
            envelope.Tag?.Length != Wire.TagBytes || received.Contains(envelope.Id)) return null;
        var plaintext = new byte[envelope.Ciphertext.Length];
        try {
            using var aes = new AesGcm(receiveKey, Wire.TagBytes);
            aes.Decrypt(envelope.Nonce, envelope.Ciphertext, envelope.Tag, plaintext, envelope.Id.ToByteArray());
            // An id is recorded only after authentication succeeds, so a forged envelope cannot
            // block a genuine one that has the same id.
            received.Add(envelope.Id);
            return Encoding.UTF8.GetString(plaintext);
        } catch (CryptographicException) { return null; }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    public async Task SendAsync(Envelope envelope) {
        using var request = Request(HttpMethod.Post, $"outbox/{(int)Self}");
        request.Content = JsonContent.Create(envelope);
        using var response = await Http.SendAsync(request, lifetime.Token);
        if (response.StatusCode != HttpStatusCode.Accepted)
            throw new HttpRequestException("The relay did not accept the message.");
    }

    public async Task<Inbox> PollAsync() {
        var cancellation = lifetime.Token;
        // The first poll sends an empty instance and position 0; later polls send back what the
        // relay last returned, so only newer messages are fetched.
        using var request = Request(HttpMethod.Get, $"inbox/{(int)Self}?instance={inboxInstance}&after={inboxPosition}");
        using var response = await Http.SendAsync(request, cancellation);
        response.EnsureSuccessStatusCode();
        var inbox = await response.Content.ReadFromJsonAsync<Inbox>(cancellation);
        if (inbox is null || inbox.Instance == Guid.Empty || inbox.Position < 0 ||
            inbox.Messages is null || inbox.Messages.Length > Wire.InboxCapacity)
            throw new JsonException("Invalid relay response.");
        // The cursor moves only after the response passes the checks above, so a failed poll
        // repeats from the same place.
        inboxInstance = inbox.Instance;
        inboxPosition = inbox.Position;
        return inbox;
    }

    HttpRequestMessage Request(HttpMethod method, string path) => new(method,
        new Uri(Relay, "chatotp/v1/" + path)) {
        Headers = { { Wire.ChannelHeader, channel } }
    };

    public void Dispose() {
        lifetime.Cancel();
        lifetime.Dispose();
        CryptographicOperations.ZeroMemory(sendKey);
        CryptographicOperations.ZeroMemory(receiveKey);
    }
}
