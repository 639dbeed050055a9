using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using JalriVex.Core.Sync;

namespace JalriVex.App.Services;

/// <summary>
/// The library host's answer to "where is the firm's library?"
///
/// The address the wizard sets up — <c>\\host\Audits\JalriVex\…</c> — is a promise, and
/// it keeps getting broken: laptops move between sites, join and leave the VPN, pick up
/// a new DHCP address. A broadcast reaches whatever
/// computer is on the wire <em>now</em>, whatever it is called, and the firewall passes
/// it on ordinary domain profiles — it stops at routers, which is the whole point.
///
/// Answering is declared: this library belongs to whoever put it on their share, and
/// the channel is off unless that computer holds the files for its firm.
///
/// Best effort in the only direction that matters: a wrong or missing answer violates
/// nothing and ruins no document.
/// </summary>
public static class LibraryBeacon
{
    /// <summary>
    /// The listener and DiscoverAll must use the same port.
    /// </summary>
    public const int Port = 45455;
    private static UdpClient? _listener;
    private static CancellationTokenSource? _cancel;

    /// <summary>
    /// Begin answering — but only if this computer holds these files for its
    /// firm. A member of someone else's firm never starts listening.
    /// </summary>
    public static void StartAnswering()
    {
        // Stopping first means a restart never leaves an earlier listener holding the port, or an
        // earlier loop running.
        Stop();
        if (!FirmLibrary.IsHost) return;

        try
        {
            // Binding to every address lets a directed broadcast arriving on any card reach this
            // socket.
            var listener = new UdpClient(new IPEndPoint(IPAddress.Any, Port))
            {
                EnableBroadcast = true,
            };
            // See IgnoreIcmpPortUnreachable: this endpoint is created once and read for the
            // whole session, so a later laptop's vanished looker must not be able to kill it.
            IgnoreIcmpPortUnreachable(listener);

            _cancel = new CancellationTokenSource();
            _listener = listener;
            // Fire and forget. The loop ends when the token is cancelled or the socket is
            // disposed.
            _ = Answer(listener, _cancel.Token);
        }
        catch (SocketException)
        {
            // Port taken or the interface is down. Others find the library by reading
            // it directly — this is the boost, not the path.
        }
    }

    public static void Stop()
    {
        // The cancel comes before the dispose, so the pending receive ends as a cancellation.
        // Either way the loop breaks.
        try { _cancel?.Cancel(); } catch (ObjectDisposedException) { }
        try { _listener?.Dispose(); } catch (ObjectDisposedException) { }
        _cancel?.Dispose();
        _listener = null;
        _cancel = null;
    }

    /// <summary>
    /// Stop Windows reporting an old looker back into a socket that keeps listening.
    ///
    /// A datagram socket has no connection, but once it has sent a datagram it remembers the
    /// last ICMP error it was given, and reports it on the *next* receive. So one laptop
    /// asking, closing, and asking again could turn a healthy listener into one that died on
    /// the second ask. This is the switch the platform provides for exactly a many-to-one
    /// socket that does not care what happened to any one datagram.
    /// </summary>
    private static void IgnoreIcmpPortUnreachable(UdpClient socket)
    {
        const int SIO_UDP_CONNRESET = unchecked((int)0x9800000C);
        try { socket.Client.IOControl(SIO_UDP_CONNRESET, new byte[4], null); }
        catch (SocketException) { /* nothing to tune; the worst case is the old behaviour */ }
        catch (PlatformNotSupportedException) { }
    }

    private static async Task Answer(UdpClient socket, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await socket.ReceiveAsync(token); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException)    { break; }
            // A stale ICMP error from an earlier unanswered send comes back on the *next*
            // receive (ConnectionReset). It is not a fault of this socket.
            catch (SocketException)            { continue; }
            // Anything else means the socket is genuinely gone.
            catch (Exception) { break; }

            // Only this exact question gets a reply. Any other datagram on the port is ignored
            // without answering.
            if (Encoding.UTF8.GetString(received.Buffer) != "TELVONOR-LIBRARY-WHERE") continue;

