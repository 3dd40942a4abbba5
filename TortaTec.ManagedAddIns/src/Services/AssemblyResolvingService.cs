/*
 * Declares an empty service class whose only member is a parameterless constructor.
 */
namespace TortaTec.ManagedAddIns.Services
{
	public class AssemblyResolvingService
	{
		public AssemblyResolvingService()
		{
		}
	}
}
