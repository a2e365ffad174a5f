using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;

using InSAT.MasterOpc.Common;
using InSAT.OPC;
using MasterOpc.T17;
using MasterOpc.Torvonix;
using Stubs;
using Xunit;

// J4-J6: the Ethernet channel through K-104 / K-105 adapters, over GPRS, and as the alarm receiver
public class EthModesTests
{
	// The channel binds these on IPAddress.Any; no other test uses them
	private const int GprsPort = 31904, AlarmsPort = 31905;

	/// <summary>
	/// Keeps the last value handed to OnRead; the Read helper returns whatever is held once
	/// IRuntimeElement.Read returns, null if nothing was answered by then.
	/// </summary>
	private class Reading : IReadAnswer
	{
		public OpcValue Value;
		public void OnRead(OpcValue value) { Value = value; }
	}

	private static OpcValue Read(IDriverElement value)
	{
		Reading r = new Reading();
		((IRuntimeElement)value).Read(r);
		return r.Value;
	}

	// A device with sensor 1 and its measured value (17) as the given float; other values are absent
	private static ItemCallback Measured(EthChannel channel, byte number, string name, params object[] more)
	{
		// Extra arguments follow the device number as further name and value property pairs, such
		// as ConnectorType 1.
		ServerT17 server = (ServerT17)channel.AddChild(Rig.Opts("ServerT17", name, new object[] { "device_number", number }.Concat(more).ToArray()), new ItemCallback());
		Rig.Started(server);
		return Rig.Value(server.AddChild(Rig.Opts("ChannelT17", "Датчик 1", "Number", 1), new ItemCallback()), "Измеренное", 17);
	}

	// Adapter 5 with modules 3 (value 1.0) and 7 (value 2.5) behind it
	private static Device Adapter()
	{
		Device adapter = new Device { Number = 5 };
		adapter.Modules[3] = Rig.Tecon17(3);
		adapter.Modules[3].Set(0x0111, Rig.One);
		adapter.Modules[7] = Rig.Tecon17(7);
		adapter.Modules[7].Set(0x0111, Rig.TwoAndHalf);
		return adapter;
	}

	[Fact]
	public void AdaptersPassRequestsToTheirModules()
	{
		using (Device k104 = Adapter())
		using (Device k105 = Adapter())
		{
			Services services = new Services();
			EthChannel c104 = new EthChannel(Rig.EthOptions("EthChannelK104", k104.ListenTcp(), TSchedulerType.Interval, "device_number", 5), new ItemCallback(), false, false, true, false) { Services = services };
			ItemCallback m3 = Measured(c104, 3, "Модуль 3");
			ItemCallback m7 = Measured(c104, 7, "Модуль 7");
			// Module 9 has no device behind the adapter; the wait below looks for its name
			// followed by the failure message in one log line.
			Measured(c104, 9, "Модуль 9 нет");
			EthChannel c105 = new EthChannel(Rig.EthOptions("EthChannelK105isp4", k105.ListenUdp(), TSchedulerType.Interval, "device_number", 5, "SocketType", 2), new ItemCallback(), false, false, true, true) { Services = services };
			ItemCallback plain = Measured(c105, 3, "Разъём 1", "ConnectorType", 1);
			ItemCallback wrapped = Measured(c105, 7, "Разъём 2", "ConnectorType", 2);
			EthChannel c105tcp = new EthChannel(Rig.EthOptions("EthChannelK105isp4", k105.ListenTcp(), TSchedulerType.Interval, "device_number", 5), new ItemCallback(), false, false, true, true) { Services = services };
			ItemCallback wrappedTcp = Measured(c105tcp, 7, "Разъём 2 по TCP", "ConnectorType", 2);
			c104.Start();
			c105.Start();
			c105tcp.Start();
			try
			{
				Assert.True(Rig.WaitFor(() => m3.Values.Count > 0 && m7.Values.Count > 0 && plain.Values.Count > 0 && wrapped.Values.Count > 0 && wrappedTcp.Values.Count > 0
					&& services.Logger.Contains("Модуль 9 нет Не удалось прочитать параметры прибора"), 40000));
			}
			finally
			{
				c104.Stop();
				c105.Stop();
				c105tcp.Stop();
			}
			Assert.Equal(1.0f, m3.Last.Value);
			Assert.Equal(2.5f, m7.Last.Value);
			Assert.Equal(OpcQuality.Good, m7.Last.Quality);
			lock (k104.Requests)
				Assert.All(k104.Requests, f => Assert.Equal(new byte[] { 5, 0xFD }, new[] { f[5], f[6] }));
			Assert.Equal(1.0f, plain.Last.Value);
			Assert.Equal(2.5f, wrapped.Last.Value);
			Assert.Equal(2.5f, wrappedTcp.Last.Value);
			lock (k105.Requests)
				Assert.All(k105.Requests, f => Assert.Equal(f[7] == 3 ? 0xF1 : 0xF2, f[6]));
		}
	}

