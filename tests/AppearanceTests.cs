/*
 * Checks the dark-hour, freshness and temperature rules with tables of cases. One end-to-end test
 * runs a local HTTP listener that answers city searches and forecast requests. It points the
 * weather config at that listener and walks WeatherService through search, first fetch, skipped
 * and forced refreshes, unit switching and a failing answer. Refreshes complete by pumping the
 * message loop of a hidden form that serves as the owner.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZalveRia.Tests {
public class AppearanceTests {
    /// <summary>
    /// Cases cover modes 0, 1 and 3 ignoring the hours, and both edges of the wrapping 1200..420
    /// range. The last two use a same-day 480..1020 range.
    /// </summary>
    [Theory]
    [InlineData(0, 1200, 420, 1300, true, false)]
    [InlineData(1, 1200, 420, 600, false, true)]
    [InlineData(3, 1200, 420, 600, true, true)]
    [InlineData(3, 1200, 420, 1300, false, false)]
    [InlineData(2, 1200, 420, 1199, true, false)]
    [InlineData(2, 1200, 420, 1200, false, true)]
    [InlineData(2, 1200, 420, 0, false, true)]
    [InlineData(2, 1200, 420, 419, false, true)]
    [InlineData(2, 1200, 420, 420, true, false)]
    [InlineData(2, 480, 1020, 600, false, true)]
    [InlineData(2, 480, 1020, 1100, false, false)]
    public void DarkFollowsModeAndHoursAcrossMidnight(int mode, int start, int end, int minute, bool system, bool dark) {
        Assert.Equal(dark, AppearanceRules.IsDark(mode, start, end, minute, system));
    }

    [Theory]
    [InlineData(0, true)] [InlineData(-1799, true)] [InlineData(-1800, false)]
    [InlineData(900, true)] [InlineData(901, false)]
    public void FreshWithinHalfHourAndToleratesClockAhead(long age, bool fresh) {
        // age is added to now, so negative values are readings in the past and positive values are
        // readings stamped ahead.
        long now = 2000000000; Assert.Equal(fresh, AppearanceRules.Fresh(now, now + age)); Assert.False(AppearanceRules.Fresh(now, 0));
    }

    [Theory]
    [InlineData(-89.2, true)] [InlineData(56.7, true)] [InlineData(-150, false)] [InlineData(150, false)]
    [InlineData(double.NaN, false)] [InlineData(double.PositiveInfinity, false)]
    public void ValidTemperatureIsAPossibleAirTemperature(double c, bool valid) { Assert.Equal(valid, AppearanceRules.ValidTemperature(c)); }

    [Fact]
    public void WeatherRefreshesOnlyWhenStaleOrForcedAndSearchFindsPlaces() {
        // Binding to port 0 picks a free port. The port is released and then reused for the HTTP
        // listener.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        HttpListener server = new HttpListener(); server.Prefixes.Add("http://127.0.0.1:" + port + "/"); server.Start();
        int requests = 0; bool failing = false; string query = "";
        AsyncCallback serve = null;
        // The listener is re-armed before answering so it can take the next request. Only forecast
        // requests are counted and their query kept. failing sets status 500 but still writes a
        // body.
        serve = result => { try {
            HttpListenerContext c = server.EndGetContext(result); server.BeginGetContext(serve, null); string body;
            if (c.Request.Url.AbsolutePath == "/v1/search") body = c.Request.QueryString["name"] == "Oslo" ? "{\"results\":[{\"name\":\"Oslo\",\"latitude\":59.91,\"longitude\":10.75,\"country\":\"Norway\",\"admin1\":\"Oslo\"}]}" : "{}";
            else { Interlocked.Increment(ref requests); query = c.Request.Url.Query; if (failing) c.Response.StatusCode = 500;
                body = "{\"current\":{\"time\":\"" + DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm") + "\",\"temperature_2m\":3.4,\"weather_code\":61,\"is_day\":0}}"; }
            byte[] b = Encoding.UTF8.GetBytes(body); c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close(); } catch (Exception) { } };
        server.BeginGetContext(serve, null);
        try {
            string root = "http://127.0.0.1:" + port + "/v1/";
            // Both endpoints are redirected to the local listener through the same config file the
            // service reads.
            Storage.Write(Paths.Config("weather.xml"), new WeatherEndpoints { ForecastUrl = root + "forecast", SearchUrl = root + "search" });
            WeatherPlace oslo = Assert.Single(WeatherService.Search("Oslo"));
            Assert.Equal("Oslo, Norway", oslo.Label); Assert.Equal(10.75, oslo.Lon); Assert.Empty(WeatherService.Search("Nowhere"));
            Appearance.Current = new UiPreferences { WeatherEnabled = true, HasPlace = true, City = oslo.Label, Latitude = oslo.Lat, Longitude = oslo.Lon };
            using (Form owner = new Form()) {
                Assert.NotEqual(IntPtr.Zero, owner.Handle);
                // Pumps messages with DoEvents until done is set, because the result arrives
                // through BeginInvoke on this thread. It waits up to 10 s when forced and 1 s
                // otherwise.
                Func<bool, bool> refresh = force => {
                    bool done = false; WeatherService.Refresh(owner, () => done = true, force);
                    for (DateTime until = DateTime.Now.AddSeconds(force ? 10 : 1); !done && DateTime.Now < until; Thread.Sleep(10)) Application.DoEvents();
                    return done;
                };
                // The first unforced refresh runs because there is no reading yet. The query shows
                // the coordinates formatted by Number.
                Assert.True(refresh(false)); Assert.Equal(1, requests); Assert.Contains("latitude=59.91&longitude=10.75", query);
                Assert.Equal(1, Appearance.Weather()); Assert.Equal("3 °C · Rain", WeatherService.Summary()); Assert.StartsWith("Oslo, Norway · read at", WeatherService.Detail());
                // The reading is fresh, so no request is sent and done never fires.
                Assert.False(refresh(false)); Assert.Equal(1, requests);
                Assert.True(refresh(true)); Assert.Equal(2, requests);
                // Moving Fetched back 1800 s makes the reading stale, so an unforced refresh
                // fetches again.
                Appearance.Current.Fetched -= 1800; Assert.True(refresh(false)); Assert.Equal(3, requests);
                Appearance.Current.Fahrenheit = true; Assert.Equal("38 °F · Rain", WeatherService.Summary());
                // The 500 answer has no reason field, so the original error text reaches Detail
                // while the earlier reading stays saved.
                failing = true; Assert.True(refresh(true)); Assert.Equal(4, requests);
                Assert.Contains("500", WeatherService.Detail()); Assert.True(Appearance.Current.HasWeather);
                // After a failure the automatic refresh waits instead of retrying every tick.
                Appearance.Current.Fetched -= 1800; Assert.False(refresh(false)); Assert.Equal(4, requests);
            }
        } finally { server.Close(); }
    }
}
}