            // Dial the visible name where there is one (a domain file server),
            // otherwise the default library share on this computer.
            var reply = Encoding.UTF8.GetBytes(LibraryNet.Compose(
                FirmLibrary.Share.Length > 0
                    ? FirmLibrary.Share
                    : FirmLibrary.UncFor("JalriVex"),
                App.Prefs.LibraryFirm,
                Environment.MachineName));
            // The reply goes to the sender's own endpoint, not to this port. That is where the
            // asker's unbound socket is waiting.
            try { await socket.SendAsync(reply, reply.Length, received.RemoteEndPoint); }
            catch (Exception) { /* their firewall changed its mind — they'll ask twice */ }
        }
    }

    // ----- finding -----

    /// <summary>
    /// Anyone — existing even on a computer that does not hold the library, because the
    /// first thing its owner usually needs is to go and find it.
    ///
    /// Every network card is asked, not one. A laptop on the office WIFI *and* the VPN
    /// (or a wired port and the WIFI) has several adapter addresses at once; broadcasting
    /// out of only one of them is what produced "No library host was found" beside a host
    /// that was sitting right there answering.
    /// </summary>
    public static List<Found> DiscoverAll(TimeSpan wait)
    {
        var found = new List<(LibraryNet.Reply H, string Address)>();
        try
        {
            // An unbound client takes a temporary port on its first send. Every reply arrives on
            // that port.
            using var socket = new UdpClient { EnableBroadcast = true };
            // A vanished looker must not end the listening floor for the whole wait.
            IgnoreIcmpPortUnreachable(socket);
            // This must match the text Answer checks for, byte for byte.
            var asking = System.Text.Encoding.UTF8.GetBytes("TELVONOR-LIBRARY-WHERE");
            foreach (var destination in BroadcastAddresses())
            {
                // A card that refuses the send does not stop the other destinations from being
                // asked.
                try { socket.Send(asking, asking.Length, new IPEndPoint(destination, Port)); }
                catch (SocketException) { /* an interface that refuses, not a failure */ }
            }

            // There is one deadline for the whole wait, and each receive waits only for the time
            // left, so discovery never runs past the requested wait.
            var deadline = DateTime.UtcNow + wait;
            while (DateTime.UtcNow < deadline)
            {
                var left = deadline - DateTime.UtcNow;
                // A timeout of zero would mean waiting forever. The floor of 1 ms still ends the
                // wait when less than a millisecond remains.
                socket.Client.ReceiveTimeout = Math.Max(1, (int)left.TotalMilliseconds);
                byte[] buffer;
                var from = new IPEndPoint(IPAddress.Any, 0);
                try { buffer = socket.Receive(ref from); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut) { break; }
                // An adapter going down mid-conversation makes the receive throw;
                // the answers already in hand are kept and the wait goes on.
                catch (SocketException) { continue; }

                var reply = LibraryNet.Parse(Encoding.UTF8.GetString(buffer));
                if (reply == null) continue;
                // UNC paths are compared without case, and the first answer received keeps its
                // address.
                if (found.Any(x => string.Equals(x.H.Library, reply.Library, StringComparison.OrdinalIgnoreCase)))
                    continue; // the same library answers on every card
                // Keep the address on which the host actually answered.
                found.Add((reply, from.Address.ToString()));
            }
        }
        catch (SocketException)
        {
            // No usable 45455 here at all (portproxy claim, stale listener, an AV that
            // blocks inbound UDP): this stays a quiet empty answer rather than surfacing
            // SocketException.
        }

        var hosts = new List<Found>();
        foreach (var (reply, dialed) in found)
        {
            // A named share is dialed by name.
            if (FirmLibrary.LooksLikeLibrary(reply.Library))
            {
                hosts.Add(new(reply.Library, reply.Firm, reply.Host, true, dialed));
                continue;
            }
            // The name doesn't lead to a library from here: rewrite the host part to
            // the address that answered and dial that instead.
            var byAddress = LibraryNet.SwapHost(reply.Library, dialed);
            // If SwapHost leaves the path unchanged, the same path that already failed is not
            // tested again.
            if (byAddress != reply.Library && FirmLibrary.LooksLikeLibrary(byAddress))
                hosts.Add(new(byAddress, reply.Firm, reply.Host, true, dialed, ByAddress: true));
            else
                hosts.Add(new(reply.Library, reply.Firm, reply.Host, false, dialed)); // answering, but nothing of ours there
        }
        return hosts;
    }

    /// <summary>
    /// The receive loop blocks for up to the full wait, so it runs on a pool thread.
    /// </summary>
    public static Task<List<Found>> DiscoverAsync(TimeSpan wait)
        => Task.Run(() => DiscoverAll(wait));

    /// <summary>
    /// One destination per usable card, followed by the limited broadcast address.
    /// </summary>
    /// <remarks>
    /// The limited broadcast address is not an answer. <see cref="IPAddress.Broadcast"/> says
    /// "this wire"; Windows decides which wire using its *routing table*, which inside a VPN
    /// is the tunnel. So on a laptop holding both, asking only with 255.255.255.255 questions
    /// the VPN and not the office — which is where the answering computer usually is. Every
    /// card is asked at its own directed broadcast instead.
    /// </remarks>
    private static IEnumerable<IPAddress> BroadcastAddresses()
    {
        // Two addresses on the same subnet produce one broadcast destination, and it is asked
        // once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        NetworkInterface[] all;
        try { all = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { all = []; }

        foreach (var ni in all)
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            IPInterfaceProperties props;
            try { props = ni.GetIPProperties(); }
            catch (NetworkInformationException) { continue; }

            foreach (var unicast in props.UnicastAddresses)
            {
                var directed = LibraryNet.DirectedBroadcast(unicast.Address, unicast.IPv4Mask);
                if (directed is not null && seen.Add(directed.ToString()))
                    yield return directed;
            }
        }

        // A machine with no configured cards still has somewhere to broadcast to.
        yield return IPAddress.Broadcast;
    }

    /// <summary>
    /// What a host announced about itself. <paramref name="ByAddress"/> marks a library
    /// whose named share did not look like a library from here, so its host part was
    /// replaced by the address that answered.
    /// </summary>
    public sealed record Found(string Library, string Firm, string Host,
        bool HasMarker, string Address = "", bool ByAddress = false);
}
