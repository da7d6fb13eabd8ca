/*
 * Holds one position's day, hour, block number and spot runtime, as built from a database row by
 * MpPosDurationCache.
 */
using System;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs
{
    public class MpPosDurationDto
    {
        public int Id { get; set; }
        public DateTime Date { get; set; } // notes: date part only
        public int Hour { get; set; }
        public int BlockNumber { get; set; }
        public int SpotRuntime { get; set; }
    }
}
