/*
 * Runs initialiseAdvertising end to end against the AdvertisingServer from Stubs on a free
 * loopback port. Each test writes media files and an English advert list into its own data folder,
 * starts advertising, then takes the shown adverts from a queue filled by the view model's
 * Advertisment subject. The constructor must point Core's static server addresses and app data
 * folder at this test's server and temporary folder before start is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Threading;
using MelriTra;
using Microsoft.FSharp.Control;
using Stubs;
using Xunit;
using Lang = ViewModel.Lang;
using AdvertisingViewModel = ViewModel.AdvertisingViewModel;
using AdvertMedia = ViewModel.Advertising.Media;
using ShownAdvertisment = ViewModel.Advertising.Advertisment;

/// <summary>
/// Runs advertising as the program does, against the stand-in advertising server on a free
/// loopback port, with a data folder and an app data folder of each test's own.
/// </summary>
public sealed class AdvertisingTests : IDisposable
{
    /// <summary>
    /// The folder the server answers from: advert lists as &lt;language&gt;.json and media by guid;
    /// Dispose deletes it.
    /// </summary>
    readonly string dataDir = Directory.CreateTempSubdirectory().FullName;
    readonly AdvertisingServer server;
    readonly AdvertisingViewModel viewModel = new AdvertisingViewModel();
    /// <summary>
    /// Adverts are pushed from advertising's own thread; the blocking queue lets the test thread
    /// wait for them with a timeout.
    /// </summary>
    readonly BlockingCollection<ShownAdvertisment> shown = new BlockingCollection<ShownAdvertisment>();

    public AdvertisingTests()
    {
        // Binding port 0 makes the system pick a free loopback port, which is read and released
        // for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new AdvertisingServer(dataDir, port);
        // One server answers both the list and media requests, so both addresses point at it.
        Core.advertisingServer = Core.advertisingStaticServer = "http://127.0.0.1:" + port;
        // The media cache goes under this folder, at the path that cached builds.
        Core.appDataDir = Directory.CreateTempSubdirectory().FullName;
        viewModel.Advertisment.Subscribe(shown.Add);
    }

    public void Dispose()
    {
        // The server is stopped first so that it no longer reads dataDir while the folder is
        // deleted.
        server.Dispose();
        Directory.Delete(dataDir, true);
        Directory.Delete(Core.appDataDir, true);
    }

    static string advert(string id, double weight, string kind, Guid media, Guid thumbnail)
    {
        return string.Format(@"{{""id"":""{0}"",""campaignId"":""campaign-{0}"",""alwaysChooseFirst"":false,""chooseWeight"":{1},
            ""language"":{{""Case"":""None""}},""locale"":{{""Case"":""GB""}},""media"":{{""Case"":""{2}"",""Fields"":[""{3}"",""{4}""]}},
            ""url"":""https://shop/{0}"",""text"":""{0}""}}", id, weight, kind, media, thumbnail);
    }

    /// <summary>
    /// Writes the English advert list, whose run mode is the interval (null for None), then
    /// starts advertising.
    /// </summary>
    void start(string interval, bool isPro, params string[] adverts)
    {
        // An interval such as "00:00:01" becomes Some and repeats adverts unasked; null becomes
        // None, and the tests then expect one advert at start and one more per showAdvert request.
        var runMode = interval == null ? @"{""Case"":""None""}" : @"{""Case"":""Some"",""Fields"":[""" + interval + @"""]}";
        File.WriteAllText(Path.Combine(dataDir, "English.json"),
            @"{""decideToRunMode"":{""Item1"":1.0,""Item2"":" + runMode + @"},""advertisments"":[" + string.Join(",", adverts) + "]}");
        // The advertising runs in the background; isPro is a BehaviorSubject holding the given
        // value.
        FSharpAsync.Start(Advertising.initialiseAdvertising(Lang.English, viewModel, new BehaviorSubject<bool>(isPro)), null);
    }

    /// <summary>
    /// A new guid whose media file the stand-in serves.
    /// </summary>
    Guid served()
    {
        var guid = Guid.NewGuid();
        // The content names the guid, so a test can tell which file ended up in which cached path.
        File.WriteAllText(Path.Combine(dataDir, guid.ToString()), "bytes of " + guid);
        return guid;
    }

    ShownAdvertisment next()
    {
        ShownAdvertisment advert;
        // Waits up to 20 s for the next advert and fails the test if none comes.
        Assert.True(shown.TryTake(out advert, 20000), "no advert was shown");
        return advert;
    }

    string cached(string name)
    {
        return Path.Combine(Core.appDataDir, "advertisingCache", name);
    }

    [Fact]
    public void ShowsAnAdvertWithCachedMediaReportsItsImpressionAndClickAndRepeatsAfterTheInterval()
    {
        Guid media = served(), thumbnail = served();
        start("00:00:01", false, advert("a1", 1.0, "Image", media, thumbnail));

        var shownAdvert = next();
        var image = Assert.IsType<AdvertMedia.Image>(shownAdvert.media);
        // The shown media are paths in the cache, named by guid with a .png extension for images.
        Assert.Equal(cached(media + ".png"), image.Item1);
        Assert.Equal(cached(thumbnail + ".png"), image.Item2);
        Assert.Equal("bytes of " + media, File.ReadAllText(image.Item1));
        Assert.Equal("bytes of " + thumbnail, File.ReadAllText(image.Item2));
        Assert.Equal("https://shop/a1", shownAdvert.url);
        Assert.Equal("a1", shownAdvert.text);

        shownAdvert.impression.Invoke(null);
        shownAdvert.click.Invoke(null);
        // Reports reach the server asynchronously, so this polls up to ten seconds for both;
        // sorting by event name removes any dependence on arrival order.
        for (var i = 0; i < 100 && server.reports.Count < 2; i++)
            Thread.Sleep(100);
        Assert.Equal(
            new[] { Tuple.Create("click", "campaign-a1", "a1"), Tuple.Create("impression", "campaign-a1", "a1") },
            server.reports.OrderBy(report => report.Item1));
        // With the one-second interval, the advert comes again without any showAdvert request.
        Assert.Equal("a1", next().text);
    }

    [Fact]
    public void SendsNothingToAProUserThoughItCachesTheMedia()
    {
        Guid media = served(), thumbnail = served();
        start(null, true, advert("a1", 1.0, "Image", media, thumbnail));

        // A pro user still gets the media cached, so the test waits for the thumbnail file and
        // then checks that no advert is shown within a second.
        for (var i = 0; i < 200 && !File.Exists(cached(thumbnail + ".png")); i++)
            Thread.Sleep(100);
        Assert.True(File.Exists(cached(thumbnail + ".png")));
        Assert.False(shown.TryTake(out _, 1000));
    }

    [Fact]
    public void ShowsOneAdvertForEachRequestPickedByWeightAndNeverTheZeroWeightOne()
    {
        start(null, false, advert("never", 0.0, "Image", served(), served()), advert("a1", 1.0, "Image", served(), served()), advert("a2", 1.0, "Image", served(), served()));

        // The first advert comes without a request; after that, each of the 20 requests must give
        // exactly one advert, and no extra one follows.
        var texts = new List<string> { next().text };
        for (var i = 0; i < 20; i++)
        {
            viewModel.showAdvert.OnNext(null);
            texts.Add(next().text);
        }
        Assert.False(shown.TryTake(out _, 1000));
        // Only a1 and a2 may appear, and both must, so the zero-weight advert is never chosen.
        Assert.Equal(new[] { "a1", "a2" }, texts.Distinct().OrderBy(text => text));
    }

    [Fact]
    public void UsesAMediaFileAlreadyInTheCache()
    {
        Guid media = served(), thumbnail = served();
        Directory.CreateDirectory(cached(""));
        // A cached image with different content must be used as it is rather than downloaded
        // again; the thumbnail, not cached, is still fetched.
        File.WriteAllText(cached(media + ".png"), "cached before");
        start(null, false, advert("a1", 1.0, "Image", media, thumbnail));

        var image = Assert.IsType<AdvertMedia.Image>(next().media);
        Assert.Equal("cached before", File.ReadAllText(image.Item1));
        Assert.Equal("bytes of " + thumbnail, File.ReadAllText(image.Item2));
    }

    [Fact]
    public void CachesAVideoAsMp4WithAPngThumbnail()
    {
        Guid media = served(), thumbnail = served();
        start(null, false, advert("v1", 1.0, "Video", media, thumbnail));

        var video = Assert.IsType<AdvertMedia.Video>(next().media);
        // A video is cached as <guid>.mp4, while its thumbnail is still a .png.
        Assert.Equal(cached(media + ".mp4"), video.Item1);
        Assert.Equal(cached(thumbnail + ".png"), video.Item2);
        Assert.Equal("bytes of " + media, File.ReadAllText(video.Item1));
        Assert.Equal("bytes of " + thumbnail, File.ReadAllText(video.Item2));
    }
}
