/*
 * Decides from a test's categories whether it runs, and gives a skip message when it does not. A
 * non-null include list takes precedence, and the exclude list is then ignored. A test passes only
 * if one of its categories exactly equals an included one (case-sensitive). Otherwise any exact
 * match with an excluded category skips it. With neither list set, every test passes.
 */
using System.Collections.Generic;

namespace AlneRio.MSTestRunner
{
    /// <summary>
    /// Inspired by the NUnit 'alnerio.net.included.categories'.
    /// </summary>
    internal class CategoryFilter
    {
        public CategoryFilter(string[] includeCategories, string[] excludeCategories)
        {
            this.includeCategories = includeCategories;
            this.excludeCategories = excludeCategories;
        }

        /// <summary>
        /// message is null whenever true is returned; it is set only when the test is skipped.
        /// </summary>
        internal bool Include(ICollection<string> testCategories, out string message)
        {
            if (includeCategories != null)
            { // use of explicit includes
                foreach (string includeCategory in includeCategories)
                {
                    foreach (string testCategory in testCategories)
                    {
                        if (testCategory == includeCategory)
                        {
                            message = null;
                            return true;
                        }
                    }
                }
                // Reached when nothing matched, which includes a test with no categories or an
                // empty include list.
                message = createIncludeMessage(includeCategories);
                return false;
            }
            else if (excludeCategories != null)
            { // use of explicit excludes
                foreach (string excludeCategory in excludeCategories)
                {
                    foreach (string testCategory in testCategories)
                    {
                        if (testCategory == excludeCategory)
                        {
                            // Reports the first excluded category that matches, in the order of
                            // the exclude list.
                            message = createExcludeMessage(testCategory);
                            return false;
                        }
                    }
                }
                message = null;
                return true;
            }
            // Neither list was given, so every test is included.
            message = null;
            return true;
        }

        private static string createIncludeMessage(string[] categories)
        {
            string message = "Excluding test outside ";
            message += categories.Length > 1 ? "categories" : "category";
            message += " ";
            for (int index = 0; index < categories.Length; index++)
            {
                if (index > 0)
                {
                    // For categories a, b and c, ", " goes before b and " or " before c, which
                    // gives "Excluding test outside categories 'a', 'b' or 'c'.".
                    message += index < categories.Length - 1 ? ", " : " or ";
                }
                message += "'" + categories[index] + "'";
            }
            message += ".";
            return message;
        }

        private static string createExcludeMessage(string category)
        {
            return string.Format("Excluding test in category '{0}'.", category);
        }

        private readonly string[] includeCategories;

        private readonly string[] excludeCategories;
    }
}
