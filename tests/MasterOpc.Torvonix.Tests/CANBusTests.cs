/*
 * Polls a Tecon-17 controller that sits as module 2 behind a CAN adapter numbered 7, through a
 * CANBusIP child of an Ethernet channel, with a ServerT17 and one sensor below the bus. The
 * channel options carry port 1, where nothing listens, while the adapter listens on 51960. A
 * second adapter on the same channel must be refused.
 */
using System;

using InSAT.MasterOpc.Common;
using InSAT.OPC;
using MasterOpc.T17;
using MasterOpc.Torvonix;
using Stubs;
using Xunit;

// J9: controllers behind a CAN-IP adapter, read through the channel's CAN requests
public class CANBusTests
{
	[Fact]
	public void ControllerBehindCanAdapterIsPolledThroughCanFrames()
	{
		using (Device adapter = new Device { Number = 7, Can = true })
		{
			Device controller = Rig.Tecon17(2);
			controller.Set(0x0111, Rig.One);
			controller.Set(0x0112, Rig.TwoAndHalf);
			adapter.Modules[2] = controller;
			adapter.ListenTcp(51960);
			Services services = new Services();
			EthChannel channel = new EthChannel(Rig.EthOptions("EthChannel", 1, TSchedulerType.Scada), new ItemCallback(), false, false, false, false) { Services = services };
			CANBus bus = (CANBus)channel.AddChild(Rig.Opts("CANBusIP", "CAN", "device_number", 7), new ItemCallback());
			// The message is compared word for word, so it has to change together with the
			// driver's text.
			Exception second = Assert.ThrowsAny<Exception>(() => channel.AddChild(Rig.Opts("CANBusIP", "CAN 2", "device_number", 8), new ItemCallback()));
			Assert.Equal("В IP-канале связи может быть только один адаптер CANBus", second.Message);

			ServerT17 server = (ServerT17)bus.AddChild(Rig.Opts("ServerT17", "Прибор", "device_number", 2), new ItemCallback());
			Rig.Started(server);
			IDriverElement sensor = server.AddChild(Rig.Opts("ChannelT17", "Датчик 1", "Number", 1), new ItemCallback());
			ItemCallback measured = Rig.Value(sensor, "Измеренное", 17);
			ItemCallback sum = Rig.Value(sensor, "Сумма", 18);
			channel.Start();
			try
			{
				Assert.True(Rig.WaitFor(() => sum.Values.Count >= 1));
			}
			finally
			{
				// Stop sits in finally so the polling ends even when the wait fails and the assert
				// throws.
				channel.Stop();
			}
			Assert.Equal(1.0f, measured.Last.Value);
			Assert.Equal(OpcQuality.Good, sum.Last.Quality);
			Assert.Equal(2.5f, sum.Last.Value);
			Assert.Equal(13, adapter.Requests[0].Length);
		}
	}
}
