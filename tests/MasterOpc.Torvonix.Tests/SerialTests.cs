/*
 * Polls a Tecon-17 device object over COM channels of each link type. Channel points the variable
 * COMn at the TCP listener of a device or modem and builds the channel from options. Sensor adds a
 * started ServerT17 with one sensor and three values. Run starts the channel, polls a condition
 * and stops the channel in a finally block. Each test then checks what the device or modem
 * recorded: connections, frames, extra bytes and dialled commands.
 */
using System;
using System.Linq;
using System.Text;

using InSAT.MasterOpc.Common;
using InSAT.OPC;
using MasterOpc.T17;
using MasterOpc.Torvonix;
using Stubs;
using Xunit;

// J7: a serial channel polls a Tecon-17 through the serial stand-in (COMn = 127.0.0.1:port); J8: through a modem
public class SerialTests
{
	// A COMChannel as Driver.AddChild makes it, on port COMn (n = 81..89 are these tests' own)
	private static COMChannel Channel(int com, int tcpPort, TeconLinkType rs, TeconProtocol protocol, TSchedulerType scheduler, params object[] more)
	{
		// Sets COMn to the listener's address, which is how a COM number leads to a TCP port. Each
		// test uses its own n so no test overwrites another's variable.
		Environment.SetEnvironmentVariable("COM" + com, "127.0.0.1:" + tcpPort);
		ElementOptions o = Rig.Opts("COMChannel", "COM" + com, "RS", (int)rs, "Protocol", (int)protocol, "CRC", 0, "Speed", 9600,
			"Port", com, "StopBits", 1, "DialType", 1, "DialWaitTime", 5, "DialRetry", 1, "ReadTimout", 1, "Verbose", "False",
			"SchedulerType", (int)scheduler, "SchedulerInterval", 200);
		for (int i = 0; i < more.Length; i += 2)
			o.With((string)more[i], more[i + 1]);
		// Each channel gets its own Services, so a test searches only its own channel's log.
		return new COMChannel(o, new ItemCallback()) { Services = new Services() };
	}

	// A ServerT17 with one sensor channel; the callbacks of its values 17, 18, 19
	private static ItemCallback[] Sensor(COMChannel channel, params object[] props)
	{
		ServerT17 server = (ServerT17)channel.AddChild(Rig.Opts("ServerT17", "Прибор", props), new ItemCallback());
		// Rig.Started sets the flag a licensed Start would set, so the server polls without the
		// check.
		Rig.Started(server);
		IDriverElement sensor = server.AddChild(Rig.Opts("ChannelT17", "Датчик 1", "Number", 1), new ItemCallback());
		// Value 19 has no entry in the device, so its callback is expected to report
		// SensorFailure.
		return new[] { Rig.Value(sensor, "Измеренное", 17), Rig.Value(sensor, "Сумма за 5 минут", 18), Rig.Value(sensor, "Нет в приборе", 19) };
	}

	private static Device Tecon17(byte number)
	{
		Device device = Rig.Tecon17(number);
		// Sensor 1 sits in the high byte and the value number in the low byte: 0x0111 is value 17
		// and 0x0112 is value 18, which read 1.0 and 2.5.
		device.Set(0x0111, Rig.One);
		device.Set(0x0112, Rig.TwoAndHalf);
		return device;
	}

	private static void Run(COMChannel channel, Func<bool> until, int ms = 30000)
	{
		channel.Start();
		try
		{
			Assert.True(Rig.WaitFor(until, ms));
		}
		finally
		{
			channel.Stop();
		}
	}

	[Fact]
	public void Rs232Ft12UnderScadaKeepsThePortOpenWritesAtOnceAndASilentDeviceGivesTimeouts()
	{
		using (Device device = Tecon17(3))
		{
			COMChannel channel = Channel(81, device.ListenTcp(), TeconLinkType.RS232, TeconProtocol.FT12, TSchedulerType.Scada);
			ItemCallback[] v = Sensor(channel, "device_number", 3);
			// Servers is the channel's private list, and its first entry is the ServerT17 that
			// Sensor added.
			ServerT17 server = (ServerT17)((System.Collections.ArrayList)Rig.Field(channel, "Servers"))[0];
			// Adds a writable sensor 2 with value 15, so the writes below land at 0x020F.
			ChannelValue entered = (ChannelValue)server.AddChild(Rig.Opts("ChannelT17WritibleOnSerial", "Датчик 2", "Number", 2), new ItemCallback())
				.AddChild(Rig.Opts("ValueW", "Ввод", "Number", 15, "Standard.IsWriteable", "True"), new ItemCallback());
			Tecon17Tests.Answer answer = new Tecon17Tests.Answer();
			// WaitFor runs this condition every 50 ms, and it also acts. It writes between passes
			// once value 19 has a value, and it renumbers the device after three values of 19.
			Run(channel, () =>
			{
				// under Scada a write between passes goes out at once on the open port
				if (answer.Codes.Count < 2 && v[2].Values.Count >= 1 && Rig.BetweenPasses(device))
					entered.Write(answer.Codes.Count + 1f, answer);
				// after two passes the device no longer answers to number 3
				if (v[2].Values.Count >= 3)
					device.Number = 9;
				return v[0].Last != null && v[0].Last.Quality == OpcQuality.SensorFailure;
			});
			// Writes of 1 and 2 were both answered 0. The device keeps the last one, 2.0, stored
			// as 0x82 0x40 0 0, one exponent step above Rig.One.
			Assert.Equal(new[] { 0, 0 }, answer.Codes);
			Assert.Equal(new byte[] { 0x82, 0x40, 0, 0 }, device.Get(0x020F));
			Assert.Equal(1.0f, v[0].Values[0].Value);
			Assert.Equal(2.5f, v[1].Values[0].Value);
			Assert.Equal(OpcQuality.SensorFailure, v[2].Values[0].Quality);
			// One connection across all passes and writes shows that Scada kept the port open.
			Assert.Equal(1, device.Connections);
			// Once the device answers only to 9, reads for number 3 time out and the log records
			// it.
			Assert.True(((Services)channel.Services).Logger.Contains("Таймаут"));
		}
	}

