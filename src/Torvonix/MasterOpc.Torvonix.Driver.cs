/*
 * Factory that receives the host's services and passes them to each Driver it creates. Driver's
 * constructor checks the protection key, so CreateDriver throws without one, yet its finally block
 * still writes the trace line.
 */
using System;

using InSAT.MasterOpc.Common;

namespace MasterOpc.Torvonix
{
	public class DriverFactory : IDriverFactory
	{
		public static string Version = "v3.2";
		public static int Counter = 0;
		private IServices _Services;

		public DriverFactory() 
		{
		}

		public virtual IDescriptionGenerator CreateGenerator()
		{
			return new DescriptionGenerator();
		}

		public IDriver CreateDriver()
		{
			try
			{
				return new Driver { Services = Services };
			}
			finally
			{
				System.Diagnostics.Trace.WriteLine("Драйвер создан");
			}
		}

		public IServices Services
		{
			get { return _Services; }
			set { _Services = value; }
		}
	}
}
