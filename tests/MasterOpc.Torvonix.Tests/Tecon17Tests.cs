/*
 * Tests ServerT17 over Ethernet channels against an in-process Tecon-17 device object listening on
 * TCP. Small builders make the channel, server, groups and values from option sets, as
 * Driver.AddChild would. Answer collects the codes and batches the host would receive. Each test
 * sets parameters in the device, starts the channel, waits with Rig.WaitFor and checks callbacks,
 * device memory or the requests the device saw. Other tests drive the device scan, the
 * configuration files, the editor dialog and writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using InSAT.MasterOpc.Common;
using InSAT.OPC;
using MasterOpc.T17;
using MasterOpc.Torvonix;
using Stubs;
using Xunit;

// J10-J15: a Tecon-17 behind an Ethernet channel, from its current data to its configuration tree
public class Tecon17Tests
{
	static EthChannel Channel(int port, TSchedulerType scheduler, Services services, params object[] more)
	{
		return new EthChannel(Rig.EthOptions("EthChannel", port, scheduler, more), new ItemCallback(), false, false, false, false) { Services = services };
	}

	static ServerT17 Server(EthChannel channel, params object[] props)
	{
		return (ServerT17)channel.AddChild(Rig.Opts("ServerT17", "T17", new object[] { "device_number", 3 }.Concat(props).ToArray()), new ItemCallback());
	}

	static IDriverElement Group(ServerT17 server, string kind, params object[] props)
	{
		return server.AddChild(Rig.Opts(kind, kind, props), new ItemCallback());
	}

	static ChannelValue Value(IDriverElement parent, string kind, params object[] props)
	{
		// Values are read-only by default. The write tests pass Standard.IsWriteable True after
		// this, and that later setting is the one that takes effect.
		return (ChannelValue)parent.AddChild(Rig.Opts(kind, kind, new object[] { "Standard.IsWriteable", "False" }.Concat(props).ToArray()), new ItemCallback());
	}

	/// <summary>
	/// Each value's callback keeps its last update; null means no read has reached the value yet.
	/// </summary>
	static OpcValue Last(ChannelValue v) { return ((ItemCallback)v.Callback).Last; }

	// What the host is told: write and read results, history values in batches
	internal class Answer : IWriteAnswer, IHistorianReadAnswer, IHistoricAdviseAnswer
	{
		public readonly List<int> Codes = new List<int>();
		public readonly List<OpcValue[]> Batches = new List<OpcValue[]>();
		public readonly List<bool> More = new List<bool>();
		/// <summary>
		/// Results arrive from the channel's thread, so each callback adds its result under a lock
		/// on the answer.
		/// </summary>
		public void OnWrite(int hresult) { lock (this) Codes.Add(hresult); }
		public void OnRead(int hresult) { lock (this) Codes.Add(hresult); }
		/// <summary>
		/// More keeps each batch's moreData flag in step with Batches, so tests can see a read that
		/// was split into parts.
		/// </summary>
		public void OnRead(OpcValue[] values, bool moreData) { lock (this) { Batches.Add(values); More.Add(moreData); } }
		public void OnRead(OpcValue[] values) { lock (this) Batches.Add(values); }
		/// <summary>
		/// True once anything has come back, whether a code or a batch.
		/// </summary>
		public bool Answered { get { lock (this) return Batches.Count + Codes.Count > 0; } }
		public IEnumerable<OpcValue> Values { get { return Batches.SelectMany(b => b); } }
	}

	// J10: identification, clock offset, failure flags, then sensor, discrete, clock and pipe values
	[Fact]
	public void CurrentDataReachTheValues()
	{
		using (Device d = Rig.Tecon17(3))
		{
			// The device clock is set one hour back, and DeltaTimeContr must measure that as about
			// 60 minutes.
			DateTime t = DateTime.Now.AddHours(-1);
			d.Set(16405, new byte[] { (byte)t.Hour, (byte)t.Minute, 0, 0 });
			d.Set(16406, new byte[] { (byte)t.Day, (byte)t.Month, 0, 0 });
			d.Set(16407, new byte[] { (byte)(t.Year / 100), (byte)(t.Year % 100), 0, 0 });
			d.Set(16408, new byte[] { 0, (byte)t.Second, 0, 0 });
			d.Set(16451, new byte[] { 2, 0, 0, 0, 0, 0, 0, 0 });    // summary failure of sensor 1
			d.Set(16450, new byte[] { 0, 0, 8, 0, 0, 0, 0, 1 });    // block failure 23, failure of pipe 0
			d.Set(0x0111, Rig.One);
			d.Set(0x0112, new byte[] { 2, 0, 1, 0 });
			d.Set(16455, new byte[] { 0, 4, 0, 0, 0, 0, 0, 0 });    // input 10
			d.Set(16457, new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 });    // output 0
			d.Set(0x8021, Rig.TwoAndHalf);                          // pipe 0, parameter 33
			EthChannel channel = Channel(d.ListenTcp(), TSchedulerType.Scada, new Services());
			ServerT17 server = Server(channel);
			Rig.Started(server);
			// control has no Number; it holds the date, time and block-failure values.
			IDriverElement sensor = Group(server, "ChannelT17", "Number", 1), control = Group(server, "ChannelT17"), pipe = Group(server, "PipeT17", "Number", 0);
			ChannelValue measured = Value(sensor, "Value", "Number", 17), sum = Value(sensor, "Value", "Number", 18, "Standard.ValueType", "integer");
			ChannelValue missing = Value(sensor, "Value", "Number", 19), failed = Value(sensor, "ValueFS", "FailureType", 0);
			ChannelValue input = Value(Group(server, "ChannelT17diskretInput"), "ValueD", "Number", 10);
			ChannelValue output = Value(Group(server, "ChannelT17diskretOutput"), "ValueWD", "Number", 0);
			ChannelValue date = Value(control, "ValueDate"), time = Value(control, "ValueTime"), block = Value(control, "ValueFB", "FailureType", 23);
			ChannelValue flow = Value(pipe, "Value", "Number", 33), pipeFailed = Value(pipe, "ValueF");
			// missing goes last, so all.Take(10) covers the ten values that must read; missing is
			// checked only for its quality.
			ChannelValue[] all = { measured, sum, failed, input, output, block, flow, pipeFailed, date, time, missing };
			channel.Start();
			try
			{
				// Waits until every value has had at least one update, good or bad.
				Assert.True(Rig.WaitFor(() => all.All(v => Last(v) != null)));
			}
			finally
			{
				channel.Stop();
			}
			Assert.Equal(TTeconType.Tecon17, Rig.Field(server, "Type"));
			Assert.Equal(1, server.TeconInterval);
			Assert.InRange(server.DeltaTimeContr.TotalMinutes, 59.9, 60.1);
			// The expected values follow the order of all: the two sensor values, the failure and
			// discrete flags set in the device, 2.5 for the pipe parameter, then the device
			// clock's date and time as text.
			Assert.Equal(new object[] { 1.0f, 2000256, true, true, true, true, 2.5f, true, t.ToString("dd-MM-yyyy"), t.ToString("HH:mm:ss") },
				all.Take(10).Select(v => Last(v).Value));
			Assert.Equal(OpcQuality.SensorFailure, Last(missing).Quality);
			// a value's and a pipe value's subscription periods become the channel's pause
			((ItemCallback)measured.Callback).SubscribePeriod = TimeSpan.FromMilliseconds(400);
			measured.OnChange();
			// After OnChange the channel's pause equals the period just set, and the pipe value's
			// change below replaces it again.
			Assert.Equal(400, Rig.Field(channel, "NormalTimerInterval"));
			((ItemCallback)flow.Callback).SubscribePeriod = TimeSpan.FromMilliseconds(300);
			flow.OnChange();
			Assert.Equal(300, Rig.Field(channel, "NormalTimerInterval"));
		}
	}

	static IHistoricRuntimeElement Arch(ServerT17 server, int interval, int number, string extendedHour = "False", int continuationIn = 0)
	{
		// Standard.ValueType float makes the archive values come back as floats, matching the 1.0f
		// checks.
		IDriverElement a = server.AddChild(Rig.Opts("ArchValue", "A" + number, "IntervalType", interval, "Number", number,
			"ExtendedHour", extendedHour, "Standard.ValueType", "float"), new ItemCallback());
		if (continuationIn > 0)    // continuation number 1 (the month before), kept in the device's archive continuationIn
			a.AddChild(Rig.Opts("ArchValueCont", "C1", "Number", 1, "NumberInContr", continuationIn), new ItemCallback());
		return (IHistoricRuntimeElement)a;
	}

	static TimeSpan[] Steps(IEnumerable<OpcValue> values)
	{
		// Pairs each value with the next and keeps the distinct gaps. Times 10:00, 11:00 and 12:00
		// give {1 h}; fewer than two values give an empty array.
		return values.Zip(values.Skip(1), (a, b) => b.Time - a.Time).Distinct().ToArray();
	}

	// J12: hour, extended hour, day, month and extra-interval archives; interval 4 is not read
	[Fact]
	public void ArchivesDeliverValuesWithTheirTimes()
	{
		using (Device d = Rig.Tecon17(3))
		{
			// 32 copies of Rig.One make 128 bytes, one archive block of 1.0 values.
			byte[] ones = Enumerable.Repeat(Rig.One, 32).SelectMany(b => b).ToArray();
			// j runs 0, 0x20, 0x40 and 0x60, so each archive gets four blocks: 0xE001 to 0xE061
			// and 0xE002 to 0xE062.
			for (int j = 0; j < 0x80; j += 0x20)
			{
				d.Set((ushort)(0xE001 | j), ones);                    // the last four days of hour archives 1 and 2
				d.Set((ushort)(0xE002 | j), ones);
			}
			d.Set(0x4114, new byte[4]);
			// Below 32, cf moves the high byte: cf 0 gives 0xE082 and cf 31 gives 0xFF82. From 32
			// the 0x20 bit is added, so cf 32 gives 0xE0A2 and cf 41 gives 0xE9A2.
			for (int cf = 0; cf < 42; cf++)
				d.Set((ushort)(0xE082 + ((cf & 0x1F) << 8) + (cf & 0x20)), ones);    // the 42 days of archive 2's extension
			d.Set(0xE0C3, ones);                                      // day archive 3
			// i goes into the high byte: 0xC084 for i 0 through 0xCB84 for i 11, one 1.0 per
			// month.
			for (int i = 0; i < 12; i++)
				d.Set((ushort)(0xC084 | i << 8), Rig.One);           // month archive 4
			// 44 blocks for each archive, from 0x0035 to 0x2B35 and from 0x0036 to 0x2B36.
			for (int i = 0; i < 44; i++)
			{
				d.Set((ushort)(0x35 | i << 8), ones);                 // interval archive 5
				d.Set((ushort)(0x36 | i << 8), ones);                 // and its continuation 6
			}
			Services services = new Services();
			EthChannel channel = Channel(d.ListenTcp(), TSchedulerType.Scada, services);
			ServerT17 server = Server(channel);
			Rig.Started(server);
			DateTime now = DateTime.Now;
			// One Answer per request, so each check sees only the batches of its own Advise or
			// Read.
			Answer hour = new Answer(), extended = new Answer(), days = new Answer(), months = new Answer(), none = new Answer(), interval = new Answer(), main = new Answer();
			Answer older = new Answer(), recent = new Answer(), dayRead = new Answer(), continued = new Answer(), hourRead = new Answer();
			IHistoricRuntimeElement hourItem = Arch(server, 0, 1);
			hourItem.Advise(now.AddDays(-2), hour);
			hourItem.Read(now.AddDays(-4), now.AddDays(-3), hourRead);    // served first; the Advise keeps its start
			Arch(server, 0, 2, "True").Read(now.AddDays(-6), now, extended);
			Arch(server, 0, 2, "True").Read(now.AddDays(-20), now.AddDays(-10), older);    // the extension alone
			// Day archive 3 with a continuation. Its Advise and a Read over the same 80 days must
			// return the same times.
			Arch(server, 1, 3, "False", 3).Advise(now.AddDays(-80), days);
			Arch(server, 1, 3, "False", 3).Read(now.AddDays(-80), now, dayRead);
			Arch(server, 2, 4).Advise(now.AddYears(-2), months);
			Arch(server, 2, 7).Read(now.AddYears(-2), now, none);    // not in the device
			Arch(server, 3, 5).Advise(now.AddHours(-3), interval);
			Arch(server, 3, 5).Read(now.AddHours(-2), now.AddMinutes(-80), recent);
			Arch(server, 4, 6).Read(now.AddDays(-1), now, main);
			// An integer archive 5 with continuation 6; reading it must log no exception under its
			// name I5.
			IDriverElement withCont = server.AddChild(Rig.Opts("ArchValueI", "I5", "IntervalType", 3, "Number", 5, "ExtendedHour", "False", "Standard.ValueType", "integer"), new ItemCallback());
			withCont.AddChild(Rig.Opts("ArchValueContI", "Продолжение 1", "Number", 1, "NumberInContr", 6), new ItemCallback());
			((IHistoricRuntimeElement)withCont).Read(now.AddDays(-10), now, continued);
			channel.Start();
			try
			{
				// All eleven requests that expect a reply must answer within 60 s. main is left
				// out because it gets no reply.
				Assert.True(Rig.WaitFor(() => new[] { hour, extended, days, months, none, interval, older, recent, dayRead, continued, hourRead }.All(a => a.Answered), 60000));
				// several more ticks of the hour Advise: today's block of archive 1 read again
				Assert.True(Rig.WaitFor(() => { lock (d.Requests) return d.Requests.Count(f => f[0] == 0x10 && f[4] == 0x61 && f[5] == 0xE0) >= 4; }, 60000));
			}
			finally
			{
				channel.Stop();
			}
			// The hour Advise's first batch holds 24 to 48 values, all inside the two days asked
			// for and before now.
			Assert.InRange(hour.Batches[0].Length, 24, 48);
			Assert.True(hour.Batches[0][0].Time >= now.AddDays(-2).ToUniversalTime() && hour.Batches[0].Last().Time < now.ToUniversalTime());
			Assert.Equal(new[] { TimeSpan.FromHours(1) }, Steps(hour.Batches[0]));
			// No time repeats across the batches, including those sent on later ticks.
			Assert.Equal(hour.Values.Count(), hour.Values.Select(v => v.Time).Distinct().Count());
			// The extended read comes in two batches, the first flagged as having more, with
			// one-hour steps across both.
			Assert.Equal(new[] { true, false }, extended.More);
			Assert.Equal(new[] { TimeSpan.FromHours(1) }, Steps(extended.Values));
			Assert.Equal(new[] { true, false }, older.More);
			Assert.NotEmpty(older.Batches[0]);
			// the two months' days, each up to its month's last day, one after another up to yesterday
			DateTime[] dates = days.Values.Select(v => v.Time.ToLocalTime()).ToArray();
			// The dates are consecutive days ending yesterday; with three values they would be
			// today-3, today-2 and today-1.
			Assert.Equal(Enumerable.Range(0, dates.Length).Select(k => now.Date.AddDays(k - dates.Length)), dates);
			Assert.Equal(new[] { true, false }, dayRead.More);
			Assert.Equal(days.Values.Select(v => v.Time), dayRead.Values.Select(v => v.Time));
			Assert.Equal(12, months.Batches[0].Length);
			// One day after each month value's local time is the 1st, so every value is stamped on
			// the last day of its month.
			Assert.All(months.Values, v => Assert.Equal(1, v.Time.ToLocalTime().AddDays(1).Day));
			// The archive missing from the device answers with a single code 0 and no batch.
			Assert.Equal(new[] { 0 }, none.Codes);
			Assert.True(interval.Batches[0][0].Time > now.AddHours(-3).ToUniversalTime() && interval.Batches[0].Last().Time <= now.ToUniversalTime());
			Assert.Equal(new[] { TimeSpan.FromMinutes(1) }, Steps(interval.Batches[0]));
			Assert.Equal(new[] { false }, recent.More);
			// A 40-minute window at one-minute steps gives 39 or 40 values, all inside the window.
			Assert.InRange(recent.Values.Count(), 39, 40);
			Assert.All(recent.Values, v => Assert.InRange(v.Time, now.AddHours(-2).ToUniversalTime(), now.AddMinutes(-80).ToUniversalTime()));
			Assert.Equal(new[] { true, false }, continued.More);
			// The continued integer read comes in two batches whose times follow one another.
			Assert.True(continued.Batches[0].Length > 0 && continued.Batches[0].Last().Time < continued.Batches[1][0].Time);
			Assert.False(services.Logger.Contains("I5 Exception"));
			Assert.All(new[] { hour, extended, older, days, months, interval, recent }.SelectMany(a => a.Values), v => Assert.Equal(1.0f, v.Value));
			Assert.False(main.Answered);
		}
	}

	// J13: the scan finds sensors, a pipe, an archive with its continuation; a stopped scan finds none
	[Fact]
	public void GetTeconInfoScansTheDevice()
	{
		using (Device d = Rig.Tecon17(3))
		{
			d.Set(0x0000, new byte[] { 0x94, 0, 0, 0 });        // sensor 0: analog with storage, temperature
			d.Set(0x0100, new byte[] { 0x10, 128, 0, 0 });      // sensor 1: value entered over the link
			d.Set(0x8000, new byte[] { 0x10, 0, 0, 0 });        // pipe 0: water
			d.Set(0x400A, new byte[] { 0x01, 2, 0, 0 });        // hour archive 0 of sensor 2
			d.Set(0x410A, new byte[] { 0x10, 0, 0, 0 });        // hour archive 1: continuation 1 of archive 0
			EthChannel channel = Channel(d.ListenTcp(), TSchedulerType.Scada, new Services());
			// silent asks for device 4, which the device object does not answer to.
			ServerT17 server = Server(channel), silent = Server(channel, "device_number", 4);
			channel.Start();
			try
			{
				// The scan runs in the background: right after Execute only StopGetTeconInfo is
				// enabled.
				server.Execute("GetTeconInfo");
				Assert.True(server.IsEnable("StopGetTeconInfo") && !server.IsEnable("GetTeconInfo"));
				Assert.True(Rig.WaitFor(() => server.IsEnable("GetTeconInfo"), 60000));
				XmlDocument tree = new XmlDocument();
				tree.LoadXml(server.ChildElementsDescription);
				Assert.Equal(new[] { "ChannelT17", "ChannelT17WritibleOnSerial", "PipeT17", "ArchValue", "ChannelT17diskretInput", "ChannelT17diskretOutput", "ChannelT17" },
					tree.DocumentElement.ChildNodes.Cast<XmlElement>().Select(e => e.GetAttribute("kind")));
				Assert.NotNull(tree.SelectSingleNode("/Config/Element[@displayName='0 - Температура']"));
				Assert.NotNull(tree.SelectSingleNode("//Element[@kind='ArchValue']/Element[@kind='ArchValueCont']/Property[@name='NumberInContr'][@defaultValue='1']"));
				// A finished scan bumps ChangeTick once.
				Assert.Equal(1, server.ChangeTick);

				// A scan stopped at once still bumps ChangeTick, but its description has no pipe.
				server.Execute("GetTeconInfo");
				server.Execute("StopGetTeconInfo");
				Assert.True(server.IsEnable("GetTeconInfo"));
				Assert.True(Rig.WaitFor(() => server.ChangeTick == 2));
				Assert.DoesNotContain("PipeT17", server.ChildElementsDescription);

				// no device 4: the scan ends and the commands come back
				silent.Execute("GetTeconInfo");
				Assert.True(Rig.WaitFor(() => silent.IsEnable("GetTeconInfo")));
			}
			finally
			{
				channel.Stop();
			}
		}
	}

	// J14: a .t_cfg tree named without its extension, the library made from it, the import's parsing
	[Fact]
	public void ConfigurationFilesLoadConvertAndImport()
	{
		string file = Path.Combine(Path.GetTempPath(), "t17-" + Guid.NewGuid());
		File.WriteAllText(file + ".t_cfg", "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<Config><Element category=\"DriverItem17\" kind=\"ChannelT17\" displayName=\"0 - T\">\n"
			+ "<Property standartKind=\"Description\" defaultValue=\"D\"/><Property name=\"Number\" defaultValue=\"0\"/></Element></Config>\n");
		Services services = new Services();
		// The channel on port 1 is never started; only the server's file and conversion code run.
		ServerT17 server = Server(Channel(1, TSchedulerType.Scada, services), "AutoLoadChannelsFileName", file);
		server.ReadConfigFromFile(false);
		// The file is deleted right after loading, so the description checked below comes from
		// what the server loaded.
		File.Delete(file + ".t_cfg");
		Assert.Equal(1, server.ChangeTick);
		// The library name is the path's file name without folder or extension: boiler.
		XmlDocument lib = ServerT17.ConvertConfigToLib(@"C:\libs\boiler.m_opc_lib", server.ChildElementsDescription);
		Assert.Equal("boiler", lib.SelectSingleNode("/Config/Library/@name").Value);
		// MasterOpc.Id holds a fresh GUID, so a value that parses as one is cut down to the bare
		// name. 13 is the length of "MasterOpc.Id=".
		Assert.Equal(new[] { "MasterOpc.Kind=ChannelT17", "MasterOpc.NameInTree=0 - T", "MasterOpc.Category=DriverItem17", "MasterOpc.Id", "Standard.Description=D", "Number=0" },
			lib.SelectNodes("/Config/Library/Element/Property").Cast<XmlElement>().Select(p => p.GetAttribute("name") + "=" + p.GetAttribute("value"))
				.Select(p => p.StartsWith("MasterOpc.Id=") && Guid.TryParse(p.Substring(13), out _) ? "MasterOpc.Id" : p));

		// Zero-filled import buffers in which only the bytes below are set.
		byte[] bfm = new byte[15470], nam = new byte[4400];
		// 4 + 88 × 3 + 5 = 273: the sensor number times 88, plus 4, picks sensor 3, and 5 is the
		// byte inside it.
		bfm[4 + 88 * 3 + 5] = 0x94;                 // sensor 3: analog with storage, temperature (first two bytes swapped)
		// 5636 + 132 × 1 + 5 = 5773 for pipe 1, by the same pattern.
		bfm[5636 + 132 * 1 + 5] = 0x20;             // pipe 1: superheated steam
		bfm[7748 + 1] = 0x02;                       // hour archive 0: flow of pipe 1
		bfm[7748] = 1;
		// The names go at 3 × 17 + 1 = 52 for sensor 3, 1089 + 17 = 1106 for pipe 1 and 1361 for
		// hour archive 0.
		Encoding.Default.GetBytes("Supply").CopyTo(nam, 3 * 17 + 1);      // names of sensor 3, pipe 1, hour archive 0
		Encoding.Default.GetBytes("Return").CopyTo(nam, 1089 + 17);
		Encoding.Default.GetBytes("Flow").CopyTo(nam, 1361);
		Rig.SetField(server, "ImportFileContent", bfm);
		Rig.SetField(server, "ImportNameFileContent", nam);
		Rig.SetField(server, "ConfigReading", true);
		// With ConfigReading true and both buffers filled, the private ReadConfigFromTecon is
		// invoked directly with true to parse them.
		typeof(ServerT17).GetMethod("ReadConfigFromTecon", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(server, new object[] { true });
		XmlDocument tree = new XmlDocument();
		tree.LoadXml(server.ChildElementsDescription);
		// Control elements are filtered out. Each of the other three shows its name from the name
		// buffer and a description built from its type.
		Assert.Equal(new[] { "3 - Supply|Аналоговый датчик с хранением, Температура", "1 - Return|Трубопровод, Пар перегретый", "Часовой архив, Flow|Часовой архив, расхода из трубопровода 1" },
			tree.SelectNodes("/Config/Element[@category!='Driver17Controls']").Cast<XmlElement>()
				.Select(e => e.GetAttribute("displayName") + "|" + e.SelectSingleNode("Property[@standartKind='Description']/@defaultValue").Value));
		// The import bumps ChangeTick to 2.
		Assert.Equal(2, server.ChangeTick);

		// Without the permission, the command is expected to log its refusal.
		server.Execute("ImportTeconInfo");
		Assert.True(services.Logger.Contains("нет разрешения на редактор-конвертор"));
	}

	// Opens the editor through Execute; a timer of the dialog's own loop works its controls
	static void Edit(ServerT17 server, Action<T17EditConfigForm, TreeView> act)
	{
		// The WinForms timer ticks on the message loop of the editor that Execute opens, so the
		// handler runs before Execute returns.
		using (Timer timer = new Timer { Interval = 100 })
		{
			timer.Tick += (s, e) =>
			{
				T17EditConfigForm form = Application.OpenForms.OfType<T17EditConfigForm>().FirstOrDefault();
				if (form == null)
					return;
				// The timer is stopped first, so act runs only once even if it takes longer than
				// the interval.
				timer.Stop();
				act(form, (TreeView)Rig.Field(form, "MainTree"));
			};
			timer.Start();
			// Returns once the dialog closes through the button that act presses; the timer is
			// disposed after that.
			server.Execute("EditTeconInfo");
		}
	}

	/// <summary>
	/// Clicks the form's private button field by PerformClick, as a user click would.
	/// </summary>
	static void Press(T17EditConfigForm form, string button) { ((Button)Rig.Field(form, button)).PerformClick(); }

	static string Element(string kind, string name, string inner)
	{
		// Each element gets its name as both displayName and description, so the checks can find
		// it by text.
		return "<Element kind=\"" + kind + "\" displayName=\"" + name + "\"><Property standartKind=\"Description\" defaultValue=\"" + name + "\"/>" + inner + "</Element>";
	}

	// J15: the editor under Xvfb drops unchecked elements on OK, keeps all on Cancel, unchecks level-2 items
	[Fact]
	public void EditorDropsUncheckedElementsOnOkOnly()
	{
		ServerT17 server = Server(Channel(1, TSchedulerType.Scada, new Services()));
		// S0 holds V1 and V2 at access levels 1 and 2, and P1 is the second top node.
		server.AutoChannels = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><Config>" + Element("ChannelT17", "S0",
			Element("Value", "V1", "<Property name=\"ReadAccessLevel\" defaultValue=\"1\"/>") + Element("Value", "V2", "<Property name=\"ReadAccessLevel\" defaultValue=\"2\"/>"))
			+ Element("PipeT17", "P1", "") + "</Config>";
		Assert.True(server.IsEnable("EditTeconInfo"));
		// Unchecking P1 and pressing OK removes the pipe and bumps ChangeTick to 1.
		Edit(server, (form, tree) => { tree.Nodes[1].Checked = false; Press(form, "OkButton"); });
		Assert.DoesNotContain("PipeT17", server.ChildElementsDescription);
		Assert.Equal(1, server.ChangeTick);

		string kept = server.AutoChannels;
		// Cancel after an uncheck must leave AutoChannels as it was.
		Edit(server, (form, tree) => { tree.Nodes[0].Checked = false; Press(form, "CancButton"); });
		Assert.Equal(kept, server.AutoChannels);

		bool[] left = null;
		Edit(server, (form, tree) =>
		{
			// The level-2 clear unchecks only V2, and left records the checks before OK is
			// pressed.
			Press(form, "ClearAllLevel2Button");
			left = tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Checked).ToArray();
			Press(form, "OkButton");
		});
		Assert.Equal(new[] { true, false }, left);
		Assert.Contains("V1", server.ChildElementsDescription);
		Assert.DoesNotContain("V2", server.ChildElementsDescription);
		Assert.Equal(2, server.ChangeTick);

		// text that does not load shows a placeholder; OK keeps the text
		server.AutoChannels = "<Config><Element";
		// Text that does not parse still opens the editor, and OK leaves the text untouched.
		Edit(server, (form, tree) => Press(form, "OkButton"));
		Assert.Equal("<Config><Element", server.AutoChannels);
	}

	// J11: writes through ChannelValue.Write. The time write waits for the minute boundary, so it has a
	// class of its own that runs beside the one above.
	public class Writes
	{
		/// <summary>
		/// Returns the parameter numbers of the write frames, low byte first: f[7] 0x0F and f[8]
		/// 0x01 give 0x010F.
		/// </summary>
		static List<int> Written(Device d)
		{
			lock (d.Requests)
				return d.Requests.Where(f => f[0] == 0x68 && f[6] == 0x03).Select(f => f[7] | f[8] << 8).ToList();
		}

		[Fact]
		public void WritesReachTheDeviceAtOnceOrWithTheNextPass()
		{
			using (Device d = Rig.Tecon17(3))
			{
				// Output 0 is already on, so writing output 1 must add bit 1: 1 | 2 = 3.
				d.Set(16457, new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 });
				d.Set(0x010F, Rig.One);
				Services services = new Services();
				// under Scada the connection stays open between passes, so a write goes out at once
				EthChannel channel = Channel(d.ListenTcp(), TSchedulerType.Scada, services), queued = null;
				// Password 1234 is 0x04D2, stored as D2 04 ahead of the date and time writes.
				ServerT17 server = Server(channel, "Password", "1234");
				Rig.Started(server);
				IDriverElement sensor = Group(server, "ChannelT17WritibleOnSerial", "Number", 1), outputs = Group(server, "ChannelT17diskretOutput"), control = Group(server, "ChannelT17");
				ChannelValue entered = Value(sensor, "ValueW", "Number", 15, "Standard.IsWriteable", "True"), measured = Value(sensor, "Value", "Number", 17);
				ChannelValue out0 = Value(outputs, "ValueWD", "Number", 0), out1 = Value(outputs, "ValueWD", "Number", 1);
				ChannelValue date = Value(control, "ValueDate"), time = Value(control, "ValueTime"), reset = Value(control, "ValueFR");
				Answer answer = new Answer();
				// output 0 is not read yet; a value that is not writeable
				out1.Write(true, answer);
				measured.Write(2f, answer);
				channel.Start();
				try
				{
					Assert.True(Rig.WaitFor(() => Last(out0) != null));
					// Waits for a quiet spell between passes, so the writes below go out on the
					// open connection and answer at once.
					Assert.True(Rig.BetweenPasses(d));
					out1.Write(true, answer);
					entered.Write(2.5f, answer);
					date.Write("05-06-2031", answer);
					reset.Write(true, answer);
					// The four writes made between passes all return 0 right away.
					Assert.Equal(new[] { unchecked((int)0x80004005), unchecked((int)0xC0040006), 0, 0, 0, 0 }, answer.Codes);
					Assert.Equal(new byte[] { 3, 0, 0, 0, 0, 0, 0, 0 }, d.Get(16457));
					Assert.Equal(Rig.TwoAndHalf, d.Get(0x010F));
					// The write order is output, entered value, password, 16391, day and month,
					// 16391 again, then century and year.
					Assert.Equal(new[] { 16457, 0x010F, 16392, 16391, 16406, 16391, 16407 }, Written(d));
					// Password bytes D2 04, then day 5 and month 6, then century 20 and year 31
					// from "05-06-2031".
					Assert.Equal(new byte[] { 0xD2, 0x04, 5, 6, 20, 31 }, d.Get(16392).Concat(d.Get(16406)).Concat(d.Get(16407)));
					// The reset value's write shows up as exactly one reset on the device.
					Assert.Equal(1, d.Resets);
					// The time write answers 0 at once, although it reaches the device only after
					// the minute boundary.
					time.Write("12:34", answer);
					Assert.Equal(0, answer.Codes.Last());
					// Every write so far used the single Scada connection.
					Assert.Equal(1, d.Connections);

					// another schedule: the write waits in the queue for the next pass
					queued = Channel(d.ListenTcp(), TSchedulerType.Interval, services);
					ServerT17 later = Server(queued);
					Rig.Started(later);
					Value(Group(later, "ChannelT17WritibleOnSerial", "Number", 2), "ValueW", "Number", 15, "Standard.IsWriteable", "True").Write(1f, answer);
					// The write made before Start is queued, so nothing is at 0x020F yet.
					Assert.Null(d.Get(0x020F));
					queued.Start();
					Assert.True(Rig.WaitFor(() => d.Get(0x020F) != null));
					Assert.Equal(Rig.One, d.Get(0x020F));

					// the time goes after the minute boundary, password first
					Assert.True(Rig.WaitFor(() => d.Get(16405).SequenceEqual(new byte[] { 12, 34 }), 70000));
					// After the first seven writes, and leaving out the queued 0x020F, the time
					// write is the password, then 16391, then the clock at 16405.
					Assert.Equal(new[] { 16392, 16391, 16405 }, Written(d).Skip(7).Where(p => p != 0x020F));
				}
				finally
				{
					// Both channels are stopped even when an assertion failed.
					channel.Stop();
					if (queued != null)
						queued.Stop();
				}
			}
		}
	}
}