	[Fact]
	public void Rs485OldProtocolOpensThePortEachPass()
	{
		using (Device device = Tecon17(3))
		{
			// the sensor-failure flags come 4 bytes short of the 8 asked: the read ends in a timeout
			device.Set(16451, new byte[4]);
			COMChannel channel = Channel(82, device.ListenTcp(), TeconLinkType.RS485, TeconProtocol.Old, TSchedulerType.Interval);
			ItemCallback[] v = Sensor(channel, "device_number", 3);
			// Two values of 17 need two passes. The short failure-flag read times out on each
			// pass, yet the values still arrive.
			Run(channel, () => v[0].Values.Count >= 2);
			Assert.Equal(1.0f, v[0].Last.Value);
			Assert.Equal(2.5f, v[1].Last.Value);
			// At least two connections: the port is opened again on each pass.
			Assert.True(device.Connections >= 2);
			Assert.True(((Services)channel.Services).Logger.Contains("Таймаут"));
		}
	}

	[Fact]
	public void RadioGammaSendsTheTwoDigitChannelBeforeTheFrame()
	{
		using (Device device = Tecon17(3))
		{
			COMChannel channel = Channel(83, device.ListenTcp(), TeconLinkType.Radio_Gamma, TeconProtocol.FT12, TSchedulerType.Scada);
			// mtp_number 7 is the channel number that goes out as "07".
			ItemCallback[] v = Sensor(channel, "device_number", 3, "mtp_number", 7);
			Run(channel, () => v[1].Values.Count >= 1);
			Assert.Equal(1.0f, v[0].Last.Value);
			// every frame follows the channel number as two digits
			lock (device.Other)
			{
				// Other holds the bytes that were not frames, and they must be nothing but repeats
				// of "07".
				Assert.Matches("^(07)+$", Encoding.ASCII.GetString(device.Other.ToArray()));
				// At least two such bytes per request means no frame went out without its prefix.
				Assert.True(device.Other.Count >= 2 * device.Requests.Count);
			}
		}
	}

	[Fact]
	public void HayesDialsEachNumberRetriesABusyOneAndHangsUpBetween()
	{
		using (Device first = Tecon17(3))
		using (Device second = Tecon17(4))
		using (Modem modem = new Modem())
		{
			modem.Lines["1001"] = first.ListenTcp();
			modem.Lines["2002"] = second.ListenTcp();
			// The first dial of 1001 gets one busy answer. With DialRetry 2 the channel dials
			// again.
			modem.Busy["1001"] = 1;
			COMChannel channel = Channel(84, modem.ListenTcp(), TeconLinkType.Hayes, TeconProtocol.FT12, TSchedulerType.Scada, "DialRetry", 2);
			ItemCallback[] a = Sensor(channel, "device_number", 3, "PhoneNumber", "1001");
			ItemCallback[] b = Sensor(channel, "device_number", 4, "PhoneNumber", "2002");
			// 60 s allows for two passes, each with dialling.
			Run(channel, () => a[0].Values.Count >= 2 && b[0].Values.Count >= 1, 60000);
			Assert.Equal(1.0f, a[0].Last.Value);
			Assert.Equal(2.5f, b[1].Last.Value);
			// Keeping only dials and hang-ups gives: 1001 busy, 1001 again, hang-up, 2002,
			// hang-up, then 1001 on the next pass.
			lock (modem.Commands)
				Assert.Equal(new[] { "DT1001", "DT1001", "H", "DT2002", "H", "DT1001" }, modem.Commands.Where(c => c.StartsWith("D") || c == "H").Take(6));
		}
	}

	[Fact]
	public void GsmWithAnInitStringDialsAgainAfterEachPassClosedThePort()
	{
		using (Device device = Tecon17(3))
		using (Modem modem = new Modem())
		{
			modem.Lines["+79001234567"] = device.ListenTcp();
			// Interval scheduling closes the port after each pass, so each pass dials again.
			COMChannel channel = Channel(85, modem.ListenTcp(), TeconLinkType.GSM, TeconProtocol.FT12, TSchedulerType.Interval, "ModemInitString", "AT+CBST=71,0,1");
			ItemCallback[] v = Sensor(channel, "device_number", 3, "PhoneNumber", "+79001234567");
			Run(channel, () => v[0].Values.Count >= 2, 60000);
			Assert.Equal(1.0f, v[0].Last.Value);
			Assert.True(device.Connections >= 2);
			lock (modem.Commands)
				Assert.Equal(new[] { "D+79001234567", "D+79001234567" }, modem.Commands.Where(c => c.StartsWith("D")).Take(2));

			// under Scada the port stays open; Stop closes it, which hangs up, so a new Start dials again
			channel = Channel(86, modem.ListenTcp(), TeconLinkType.GSM, TeconProtocol.FT12, TSchedulerType.Scada);
			v = Sensor(channel, "device_number", 3, "PhoneNumber", "+79001234567");
			Run(channel, () => v[0].Values.Count >= 1, 60000);
			// The second Start must dial again and add at least one more Good value to the first
			// run's one.
			Run(channel, () => v[0].Values.Count(x => x.Quality == OpcQuality.Good) >= 2, 60000);
		}
	}
}
