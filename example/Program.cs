// The caller's part of advertising, as a front end's view does it: it writes each advert that
// arrives and reports its impression; each typed line asks for another advert, and the line
// "click" reports a click on the last one. The argument is the language (English by default).
using System;
using System.Reactive.Subjects;
using Microsoft.FSharp.Control;
using AdvertMedia = ViewModel.Advertising.Media;
using ShownAdvertisment = ViewModel.Advertising.Advertisment;

var lang = Enum.Parse<ViewModel.Lang>(args.Length > 0 ? args[0] : "English", true);
var viewModel = new ViewModel.AdvertisingViewModel();
var isPro = new BehaviorSubject<bool>(false);
ShownAdvertisment last = null;
viewModel.Advertisment.Subscribe(advert =>
{
    last = advert;
    var video = advert.media as AdvertMedia.Video;
    var image = advert.media as AdvertMedia.Image;
    Console.WriteLine(video != null
        ? string.Format("video {0} (thumbnail {1})", video.Item1, video.Item2)
        : string.Format("image {0} (thumbnail {1})", image.Item1, image.Item2));
    Console.WriteLine("  {0}: {1}", advert.text, advert.url);
    advert.impression.Invoke(null);
});

FSharpAsync.Start(MelriTra.Advertising.initialiseAdvertising(lang, viewModel, isPro), null);
Console.WriteLine("Adverts in {0} start in 5 s. Type a line for another advert, or click to click the last one.", lang);
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim() == "click")
        last?.click.Invoke(null);
    else
        viewModel.showAdvert.OnNext(null);
}
