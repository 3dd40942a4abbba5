using System;
using System.Reflection;
using System.Collections.Generic;

namespace AlneRio.MSTestRunner {
    class FilterUtilities {
        /// <summary>
        /// Checks if <code>type</code> is a base test class. If it is then
        /// all non-abstract exported subclasses of <code>type</code> are returned.
        /// Otherwise a list containing a single entry <code>type</code> is
        /// returned.
        /// </summary>
        public static IList<Type> GetCandidateTypes(Assembly assembly, Type type) {
            List<Type> types = new List<Type>();
            if (type.IsAbstract && !type.IsSealed) {
                foreach (Type subType in assembly.GetExportedTypes()) {
                    if (type.IsAssignableFrom(subType) && !subType.IsAbstract) {
                        types.Add(subType);
                    }
                }
                return types;
            }
            types.Add(type);
            return types;
        }
    }
}
