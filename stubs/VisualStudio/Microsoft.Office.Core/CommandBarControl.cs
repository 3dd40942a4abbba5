// Stand-in for Office's command bar API (Microsoft.Office.Core): only the members AlneRio's files call.
namespace Microsoft.Office.Core
{
	public interface CommandBarControl
	{
		string Caption { get; set; }
		string Tag { get; set; }
		bool BeginGroup { get; set; }
		void Delete(object Temporary);
	}
}
