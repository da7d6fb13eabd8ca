using System;
using System.Collections.Generic;
using System.Linq;

namespace DataUtils.Common.DataModels
{
    /// <summary>
    /// Table stamp entry generated from a SQL Server database.
    /// </summary>
    public class TableStamp
    {
        /// <summary>
        /// Row count of the table specified
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// CHECKSUM value produced by the SQL Server
        /// </summary>
        public ulong Stamp { get; set; }
    }

    /// <summary>
    /// Extension class to help compare TableStamp objects in a list
    /// </summary>
    public static class TableStampHelper
    {
        /// <summary>
        /// Compares if two table stamp items are equal
        /// </summary>
        /// <param name="a">List of table stamps to compare</param>
        /// <param name="b">List of table stamps to be compared to</param>
        public static bool IsEqualTo(this IList<TableStamp> a, IList<TableStamp> b)
        {
            // A null list never equals anything, not even another null list.
            if (a == null || b == null || a.Count != b.Count) 
            { return false; }

            for (int i = 0; i < a.Count; i++)
            {
                // Two null entries at the same index count as equal; one null against a non-null
                // entry does not.
                if (a[i] != null || b[i] != null)
                {
                    if (a[i] == null || b[i] == null) 
                    { return false; }
                    // Entries are compared by position, so the same stamps in a different order
                    // are unequal; both row count and checksum must match.
                    if ((a[i].Count != b[i].Count || a[i].Stamp != b[i].Stamp)) 
                    { return false; }
                }
            }
            return true;
        }
    }
}
