/*
 * Holds one row with an id, state flags, a stamp and an owning API user id, plus a comparer that
 * treats two rows as equal only when all six fields match.
 */
#region

using System.Collections.Generic;
using CommonUtils.Models;

#endregion

namespace MediaIntegration.Infrastructure.Services.Notifiers
{
    public struct PhRow : IBaseModel
    {
        public static IEqualityComparer<PhRow> Comparer { get; } = new PhRowEqualityComparer();
        public int Id { get; set; }
        public int Cmd2 { get; set; }
        public int Deleted { get; set; }
        public int Archive { get; set; }
        /// <summary>
        /// Stamp has a private getter and setter, but the nested comparer can still read it.
        /// </summary>
        private ulong Stamp { get; set; }
        public int ApiUserId { get; set; }

        private sealed class PhRowEqualityComparer : IEqualityComparer<PhRow>
        {
            public bool Equals(PhRow x, PhRow y)
            {
                // Stamp takes part in equality, so a re-saved row with new stamp counts as
                // different even when every other value is the same.
                return x.Id == y.Id && x.Cmd2 == y.Cmd2 && x.Deleted == y.Deleted && x.Archive == y.Archive &&
                       x.Stamp == y.Stamp && x.ApiUserId == y.ApiUserId;
            }

            public int GetHashCode(PhRow obj)
            {
                // Hashes the same six fields that Equals compares, so rows that compare equal also
                // get equal hash codes.
                return System.HashCode.Combine(obj.Id, obj.Cmd2, obj.Deleted, obj.Archive, obj.Stamp, obj.ApiUserId);
            }
        }
    }
}
