/*
 * Declares one parameterless asynchronous Send method for implementers to provide.
 */
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Services
{
    public interface ITelemetryService
    {
        Task Send();
    }
}
