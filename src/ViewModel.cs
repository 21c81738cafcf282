using System.Reactive.Subjects;
using Microsoft.FSharp.Core;

namespace ViewModel
{
    /// <summary>
    /// The user's language, one value per language of the advert Regions' locales. Its name is
    /// the language that the advert list is asked for.
    /// </summary>
    public enum Lang
    {
        English,
        German,
        French,
        Spanish,
        Portuguese,
        Russian,
        Turkish,
        Japanese,
        Korean,
        Chinese
    }

    public sealed class AdvertisingViewModel
    {
        /// <summary>
        /// The view pushes to this when it wants an advert.
        /// </summary>
        public Subject<Unit> showAdvert { get; } = new Subject<Unit>();

        /// <summary>
        /// The adverts for the view to show.
        /// </summary>
        public Subject<Advertising.Advertisment> Advertisment { get; } = new Subject<Advertising.Advertisment>();
    }

    public static class Advertising
    {
        /// <summary>
        /// A union with two cases, Image and Video, each holding the local paths of the media
        /// and of its thumbnail.
        /// </summary>
        public abstract class Media
        {
            internal readonly string item1;
            internal readonly string item2;

            internal Media(string item1, string item2)
            {
                this.item1 = item1;
                this.item2 = item2;
            }

            public static Media NewImage(string item1, string item2)
            {
                return new Image(item1, item2);
            }

            public static Media NewVideo(string item1, string item2)
            {
                return new Video(item1, item2);
            }

            public class Image : Media
            {
                internal Image(string item1, string item2) : base(item1, item2)
                {
                }

                public string Item1 { get { return item1; } }

                public string Item2 { get { return item2; } }
            }

            public class Video : Media
            {
                internal Video(string item1, string item2) : base(item1, item2)
                {
                }

                public string Item1 { get { return item1; } }

                public string Item2 { get { return item2; } }
            }
        }

        /// <summary>
        /// An advert as the view shows it: impression and click report it to the advertising
        /// server.
        /// </summary>
        public sealed class Advertisment
        {
            public Advertisment(Media media, string url, string text, FSharpFunc<Unit, Unit> impression, FSharpFunc<Unit, Unit> click)
            {
                this.media = media;
                this.url = url;
                this.text = text;
                this.impression = impression;
                this.click = click;
            }

            public Media media { get; }
            public string url { get; }
            public string text { get; }
            public FSharpFunc<Unit, Unit> impression { get; }
            public FSharpFunc<Unit, Unit> click { get; }
        }
    }
}
