/*
 * Matches tests by method: an id is accepted only if it equals the full name of one of the
 * candidate types for the method's reflected type, followed by a dot and the method name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace AlneRio.MSTestRunner
{
    internal class MethodFilter : IFilter
    {
        public MethodFilter(MethodInfo method)
        {
            methodName = method.Name;
            Type type = method.ReflectedType;
            targetTypes = FilterUtilities.GetCandidateTypes(type.Assembly, type);
        }

        public bool Include(string humanReadableId)
        {
            foreach (Type type in targetTypes)
            {
                // Only the name is compared, so every overload of the method matches.
                string id = type.FullName + "." + methodName;
                if (id == humanReadableId)
                    return true;
            }
            return false;
        }

        private string methodName;
        private IList<Type> targetTypes;
    }
}
