using System;

namespace JalleDex.Core.Mapping
{
    /// <summary>One of the edition's tabs: its folder's name and the year it is from.</summary>
    public sealed class EditionTab
    {
        /// <summary>
        /// Any year is taken here, and a null id throws.
        /// </summary>
        public EditionTab(string id, int from)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            From = from;
        }

        public string Id { get; }

        public int From { get; }
    }
}
