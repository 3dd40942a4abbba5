/*
 * Accepts every test id, so this filter never excludes a test.
 */
namespace AlneRio.MSTestRunner
{
    internal class AssemblyFilter : IFilter
    {
        public bool Include(string humanReadableId)
        {
            return true;
        }
    }
}
