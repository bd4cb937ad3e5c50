using System.Threading;
using System.Threading.Tasks;

namespace CALTANOR.RelayProxy.Agent.Interfaces
{
    /// <summary>
    /// Interface to access the data layer.
    /// </summary>
    public interface IDataRepository<TData>
    {
        /// <summary>
        /// Loads the settings data; changes to it persist only after SaveChangesAsync is called.
        /// </summary>
        Task<TData> GetDataAsync(CancellationToken cancellationToken = default);
        Task SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}
