using System;
using System.Linq;
using System.Xml;

using InSAT.MasterOpc.Common;
using MasterOpc.Torvonix;
using Xunit;

public class DriverTests
{
	// J1: every kind that an AddChild accepts (Driver, channels, CAN adapter, controllers, sensors, tasks, Iskra)
	[Fact]
	public void DescriptionParsesAndNamesEveryKind()
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(new DriverFactory { Services = new Services() }.CreateGenerator().Description);
		// Takes the kind attribute of every Element node at any depth; duplicates do no harm, as
		// only the set difference is tested.
		string[] described = doc.SelectNodes("//Element/@kind").Cast<XmlNode>().Select(n => n.Value).ToArray();
		string[] kinds = {
			"IskraServer", "COMChannel", "EthChannelK104", "EthChannelK105isp4", "EthChannel", "EthChannelGPRS", "EthChannelAlarms",
			"ServerT10", "ServerT17", "ServerT19", "ServerT20", "CANBus232", "CANBus232s", "CANBusIP", "CANBusGPRS", "ChannelAlarmsModule",
			"ChannelT17WritibleOnSerial", "ChannelT17", "ChannelT17diskretOutput", "ChannelT17diskretInput", "PipeT17", "ArchValue", "ArchValueI",
			"Value", "ValueW", "ValueD", "ValueWD", "ValueFS", "ValueF", "ValueFB", "ValueFR", "ValueDate", "ValueTime",
			"TaskT19", "TaskT19A", "TaskT19S", "TaskT19ParamFloatW", "TaskT19ParamFloat", "TaskT19ParamBooleanW", "TaskT19ParamBoolean",
			"TaskT19ParamIntegerW", "TaskT19ParamInteger", "TaskT19ParamString", "TaskT19ParamDate", "TaskT19ParamTime", "Arch19Value",
			"IskraChannel" };
		// Except keeps the listed kinds that the description lacks, so an extra kind in the
		// description passes and a missing one fails.
		Assert.Empty(kinds.Except(described));
	}

	// J2: without the licence key no driver is created; behind the check Driver.AddChild builds by kind
	[Fact]
	public void CreateDriverRefusesWithoutKey()
	{
		DriverFactory factory = new DriverFactory { Services = new Services() };
		Exception refused = Assert.ThrowsAny<Exception>(() => factory.CreateDriver());
		// The message must match exactly.
		Assert.Equal("Ошибка. Не найден ключ защиты.", refused.Message);
	}
}
