/*
 * Declares an internal class with only an empty constructor and no state.
 */
namespace MasterOpc.T17
{
	internal class Tlocker
	{
		public Tlocker()
		{
			
		}
	}
}
