// Stand-in for the platform's storage library (Briraria.Platform.Storage): the entity marker, the part of an
// EF Core DbContext that the daemon module uses, and the business-rule exception. Not the maker's code.
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Storage
{
    /// <summary>
    /// Marker of a stored entity.
    /// </summary>
    public interface IKeyedEntity
    {
    }

    /// <summary>
    /// The members of a DbContext the services use; a DbContext subclass implements it as it is.
    /// </summary>
    public interface IDbContext
    {
        DatabaseFacade Database { get; }
        ChangeTracker ChangeTracker { get; }
        EntityEntry Add(object entity);
        EntityEntry Remove(object entity);
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}

namespace Briraria.Platform.Storage.Exceptions
{
    /// <summary>
    /// A rule of the business logic refused the change.
    /// </summary>
    public class BusinessLogicException : Exception
    {
        public BusinessLogicException(string message) : base(message)
        {
        }
    }
}
