/*
 * Checks the F# advert-list types that the advertising code reads: Newtonsoft.Json must read an
 * advert list written with unions as Case and Fields objects, and Media, Region and Advertisment
 * must have structural equality, matching hash codes and an ordering. Expected values are built
 * with the same constructors as the values under test, so each Assert.Equal passes only through
 * those equality members, not through reference identity.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Core;
using Newtonsoft.Json;
using Lang = ViewModel.Lang;
using Xunit;
using Media = MelriTra.Advertising.Media;
using Region = MelriTra.Advertising.Region;
using Advertisment = MelriTra.Advertising.Advertisment;

public class AdvertListTests
{
    /// <summary>
    /// Two fixed guids where first compares below second; the ordering assertions on Media depend
    /// on that.
    /// </summary>
    static readonly Guid first = new Guid("00000000-0000-0000-0000-000000000001");
    static readonly Guid second = new Guid("00000000-0000-0000-0000-000000000002");

    [Fact]
    public void ReadsAdvertListFromJson()
    {
        // Each union is written as Case plus a Fields array, an option as the Some or None case,
        // and decideToRunMode as a tuple with Item1 and Item2; "00:00:10" is read as a TimeSpan of
        // ten seconds.
        var json = @"{
            ""decideToRunMode"": {""Item1"": 1.0, ""Item2"": {""Case"": ""Some"", ""Fields"": [""00:00:10""]}},
            ""advertisments"": [
                {""id"": ""a1"", ""campaignId"": ""c1"", ""alwaysChooseFirst"": true, ""chooseWeight"": 2.5,
                 ""language"": {""Case"": ""Some"", ""Fields"": [""German""]}, ""locale"": {""Case"": ""DE""},
                 ""media"": {""Case"": ""Image"", ""Fields"": [""" + first + @""", """ + second + @"""]},
                 ""url"": ""https://shop/a1"", ""text"": ""Buy""},
                {""id"": ""a2"", ""campaignId"": ""c2"", ""alwaysChooseFirst"": false, ""chooseWeight"": 0.0,
                 ""language"": {""Case"": ""None""}, ""locale"": {""Case"": ""GB""},
                 ""media"": {""Case"": ""Video"", ""Fields"": [""" + second + @""", """ + first + @"""]},
                 ""url"": ""https://shop/a2"", ""text"": ""Watch""}
            ]}";

        var list = JsonConvert.DeserializeObject<MelriTra.Advertising.AdvertismentList>(json);

        Assert.Equal(1.0, list.decideToRunMode.Item1);
        // Item2 is an option, so Value unwraps the Some and fails on None.
        Assert.Equal(TimeSpan.FromSeconds(10), list.decideToRunMode.Item2.Value);
        var adverts = list.advertisments.ToList();
        Assert.Equal(
            new Advertisment("a1", "c1", true, 2.5, FSharpOption<Lang>.Some(Lang.German), Region.DE, Media.NewImage(first, second), "https://shop/a1", "Buy"),
            adverts[0]);
        // A None option is null on the .NET side, so null stands for the second advert's missing
        // language.
        Assert.Equal(
            new Advertisment("a2", "c2", false, 0.0, null, Region.GB, Media.NewVideo(second, first), "https://shop/a2", "Watch"),
            adverts[1]);
        // Assert.Equal above needs only equal values, so this also checks that the Video case is
        // read as the Video subclass.
        Assert.IsType<Media.Video>(adverts[1].media);
    }

    [Fact]
    public void MediaOrdersImagesBeforeVideosThenByGuidsAndIsEqualOnlyWhenCaseAndGuidsMatch()
    {
        // The case is compared before the guids: an Image with the larger guids still sorts before
        // a Video with the smaller ones.
        Assert.True(Media.NewImage(second, second).CompareTo(Media.NewVideo(first, first)) < 0);
        // Within one case the first guid decides: first before second, although the second guids
        // are the other way round.
        Assert.True(Media.NewVideo(first, second).CompareTo(Media.NewVideo(second, first)) < 0);
        // When the first guids tie, the second guid decides: second sorts after first.
        Assert.True(Media.NewImage(first, second).CompareTo(Media.NewImage(first, first)) > 0);
        Assert.Equal(0, Media.NewVideo(first, second).CompareTo(Media.NewVideo(first, second)));

        Assert.Equal(Media.NewImage(first, second), Media.NewImage(first, second));
        Assert.Equal(Media.NewImage(first, second).GetHashCode(), Media.NewImage(first, second).GetHashCode());
        // Equal guids are not enough: an Image and a Video with the same guids differ.
        Assert.NotEqual(Media.NewImage(first, second), Media.NewVideo(first, second));
        Assert.NotEqual(Media.NewImage(first, second), Media.NewImage(second, first));
    }

    [Fact]
    public void RegionEqualityAndOrderGoByTag()
    {
        // A case without fields reads from just its Case name and equals the static Region.GB.
        Assert.Equal(Region.GB, JsonConvert.DeserializeObject<Region>(@"{""Case"":""GB""}"));
        Assert.NotEqual(Region.GB, Region.IE);
        // Order goes by case tag, so JA before KO and IE after US; any Region compares greater
        // than null.
        Assert.True(Region.JA.CompareTo(Region.KO) < 0);
        Assert.True(Region.IE.CompareTo(Region.US) > 0);
        Assert.True(Region.JA.CompareTo(null) > 0);
    }

    [Fact]
    public void EqualAdvertismentsHashAlikeAndDifferWhenOneFieldDiffers()
    {
        var english = FSharpOption<Lang>.Some(Lang.English);
        var image = Media.NewImage(first, second);
        var advert = new Advertisment("a", "c", false, 1.0, english, Region.GB, image, "u", "t");

        // The copy is built from fresh but equal parts, so only structural equality can make it
        // equal.
        var same = new Advertisment("a", "c", false, 1.0, FSharpOption<Lang>.Some(Lang.English), Region.GB, Media.NewImage(first, second), "u", "t");
        Assert.Equal(advert, same);
        Assert.Equal(advert.GetHashCode(), same.GetHashCode());

        // Each advert here differs from advert in exactly one constructor argument, taken in
        // order: id, campaignId, alwaysChooseFirst, chooseWeight, language (None), locale, media
        // case, url and text (null).
        var others = new[]
        {
            new Advertisment("b", "c", false, 1.0, english, Region.GB, image, "u", "t"),
            new Advertisment("a", "d", false, 1.0, english, Region.GB, image, "u", "t"),
            new Advertisment("a", "c", true, 1.0, english, Region.GB, image, "u", "t"),
            new Advertisment("a", "c", false, 2.0, english, Region.GB, image, "u", "t"),
            new Advertisment("a", "c", false, 1.0, null, Region.GB, image, "u", "t"),
            new Advertisment("a", "c", false, 1.0, english, Region.DE, image, "u", "t"),
            new Advertisment("a", "c", false, 1.0, english, Region.GB, Media.NewVideo(first, second), "u", "t"),
            new Advertisment("a", "c", false, 1.0, english, Region.GB, image, "v", "t"),
            new Advertisment("a", "c", false, 1.0, english, Region.GB, image, "u", null),
        };
        foreach (var other in others)
        {
            Assert.NotEqual(advert, other);
            // A non-zero CompareTo keeps the ordering in step with equality for every field.
            Assert.NotEqual(0, advert.CompareTo(other));
        }
    }
}