	[Theory]
	[InlineData(TSchedulerType.OnAutorityRequest)]
	[InlineData(TSchedulerType.Interval)]
	public void GprsRegistrationIsAcknowledgedThenTheDeviceIsPolled(TSchedulerType scheduler)
	{
		// The silent socket sends a registration and never answers the acknowledgement.
		using (Device modem = Rig.Tecon17(4))
		using (UdpClient silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
		{
			modem.Set(0x0111, Rig.One);
			modem.Set(0x0112, Rig.TwoAndHalf);
			modem.ListenUdp();
			Services services = new Services();
			// PaddingBytes 12 shows in the logged acknowledgement checked below: nine bytes up to
			// 0x16, then three zero bytes, twelve in all.
			EthChannel channel = new EthChannel(Rig.EthOptions("EthChannelGPRS", GprsPort, scheduler, "Verbose", "True", "PaddingBytes", 12), new ItemCallback(), true, false, false, false) { Services = services };
			ItemCallback measured = Measured(channel, 4, "Прибор");
			channel.Start();
			byte[] registration = { 0x68, 0x08, 0x08, 0x68, 0xFD, 0x7B, 0x1B, 0x04, 0x80, 0x12, 0x11, 0x80, 0x04, 0x01, 0x00, 0x16 };
			Func<int> acks = () => { lock (modem.Requests) return modem.Requests.Count(f => f[0] == 0x10 && f[3] == 0x1B); };
			try
			{
				// a registration whose acknowledgement is not answered: the failure is logged, the channel listens on
				// (under Interval the channel would go on polling that sender on the listening socket)
				if (scheduler == TSchedulerType.OnAutorityRequest)
				{
					silent.Send(registration, registration.Length, new IPEndPoint(IPAddress.Loopback, GprsPort));
					// The failed acknowledgement is logged in a line that contains this channel's
					// kind.
					Assert.True(Rig.WaitFor(() => services.Logger.Contains(", канал: EthChannelGPRS")));
				}
				// not a registration (K = 1A): left unanswered
				modem.SendUdp(GprsPort, registration.Select((b, i) => i == 6 ? (byte)0x1A : b).ToArray());
				modem.SendUdp(GprsPort, registration);
				Assert.True(Rig.WaitFor(() => measured.Values.Count > 0));
				if (scheduler == TSchedulerType.OnAutorityRequest)
					modem.SendUdp(GprsPort, registration);
				Assert.True(Rig.WaitFor(() => measured.Values.Count > 1));
			}
			finally
			{
				channel.Stop();
			}
			Assert.Equal(1.0f, measured.Last.Value);
			Assert.True(services.Logger.Contains("EthChannelGPRS -> 10-FD-04-1B-00-00-00-1C-16-00-00-00"));
			Assert.Equal(scheduler == TSchedulerType.OnAutorityRequest ? 2 : 1, acks());
		}
	}

	[Fact]
	public void AlarmPacketsSetTheValuesAndAreAcknowledged()
	{
		using (Device sender = new Device { Number = 6 })
		{
			sender.ListenUdp();
			Services services = new Services();
			EthChannel channel = new EthChannel(Rig.EthOptions("EthChannelAlarms", AlarmsPort, TSchedulerType.Interval, "Verbose", "True", "AutoReadChannels", "True"), new ItemCallback(), false, true, false, false) { Services = services };
			// Three values right under the channel, numbered 0 to 2, and two under module 4,
			// numbered 0 and 1; all are read-only.
			IDriverElement[] own = Enumerable.Range(0, 3).Select(n => channel.AddChild(Rig.Opts("ValueD", "Авария " + n, "Number", n, "Standard.IsWriteable", "False"), new ItemCallback())).ToArray();
			IDriverElement module = channel.AddChild(Rig.Opts("ChannelAlarmsModule", "Модуль 4", "Number", 4), new ItemCallback());
			IDriverElement[] relayed = Enumerable.Range(0, 2).Select(n => module.AddChild(Rig.Opts("ValueD", "Авария " + n, "Number", n, "Standard.IsWriteable", "False"), new ItemCallback())).ToArray();
			channel.Start();
			try
			{
				// identification: alarm 0 set, alarm 1 set and reset (old state), alarm 2 normal
				byte[] ident = new byte[25];
				new byte[] { 0x80, 0x13, 0x13, 0x80, 0x41, 0x00, 0x1A, 0x06, 0x34, 0x12 }.CopyTo(ident, 0);
				ident[15] = 0x03;
				ident[19] = 0x02;
				ident[24] = 0x16;
				sender.SendUdp(AlarmsPort, ident);
				Assert.True(Rig.WaitFor(() => services.Logger.Contains("Квитировано успешно")));
				// Value then quality for each alarm in turn; the alarm that was set and then reset
				// reads false with SensorFailure quality.
				Assert.Equal(new object[] { true, OpcQuality.Good, false, OpcQuality.SensorFailure, false, OpcQuality.Good },
					own.Select(Read).SelectMany(v => new object[] { v.Value, v.Quality }).ToArray());

				// relayed: module 4 with alarm 1 set, and module 9 that is not configured
				byte[] relay = { 0x80, 0x17, 0x17, 0x80, 0x41, 0x00, 0x1A, 0x06, 0x34, 0x12, 0, 0, 0x02,
					4, 0, 0, 0x02, 0, 0, 0,  9, 0, 0, 0xFF, 0, 0, 0,  0x00, 0x16 };
				sender.SendUdp(AlarmsPort, relay);
				// Module 4's alarm 1 turning Good shows the relay packet was applied; module 9 has
				// no element to update.
				Assert.True(Rig.WaitFor(() => Read(relayed[1]).Quality == OpcQuality.Good));
				// Exactly two frames starting 0x68 with 0x14 at offset 6, matching the two packets
				// sent (identification and relay).
				Assert.True(Rig.WaitFor(() => { lock (sender.Requests) return sender.Requests.Count(f => f[0] == 0x68 && f[6] == 0x14) == 2; }));
			}
			finally
			{
				channel.Stop();
			}
			// Stop releases the port for the next Start (the scheduler, Interval here, does not drive the receiver)
			using (Socket again = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
				again.Bind(new IPEndPoint(IPAddress.Any, AlarmsPort));
			// Values stay readable after Stop: relayed alarm 0 was not set by the relay packet and
			// reads false, while alarm 1 reads true.
			Assert.Equal(false, Read(relayed[0]).Value);
			Assert.Equal(true, Read(relayed[1]).Value);
			lock (sender.Requests)
				Assert.Contains(sender.Requests, f => f.SequenceEqual(new byte[] { 0x10, 0x41, 0x06, 0x1A, 0x2F, 0xF0, 0x00, 0x80, 0x16 }));

			XmlDocument tree = new XmlDocument();
			tree.LoadXml(channel.ChildElementsDescription);
			// The description lists ValueD entries whose Number defaults run from 0 to 31 in
			// order, 32 in all; Assert.Equal on sequences checks both order and count.
			Assert.Equal(Enumerable.Range(0, 32).Select(n => n.ToString()), tree.SelectNodes("/Config/Element[@kind='ValueD']/Property[@name='Number']/@defaultValue").Cast<XmlNode>().Select(a => a.Value));
			Assert.Equal(1, channel.ChangeTick);
		}
	}
}
