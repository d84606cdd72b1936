/*
 * Starts the relay stand-in from stubs/Relay on a free loopback port for the tests of the
 * "Relay" collection, and writes ChatOTP.server beside the program so a new window uses it.
 */
namespace ChatOtp.Tests;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

public sealed class RelayFixture : IDisposable {
    readonly Process relay;

    public RelayFixture() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Address = $"http://127.0.0.1:{port}";
        var path = typeof(RelayFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "Relay").Value;
        relay = Process.Start(new ProcessStartInfo("dotnet", $"\"{path}\" --urls {Address}") {
            UseShellExecute = false, RedirectStandardOutput = true
        })!;
        // The relay says so on its output once it listens.
        while (relay.StandardOutput.ReadLine() is { } line && !line.Contains("Now listening")) { }
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, Wire.RelaySettingsFile), Address);
    }

    public string Address { get; }

    public void Dispose() {
        relay.Kill();
        relay.Dispose();
    }
}

[CollectionDefinition("Relay")]
public sealed class RelayCollection : ICollectionFixture<RelayFixture>;
