/*
 * Declares one read-only flag that tells whether a command is available.
 */
namespace TortaTec.ManagedAddIns
{
	public interface IDynamicCommand
	{
		bool Available
		{ get; }
	}
}
