/*
 * Creates and tracks the driver's channel and server elements, and ties their running to the
 * protection key. The constructor checks the key at once, so a missing key makes construction
 * throw, then starts a background thread that rechecks it every hour. When a check fails, that
 * thread logs the message through Services, stops every element still held in Servers, and ends.
 * AddChild maps the element kind to a class, hands the driver's Services to the new element and
 * records it; RemoveChild drops it from that list.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Collections;

using InSAT.MasterOpc.Common;

namespace MasterOpc.Torvonix
{
	//***************************************************************************
	//    *** Driver Class ***
	//***************************************************************************

	public class Driver : IDriver
	{
		//***********************************************************************
		//    *** Private Fields ***
		//***********************************************************************

		Thread runner;
		private IServices _Services;
		private ArrayList Servers = new ArrayList();
		/// <summary>
		/// Milliseconds between key checks: 3,600,000 ms is one hour.
		/// </summary>
		int KeyCheckInterval = 3600000;


		//***********************************************************************
		//    *** Constructor ***
		//***********************************************************************

		public Driver()
		{
			HaspGuard.CheckKey(0);
			runner = new Thread( KeyCheckLoop );
			runner.Name = "COMChannel ReadThreadProcess";
			// A background thread does not keep the process alive once the foreground threads have
			// ended.
			runner.IsBackground = true;			
			runner.Start();
		}

		/// <summary>
		/// The loop leaves only through an exception, so after the first failed check the servers
		/// are stopped once and the key is not checked again.
		/// </summary>
		private void KeyCheckLoop()
		{
			try
			{
				while (true)
				{
					// Sleeping first means the first recheck comes an hour after construction; the
					// constructor's own check covers the start.
					Thread.Sleep(KeyCheckInterval);
					HaspGuard.CheckKey(0);
				}
			}
			catch (Exception exc)
			{
				Services.Logger.AddMessage( exc.Message );
				// Each element added by AddChild and not yet removed by RemoveChild is stopped
				// here.
				foreach (IStartableElement si in Servers) si.Stop();
			}
		}


		//***********************************************************************
		//    *** Interface Members implementation ***
		//***********************************************************************

	
		public void Start() {}
		public void Stop() {}

		/// <summary>
		/// The four flags given to EthChannel differ by kind, e.g. "EthChannelK105isp4" passes
		/// false, false, true, true and "EthChannelGPRS" passes true, false, false, false. An
		/// unmatched kind leaves device null, so nothing is added and an exception naming the kind
		/// is thrown.
		/// </summary>
		public IDriverElement AddChild(IElementOptions options, IItemCallback callback)
		{
			IDriverElement device = null;
			switch (options.Kind)
			{
				case "IskraServer":
					Trace.WriteLine("Создаётся IskraServer " + options.Context.ConfigurationName);
					// The object initializer assigns Services after the element's constructor has
					// run, so the constructor cannot use it.
					device = new Iskra.IskraServer(options, callback){ Services = this.Services };
					Servers.Add(device);
					break;
				case "COMChannel":
					Trace.WriteLine("Создаётся COMChannel " + options.Context.ConfigurationName);
					device = new COMChannel(options, callback) { Services = this.Services };
					Servers.Add(device);
					break;
				case "EthChannelK104":
					Trace.WriteLine("Создаётся EthChannelK104 " + options.Context.ConfigurationName);
					device = new EthChannel(options, callback, false, false, true, false) { Services = this.Services };
					Servers.Add(device);
					break;
				case "EthChannelK105isp4":
					Trace.WriteLine("Создаётся EthChannelK105isp4 " + options.Context.ConfigurationName);
					device = new EthChannel(options, callback, false, false, true, true) { Services = this.Services };
					Servers.Add(device);
					break;
				case "EthChannel":
					Trace.WriteLine("Создаётся EthChannel " + options.Context.ConfigurationName);
					device = new EthChannel(options, callback, false, false, false, false) { Services = this.Services };
					Servers.Add(device);
					break;
				case "EthChannelGPRS":
					Trace.WriteLine("Создаётся EthChannel " + options.Context.ConfigurationName);
					device = new EthChannel(options, callback, true, false, false, false) { Services = this.Services };
					Servers.Add(device);
					break;
				case "EthChannelAlarms":
					Trace.WriteLine("Создаётся EthChannel " + options.Context.ConfigurationName);
					device = new EthChannel(options, callback, false, true, false, false) { Services = this.Services };
					Servers.Add(device);
					break;
			}
			if (device == null)
				throw new Exception(String.Format("Несоответствие категорий. kind'{0}'", options.Kind));
			return device;
		}

		public void RemoveChild(IDriverElement element)
		{
			// ArrayList.Remove removes only the first equal entry and does nothing when the
			// element is absent.
			Servers.Remove(element);
		}

		public void Dispose()
		{
		}

		public IServices Services { get { return _Services; } set { _Services = value; } }


		//***********************************************************************
		//    *** Driver Sub elements ***
		//***********************************************************************


		public bool IsEnable(string methodName)
		{
			// The driver offers no commands: IsEnable reports false for every name and Execute
			// does nothing.
			return false;
		}

		public void Execute(string methodName)
		{
		}
	}
}
