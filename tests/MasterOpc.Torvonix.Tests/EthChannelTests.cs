using System;
using System.Linq;

using InSAT.MasterOpc.Common;
using InSAT.OPC;
using MasterOpc.T17;
using MasterOpc.Torvonix;
using Stubs;
using Xunit;

// J3: an Ethernet channel polls a Tecon-17 over TCP
public class EthChannelTests
{
	/// <summary>
	/// Adds a ServerT17 with the given device number under the channel and passes it to Rig.Started
	/// before any sensor is added below it.
	/// </summary>
	private static ServerT17 Server(EthChannel channel, byte number)
	{
		ServerT17 server = (ServerT17)channel.AddChild(Rig.Opts("ServerT17", "Прибор", "device_number", number), new ItemCallback());
		Rig.Started(server);
		return server;
	}

	[Fact]
	public void ScadaKeepsOneConnectionAndReadsSensorValues()
	{
		using (Device device = Rig.Tecon17(3))
		{
			device.Set(0x0111, Rig.One);
			device.Set(0x0112, Rig.TwoAndHalf);
			Services services = new Services();
			EthChannel channel = new EthChannel(Rig.EthOptions("EthChannel", device.ListenTcp(), TSchedulerType.Scada), new ItemCallback(), false, false, false, false) { Services = services };
			IDriverElement sensor = Server(channel, 3).AddChild(Rig.Opts("ChannelT17", "Датчик 1", "Number", 1), new ItemCallback());
			ItemCallback measured = Rig.Value(sensor, "Измеренное", 17);
			ItemCallback hourSum = Rig.Value(sensor, "Сумма за 5 минут", 18);
			ItemCallback missing = Rig.Value(sensor, "Нет в приборе", 19);
			channel.Start();
			try
			{
				// Two values each take at least two passes, so the single connection checked at
				// the end has lasted between them.
				Assert.True(Rig.WaitFor(() => measured.Values.Count >= 2 && missing.Values.Count >= 2));
			}
			finally
			{
				channel.Stop();
			}
			Assert.Equal(OpcQuality.Good, measured.Last.Quality);
			Assert.Equal(1.0f, measured.Last.Value);
			Assert.Equal(2.5f, hourSum.Last.Value);
			// Value 19 is absent from the device, so it still arrives, with SensorFailure quality.
			Assert.Equal(OpcQuality.SensorFailure, missing.Last.Quality);
			Assert.Equal(1, device.Connections);
		}
	}

	[Fact]
	public void IntervalConnectsAnewEachPass()
	{
		using (Device device = Rig.Tecon17(3))
		{
			device.Set(0x0111, Rig.One);
			// the sensor-failure flags come 4 bytes short of the 8 asked: the old protocol's read ends in a timeout
			device.Set(16451, new byte[4]);
			int port = device.ListenTcp();
			EthChannel channel = new EthChannel(Rig.EthOptions("EthChannel", port, TSchedulerType.Interval), new ItemCallback(), false, false, false, false) { Services = new Services() };
			ItemCallback measured = Rig.Value(Server(channel, 3).AddChild(Rig.Opts("ChannelT17", "Датчик 1", "Number", 1), new ItemCallback()), "Измеренное", 17);
			Services services = new Services();
			// Protocol 0 picks the old protocol; only this channel is given services, so the
			// timeout message checked at the end comes from it.
			EthChannel old = new EthChannel(Rig.EthOptions("EthChannel", port, TSchedulerType.Interval, "Protocol", 0), new ItemCallback(), false, false, false, false) { Services = services };
			ItemCallback oldMeasured = Rig.Value(Server(old, 3).AddChild(Rig.Opts("ChannelT17", "Датчик 1", "Number", 1), new ItemCallback()), "Измеренное", 17);
			channel.Start();
			old.Start();
			try
			{
				// 30 seconds, since each old-protocol pass waits out a read timeout.
				Assert.True(Rig.WaitFor(() => measured.Values.Count >= 2 && oldMeasured.Values.Count >= 1, 30000));
			}
			finally
			{
				channel.Stop();
				old.Stop();
			}
			Assert.True(device.Connections >= 2);
			Assert.Equal(1.0f, oldMeasured.Last.Value);
			Assert.True(services.Logger.Contains("Таймаут"));
		}
	}

	[Fact]
	public void BadChecksumIsRefusedAndUnreachableAddressIsLogged()
	{
		using (Device device = Rig.Tecon17(3))
		{
			device.Set(0x0111, Rig.One);
			device.BadChecksum = true;
			Services services = new Services();
			int port = device.ListenTcp();
			EthChannel channel = new EthChannel(Rig.EthOptions("EthChannel", port, TSchedulerType.Scada), new ItemCallback(), false, false, false, false) { Services = services };
			ServerT17 server = Server(channel, 3);
			channel.Start();
			try
			{
				// With BadChecksum the device's answers fail the check, so reading the device
				// parameters fails and that is logged.
				Assert.True(Rig.WaitFor(() => services.Logger.Contains("Не удалось прочитать параметры прибора")));
			}
			finally
			{
				channel.Stop();
			}
			Assert.True(services.Logger.Contains("Ошибка CRC"));

			// nothing listens on the port any more
			device.Dispose();
			Services down = new Services();
			// Port 1 has no listener; the Interval channel's connect error is logged as a
			// SocketException.
			EthChannel unreachable = new EthChannel(Rig.EthOptions("EthChannel", 1, TSchedulerType.Interval), new ItemCallback(), false, false, false, false) { Services = down };
			unreachable.AddChild(Rig.Opts("ServerT17", "Прибор", "device_number", 3), new ItemCallback());
			unreachable.Start();
			try
			{
				Assert.True(Rig.WaitFor(() => down.Logger.Contains("SocketException")));
			}
			finally
			{
				unreachable.Stop();
			}

			// under Scada Start connects: refused, it is logged, and a Start once the device is back connects
			EthChannel scada = new EthChannel(Rig.EthOptions("EthChannel", port, TSchedulerType.Scada), new ItemCallback(), false, false, false, false) { Services = down };
			ItemCallback measured = Rig.Value(Server(scada, 3).AddChild(Rig.Opts("ChannelT17", "Датчик 1", "Number", 1), new ItemCallback()), "Измеренное", 17);
			scada.Start();
			// Checked without waiting: under Scada the connect is tried inside Start itself.
			Assert.True(down.Logger.Contains("EthChannel: Exception"));
			using (Device back = Rig.Tecon17(3))
			{
				back.Set(0x0111, Rig.One);
				back.ListenTcp(port);
				// Stop and then Start, so that the channel connects anew now that a device listens
				// on the same port.
				scada.Stop();
				scada.Start();
				try
				{
					Assert.True(Rig.WaitFor(() => measured.Values.Count > 0));
				}
				finally
				{
					scada.Stop();
				}
			}
		}
	}
}
