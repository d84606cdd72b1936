/*
 * Starts the chat window on an STA thread. Also holds the wire limits shared by the client and the
 * rule for which relay addresses are accepted.
 */
namespace ChatOtp;

using System.Diagnostics.CodeAnalysis;

static class Program {
    [STAThread]
    static void Main() {
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new ChatWindow());
    }
}

internal static class Wire {
    public const string ChannelHeader = "X-ChatOTP-Channel";
    public const int MessageCharacters = 1500;
    /// <summary>
    /// 1500 UTF-16 characters encode to at most 4500 UTF-8 bytes, which is the ciphertext limit
    /// Open checks.
    /// </summary>
    public const int MaxMessageBytes = 4500;
    public const int NonceBytes = 12, TagBytes = 16;
    public const int InboxCapacity = 100, PollBufferBytes = 750000;
    public const string DefaultRelay = "http://127.0.0.1:5057";
    public const string RelaySettingsFile = "ChatOTP.server";

    public static bool TryParseRelay(string? address, [NotNullWhen(true)] out Uri? relay) {
        if (Uri.TryCreate(address?.Trim(), UriKind.Absolute, out relay) &&
            relay.UserInfo.Length == 0 && relay.Query.Length == 0 && relay.Fragment.Length == 0 &&
            relay.AbsolutePath == "/" && (relay.Scheme == Uri.UriSchemeHttps ||
            relay.Scheme == Uri.UriSchemeHttp && relay.IsLoopback))
            return true;
        relay = null;
        return false;
    }
}

internal enum Person { Renrono, Telmerio }

internal sealed record Envelope(Guid Id, byte[] Nonce, byte[] Ciphertext, byte[] Tag);
internal sealed record Inbox(Guid Instance, long Position, bool PeerOnline, Envelope[] Messages);
