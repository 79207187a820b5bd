// Stand-in for the platform's editing pipeline contexts (Briraria.Platform.Storage.Middleware): the context a
// change is made in, its mutation form and the factory that makes one. Not the maker's code.
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Middleware
{
    /// <summary>
    /// The context of one change: the store, the user and the cancellation.
    /// </summary>
    public interface IMiddlewareContext
    {
        IDbContext Db { get; }
        CancellationToken CancellationToken { get; }
        void SetVerifyRights(bool verifyRights);
    }

    /// <summary>
    /// A context for changes made on behalf of a user.
    /// </summary>
    public class MutationContext : IMiddlewareContext
    {
        public MutationContext(IDbContext db, string userId, IDictionary<string, object> properties, CancellationToken cancellationToken = default)
        {
            Db = db;
            UserId = userId;
            Properties = properties ?? new Dictionary<string, object>();
            CancellationToken = cancellationToken;
        }

        public MutationContext(IMiddlewareContext context)
            : this(context.Db, (context as MutationContext)?.UserId, (context as MutationContext)?.Properties, context.CancellationToken)
        {
        }

        public IDbContext Db { get; }
        public CancellationToken CancellationToken { get; }
        public string UserId { get; }
        public IDictionary<string, object> Properties { get; }
        public bool VerifyRights { get; private set; } = true;

        public void SetVerifyRights(bool verifyRights)
        {
            VerifyRights = verifyRights;
        }
    }

    public interface IMiddlewareContextFactory
    {
        Task<MutationContext> CreateMutationContextAsync(string userId, IDictionary<string, object> properties);
    }

    /// <summary>
    /// Makes mutation contexts over the store of the current scope.
    /// </summary>
    public class MiddlewareContextFactory : IMiddlewareContextFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public MiddlewareContextFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public Task<MutationContext> CreateMutationContextAsync(string userId, IDictionary<string, object> properties)
        {
            return Task.FromResult(new MutationContext(_serviceProvider.GetRequiredService<IDbContext>(), userId, properties));
        }
    }
}
