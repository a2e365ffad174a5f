using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

using InSAT.MasterOpc.Common;
using MasterOpc.Torvonix;
using Stubs;

// Builds what the host builds: options by kind, channels as Driver.AddChild makes them, and the state
// that a licence-gated Start sets right after its check.
static class Rig
{
	public static ElementOptions Opts(string kind, string name, params object[] props)
	{
		ElementOptions o = new ElementOptions(kind, name);
		for (int i = 0; i < props.Length; i += 2)
			o.With((string)props[i], props[i + 1]);
		return o;
	}

	// An EthChannel on 127.0.0.1 with SocketPort 20, i.e. the port given in SocketPortAny
	public static ElementOptions EthOptions(string kind, int port, TSchedulerType scheduler, params object[] more)
	{
		ElementOptions o = Opts(kind, kind, "Verbose", "False", "Protocol", 2, "CRC", 0, "SocketType", 1,
			"SocketIP", "127.0.0.1", "SocketPort", 20, "SocketPortAny", port, "DialRetry", 1, "ReadTimout", 1,
			"SchedulerType", (int)scheduler, "SchedulerInterval", 200);
		for (int i = 0; i < more.Length; i += 2)
			o.With((string)more[i], more[i + 1]);
		return o;
	}

	// What ServerT17.Start / ServerT19.Start set right after the licence check
	public static void Started(TTecon server)
	{
		SetField(server, "Started", true);
	}

	private static FieldInfo FieldOf(object o, string name)
	{
		for (Type t = o.GetType(); t != null; t = t.BaseType)
		{
			FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
			if (f != null)
				return f;
		}
		throw new MissingFieldException(name);
	}

	public static object Field(object o, string name)
	{
		return FieldOf(o, name).GetValue(o);
	}

	public static void SetField(object o, string name, object value)
	{
		FieldOf(o, name).SetValue(o, value);
	}

	public static bool WaitFor(Func<bool> condition, int ms = 15000)
	{
		Stopwatch w = Stopwatch.StartNew();
		while (!condition())
		{
			if (w.ElapsedMilliseconds > ms)
				return false;
			Thread.Sleep(50);
		}
		return true;
	}

	// Waits until the device has had no request for 300 ms: a pass has ended
	public static bool BetweenPasses(Device d)
	{
		Func<int> count = () => { lock (d.Requests) return d.Requests.Count; };
		return WaitFor(() => { int n = count(); Thread.Sleep(300); return n == count(); });
	}

	// A Tecon-17 that answers the identification, clock and failure reads of ServerT17.OnTime
	public static Device Tecon17(byte number)
	{
		Device d = new Device { Number = number };
		DateTime now = DateTime.Now;
		d.Set(16670, new byte[] { 3, 0, 0, 0 });
		d.Set(16898, new byte[] { 0, 1, 0, 0 });
		d.Set(16405, new byte[] { (byte)now.Hour, (byte)now.Minute, 0, 0 });
		d.Set(16406, new byte[] { (byte)now.Day, (byte)now.Month, 0, 0 });
		d.Set(16407, new byte[] { (byte)(now.Year / 100), (byte)(now.Year % 100), 0, 0 });
		d.Set(16408, new byte[] { 0, (byte)now.Second, 0, 0 });
		foreach (ushort p in new ushort[] { 16450, 16451, 16963, 17219, 17475 })
			d.Set(p, new byte[8]);
		return d;
	}

	// T17 float bytes: exponent + 128, then a 23-bit fraction with the sign in the top bit
	public static readonly byte[] One = { 0x81, 0x40, 0, 0 };
	public static readonly byte[] TwoAndHalf = { 0x82, 0x50, 0, 0 };

	public static ItemCallback Value(IDriverElement channel, string name, int number)
	{
		ItemCallback cb = new ItemCallback();
		channel.AddChild(Opts("Value", name, "Number", number, "Standard.IsWriteable", "False"), cb);
		return cb;
	}
}
