using Xunit;
namespace Wrf.Tests;
public class TmpDbg
{
    [Fact]
    public void Get()
    {
        using var s = Jobs.Service("nomads.py", "GALREDOR_NOMADS_URL");
        var f = Wrf.Core.NomadsGfsClient.Plan(new DateTime(2024,1,15), new DateTime(2024,1,15,12,0,0), 6, "0p25");
        using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        var t = Task.Run(() => { using var r = client.Send(new HttpRequestMessage(HttpMethod.Get, f[0].Url), HttpCompletionOption.ResponseHeadersRead); return (int)r.StatusCode + " " + f[0].Url; });
        Assert.True(t.Wait(5000), f[0].Url);
        Assert.Equal("x", t.Result);
    }
}
