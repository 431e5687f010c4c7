/*
 * Describes an installed application by name, location and version. It adds a comparer that treats
 * two entries as equal when their names match exactly and case-sensitively, for example for use
 * with Distinct.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace utilities
{
    public class WinApp
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// Entries must have a non-null Name, because GetHashCode calls it directly.
    /// </summary>
    class DistinctNameComparer : IEqualityComparer<WinApp>
    {
        public bool Equals(WinApp x, WinApp y)
        {
            return x.Name == y.Name;
        }

        public int GetHashCode(WinApp obj)
        {
            return obj.Name.GetHashCode();
        }
    }
}
