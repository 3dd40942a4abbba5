/*
 * Public entry class that inherits all its behaviour, including trace-listener setup, from NET.
 */
namespace AlneRio
{
	public class AlneRioAddIn : NET
	{
		public AlneRioAddIn()
		{						
		}
	}
}
