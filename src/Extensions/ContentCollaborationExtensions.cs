/*
 * Shared extension helpers for the collaboration feature. They cover JSON serialization through
 * the platform serializer and in-memory paging against an ItemRange. They load content and its
 * published version, turning missing content into null, and check version status. They also look
 * up subscriptions for feed items, build view models and produce friendly date text. The
 * serializer factory is resolved once at type initialization, while the repositories are reached
 * through accessors each time a method runs; ToPublishedContent builds on ToContent, and
 * GetRegisteredSubList joins follower records to active subscriptions.
 */
using EPiServer.ContentCollaboration.DataAccess;
using EPiServer.ContentCollaboration.Rest.ViewModel;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Serialization;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Services.Rest;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EPiServer.ContentCollaboration.Extensions
{
    public static class ContentCollaborationExtensions
    {
        private static readonly ObjectSerializerFactory _objectSerializerFactory = ServiceLocator.Current.GetInstance<ObjectSerializerFactory>();

        private static readonly ILogger _logger = LogManager.GetLogger();

        private static readonly Injected<ServiceAccessor<IContentRepository>> _contentRepository = default(Injected<ServiceAccessor<IContentRepository>>);
        private static readonly Injected<ServiceAccessor<ISubscribeRepository>> _subscribeRepository = default(Injected<ServiceAccessor<ISubscribeRepository>>);
        private static readonly Injected<ServiceAccessor<IContentVersionRepository>> _contentVersionRepository = default(Injected<ServiceAccessor<IContentVersionRepository>>);
        private static readonly Injected<ServiceAccessor<LocalizationService>> _localizationService = default(Injected<ServiceAccessor<LocalizationService>>);
        private static readonly Injected<ServiceAccessor<INotificationRepository>> _notificationRepository = default(Injected<ServiceAccessor<INotificationRepository>>);

        public static string ToJson(this object value)
        {
            // All three JSON helpers ask the factory for the serializer registered for the JSON
            // media type, and output goes to a StringBuilder through a StringWriter.
            var serializer = _objectSerializerFactory.GetSerializer("application/json");
            var sb = new StringBuilder();
            serializer.Serialize(new StringWriter(sb), value);
            return sb.ToString();
        }

        public static object JsonParse(this string jsonData, Type objectType)
        {
            var serializer = _objectSerializerFactory.GetSerializer("application/json");
            return serializer.Deserialize(new StringReader(jsonData), objectType);
        }

        public static TResult JsonParse<TResult>(this string jsonData)
        {
            var serializer = _objectSerializerFactory.GetSerializer("application/json");
            return serializer.Deserialize<TResult>(new StringReader(jsonData));
        }

        /// <summary>
        /// Pages in memory and writes back to the caller's range, treating End as a page size
        /// rather than an end index.
        /// </summary>
        public static IEnumerable<T> ToPagedList<T>(this IEnumerable<T> items, ItemRange range) where T : class
        {
            // A missing or non-positive Total is replaced by counting the items, which enumerates
            // the sequence, while a positive Total from the caller is trusted as is.
            range.Total = (range.Total != null && range.Total > 0) ? range.Total : items.Count();
            // A negative Start turns paging off and returns the whole sequence.
            if (range.Start < 0)
            {
                return items;
            }
            // A Start at or past the item count gives an empty list.
            if ((range.Start >= range.Total) && (range.Start != null && range.Total != null))
            {
                return new List<T>();
            }
            // For example, with 25 items, Start 20 and End 10, the sum 30 is not below 25, so End
            // becomes 5 and the last five items are returned; an End of 0 likewise becomes Total
            // minus Start.
            if ((range.End < 1) || ((range.End + range.Start) >= range.Total))
            {
                range.End = (range.Total - range.Start);
            }
            // Start and End must have values at this point, or .Value throws
            // InvalidOperationException.
            return items.Skip(range.Start.Value).Take(range.End.Value);
        }

        public static IContent ToContent(this ContentReference contentLink)
        {
            return ToContent(contentLink, null);
        }

        public static IContent ToPublishedContent(this ContentReference contentLink)
        {
            return ToPublishedContent(contentLink, null);
        }

        public static IContent ToPublishedContent(this ContentReference contentLink, string language)
        {
            // When no language is given, the current content is loaded only to learn its language.
            var curentContent = ToContent(contentLink, language) as ILocalizable;
            var currentLanguage = (language == null && curentContent != null) ? curentContent.Language.Name : language;
            // If no language is known because the content is missing or not localizable, the
            // published version is looked up without a language.
            var publishedContentVersion = string.IsNullOrEmpty(currentLanguage)
                ? _contentVersionRepository.Service().LoadPublished(contentLink)
                : _contentVersionRepository.Service().LoadPublished(contentLink, currentLanguage);

            if (publishedContentVersion != null)
            {
                // The published version is then loaded as content in its own language branch; with
                // no published version the result is null.
                return ToContent(publishedContentVersion.ContentLink, publishedContentVersion.LanguageBranch);
            }
            return null;
        }

        public static IContent ToContent(this ContentReference contentLink, string language)
        {
            // A null or empty reference yields null without touching the repository.
            if (ContentReference.IsNullOrEmpty(contentLink))
            {
                return null;
            }

            try
            {
                // An empty language loads without a selector, and otherwise an explicit
                // LanguageSelector is used.
                return string.IsNullOrEmpty(language)
                       ? _contentRepository.Service().Get<IContent>(contentLink)
                       : _contentRepository.Service().Get<IContent>(contentLink, new LanguageSelector(language));
            }
            catch (ContentNotFoundException)
            {
                // These three failures are logged at Information level and turned into null, while
                // any other exception reaches the caller.
                _logger.Information("The page {0} referenced in the change log does not seem to exist in the site any more. It will be ignored.", contentLink.ToString());
            }
            catch (TypeMismatchException)
            {
                _logger.Information("The content {0} referenced in the change log is not a page. It will be ignored.", contentLink.ToString());
            }
            catch (ContentProviderNotFoundException)
            {
                _logger.Information("The external page {0} referenced in the change log does not seem to exist in the site any more. It will be ignored.", contentLink.ToString());
            }

            return null;
        }

        public static bool IsPublished(this IContent content)
        {
            // Content without versioning counts as published.
            var versionable = content as IVersionable;
            return (versionable == null || versionable.Status == VersionStatus.Published);
        }

        public static bool IsPreviouslyPublished(this IContent content)
        {
            // Content without versioning is never treated as previously published.
            var versionable = content as IVersionable;
            return (versionable != null && versionable.Status == VersionStatus.PreviouslyPublished);
        }

        public static IEnumerable<SubscribeMap> GetRegisteredSubList(this FeedData feedItem)
        {
            // The subscription lookups are deferred LINQ, so they run again, and query the
            // repository again, each time the result is enumerated; missing and inactive
            // subscriptions are dropped.
            return _notificationRepository.Service().FindFollowers(feedItem.Id)
                .Select(n => _subscribeRepository.Service().Get(n.SubscribeId))
                .Where(s => s != null && s.IsActive);
        }

        public static SubscribeMap GetSubscribeMapByFeed(this FeedData feedItem)
        {
            // Candidates are matched by the feed item's creator, content link and language.
            var subMaps = _subscribeRepository.Service().GetRegisteredSubList(feedItem.CreatedBy, feedItem.ContentLink, feedItem.Language);
            // The first active subscription wins; if none is active, the one with the latest
            // UnregisterDate is returned, or null when there are none.
            return (subMaps.Any(s => s.IsActive)) ? subMaps.First(s => s.IsActive)
                                                    : subMaps.OrderBy(s => s.UnregisterDate).LastOrDefault();
        }

        public static TViewModel ToViewModel<TViewModel, TModel>(this TModel model)
            where TViewModel : ViewModelBase<TModel>, new()
            where TModel : class
        {
            // A null model gives a null view model rather than an empty one.
            if (model == null)
            {
                return null;
            }
            var viewModel = new TViewModel();
            viewModel.Initialize(model);
            return viewModel;
        }

        public static string ToFriendlyDateTimeString(this DateTime? date)
        {
            if (date != null)
            {
                // A null date yields an empty string.
                return date.Value.ToFriendlyDateTimeString();
            }
            return string.Empty;
        }

        public static string ToFriendlyDateTimeString(this DateTime date)
        {
            // Comparisons use the server's local Today, and matching dates get a localized word
            // plus the culture's short time.
            if (date.Date == DateTime.Today)
            {
                return _localizationService.Service().GetString("/episerver/components/contentcollaboration/today") + " " + date.ToShortTimeString();
            }
            else if (date.Date == DateTime.Today.AddDays(-1))
            {
                return _localizationService.Service().GetString("/episerver/components/contentcollaboration/yesterday") + " " + date.ToShortTimeString();
            }
            else if (date.Date == DateTime.Today.AddDays(1))
            {
                return _localizationService.Service().GetString("/episerver/components/contentcollaboration/tomorrow") + " " + date.ToShortTimeString();
            }
            // Any other date shows abbreviated month, day, 12-hour time and AM/PM designator in
            // the UI culture, with no year.
            return date.ToString("MMM dd, hh:mm tt", CultureInfo.CurrentUICulture);
        }
    }
}
