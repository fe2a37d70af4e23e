using BradaRo.Services;

namespace BradaRo.Tests;

public class NetworkLatencyProbeTests
{
    [Theory]
    [InlineData(0, "A+")]
    [InlineData(14.9, "A+")]
    [InlineData(15, "A")]
    [InlineData(29.9, "A")]
    [InlineData(30, "B")]
    [InlineData(59.9, "B")]
    [InlineData(60, "C")]
    [InlineData(99.9, "C")]
    [InlineData(100, "D")]
    [InlineData(199.9, "D")]
    [InlineData(200, "F")]
    [InlineData(1000, "F")]
    public void GradeBloat_ReturnsTheGradeOfEachBand(double bloatMs, string expectedGrade)
    {
        var (grade, _) = NetworkLatencyProbe.GradeBloat(bloatMs);

        Assert.Equal(expectedGrade, grade);
    }

    // A fast link finishes one download long before pinging ends; the load must start again until the
    // probe cancels it.
    [Fact]
    public async Task DownloadStreamAsync_DownloadsAgainUntilCancelled()
    {
        using var cts = new CancellationTokenSource();
        var handler = new SmallDownloadHandler(cts, cancelOnRequest: 3);
        using var http = new HttpClient(handler);

        await NetworkLatencyProbe.DownloadStreamAsync(http, cts.Token).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(3, handler.Requests);
    }

    private sealed class SmallDownloadHandler(CancellationTokenSource cts, int cancelOnRequest) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (++Requests == cancelOnRequest) cts.Cancel();
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[1024]) });
        }
    }
}
