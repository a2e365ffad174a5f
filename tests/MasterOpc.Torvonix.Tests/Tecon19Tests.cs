/*
 * Tests a Tecon-19 driver against a simulated Device over TCP or UDP. Each test presets the
 * device's parameter bytes, builds an EthChannel, a server and a task from Rig options, and adds
 * parameters or archives as children. It then starts the channel, waits for callbacks and, after
 * stopping the channel in a finally block, checks delivered values, HRESULT codes and the frames
 * the device recorded. The helpers encode the controller clock in BCD and fill archive rings with
 * their own slot numbers, so each value shows which slot it came from. Other helpers write task
 * and algorithm files byte by byte for the task-database reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

using InSAT.MasterOpc.Common;
using InSAT.OPC;
using MasterOpc.T19;
using MasterOpc.Torvonix;
using Stubs;
using Xunit;

// J16-J19: Tecon-19 current data, writes, archives and the task database
public class Tecon19Tests
{
	/// <summary>
	/// HRESULT codes that the Answer collector is expected to receive for a refused write and for a
	/// value that cannot be converted.
	/// </summary>
	private const int E_FAIL = -2147467259, E_INVALIDARG = -2147024809;

	// A Tecon-19 with its clock, archive interval (F020, minutes) and level-2 password
	private static Device Tecon19(byte number, byte interval = 5)
	{
		// Password2 here must match the "1234ABCD" string that Task passes to the server, or a
		// level-2 request would carry a different password.
		Device d = new Device { Number = number, ReverseNumbers = true, Password2 = 0x1234ABCD };
		// The clock starts at the host's time, so the driver's measured offset from the controller
		// stays near zero unless a test resets it.
		Clock(d, DateTime.Now);
		d.Set(0xF020, new byte[] { interval, 0, 0, 0 });
		return d;
	}

	// The controller's clock: F017 date, F018 time, in BCD
	private static void Clock(Device d, DateTime t)
	{
		// Byte 0 is left zero. Day, month and two-digit year follow in BCD, e.g. 15 March 2024
		// gives { 0, 0x15, 0x03, 0x24 }.
		d.Set(0xF017, new byte[] { 0, Bcd(t.Day), Bcd(t.Month), Bcd(t.Year % 100) });
		d.Set(0xF018, new byte[] { 0, Bcd(t.Second), Bcd(t.Minute), Bcd(t.Hour) });
	}

	/// <summary>
	/// Packs a two-digit decimal into one byte, tens in the high nibble: 24 gives 2*16+4 = 0x24.
	/// </summary>
	private static byte Bcd(int v) { return (byte)(v / 10 * 16 + v % 10); }

	private static EthChannel Channel(int port, TSchedulerType scheduler, params object[] more)
	{
		// The extra name/value pairs in more reach the channel options. J17 uses them to pick UDP
		// through SocketType.
		return new EthChannel(Rig.EthOptions("EthChannel", port, scheduler, more), new ItemCallback(), false, false, false, false) { Services = new Services() };
	}

	private static TaskT19 Task(EthChannel channel, string serverKind, byte number, string taskKind)
	{
		// Adds the server first and marks it started, and only then adds the task, so the task
		// always has a started parent.
		ServerT19 server = (ServerT19)channel.AddChild(Rig.Opts(serverKind, "Т19", "device_number", number, "Password2", "1234ABCD"), new ItemCallback());
		Rig.Started(server);
		return (TaskT19)server.AddChild(Rig.Opts(taskKind, "Задача", "Number", 1), new ItemCallback());
	}

	private static ChannelT19 Param(TaskT19 task, string kind, ushort number, params object[] more)
	{
		// Number always comes first in the options, followed by any caller pairs such as Len,
		// Reversed or access levels.
		return (ChannelT19)task.AddChild(Rig.Opts(kind, kind + " " + number, new object[] { "Number", number }.Concat(more).ToArray()), new ItemCallback());
	}

	private static ItemCallback Cb(ChannelT19 c) { return (ItemCallback)c.Callback; }

	// The first read request for a parameter, its number high byte first
	private static int ReadOf(Device d, ushort p)
	{
		// Returns -1 when no such frame was recorded, which J17 relies on. The list is locked
		// while searched, as every reader of Requests in this file does.
		lock (d.Requests) return d.Requests.FindIndex(f => f[0] == 0x10 && f[3] == 0x02 && f[4] == p >> 8 && f[5] == (p & 0xFF));
	}

	/// <summary>
	/// Write results and historian read results share Codes, so the order of entries there is the
	/// order the callbacks fired.
	/// </summary>
	private class Answer : IWriteAnswer, IHistorianReadAnswer, IHistoricAdviseAnswer
	{
		public readonly List<int> Codes = new List<int>();
		public readonly List<OpcValue> Values = new List<OpcValue>();
		public void OnWrite(int hresult) { lock (Codes) Codes.Add(hresult); }
		public void OnRead(int hresult) { lock (Codes) Codes.Add(hresult); }
		public void OnRead(OpcValue[] values, bool moreData) { lock (Values) Values.AddRange(values); }
		public void OnRead(OpcValue[] values) { lock (Values) Values.AddRange(values); }
	}

	[Fact]
	public void J16_ClockAccessLevelPriorityFirstAndEveryType()
	{
		using (Device device = Tecon19(5))
		{
			// Each parameter below is preset in the form its item type decodes. For example, FE FF
			// read as a two-byte integer low byte first gives 0xFFFE = -2.
			device.Set(0x0110, BitConverter.GetBytes(2.5f));
			device.Set(0x0111, new byte[] { 1, 0, 0, 0 });
			device.Set(0x0112, new byte[] { 0xFE, 0xFF, 0, 0 });
			// Placing 0x0112 in Level2 means the device serves it only after a level-2 login,
			// which the driver must perform with Password2.
			device.Level2.Add(0x0112);
			device.Set(0x0113, new byte[] { 0x12, 0x34, 0, 0 });
			device.Set(0x0114, new byte[] { 0x41, 0xFF, 0x03, 0x04 });
			device.Set(0x0115, new byte[] { 2, 0x15, 0x03, 0x24 });
			device.Set(0x0116, new byte[] { 0, 0x09, 0x05, 0x14 });
			device.Set(0x0118, new byte[] { 0xFF, 0, 0, 0 });
			EthChannel channel = Channel(device.ListenTcp(), TSchedulerType.Scada);
			TaskT19 task = Task(channel, "ServerT19", 5, "TaskT19");
			ChannelT19 fl = Param(task, "TaskT19ParamFloat", 0x0110);
			ChannelT19 flag = Param(task, "TaskT19ParamBoolean", 0x0111, "PriorityInterval", 0, "IsPriorityParam", "True");
			ChannelT19 signed = Param(task, "TaskT19ParamInteger", 0x0112, "Len", 2, "ReadAccessLevel", 2, "WriteAccessLevel", 1);
			ChannelT19 unsigned = Param(task, "TaskT19ParamInteger", 0x0113, "Reversed", "True", "Unsigned", "True", "Len", 2);
			ChannelT19 text = Param(task, "TaskT19ParamString", 0x0114, "Len", 4, "Format", 1);
			ChannelT19 date = Param(task, "TaskT19ParamDate", 0x0115);
			ChannelT19 time = Param(task, "TaskT19ParamTime", 0x0116);
			ChannelT19 signedByte = Param(task, "TaskT19ParamInteger", 0x0118, "Len", 1);
			// 0x0117 is never set on the device. Waiting for its first value (bad quality) is the
			// signal that the cycle has reached the end before the other checks run.
			ChannelT19 missing = Param(task, "TaskT19ParamFloat", 0x0117);
			channel.Start();
			try
			{
				Assert.True(Rig.WaitFor(() => Cb(missing).Values.Count >= 1, 30000));
			}
			finally
			{
				channel.Stop();
			}
			Assert.Equal(2.5f, Cb(fl).Last.Value);
			Assert.Equal(OpcQuality.Good, Cb(fl).Last.Quality);
			Assert.Equal(true, Cb(flag).Last.Value);
			Assert.Equal((short)-2, Cb(signed).Last.Value);
			Assert.Equal((ushort)0x1234, Cb(unsigned).Last.Value);
			Assert.Equal((short)-1, Cb(signedByte).Last.Value);
			Assert.Equal("41-00-03-04", Cb(text).Last.Value);
			Assert.Equal("15-03-2024", Cb(date).Last.Value);
			Assert.Equal("14:05:09", Cb(time).Last.Value);
			Assert.Equal(OpcQuality.SensorFailure, Cb(missing).Last.Quality);
			// clock and interval read with swapped numbers, level 2 asked with Password2, priority read first
			Assert.True(ReadOf(device, 0xF017) >= 0 && ReadOf(device, 0xF018) >= 0);
			// TeconInterval comes from the F020 byte set by Tecon19 (5 minutes here).
			Assert.Equal(5, task.Parent.TeconInterval);
			Assert.InRange(task.Parent.DeltaTimeContr.TotalSeconds, -60, 60);
			Assert.Equal(2, device.AccessLevel);
			lock (device.Requests)
				Assert.Contains(device.Requests, f => f[0] == 0x68 && f[6] == 0x05 && f.Skip(7).Take(5).SequenceEqual(new byte[] { 2, 0x12, 0x34, 0xAB, 0xCD }));
			// A parameter marked IsPriorityParam is requested before a plain one added earlier.
			Assert.True(ReadOf(device, 0x0111) < ReadOf(device, 0x0110));
		}
	}

	[Fact]
	public void J17_WritesGoAtOnceUnderScadaAndAreQueuedOtherwise()
	{
		using (Device device = Tecon19(6))
		{
			device.Set(0x0120, BitConverter.GetBytes(1f));
			device.Set(0x0121, new byte[4]);
			device.Set(0x0122, new byte[] { 2, 0x15, 0x03, 0x24 });
			// Both parameters need level 2. Only the float declares WriteAccessLevel 2, so only it
			// may log in before writing.
			device.Level2.Add(0x0120);
			device.Level2.Add(0x0121);
			EthChannel direct = Channel(device.ListenUdp(), TSchedulerType.Scada, "SocketType", 2);
			TaskT19 task = Task(direct, "ServerT20", 6, "TaskT19");
			ChannelT19 level2 = Param(task, "TaskT19ParamFloatW", 0x0120, "ReadAccessLevel", 1, "WriteAccessLevel", 2);
			ChannelT19 refused = Param(task, "TaskT19ParamBooleanW", 0x0121);
			ChannelT19 date = Param(task, "TaskT19ParamDate", 0x0122);
			// the host's subscription: one pass, then a minute's pause
			Cb(level2).SubscribePeriod = TimeSpan.FromMinutes(1);
			level2.OnChange();
			Answer a = new Answer();
			direct.Start();
			try
			{
				Assert.True(Rig.WaitFor(() => Cb(date).Values.Count >= 1, 30000));
				// The device drops back to level 1 before each write, so a level-2 write has to
				// log in again.
				device.AccessLevel = 1;
				level2.Write(7.5f, a);
				// Under the Scada scheduler the write finishes inside Write, so the new value is
				// already in the callback when Write returns.
				Assert.Equal(7.5f, Cb(level2).Last.Value);
				device.AccessLevel = 1;
				refused.Write(true, a);
				date.Write("не дата", a);
			}
			finally
			{
				direct.Stop();
			}
			// Results in call order: 0 for the float, E_FAIL for the boolean the device refused,
			// E_INVALIDARG for a string that is not a date.
			Assert.Equal(new[] { 0, E_FAIL, E_INVALIDARG }, a.Codes);
			Assert.Equal(BitConverter.GetBytes(7.5f), device.Get(0x0120));
			// The ServerT20 server never asked for the F017 clock in this run.
			Assert.Equal(-1, ReadOf(device, 0xF017));

			EthChannel queued = Channel(device.ListenTcp(), TSchedulerType.Interval);
			TaskT19 later = Task(queued, "ServerT20", 6, "TaskT19");
			Param(later, "TaskT19ParamIntegerW", 0x0123, "Len", 2).Write((short)300, a);
			// Under the Interval scheduler Write reports 0 at once, but the device stays unchanged
			// until the channel runs.
			Assert.Equal(0, a.Codes.Last());
			Assert.Null(device.Get(0x0123));
			// high byte first, a double to a float, a Sunday (weekday 6)
			Param(later, "TaskT19ParamIntegerW", 0x0124, "Reversed", "True", "Len", 2).Write((short)300, a);
			Param(later, "TaskT19ParamFloatW", 0x0125).Write(7.25, a);
			Param(later, "TaskT19ParamDate", 0x0126).Write("05-05-2024", a);
			queued.Start();
			try
			{
				Assert.True(Rig.WaitFor(() => device.Get(0x0123) != null && device.Get(0x0126) != null));
			}
			finally
			{
				queued.Stop();
			}
			Assert.Equal(BitConverter.GetBytes((short)300), device.Get(0x0123));
			// 300 = 0x012C, so Reversed sends 0x01 then 0x2C. The plain item above sends the same
			// value low byte first.
			Assert.Equal(new byte[] { 0x01, 0x2C }, device.Get(0x0124));
			Assert.Equal(BitConverter.GetBytes(7.25f), device.Get(0x0125));
			// Byte 0 is the weekday (6 for Sunday 5 May 2024), then day, month and year in BCD.
			Assert.Equal(new byte[] { 6, 5, 5, 0x24 }, device.Get(0x0126));
		}
	}

	private static IHistoricRuntimeElement Arch(TaskT19 task, int type, ushort number, int size)
	{
		return (IHistoricRuntimeElement)task.AddChild(Rig.Opts("Arch19Value", "Архив " + type, "IntervalType", type, "Number", number, "Size", size), new ItemCallback());
	}

	// Archive rings of one day: parameter 0x0201 + k is sizes[k] deep, slot i holds i
	private static void Rings(Device d, params int[] sizes)
	{
		// Writing i into slot i makes a delivered value equal to the slot index it was read from,
		// which Check compares against the time.
		for (int k = 0; k < sizes.Length; k++)
			for (ushort i = 0; i < sizes[k]; i++)
				d.SetIndexed((ushort)(0x0201 + k), i, BitConverter.GetBytes((float)i));
	}

	// Values a step apart, each from the ring slot of its time, all inside (from, to]
	private static void Check(Answer a, TimeSpan step, Func<DateTime, int> slot, DateTime from, DateTime to, int least)
	{
		List<OpcValue> v = a.Values;
		Assert.True(v.Count >= least, "values: " + v.Count);
		for (int k = 0; k < v.Count; k++)
		{
			Assert.InRange(v[k].Time, from, to);
			// Times are compared in local time, because ring slots follow the controller's local
			// clock.
			Assert.Equal((float)slot(v[k].Time.ToLocalTime()), v[k].Value);
			if (k > 0)
				Assert.Equal(step, v[k].Time - v[k - 1].Time);
		}
	}

	[Fact]
	public void J18_HourIntervalAndHalfHourArchivesDeliverValuesWithTimes()
	{
		// An archive interval of 1 minute, matching the 1440-slot ring used for the interval
		// archive.
		using (Device device = Tecon19(7, 1))
		{
			Rings(device, 24, 1440, 48);
			EthChannel channel = Channel(device.ListenTcp(), TSchedulerType.Scada);
			TaskT19 task = Task(channel, "ServerT19", 7, "TaskT19A");
			Answer h = new Answer(), m = new Answer(), h30 = new Answer();
			DateTime now = DateTime.UtcNow;
			Arch(task, 1, 0x0201, 24).Read(now.AddHours(-5), now, h);
			// a window that ends before the newest record
			Arch(task, 4, 0x0202, 1440).Read(now.AddMinutes(-20), now.AddMinutes(-10), m);
			Arch(task, 5, 0x0203, 48).Advise(now.AddHours(-3), h30);
			channel.Start();
			try
			{
				Assert.True(Rig.WaitFor(() => h.Values.Count > 0 && m.Values.Count > 0 && h30.Values.Count > 0, 30000));
			}
			finally
			{
				channel.Stop();
			}
			// A record stamped at hh:00 holds slot hh-1 (a value stamped 14:00 comes from slot
			// 13). The window starts one minute early so the oldest full hour stays in range.
			Check(h, TimeSpan.FromHours(1), t => t.AddHours(-1).Hour, now.AddHours(-5).AddMinutes(-1), now, 4);
			// Minute slot is hour*60+minute, e.g. 10:15 gives 615. At least 9 of the ten minutes
			// must arrive.
			Check(m, TimeSpan.FromMinutes(1), t => t.Hour * 60 + t.Minute, now.AddMinutes(-20), now.AddMinutes(-10), 9);
			// Half-hour slot is hour*2+minute/30, e.g. 10:45 gives 21.
			Check(h30, TimeSpan.FromMinutes(30), t => t.Hour * 2 + t.Minute / 30, now.AddHours(-3), now, 5);
		}
	}

	[Fact]
	public void J18_HourArchiveAcrossTheRingStartWithTheControllerBehind()
	{
		using (Device device = Tecon19(8))
		{
			// the controller shows 01:22 yesterday: its newest hour, 00:00, is slot 0 of the ring
			DateTime clock = DateTime.Today.AddDays(-1).AddMinutes(82);
			Clock(device, clock);
			Rings(device, 24, 366);
			// Host windows are shifted by this lag into controller time. Returned times stay in
			// controller time, as the check on the last hour's time shows.
			TimeSpan behind = DateTime.Now - clock;
			EthChannel channel = Channel(device.ListenTcp(), TSchedulerType.Scada);
			TaskT19 task = Task(channel, "ServerT19", 8, "TaskT19A");
			IHistoricRuntimeElement advised = Arch(task, 1, 0x0201, 24), read = Arch(task, 1, 0x0201, 24);
			Answer h = new Answer(), adv = new Answer(), none = new Answer(), days = new Answer(), old = new Answer();
			// Starts three controller hours before the clock, at 22:22 two days ago. The records
			// that follow are stamped 23:00, 00:00 and 01:00, holding slots 22, 23 and 0.
			advised.Advise((clock.AddHours(-3) + behind).ToUniversalTime(), adv);
			// Five host hours back is 20:22 to 01:22 on the controller, giving records stamped
			// 21:00 to 01:00 and crossing the ring from slot 23 to slot 0.
			read.Read(DateTime.UtcNow.AddHours(-5), DateTime.UtcNow, h);
			// a day archive advised from four controller days back, and read over an older window
			IHistoricRuntimeElement daily = Arch(task, 2, 0x0202, 366);
			daily.Advise((clock.AddDays(-4) + behind).ToUniversalTime(), days);
			daily.Read(DateTime.UtcNow.AddDays(-40), DateTime.UtcNow.AddDays(-30), old);
			channel.Start();
			try
			{
				Assert.True(Rig.WaitFor(() => h.Values.Count > 0 && adv.Values.Count > 0 && days.Values.Count > 0 && old.Values.Count > 0, 30000));
				// windows in the future, each served after another pass of the advised archive
				for (int k = 1; k <= 4; k++)
				{
					read.Read(DateTime.UtcNow.AddHours(1), DateTime.UtcNow.AddHours(2), none);
					// Each future window ends with a single code 0 and no values, and waits until
					// that code arrives before the next request is sent.
					Assert.True(Rig.WaitFor(() => none.Codes.Count >= k));
				}
			}
			finally
			{
				channel.Stop();
			}
			Func<Answer, float[]> values = a => a.Values.Select(v => (float)v.Value).ToArray();
			Assert.Equal(new float[] { 20, 21, 22, 23, 0 }, values(h));
			Assert.Equal(clock.Date.AddHours(1).ToUniversalTime(), h.Values.Last().Time);
			// each hour sent once over the passes
			Assert.Equal(new float[] { 22, 23, 0 }, values(adv));
			// A day record's slot is its day of year minus one, so the three whole days before the
			// controller's day give those values.
			Assert.Equal(new[] { 3, 2, 1 }.Select(k => (float)(clock.AddDays(-k).DayOfYear - 1)), values(days));
			Assert.Equal(new[] { 0, 0, 0, 0 }, none.Codes);
		}
	}

	/// <summary>
	/// Stores the low 16 bits low byte first. For example, 0x0ABC is stored as BC 0A.
	/// </summary>
	private static void Put(byte[] b, int at, int v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); }

	private static void Text(byte[] b, int at, string s) { Encoding.ASCII.GetBytes(s).CopyTo(b, at); }

	// A task row of the .tsk file and its parameters: { number, access levels, number in the algorithm }
	private static int TaskRow(byte[] tsk, int at, string name, int alg, params int[][] ps)
	{
		// Offsets are within one row. The fixed part is 80 bytes, followed by 84 bytes for each
		// parameter.
		Text(tsk, at + 52, name);
		Put(tsk, at + 62, alg);
		Put(tsk, at + 78, ps.Length);
		for (int k = 0; k < ps.Length; k++)
		{
			int p = at + 80 + 84 * k;
			Text(tsk, p + 54, "P" + ps[k][0]);
			Put(tsk, p + 62, ps[k][0]);
			Put(tsk, p + 66, ps[k][1]);
			Put(tsk, p + 68, ps[k][2]);
		}
		// Returns the offset where the next row starts. For three parameters at 128 that is
		// 128+80+252 = 460.
		return at + 80 + 84 * ps.Length;
	}

	// An Alg/<folder>/XXXX.alg file: { number in the algorithm, array size, format, in/out and archive type }
	private static void Alg(string dir, string folder, int number, params int[][] ps)
	{
		// A 70-byte header followed by 72 bytes per parameter. The file is named by the algorithm
		// number in four hex digits, e.g. 0x1A gives 001A.alg.
		byte[] b = new byte[70 + 72 * ps.Length];
		Put(b, 58, number);
		Put(b, 64, ps.Length);
		for (int k = 0; k < ps.Length; k++)
		{
			int p = 70 + 72 * k;
			Put(b, p + 2, ps[k][0]);
			Put(b, p + 56, ps[k][1]);
			b[p + 67] = 4;
			b[p + 68] = (byte)ps[k][2];
			b[p + 69] = (byte)ps[k][3];
		}
		Directory.CreateDirectory(Path.Combine(dir, "Alg", folder));
		File.WriteAllBytes(Path.Combine(dir, "Alg", folder, number.ToString("X4") + ".alg"), b);
	}

	[Fact]
	public void J19_TaskDatabaseGivesTreeAndLibrary()
	{
		string dir = Path.Combine(Path.GetTempPath(), "t19-" + Guid.NewGuid().ToString("N"));
		try
		{
			byte[] tsk = new byte[1024];
			Put(tsk, 64, 0x0ABC);
			// Two rows follow, both written from offset 128.
			Put(tsk, 124, 2);
			// float written at level 1, boolean, and one read at level 3 that is left out
			int next = TaskRow(tsk, 128, "T1", 0x1A, new[] { 0x0110, 0x1100, 1 }, new[] { 0x0111, 0x1000, 2 }, new[] { 0x0112, 0x3000, 3 });
			TaskRow(tsk, next, "T2", 0x2B, new[] { 0x0201, 0x1000, 1 }, new[] { 0x0113, 0x1000, 2 }, new[] { 0x0114, 0x1000, 3 });
			Alg(dir, "Common", 0x1A, new[] { 1, 0, 4, 0 }, new[] { 2, 0, 0, 0 }, new[] { 3, 0, 4, 0 });
			// an hour archive 48 deep, a signed two-byte integer, an unsigned four-byte one low byte first
			Alg(dir, "Archive", 0x2B, new[] { 1, 48, 4, 0x10 }, new[] { 2, 0, 0x82, 0 }, new[] { 3, 0, 0xF4, 0 });
			File.WriteAllBytes(Path.Combine(dir, "USER.tsk"), tsk);

			TTskReader reader = new TTskReader(dir);
			reader.ReadFromFile(Path.Combine(dir, "USER.tsk"));
			// an algorithm file is closed once read
			File.Open(Path.Combine(dir, "Alg", "Common", "001A.alg"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
			XmlDocument config = new XmlDocument();
			config.LoadXml(reader.GetConfigContent());

			// the tree as the host builds it from the description
			ServerT19 server = (ServerT19)Channel(1, TSchedulerType.Interval).AddChild(Rig.Opts("ServerT19", "Т19"), new ItemCallback());
			List<string> built = new List<string>();
			foreach (XmlElement t in config.DocumentElement.ChildNodes)
			{
				TaskT19 task = (TaskT19)server.AddChild(Props(t), new ItemCallback());
				built.Add(t.GetAttribute("kind") + " " + task.Number);
				foreach (XmlElement p in t.SelectNodes("Element"))
				{
					IDriverElement e = task.AddChild(Props(p), new ItemCallback());
					ChannelT19 c = e as ChannelT19;
					Arch19Value a = e as Arch19Value;
					built.Add(p.GetAttribute("kind") + " " + (c != null ? c.Number + " " + c.Output : a.Number + " " + a.Interval + " " + a.Size));
				}
			}
			// Task numbers count the rows from 0. The second task becomes TaskT19A because its
			// algorithm has an archive parameter, which turns into Arch19Value 0x0201 with
			// interval 1 and size 48. The level-3 parameter 0x0112 does not appear in the tree.
			Assert.Equal(new[] { "TaskT19 0", "TaskT19ParamFloatW 272 True", "TaskT19ParamBoolean 273 False",
				"TaskT19A 1", "Arch19Value 513 1 48", "TaskT19ParamInteger 275 False", "TaskT19ParamInteger 276 False" }, built);

			XmlDocument lib = reader.ConvertConfigToLib();
			Assert.Equal(new[] { "TaskT19", "TaskT19A" }, Values(lib, "/Config/Library/Element/Property[@name='MasterOpc.Kind']/@value"));
			Assert.Equal(new[] { "272", "273", "513", "275", "276" }, Values(lib, "/Config/Library/Element/Element/Property[@name='Number']/@value"));

			// the library's integer items read from a controller
			using (Device device = Tecon19(9))
			{
				// FE D4 read high byte first gives 0xFED4 = -300. 9C FF FF FF read low byte first
				// gives 0xFFFFFF9C = 4294967196.
				device.Set(0x0113, new byte[] { 0xFE, 0xD4, 0, 0 });
				device.Set(0x0114, new byte[] { 0x9C, 0xFF, 0xFF, 0xFF });
				EthChannel channel = Channel(device.ListenTcp(), TSchedulerType.Scada);
				TaskT19 task = Task(channel, "ServerT19", 9, "TaskT19");
				List<ChannelT19> ints = new List<ChannelT19>();
				// The integer items come out in document order, 0x0113 then 0x0114, which is the
				// order the final assertion expects.
				foreach (XmlElement e in lib.SelectNodes("//Element[Property[@name='MasterOpc.Kind']/@value='TaskT19ParamInteger']"))
				{
					ElementOptions o = Rig.Opts("TaskT19ParamInteger", "Целое");
					foreach (XmlElement p in e.SelectNodes("Property"))
						o.With(p.GetAttribute("name"), p.GetAttribute("value"));
					ints.Add((ChannelT19)task.AddChild(o, new ItemCallback()));
				}
				channel.Start();
				try
				{
					Assert.True(Rig.WaitFor(() => ints.All(c => Cb(c).Values.Count > 0), 30000));
				}
				finally
				{
					channel.Stop();
				}
				Assert.Equal(new object[] { (short)-300, 4294967196u }, ints.Select(c => Cb(c).Last.Value));
			}
		}
		finally
		{
			// Deletes the temporary folder even if an assertion failed.
			Directory.Delete(dir, true);
		}
	}

	// Element options from a described element: its kind, name and named properties
	private static ElementOptions Props(XmlElement e)
	{
		ElementOptions o = Rig.Opts(e.GetAttribute("kind"), e.GetAttribute("displayName"));
		// Only properties with a name are copied, and each takes its defaultValue attribute as the
		// value.
		foreach (XmlElement p in e.SelectNodes("Property[@name]"))
			o.With(p.GetAttribute("name"), p.GetAttribute("defaultValue"));
		return o;
	}

	private static string[] Values(XmlDocument d, string xpath)
	{
		// Returns the text of each matched attribute, in document order.
		return d.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.Value).ToArray();
	}
}
