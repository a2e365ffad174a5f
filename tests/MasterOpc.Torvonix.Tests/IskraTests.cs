/*
 * Drives the Iskra server against a fresh Firebird database built from the schema script. Each
 * test inserts rows, makes the server and its channels from the option sets the host would pass,
 * puts the server into its running state by hand and then calls its timer handler itself. Started
 * sets the fields a licensed Start would set and launches the reader thread. Ticks fires OnTimer
 * on every poll, so each check on channel values waits inside Ticks. Host and login come from
 * environment variables through Setting, which fails the test when one is empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using InSAT.MasterOpc.Common;
using InSAT.OPC;
using MasterOpc.Iskra;
using Xunit;

// J20-J22: the Iskra server and its channels against a Firebird database made from stubs/IskraDatabase.sql
public class IskraTests
{
	// The server's address and login come from the settings that .ci/run hands over
	static string Setting(string name)
	{
		string value = Environment.GetEnvironmentVariable(name);
		Assert.False(string.IsNullOrEmpty(value), name + " is not set (see README)");
		return value;
	}

	static string Login(string path)
	{
		// Every connection is built from this string, including the one CreateDatabase uses, so
		// all of them share the host, the login and the WIN1251 charset.
		return new FbConnectionStringBuilder { DataSource = Setting("ISKRA_FB_IP"), Database = path, UserID = Setting("ISKRA_FB_LOGIN"),
			Password = Setting("ISKRA_FB_PASSWORD"), Charset = "WIN1251" }.ToString();
	}

	static void Exec(string path, string sql, params object[] values)
	{
		using (FbConnection connection = new FbConnection(Login(path)))
		{
			connection.Open();
			FbCommand command = new FbCommand(sql, connection);
			for (int i = 0; i < values.Length; i++)
				command.Parameters.Add("@p" + i, values[i]);
			command.ExecuteNonQuery();
		}
	}

	// A new database from the stand-in schema, in a temp path the server can write
	static string Database()
	{
		// The GUID name gives each test its own database file, so tests running side by side never
		// see each other's rows.
		string path = Path.Combine(Path.GetTempPath(), "iskra-" + Guid.NewGuid().ToString("N") + ".fdb");
		FbConnection.CreateDatabase(Login(path));
		// Lines starting with -- are dropped before the split, so a semicolon inside a comment
		// cannot cut a statement apart.
		string schema = string.Join("\n", File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IskraDatabase.sql"))
			.Where(line => !line.StartsWith("--")));
		// Splitting on ';' and skipping blank pieces gives one Exec, and so one command, per
		// statement of the script.
		foreach (string statement in schema.Split(';').Where(s => s.Trim().Length > 0))
			Exec(path, statement);
		return path;
	}

	/// <summary>
	/// This VALUES clause is shared by LASTVAL_TBL and DETAIL_TBL. Every insert in the tests passes
	/// time, code and value in that order.
	/// </summary>
	const string Row = " VALUES (@p0, @p1, @p2)";

	static DateTime Local(int minutes)
	{
		// Drops the milliseconds before adding the offset, so a time that is stored and read back
		// compares equal. At 10:15:42.731, Local(-5) gives 10:10:42.000.
		DateTime now = DateTime.Now;
		return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second).AddMinutes(minutes);
	}

	static IskraServer Server(string path, Services services, string verbose = "False")
	{
		// AutoReadChannels is False here. The Advise test passes Verbose True and then looks in
		// the log for the channel's count of sent values.
		return new IskraServer(Rig.Opts("IskraServer", "Искра", "IP", Setting("ISKRA_FB_IP"), "fb_base", path,
			"fb_login", Setting("ISKRA_FB_LOGIN"), "fb_password", Setting("ISKRA_FB_PASSWORD"), "fb_role", "",
			"AutoReadChannels", "False", "Verbose", verbose), new ItemCallback()) { Services = services };
	}

	// A channel as the host adds it; its subscribe period becomes the server's poll interval
	static ItemCallback Channel(IskraServer server, int number, out IskraChannel channel)
	{
		ItemCallback callback = new ItemCallback(TimeSpan.FromMilliseconds(200));
		// Number is the code the channel's rows carry: channel 1 reads the row inserted with code
		// 1.
		channel = (IskraChannel)server.AddChild(Rig.Opts("IskraChannel", "Канал " + number, "Number", number), callback);
		channel.OnChange();
		return callback;
	}

	// Start refuses without the key; this sets what it sets right after the check. The connection is
	// left to the reader, which opens it from the fb_* fields as after a failure.
	static void Started(IskraServer server)
	{
		// Start runs first, so its own check and its log entry happen. The fields below are then
		// set over whatever it left.
		server.Start();
		PropertyCollection p = ((ElementOptions)server.Options).Properties;
		// The IP option maps to fb_ip. The other four options share their field's name, so the
		// loop copies them by reflection.
		server.fb_ip = (string)p["IP"];
		foreach (string name in new[] { "fb_base", "fb_login", "fb_password", "fb_role" })
			typeof(IskraServer).GetField(name).SetValue(server, p[name]);
		Rig.SetField(server, "Started", true);
		Rig.SetField(server, "fbConnection", null);
		// A background thread cannot keep the test process alive if Stop does not end it.
		Thread runner = new Thread(server.ReadThreadProcess) { IsBackground = true };
		Rig.SetField(server, "runner", runner);
		runner.Start();
	}

	// The WinForms timer ticks only under a message loop; the test calls OnTimer as the tick would
	static bool Ticks(IskraServer server, Func<bool> condition)
	{
		// WaitFor polls every 50 ms for up to 15 s, and each poll runs one tick before testing the
		// condition. The server therefore gets as many ticks as the condition needs.
		return Rig.WaitFor(() => { server.OnTimer(null, EventArgs.Empty); return condition(); });
	}

	[Fact]
	public void ChannelsGetTheirRowsAndNotConnectedWhenTheDatabaseFails()
	{
		// Codes 1 and 2 have rows for channels 1 and 2. Code 9 has no channel, and channel 3 has
		// no row, which must leave it NotConnected.
		string path = Database();
		DateTime t1 = Local(-5), t2 = Local(-3);
		Exec(path, "INSERT INTO LASTVAL_TBL" + Row, t1, 1, 12.5);
		Exec(path, "INSERT INTO LASTVAL_TBL" + Row, t2, 2, -3.25);
		Exec(path, "INSERT INTO LASTVAL_TBL" + Row, t2, 9, 7.0);
		Services services = new Services();
		IskraServer server = Server(path, services);
		IskraChannel channel;
		ItemCallback[] all = { Channel(server, 1, out channel), Channel(server, 2, out channel), Channel(server, 3, out channel) };
		Started(server);
		try
		{
			// The log already holds Start's licence refusal, so the running state comes only from
			// Started.
			Assert.True(services.Logger.Contains("нет разрешения на работу"));
			// Waits until both channels that have rows show Good. Channel 3 is checked afterwards
			// because it never turns Good.
			Assert.True(Ticks(server, () => all[0].Last.Quality == OpcQuality.Good && all[1].Last.Quality == OpcQuality.Good));
			Assert.Equal(12.5, all[0].Last.Value);
			// The local time stored in the row comes out as UTC, so the expected value converts t1
			// the same way.
			Assert.Equal(t1.ToUniversalTime(), all[0].Last.Time);
			Assert.Equal(-3.25, all[1].Last.Value);
			Assert.Equal(t2.ToUniversalTime(), all[1].Last.Time);
			Assert.Equal(OpcQuality.NotConnected, all[2].Last.Quality);

			// A forced shutdown with no wait cuts the server's open connection, and the following
			// ticks must notice that failure.
			new FbConfiguration(Login(path)).DatabaseShutdown(FbShutdownMode.Forced, 0);
			// Every channel drops to NotConnected once reads fail, including the two that were
			// Good.
			Assert.True(Ticks(server, () => all.All(c => c.Last.Quality == OpcQuality.NotConnected)));
			Assert.True(services.Logger.Contains("FbException"));
		}
		finally
		{
			server.Stop();
		}
	}

	[Fact]
	public void ChannelListCommandsFollowAddChannelsAndChangeTick()
	{
		// No database settings are given; these commands are checked only for the state they
		// change.
		IskraServer server = new IskraServer(Rig.Opts("IskraServer", "Искра", "Verbose", "False"), new ItemCallback()) { Services = new Services() };
		Assert.True(server.IsEnable("GetChannelsList"));
		Assert.False(server.IsEnable("RemoveChannelsList"));
		Assert.Null(server.ChildElementsDescription);

		// GetChannelsList with no channels sets an empty description and bumps ChangeTick once.
		// The two commands then swap which one is enabled.
		server.Execute("GetChannelsList");
		Assert.False(server.IsEnable("GetChannelsList"));
		Assert.True(server.IsEnable("RemoveChannelsList"));
		Assert.Equal("", server.ChildElementsDescription);
		Assert.Equal(1, server.ChangeTick);

		// Remove sets the description back to null and bumps ChangeTick again. The count of 2
		// shows that the unknown command changed nothing.
		server.Execute("RemoveChannelsList");
		server.Execute("NoSuchCommand");
		Assert.True(server.IsEnable("GetChannelsList"));
		Assert.False(server.IsEnable("NoSuchCommand"));
		Assert.Null(server.ChildElementsDescription);
		Assert.Equal(2, server.ChangeTick);
	}

	[Fact]
	public void AdviseSendsRowsAfterTheStartThenNewerLiveValues()
	{
		string path = Database();
		DateTime now = Local(0);
		// Code 5 has history at -180, -120 and -60 minutes, and code 6 at -90. The Advise starts
		// at -150, so only 2.0 and 3.0 belong in its first batch.
		Exec(path, "INSERT INTO DETAIL_TBL" + Row, now.AddMinutes(-180), 5, 1.0);
		Exec(path, "INSERT INTO DETAIL_TBL" + Row, now.AddMinutes(-120), 5, 2.0);
		Exec(path, "INSERT INTO DETAIL_TBL" + Row, now.AddMinutes(-90), 6, 9.0);
		Exec(path, "INSERT INTO DETAIL_TBL" + Row, now.AddMinutes(-60), 5, 3.0);
		// The current value of code 5, stamped now, must come as the second read, after the
		// history.
		Exec(path, "INSERT INTO LASTVAL_TBL" + Row, now, 5, 4.0);
		Services services = new Services();
		IskraServer server = Server(path, services, "True");
		IskraChannel channel;
		ItemCallback live = Channel(server, 5, out channel);
		Started(server);
		try
		{
			Assert.True(Ticks(server, () => live.Last.Quality == OpcQuality.Good));
			AdviseAnswer answer = new AdviseAnswer();
			// Advise takes its start in UTC, like every time the answer reports.
			channel.Advise(now.AddMinutes(-150).ToUniversalTime(), answer);
			Assert.True(Ticks(server, () => answer.Reads.Count >= 2));
			// One more tick after two reads must not add a third, because the live value has not
			// changed.
			server.OnTimer(null, EventArgs.Empty);
			Assert.Equal(2, answer.Reads.Count);
			Assert.Equal(new object[] { 2.0, 3.0 }, answer.Reads[0].Select(v => v.Value));
			Assert.Equal(now.AddMinutes(-120).ToUniversalTime(), answer.Reads[0][0].Time);
			Assert.True(Rig.WaitFor(() => services.Logger.Contains("Канал 5: отправлено значений: 2")));
			Assert.Equal(4.0, answer.Reads[1].Single().Value);
			Assert.Equal(now.ToUniversalTime(), answer.Reads[1][0].Time);

			// Moving the row a minute later with 5.0 makes it a newer live value. The active
			// Advise must pass it on as a third read.
			Exec(path, "UPDATE LASTVAL_TBL SET SDATE = @p0, SVALUE = @p1 WHERE SCODE = @p2", now.AddMinutes(1), 5.0, 5);
			Assert.True(Ticks(server, () => answer.Reads.Count >= 3));
			Assert.Equal(5.0, answer.Reads[2].Single().Value);

			// After the client cancels, live values reach the channel but no longer the answer
			channel.Cancel();
			Exec(path, "UPDATE LASTVAL_TBL SET SDATE = @p0, SVALUE = @p1 WHERE SCODE = @p2", now.AddMinutes(2), 6.0, 5);
			Assert.True(Ticks(server, () => live.Last.Value.Equals(6.0)));
			// There are still three reads: 6.0 reached the channel's callback but not the
			// cancelled answer.
			Assert.Equal(3, answer.Reads.Count);
		}
		finally
		{
			server.Stop();
		}
	}
}
