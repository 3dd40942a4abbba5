/*
 * Swaps the include and exclude category lists held in named data slots on the current AppDomain.
 * It keeps the previous lists so that Dispose puts them back, which means a using block scopes a
 * category selection, and nested instances unwind correctly when disposed in reverse order.
 */
using System;

namespace AlneRio.Framework.Options {
    internal class AlneRioOptions : IDisposable {
        private string[] backupInclude;
        private string[] backupExclude;

        internal AlneRioOptions(string[] include, string[] exclude) {
            this.backupInclude = IncludeCategories;
            this.backupExclude = ExcludeCategories;
            IncludeCategories = include;
            ExcludeCategories = exclude;
        }

        public void Dispose() {
            IncludeCategories = this.backupInclude;
            ExcludeCategories = this.backupExclude;
        }

        /// <summary>
        /// Null when the slot was never set.
        /// </summary>
        internal static string [] IncludeCategories {
            get {
                return (string [])AppDomain.CurrentDomain.GetData("IncludeCategories");
            }
            set {
                AppDomain.CurrentDomain.SetData("IncludeCategories",value);
            }
        }

        internal static string [] ExcludeCategories {
            get {
                return (string [])AppDomain.CurrentDomain.GetData("ExcludeCategories");
            }
            set {
                AppDomain.CurrentDomain.SetData("ExcludeCategories",value);
            }
        }
    }
}
