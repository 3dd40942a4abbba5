/*
 * Accepts test ids that lie inside a given namespace.
 */
using System;

namespace AlneRio.MSTestRunner
{
    internal class NamespaceFilter : IFilter
    {
        public NamespaceFilter(string ns)
        {
            // The trailing dot stops namespace "A.B" from matching ids in "A.BC".
            prefix = ns + ".";
        }

        public bool Include(string humanReadableId)
        {
            return humanReadableId.StartsWith(prefix);
        }

        private string prefix;
    }
}
