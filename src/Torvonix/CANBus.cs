/*
 * Lets Tecon servers on a CAN bus behind an RS-232-CAN or CAN-IP adapter reuse the ordinary
 * channel interface. The adapter forwards each device request to its parent channel, which must
 * implement ICANChannel, and adds its own adapter number to the request. ExModule and long reads
 * have no CAN form and throw. A polling pass on the adapter ticks each child server, and Start and
 * Stop are passed on to every child.
 */
using System;
using System.Diagnostics;

using InSAT.MasterOpc.Common;

namespace MasterOpc.Torvonix
{
	/// <summary>
	/// Запросы CAN, которые последовательный и Ethernet каналы передают адаптеру CAN-BUS.
	/// </summary>
	public interface ICANChannel
	{
		byte[] ReadShortParamCAN(byte AdapterNumber, byte DeviceNumber, ushort ParamNumber);
		byte[] ReadIndexedParamCAN(byte AdapterNumber, byte DeviceNumber, ushort ParamNumber, ushort Index, byte Quantity);
		bool SetAccessLevelCAN(byte AdapterNumber, byte DeviceNumber, byte level, uint Passwd);
		bool WriteParamCAN(byte AdapterNumber, byte DeviceNumber, ushort ParamNumber, byte len, byte[] val);
		bool ResetFailsCAN(byte AdapterNumber, byte DeviceNumber);
	}

	/// <summary>
	/// Адаптер CAN-BUS (RS-232-CAN, АИ-89) в канале связи: канал для приборов на шине. Запросы
	/// приборов уходят в канал-родитель запросами CAN с номером адаптера и номером прибора; свой
	/// порт и поток адаптер не открывает, его опрашивает проход канала-родителя.
	/// </summary>
	public class CANBus : CommunicationChannel, IDriverElement, ITickElement
	{
		private CommunicationChannel Channel;
		/// <summary>
		/// Bus is the same object as Channel; the cast in the constructor throws
		/// InvalidCastException when the parent does not implement ICANChannel.
		/// </summary>
		private ICANChannel Bus;
		/// <summary>
		/// Stays 1 when device_number is missing or is not a byte value such as 300, because the
		/// conversion error is swallowed.
		/// </summary>
		private byte AdapterNumber = 1;
		public string PhoneNumber = "";

		public CANBus(CommunicationChannel parent, IElementOptions options, IItemCallback callback)
			: base(options, callback)
		{
			Channel = parent;
			Bus = (ICANChannel)parent;
			// Replaces the scheduler type the base constructor read from this element's own
			// options, so the adapter follows the parent's schedule.
			SchedulerType = parent.GetSchedulerType();
			try
			{
				AdapterNumber = Convert.ToByte(Options.Properties.Find("device_number").Value.ToString());
			}
			catch (Exception) { }
			try
			{
				PhoneNumber = Options.Properties.Find("PhoneNumber").Value.ToString();
			}
			catch (Exception) { }
		}

		private Exception NotSupported()
		{
			return new Exception(Options.Context.ConfigurationName + ": не реализовано");
		}

		public override byte[] ReadShortParam(byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, bool ReverseNumber)
		{
			// MtpChannelNumber and ReverseNumber are dropped: a CAN request carries only the
			// adapter number, the device number and the parameter.
			return Bus.ReadShortParamCAN(AdapterNumber, DeviceNumber, ParamNumber);
		}

		public override byte[] ReadIndexedParams(byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, ushort Index, byte Quantity)
		{
			return Bus.ReadIndexedParamCAN(AdapterNumber, DeviceNumber, ParamNumber, Index, Quantity);
		}

		public override bool SetAccessLevel(byte DeviceNumber, byte MtpChannelNumber, byte level, uint Passwd)
		{
			return Bus.SetAccessLevelCAN(AdapterNumber, DeviceNumber, level, Passwd);
		}

		public override bool WriteParam(byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, bool ReverseNumber, byte len, byte[] val)
		{
			return Bus.WriteParamCAN(AdapterNumber, DeviceNumber, ParamNumber, len, val);
		}

		public override bool ResetFails(byte DeviceNumber, byte MtpChannelNumber)
		{
			return Bus.ResetFailsCAN(AdapterNumber, DeviceNumber);
		}

		// У этих запросов нет аналога в CAN
		public override byte[] ReadLongParam(byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, int DesiredLen, bool ReverseNumber)
		{
			throw NotSupported();
		}

		public override byte[] ReadShortParamFromExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, bool ReverseNumber)
		{
			throw NotSupported();
		}

		public override byte[] ReadIndexedParamsFromExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, ushort Index, byte Quantity)
		{
			throw NotSupported();
		}

		public override bool SetAccessLevelForExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, byte level, uint Passwd)
		{
			throw NotSupported();
		}

		public override bool WriteParamToExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, bool ReverseNumber, byte len, byte[] val)
		{
			throw NotSupported();
		}

		public override bool ResetFailsExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber)
		{
			throw NotSupported();
		}

		// Период подписки приборов задаёт паузу канала-родителя
		public override void OnChange(TTecon who)
		{
			// Only the parent's pause changes, because its Scada sleep is what paces the passes;
			// this object's own interval is left as it was.
			Channel.OnChange(who);
		}

		public void OnTime()
		{
			// Every element of Servers must implement ITickElement, or the cast throws out of the
			// loop.
			foreach (ITickElement t in Servers)
			{
				try
				{
					// An exception from one server is logged, and the loop goes on with the
					// others.
					t.OnTime();
				}
				catch (Exception ex)
				{
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message);
				}
			}
		}

		public override void Start()
		{
			// Set before the children start, so a child that checks the adapter during its own
			// Start already sees it running.
			Started = true;
			foreach (IStartableElement t in Servers)
				t.Start();
		}

		public override void Stop()
		{
			Started = false;
			foreach (IStartableElement t in Servers)
				t.Stop();
		}

		public override bool InReadThreadProcess()
		{
			// Always reports success; child errors have already been logged in OnTime.
			OnTime();
			return true;
		}

		public override void OnException(Exception ex)
		{
			Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message);
		}

		/// <summary>
		/// Приборы на шине - те же, что и в канале; номер прибора - его адрес на шине.
		/// </summary>
		public IDriverElement AddChild(IElementOptions options, IItemCallback callback)
		{
			IDriverElement el = null;
			switch (options.Kind)
			{
				case "ServerT10":
				case "ServerT17":
					Trace.WriteLine("Создаётся ServerT17 " + options.Context.ConfigurationName);
					// ServerT10 and ServerT17 both build ServerT17, with this adapter as its
					// channel, so its requests become CAN requests.
					el = new MasterOpc.T17.ServerT17(options, callback, this) { Services = this.Services };
					Servers.Add(el);
					break;
				case "ServerT20":
				case "ServerT19":
					Trace.WriteLine("Создаётся ServerT19 " + options.Context.ConfigurationName);
					MasterOpc.T19.ServerT19 el1 = new MasterOpc.T19.ServerT19(options, callback, this);
					// ServerT20 is a ServerT19 that skips reading the T19 parameters.
					if (options.Kind == "ServerT20")
						el1.NeedReadT19Params = false;
					el1.Services = this.Services;
					el1.Verbose = this.Verbose;
					el = el1;
					Servers.Add(el);
					break;
			}
			// A kind that matches no case adds nothing to Servers and throws.
			if (el == null)
				throw new Exception(string.Format("Несоответствие категорий. kind'{0}'", options.Kind));
			return el;
		}

		public void RemoveChild(IDriverElement element)
		{
			// Removes the element from Servers without calling its Stop method.
			Servers.Remove(element);
		}
	}
}
