// Does the host's part and no more: loads the driver factory, prints the start of the driver's
// description and asks for the driver, which the licence key decides.
using System;
using System.IO;

using InSAT.MasterOpc.Common;
using MasterOpc.Torvonix;

static class Program
{
	static int Main()
	{
		DriverFactory factory = new DriverFactory { Services = new Services() };
		StringReader description = new StringReader(factory.CreateGenerator().Description);
		for (int i = 0; i < 5; i++)
			Console.WriteLine(description.ReadLine());
		try
		{
			IDriver driver = factory.CreateDriver();
			Console.WriteLine("Драйвер: " + driver);
			return 0;
		}
		catch (Exception ex)
		{
			Console.WriteLine(ex.Message);
			return 1;
		}
	}
}
