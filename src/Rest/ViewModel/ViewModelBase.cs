/*
 * Base for view models filled from a domain object through Initialize. Its static logger is shared
 * by all instances of the same closed generic type.
 */
using EPiServer.Logging;

namespace EPiServer.ContentCollaboration.Rest.ViewModel
{
    public abstract class ViewModelBase<TModel> where TModel : class
    {
        protected static readonly ILogger _logger = LogManager.GetLogger();

        public abstract void Initialize(TModel model);
    }
}
