/*
 * Accepts a test when its id starts with the full name of a candidate type for the given type.
 * That name must be followed by a dot for a member, or by a plus for a nested type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace AlneRio.MSTestRunner
{
    internal class TypeFilter : IFilter
    {
        public TypeFilter(Type type)
        {
            IList<Type> targets = FilterUtilities.GetCandidateTypes(type.Assembly, type);
            foreach (Type target in targets)
            {
                targetIds.Add(target.FullName);
            }
        }

        public bool Include(string humanReadableId)
        {
            foreach (string id in targetIds)
            {
                string prefix = id + ".";
                if (humanReadableId.StartsWith(prefix))
                    return true;

                // Type.FullName joins nested types with '+', so for example id
                // "N.Outer+Inner.Test" matches target "N.Outer".
                string nestedPrefix = id + "+";
                if (humanReadableId.StartsWith(nestedPrefix))
                    return true;

            }
            return false;
        }

        private List<string> targetIds = new List<string>();
    }
}
