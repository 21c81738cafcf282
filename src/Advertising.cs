/*
 * Defines immutable, structurally comparable data types for a downloaded advertisement list, and
 * the routines that fetch, pick and show adverts. initialiseAdvertising waits, fetches a JSON list
 * for a language from the advertising server, deserializes it into AdvertismentList and turns
 * non-zero weights into cumulative thresholds between 0 and 1. advertising draws a random number
 * against those thresholds, and downloadAndSave caches the chosen advert's media and thumbnail
 * under the app data directory. The result goes to the view model unless the pro flag is set, with
 * reportEvent callbacks for impressions and clicks. One looping run repeats at the list's
 * interval, and each showAdvert emission starts an extra single run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Newtonsoft.Json;
using Lang = ViewModel.Lang;
using AdvertisingViewModel = ViewModel.AdvertisingViewModel;
using AdvertMedia = ViewModel.Advertising.Media;
using ShownAdvertisment = ViewModel.Advertising.Advertisment;

namespace MelriTra
{
    /// <summary>
    /// Groups the advertisement data types with the routines that fetch, cache and show them; it
    /// holds no fields, so every run works only from its arguments and closures.
    /// </summary>
    public static class Advertising
    {
        /// <summary>
        /// Two-case union of media references: Image (Tag 0) and Video (Tag 1), each carrying two
        /// GUIDs. In downloadAndSave the first GUID names the main file and the second the
        /// thumbnail. Equality, hashing and ordering are structural, so two instances match only
        /// when the case and both GUIDs match.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract class Media : IEquatable<Media>, IStructuralEquatable, IComparable<Media>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Storage shared by both cases; the subclasses only expose these values as Item1 and
            /// Item2.
            /// </summary>
            internal readonly Guid item1;
            internal readonly Guid item2;

            /// <summary>
            /// Internal, so code outside the assembly creates instances through NewImage and
            /// NewVideo.
            /// </summary>
            internal Media(Guid item1, Guid item2)
            {
                this.item1 = item1;
                this.item2 = item2;
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            public static Media NewImage(Guid item1, Guid item2)
            {
                return new Image(item1, item2);
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static Media NewVideo(Guid item1, Guid item2)
            {
                return new Video(item1, item2);
            }

            public bool IsImage { get { return this is Image; } }

            public bool IsVideo { get { return this is Video; } }

            /// <summary>
            /// Numeric case index used for ordering and hashing; anything that is not a Video
            /// reports 0.
            /// </summary>
            public int Tag { get { return this is Video ? 1 : 0; } }

            public int CompareTo(Media obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((Media)obj);
            }

            /// <summary>
            /// Orders by case first, then the first GUID, then the second, each compared through
            /// the supplied comparer. Example: Image(a,b) against Video(a,b) returns 0 - 1 = -1
            /// without looking at the GUIDs. A null argument returns 1, and a non-Media argument
            /// throws InvalidCastException from the cast.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                var other = (Media)obj;
                if (other == null)
                    return 1;
                if (Tag != other.Tag)
                    return Tag - other.Tag;
                var result = LanguagePrimitives.GenericComparisonWithComparer(comp, item1, other.item1);
                if (result != 0)
                    return result;
                return LanguagePrimitives.GenericComparisonWithComparer(comp, item2, other.item2);
            }

            /// <summary>
            /// Starts from the Tag and folds in the second GUID's hash, then the first, through
            /// combineHash. Equal values always hash alike because the tag and both GUIDs are
            /// included.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                var hash = Tag;
                hash = combineHash(hash, LanguagePrimitives.GenericHashWithComparer(comp, item2));
                hash = combineHash(hash, LanguagePrimitives.GenericHashWithComparer(comp, item1));
                return hash;
            }

            public sealed override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Works like Equals(Media), but routes the GUID checks through the given comparer so
            /// that structural collections can supply their own equality.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                var other = obj as Media;
                if (other == null || Tag != other.Tag)
                    return false;
                return LanguagePrimitives.GenericEqualityWithComparer(comp, item1, other.item1)
                    && LanguagePrimitives.GenericEqualityWithComparer(comp, item2, other.item2);
            }

            /// <summary>
            /// Different cases never match even when their GUIDs are identical, because the tag
            /// check runs first.
            /// </summary>
            public bool Equals(Media obj)
            {
                if (obj == null || Tag != obj.Tag)
                    return false;
                return item1.Equals(obj.item1) && item2.Equals(obj.item2);
            }

            /// <summary>
            /// The as-cast makes null and non-Media objects return false instead of throwing.
            /// </summary>
            public sealed override bool Equals(object obj)
            {
                var other = obj as Media;
                return other != null && Equals(other);
            }

            /// <summary>
            /// Image case; downloadAndSave saves both Item1 (the picture) and Item2 (the thumbnail)
            /// as .png files.
            /// </summary>
            [Serializable]
            public class Image : Media
            {
                internal Image(Guid item1, Guid item2) : base(item1, item2)
                {
                }

                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                public Guid Item1 { get { return item1; } }

                [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
                public Guid Item2 { get { return item2; } }
            }

            /// <summary>
            /// Video case; downloadAndSave saves Item1 as an .mp4 file and Item2 as a .png
            /// thumbnail.
            /// </summary>
            [Serializable]
            public class Video : Media
            {
                internal Video(Guid item1, Guid item2) : base(item1, item2)
                {
                }

                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                public Guid Item1 { get { return item1; } }

                [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
                public Guid Item2 { get { return item2; } }
            }
        }

        /// <summary>
        /// Twelve-case union with no payload and one shared instance per case, held in the static
        /// fields below. Tag runs from 0 to 11 in declaration order and alone decides equality,
        /// hashing and ordering.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public sealed class Region : IEquatable<Region>, IStructuralEquatable, IComparable<Region>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Case index; the internal constructor accepts any int, and an instance built with the
            /// same tag compares equal to the shared one.
            /// </summary>
            internal readonly int tag;

            /// <summary>
            /// Each case is created once when the class initialises, and the static properties
            /// return these same objects.
            /// </summary>
            internal static readonly Region uniqueJA = new Region(0);
            internal static readonly Region uniqueKO = new Region(1);
            internal static readonly Region uniqueFR = new Region(2);
            internal static readonly Region uniquePT = new Region(3);
            internal static readonly Region uniqueES = new Region(4);
            internal static readonly Region uniqueRU = new Region(5);
            internal static readonly Region uniqueTR = new Region(6);
            internal static readonly Region uniqueZH = new Region(7);
            internal static readonly Region uniqueUS = new Region(8);
            internal static readonly Region uniqueGB = new Region(9);
            internal static readonly Region uniqueDE = new Region(10);
            internal static readonly Region uniqueIE = new Region(11);

            internal Region(int tag)
            {
                this.tag = tag;
            }

            public static Region JA { [CompilationMapping(SourceConstructFlags.UnionCase, 0)] get { return uniqueJA; } }
            public bool IsJA { get { return Tag == 0; } }

            public static Region KO { [CompilationMapping(SourceConstructFlags.UnionCase, 1)] get { return uniqueKO; } }
            public bool IsKO { get { return Tag == 1; } }

            public static Region FR { [CompilationMapping(SourceConstructFlags.UnionCase, 2)] get { return uniqueFR; } }
            public bool IsFR { get { return Tag == 2; } }

            public static Region PT { [CompilationMapping(SourceConstructFlags.UnionCase, 3)] get { return uniquePT; } }
            public bool IsPT { get { return Tag == 3; } }

            public static Region ES { [CompilationMapping(SourceConstructFlags.UnionCase, 4)] get { return uniqueES; } }
            public bool IsES { get { return Tag == 4; } }

            public static Region RU { [CompilationMapping(SourceConstructFlags.UnionCase, 5)] get { return uniqueRU; } }
            public bool IsRU { get { return Tag == 5; } }

            public static Region TR { [CompilationMapping(SourceConstructFlags.UnionCase, 6)] get { return uniqueTR; } }
            public bool IsTR { get { return Tag == 6; } }

            public static Region ZH { [CompilationMapping(SourceConstructFlags.UnionCase, 7)] get { return uniqueZH; } }
            public bool IsZH { get { return Tag == 7; } }

            public static Region US { [CompilationMapping(SourceConstructFlags.UnionCase, 8)] get { return uniqueUS; } }
            public bool IsUS { get { return Tag == 8; } }

            public static Region GB { [CompilationMapping(SourceConstructFlags.UnionCase, 9)] get { return uniqueGB; } }
            public bool IsGB { get { return Tag == 9; } }

            public static Region DE { [CompilationMapping(SourceConstructFlags.UnionCase, 10)] get { return uniqueDE; } }
            public bool IsDE { get { return Tag == 10; } }

            public static Region IE { [CompilationMapping(SourceConstructFlags.UnionCase, 11)] get { return uniqueIE; } }
            public bool IsIE { get { return Tag == 11; } }

            public int Tag { get { return tag; } }

            /// <summary>
            /// Orders by tag difference, so JA (0) is lowest and IE (11) highest. Example: US (8)
            /// compared with FR (2) gives 6. A null argument returns 1.
            /// </summary>
            public int CompareTo(Region obj)
            {
                if (obj == null)
                    return 1;
                return tag - obj.tag;
            }

            public int CompareTo(object obj)
            {
                return CompareTo((Region)obj);
            }

            /// <summary>
            /// The comparer is ignored because a bare tag needs no custom comparison.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                return CompareTo((Region)obj);
            }

            /// <summary>
            /// The tag itself is the hash, so the twelve cases hash to 0 through 11 whatever
            /// comparer is passed.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                return tag;
            }

            public sealed override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Null or a non-Region object gives false; the comparer is never consulted.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                var other = obj as Region;
                return other != null && tag == other.tag;
            }

            public bool Equals(Region obj)
            {
                return obj != null && tag == obj.tag;
            }

            public sealed override bool Equals(object obj)
            {
                var other = obj as Region;
                return other != null && Equals(other);
            }
        }

        /// <summary>
        /// One advertisement as received in the JSON list: identifiers, selection weighting,
        /// optional language, region, media reference, target link and text. Equality, hashing and
        /// ordering cover all nine fields.
        /// </summary>
        [Serializable]
        public sealed class Advertisment : IEquatable<Advertisment>, IStructuralEquatable, IComparable<Advertisment>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Stores every argument as given without validation.
            /// </summary>
            public Advertisment(string id, string campaignId, bool alwaysChooseFirst, double chooseWeight, FSharpOption<Lang> language, Region locale, Media media, string url, string text)
            {
                this.id = id;
                this.campaignId = campaignId;
                this.alwaysChooseFirst = alwaysChooseFirst;
                this.chooseWeight = chooseWeight;
                this.language = language;
                this.locale = locale;
                this.media = media;
                this.url = url;
                this.text = text;
            }

            /// <summary>
            /// id and campaignId are the two values reportEvent sends with each impression or
            /// click.
            /// </summary>
            public string id { get; }
            public string campaignId { get; }
            public bool alwaysChooseFirst { get; }
            /// <summary>
            /// Relative share of selection. initialiseAdvertising drops adverts whose weight is
            /// exactly zero and divides the running sum of the rest by their total.
            /// </summary>
            public double chooseWeight { get; }
            public FSharpOption<Lang> language { get; }
            public Region locale { get; }
            /// <summary>
            /// Tells downloadAndSave which cache files to fetch; any value that is not a Video is
            /// handled as an Image.
            /// </summary>
            public Media media { get; }
            public string url { get; }
            public string text { get; }

            public int CompareTo(Advertisment obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((Advertisment)obj);
            }

            /// <summary>
            /// Lexicographic order over the fields in declaration order, stopping at the first
            /// difference. Strings use ordinal order, so "B" sorts before "a" and null sorts before
            /// any string. A null argument returns 1.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                var other = (Advertisment)obj;
                if (other == null)
                    return 1;
                var result = string.CompareOrdinal(id, other.id);
                if (result != 0)
                    return result;
                result = string.CompareOrdinal(campaignId, other.campaignId);
                if (result != 0)
                    return result;
                result = alwaysChooseFirst.CompareTo(other.alwaysChooseFirst);
                if (result != 0)
                    return result;
                // compareFloat keeps NaN weights from producing an unordered result.
                result = compareFloat(comp, chooseWeight, other.chooseWeight);
                if (result != 0)
                    return result;
                result = LanguagePrimitives.GenericComparisonWithComparer(comp, language, other.language);
                if (result != 0)
                    return result;
                result = locale.CompareTo(other.locale, comp);
                if (result != 0)
                    return result;
                result = media.CompareTo(other.media, comp);
                if (result != 0)
                    return result;
                result = string.CompareOrdinal(url, other.url);
                if (result != 0)
                    return result;
                return string.CompareOrdinal(text, other.text);
            }

            /// <summary>
            /// Folds the field hashes in the reverse of CompareTo's order, from text back to id.
            /// Null strings contribute 0 through stringHash.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                var hash = 0;
                hash = combineHash(hash, stringHash(text));
                hash = combineHash(hash, stringHash(url));
                hash = combineHash(hash, media.GetHashCode(comp));
                hash = combineHash(hash, locale.GetHashCode(comp));
                hash = combineHash(hash, LanguagePrimitives.GenericHashWithComparer(comp, language));
                hash = combineHash(hash, LanguagePrimitives.GenericHashWithComparer(comp, chooseWeight));
                hash = combineHash(hash, alwaysChooseFirst ? 1 : 0);
                hash = combineHash(hash, stringHash(campaignId));
                hash = combineHash(hash, stringHash(id));
                return hash;
            }

            public sealed override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Checks field by field in CompareTo's order, and &amp;&amp; stops at the first
            /// mismatch. Weights are compared with ==, so a NaN weight never equals itself here.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                var other = obj as Advertisment;
                if (other == null)
                    return false;
                return string.Equals(id, other.id)
                    && string.Equals(campaignId, other.campaignId)
                    && alwaysChooseFirst == other.alwaysChooseFirst
                    && chooseWeight == other.chooseWeight
                    && LanguagePrimitives.GenericEqualityWithComparer(comp, language, other.language)
                    && locale.Equals(other.locale, comp)
                    && media.Equals(other.media, comp)
                    && string.Equals(url, other.url)
                    && string.Equals(text, other.text);
            }

            /// <summary>
            /// Uses the same field order as the comparer overload, but weights use double.Equals,
            /// which treats two NaN weights as equal.
            /// </summary>
            public bool Equals(Advertisment obj)
            {
                if (obj == null)
                    return false;
                return string.Equals(id, obj.id)
                    && string.Equals(campaignId, obj.campaignId)
                    && alwaysChooseFirst == obj.alwaysChooseFirst
                    && chooseWeight.Equals(obj.chooseWeight)
                    && LanguagePrimitives.GenericEqualityER(language, obj.language)
                    && locale.Equals(obj.locale)
                    && media.Equals(obj.media)
                    && string.Equals(url, obj.url)
                    && string.Equals(text, obj.text);
            }

            public sealed override bool Equals(object obj)
            {
                var other = obj as Advertisment;
                return other != null && Equals(other);
            }
        }

        /// <summary>
        /// Deserialized root of the server's response: a run-mode pair and the advertisements.
        /// advertising reads the pair's second item as the repeat interval, where None means a
        /// single pass.
        /// </summary>
        [Serializable]
        public sealed class AdvertismentList : IEquatable<AdvertismentList>, IStructuralEquatable, IComparable<AdvertismentList>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Stores both arguments as given without validation.
            /// </summary>
            public AdvertismentList(Tuple<double, FSharpOption<TimeSpan>> decideToRunMode, FSharpList<Advertisment> advertisments)
            {
                this.decideToRunMode = decideToRunMode;
                this.advertisments = advertisments;
            }

            public Tuple<double, FSharpOption<TimeSpan>> decideToRunMode { get; }
            public FSharpList<Advertisment> advertisments { get; }

            public int CompareTo(AdvertismentList obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((AdvertismentList)obj);
            }

            /// <summary>
            /// Compares the pair's double first through compareFloat, then its optional TimeSpan,
            /// then the lists element by element through the list's own structural comparison. A
            /// null argument returns 1.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                var other = (AdvertismentList)obj;
                if (other == null)
                    return 1;
                var result = compareFloat(comp, decideToRunMode.Item1, other.decideToRunMode.Item1);
                if (result == 0)
                    result = LanguagePrimitives.GenericComparisonWithComparer(comp, decideToRunMode.Item2, other.decideToRunMode.Item2);
                if (result != 0)
                    return result;
                return ((IStructuralComparable)advertisments).CompareTo(other.advertisments, comp);
            }

            /// <summary>
            /// Hashes the list first, then mixes in the pair: the double's hash times 33 (shifted
            /// left by 5 plus itself), XORed with the TimeSpan option's hash. Example: a double
            /// hash of 2 gives 66 before the XOR.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                var hash = 0;
                hash = combineHash(hash, ((IStructuralEquatable)advertisments).GetHashCode(comp));
                var first = LanguagePrimitives.GenericHashWithComparer(comp, decideToRunMode.Item1);
                hash = combineHash(hash, ((first << 5) + first) ^ LanguagePrimitives.GenericHashWithComparer(comp, decideToRunMode.Item2));
                return hash;
            }

            public sealed override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Compares the pair's parts separately: the double with == (so NaN is unequal to
            /// itself), and the option and the list through the given comparer.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                var other = obj as AdvertismentList;
                if (other == null)
                    return false;
                return decideToRunMode.Item1 == other.decideToRunMode.Item1
                    && LanguagePrimitives.GenericEqualityWithComparer(comp, decideToRunMode.Item2, other.decideToRunMode.Item2)
                    && ((IStructuralEquatable)advertisments).Equals(other.advertisments, comp);
            }

            /// <summary>
            /// Compares the whole tuple and the whole list with F# structural equality, which
            /// descends into each Advertisment.
            /// </summary>
            public bool Equals(AdvertismentList obj)
            {
                if (obj == null)
                    return false;
                return LanguagePrimitives.GenericEqualityER(decideToRunMode, obj.decideToRunMode)
                    && LanguagePrimitives.GenericEqualityER(advertisments, obj.advertisments);
            }

            public sealed override bool Equals(object obj)
            {
                var other = obj as AdvertismentList;
                return other != null && Equals(other);
            }
        }

        // -------------------- implementation

        private static int combineHash(int acc, int hash)
        {
            // Mixes the accumulator (shifted left 6 plus shifted right 2) with the new hash and a
            // fixed constant, in int arithmetic. Example: acc 4 gives 256 + 1, so combineHash(4,
            // 10) is the constant plus 267. The result depends on call order, so fields must be
            // folded in a fixed order for equal objects to hash equally.
            return -1640531527 + (hash + ((acc << 6) + (acc >> 2)));
        }

        private static int stringHash(string value)
        {
            // Null strings hash to 0 instead of throwing.
            return value == null ? 0 : value.GetHashCode();
        }

        private static int compareFloat(IComparer comp, double x, double y)
        {
            // Plain comparisons settle every pair unless a value is NaN; only then does control
            // reach the generic comparer, which decides where NaN sorts.
            if (x < y)
                return -1;
            if (x > y)
                return 1;
            if (x == y)
                return 0;
            return LanguagePrimitives.GenericComparisonWithComparer(comp, x, y);
        }

        private static FSharpAsync<Unit> toAsync(Func<Task> work)
        {
            // Wraps a Task factory in a delayed F# async, so work is not invoked until the async
            // starts and runs again on each start. The async completes when the task does, and a
            // faulted task surfaces as an exception in the async.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ => FSharpAsync.AwaitTask(work())));
        }

        /// <summary>
        /// Returns an async that does nothing until started. Once started it waits five seconds,
        /// fetches the advert list for lang, builds the weighted choice table, subscribes to
        /// showAdvert and then runs the repeating display loop. Every exception from the network,
        /// the JSON or the awaited loop is caught and dropped, so a failure ends advertising
        /// without a retry.
        /// </summary>
        public static FSharpAsync<Unit> initialiseAdvertising(Lang lang, AdvertisingViewModel viewModel, BehaviorSubject<bool> isPro)
        {
            return toAsync(async () =>
            {
                try
                {
                    await Task.Delay(5000);
                    // Builds {server}/?language={lang} from the ToString text of the Lang value.
                    var request = WebRequest.CreateHttp(string.Format("{0}/?language={1}", Core.advertisingServer, lang.ToString()));
                    var response = await request.GetResponseAsync();
                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        var json = await streamReader.ReadToEndAsync();
                        // A malformed body throws here, which ends initialisation through the
                        // catch below.
                        var advertismentList = JsonConvert.DeserializeObject<AdvertismentList>(json);
                        // Total of the non-zero weights. Zero-weight adverts are left out here and
                        // in the loop below, so they are never picked. If every weight is zero the
                        // sum is 0, the selector list stays empty and no advert is ever chosen.
                        var chooseWeightSum =
                            advertismentList.advertisments
                                .Where(a => a.chooseWeight != 0.0)
                                .Sum(a => a.chooseWeight);
                        // turn weights into values between 0 and 1
                        var selectorList = new List<Tuple<double, Advertisment>>();
                        // Running total; each entry stores the cumulative fraction up to and
                        // including its advert. Example: weights 1, 0 and 3 give a sum of 4 and
                        // entries (0.25, first) and (1.0, third), so a draw below 0.25 picks the
                        // first advert and any draw from 0.25 up picks the third.
                        var acu = 0.0;
                        foreach (var a in advertismentList.advertisments.Where(a => a.chooseWeight != 0.0))
                        {
                            acu = acu + a.chooseWeight;
                            selectorList.Add(Tuple.Create(acu / chooseWeightSum, a));
                        }
                        // Each showAdvert emission starts a separate, non-looping pass that picks
                        // and shows one advert. That pass is started rather than awaited, so its
                        // failures are outside the try around this code.
                        viewModel.showAdvert.Subscribe(_ => FSharpAsync.Start(toAsync(() => advertising(viewModel, isPro, advertismentList, selectorList, false)), null));
                        // With loop set to true this keeps choosing and showing adverts at the
                        // list's interval, and awaiting it keeps this async alive for as long as
                        // the loop runs.
                        await advertising(viewModel, isPro, advertismentList, selectorList, true);
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Returns an F# unit function instead of sending at once. Each call fires a new background
        /// GET to {server}/{funcName} carrying the advert's campaign and advert ids, and returns
        /// without waiting. advertising uses it for the "impression" and "click" callbacks.
        /// </summary>
        private static FSharpFunc<Unit, Unit> reportEvent(string funcName, Advertisment advertisement)
        {
            return FuncConvert.FromAction(() => FSharpAsync.Start(toAsync(async () =>
            {
                // The response is disposed unread, since only the request itself matters; failures
                // happen inside the started async, not in the caller.
                var request = WebRequest.CreateHttp(string.Format("{0}/{1}?campaignId={2}&advertismentId={3}", Core.advertisingServer, funcName, advertisement.campaignId, advertisement.id));
                using (var response = await request.GetResponseAsync())
                {
                }
            }), null));
        }

        /// <summary>
        /// Makes sure both files for an advert's media are in the local cache and returns
        /// view-model media that points at them. Files are named after their GUIDs and fetched only
        /// when missing, so an advert already cached needs no network traffic on later passes.
        /// </summary>
        private static async Task<AdvertMedia> downloadAndSave(Advertisment advertisment)
        {
            // Creates the cache folder on first use.
            if (!Directory.Exists(Path.Combine(Core.appDataDir, "advertisingCache")))
                Directory.CreateDirectory(Path.Combine(Core.appDataDir, "advertisingCache"));

            // Only Video is tested; every other value is cast to Image below, which gives .png for
            // both files. Example: a Video with GUIDs a and b becomes a.mp4 and b.png.
            var video = advertisment.media as Media.Video;
            Guid mediaGuid;
            Guid thumbnailGuid;
            string mediaFileName;
            string thumbnailFileName;
            if (video != null)
            {
                mediaGuid = video.Item1;
                thumbnailGuid = video.Item2;
                mediaFileName = string.Format("{0}.mp4", mediaGuid.ToString());
                thumbnailFileName = string.Format("{0}.png", thumbnailGuid.ToString());
            }
            else
            {
                var image = (Media.Image)advertisment.media;
                mediaGuid = image.Item1;
                thumbnailGuid = image.Item2;
                mediaFileName = string.Format("{0}.png", mediaGuid.ToString());
                thumbnailFileName = string.Format("{0}.png", thumbnailGuid.ToString());
            }
            var media = Path.Combine(Core.appDataDir, "advertisingCache", mediaFileName);
            var thumbnail = Path.Combine(Core.appDataDir, "advertisingCache", thumbnailFileName);

            // Runs the same steps for the main file and the thumbnail, each paired with the GUID
            // that is its remote name.
            foreach (var download in new[] { Tuple.Create(media, mediaGuid), Tuple.Create(thumbnail, thumbnailGuid) })
            {
                var localPath = download.Item1;
                // An existing file counts as complete, because downloads are written under a
                // .downloading name and renamed only after the copy finishes.
                if (File.Exists(localPath))
                    continue;
                // Remote files are addressed by the bare GUID, without the extension the local
                // copy gets.
                var request = WebRequest.CreateHttp(string.Format("{0}/{1}", Core.advertisingStaticServer, download.Item2.ToString()));
                using (var response = await request.GetResponseAsync())
                using (var fs = File.Create(localPath + ".downloading"))
                    await response.GetResponseStream().CopyToAsync(fs);
                // another download may have saved the file meanwhile; replace it with this one
                if (File.Exists(localPath))
                    File.Delete(localPath);
                // Only now does the file appear under its final name.
                File.Move(localPath + ".downloading", localPath);
            }

            // The case is chosen the same way as above, so the returned media kind matches the
            // file extensions used.
            return advertisment.media is Media.Video
                ? AdvertMedia.NewVideo(media, thumbnail)
                : AdvertMedia.NewImage(media, thumbnail);
        }

        /// <summary>
        /// Each pass picks a weighted random advert, caches its files and, unless the user is pro,
        /// pushes it to the view model with impression and click callbacks. With loop false, or no
        /// interval in the list, it returns after one pass; otherwise it waits for the interval and
        /// repeats. A download failure throws out of the method and ends the loop.
        /// </summary>
        private static async Task advertising(AdvertisingViewModel viewModel, BehaviorSubject<bool> isPro, AdvertismentList advertismentList, List<Tuple<double, Advertisment>> selectorList, bool loop)
        {
            while (true)
            {
                // A new Random is created on each pass; NextDouble returns a value in [0, 1).
                var chooseAdRandNum = new Random().NextDouble();
                // Picks the first entry whose cumulative bound exceeds the draw. The bounds rise
                // and the last one is the total divided by itself, so null comes from an empty
                // list.
                var chosen = selectorList.FirstOrDefault(choice => choice.Item1 > chooseAdRandNum);
                if (chosen != null)
                {
                    var chosenAdvertisment = chosen.Item2;
                    var media = await downloadAndSave(chosenAdvertisment);
                    // Files are downloaded even for pro users; only the push to the view model is
                    // skipped. isPro is read once per pass, so a change takes effect from the next
                    // advert.
                    if (!isPro.Value)
                        viewModel.Advertisment.OnNext(new ShownAdvertisment(media, chosenAdvertisment.url, chosenAdvertisment.text, reportEvent("impression", chosenAdvertisment), reportEvent("click", chosenAdvertisment)));
                }

                // Second item of the run mode: None ends the method after this pass, and Some sets
                // the wait before the next one.
                var after = advertismentList.decideToRunMode.Item2;
                if (after == null || !loop)
                    return;
                // The interval is truncated to whole milliseconds for Task.Delay.
                await Task.Delay((int)after.Value.TotalMilliseconds);
            }
        }
    }
}
