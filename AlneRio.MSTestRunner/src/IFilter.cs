/*
 * Decides whether a test, named by its readable identifier, is kept.
 */
namespace AlneRio.MSTestRunner {
    internal interface IFilter {
        bool Include(string humanReadableId);
    }
}
