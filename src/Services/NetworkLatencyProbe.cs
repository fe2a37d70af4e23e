using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;

namespace BradaRo.Services;

// Latency helpers for the network optimizer dashboard: idle ping and loaded ping - ping again while the
// connection is saturated - which together give the "bufferbloat" score (how much your ping rises once
// you're actually downloading). Cloudflare's speed endpoint is used for the load generators.
// Everything is best-effort - any network failure just means "couldn't measure", never an exception.
internal static class NetworkLatencyProbe
{
    // Averages several pings to 1.1.1.1. Blocking, so callers run it off the UI thread.
    public static double? MeasurePingAverage(int samples, int delayMs)
    {
        using Ping ping = new Ping();
        List<long> times = new List<long>();
        // Each sample costs up to the 2000 ms timeout plus delayMs, so 10 samples at 250 ms can
        // block for up to about 22.5 seconds.
        for (int i = 0; i < samples; i++)
        {
            try
            {
                PingReply reply = ping.Send("1.1.1.1", 2000);
                // Failed or timed-out replies are left out of the average instead of counting as
                // zero.
                if (reply != null && reply.Status == IPStatus.Success)
                    times.Add(reply.RoundtripTime);
            }
            catch { }
            Thread.Sleep(delayMs);
        }

        // Null means no sample succeeded at all.
        return times.Count > 0 ? times.Average() : null;
    }

    // Kick off two downloads + pings while they run, returning the average loaded ping (null if the
    // ping itself failed). Downloads run until the ping finishes and are then cancelled.
    public static async Task<double?> MeasureLoadedPingAsync()
    {
        // No time limit of its own: the load must last until pinging ends, which the cancel below
        // marks.
        using CancellationTokenSource cts = new CancellationTokenSource();
        using HttpClient http = new HttpClient();
        Task load1 = DownloadStreamAsync(http, cts.Token);
        Task load2 = DownloadStreamAsync(http, cts.Token);
        // Pinging is deferred so the downloads are already filling the queue; measuring right away
        // would understate the loaded ping.
        await Task.Delay(1500);                      // let the load ramp before measuring
        double? loadedAvg = await Task.Run(() => MeasurePingAverage(samples: 10, delayMs: 250));
        // Cancelling here ends both downloads as soon as pinging finishes instead of letting them
        // run out the 200 MB.
        cts.Cancel();
        // The awaited tasks end in cancellation by design, so their exceptions are discarded.
        try { await Task.WhenAll(load1, load2); } catch { }
        return loadedAvg;
    }

    // Grades the bufferbloat delta (ms of ping rise under load).
    public static (string grade, string text) GradeBloat(double bloatMs)
    {
        if (bloatMs < 15)  return ("A+", "excellent - virtually no queueing under load");
        if (bloatMs < 30)  return ("A",  "great - load barely moves your ping");
        if (bloatMs < 60)  return ("B",  "decent - mild ping rise under load");
        if (bloatMs < 100) return ("C",  "noticeable bufferbloat - the profiles below should help");
        if (bloatMs < 200) return ("D",  "heavy bufferbloat - apply the Low Bufferbloat profiles below");
        return ("F", "severe bufferbloat - your router's queue is the likely bottleneck");
    }

    // Streams bytes from the Cloudflare download endpoint until the supplied token is cancelled, starting
    // the download again when a fast link finishes it first. Errors (cancellation, network termination)
    // are swallowed and end the load - the bound is on the cancellation, not the stream.
    internal static async Task DownloadStreamAsync(HttpClient client, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                using HttpResponseMessage response = await client.GetAsync(
                    "https://speed.cloudflare.com/__down?bytes=200000000",
                    HttpCompletionOption.ResponseHeadersRead, token);
                // An error page is no load, and fetching it again at once would only hammer the server.
                response.EnsureSuccessStatusCode();
                using Stream stream = await response.Content.ReadAsStreamAsync(token);
                // Data is read and discarded; the buffer only exists to keep the link busy.
                byte[] buffer = new byte[81920];
                while (await stream.ReadAsync(buffer, token) > 0) { }
            }
        }
        catch { }
    }
}
