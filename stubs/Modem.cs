// Stand-in for a Hayes-compatible modem (a GSM modem takes the same commands) on the serial line, and for
// the telephone network behind it. It listens on TCP on 127.0.0.1, as the serial stand-in carries the line;
// a closed connection is the port closed (DTR dropped), which hangs up. In command mode it echoes (E1 until
// E0) and answers each AT line with result codes, verbose "\r\nOK\r\n" (V1) or numeric "0\r" (V0):
// E, V, Q, X, M, L, Z, &x and +x commands are taken, S registers set; D dials (T tone, P pulse), H hangs up,
// O returns on line; anything else is ERROR. A dialled number in Busy answers BUSY while its count lasts; one
// in Lines is answered by the device stand-in at that TCP port (CONNECT, then the bytes pass both ways); any
// other gives NO CARRIER after S7 seconds. On line, +++ between two guard times (S12, in 1/50 s) returns to
// command mode with OK, the call held.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
	public class Modem : IDisposable
	{
		// Telephone numbers, and the TCP ports of the devices that answer them
		public readonly Dictionary<string, int> Lines = new Dictionary<string, int>();
		// Numbers that answer BUSY, and how many more times
		public readonly Dictionary<string, int> Busy = new Dictionary<string, int>();
		// Command lines as received, without AT (e.g. "DT1001", "H")
		public readonly List<string> Commands = new List<string>();
		public int Connections;

		private readonly List<IDisposable> open = new List<IDisposable>();

		// Listens on TCP; returns the port (0 takes a free one)
		public int ListenTcp(int port = 0)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			lock (open) open.Add(new Device.Closer(listener.Stop));
			Device.Run(() =>
			{
				while (true)
				{
					Socket s = listener.AcceptSocket();
					s.NoDelay = true;
					lock (open) open.Add(s);
					Connections++;
					Device.Run(() => new Session(this, s).Serve());
				}
			});
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		// One opening of the port: the modem's state from reset on
		private class Session
		{
			private readonly Modem modem;
			private readonly Socket host;
			private Socket call;
			private bool online, echo = true, verbose = true;
			private readonly int[] s = new int[100];

			public Session(Modem modem, Socket host)
			{
				this.modem = modem;
				this.host = host;
				Reset();
			}

			private void Reset()
			{
				echo = verbose = true;
				Array.Clear(s, 0, s.Length);
				s[7] = 50;
				s[12] = 50;
			}

			public void Serve()
			{
				try
				{
					StringBuilder line = new StringBuilder();
					byte[] buf = new byte[1024];
					int pluses = 0;
					DateTime last = DateTime.Now;
					while (true)
					{
						int n = host.Receive(buf);
						if (n == 0)
							break;
						if (online)
						{
							// the escape: guard time, +++, guard time (a fifth less before, half after: the line's jitter)
							int guard = s[12] * 16;
							bool plus = Array.TrueForAll(Sub(buf, n), b => b == '+') && pluses + n <= 3
								&& (pluses > 0 || (DateTime.Now - last).TotalMilliseconds >= guard);
							last = DateTime.Now;
							if (plus)
							{
								pluses += n;
								if (pluses < 3)
									continue;
								pluses = 0;
								if (!host.Poll(guard * 500, SelectMode.SelectRead))
								{
									online = false;
									Reply("OK");
									continue;
								}
								call.Send(Encoding.ASCII.GetBytes("+++"));
								continue;
							}
							if (pluses > 0)
								call.Send(Encoding.ASCII.GetBytes(new string('+', pluses)));
							pluses = 0;
							call.Send(Sub(buf, n));
							continue;
						}
						if (echo)
							host.Send(Sub(buf, n));
						for (int i = 0; i < n; i++)
						{
							if (buf[i] != '\r')
							{
								line.Append((char)buf[i]);
								continue;
							}
							string l = line.ToString();
							line.Length = 0;
							int at = l.ToUpperInvariant().IndexOf("AT");
							if (at >= 0)
								Execute(l.Substring(at + 2).Trim());
							last = DateTime.Now;
						}
					}
				}
				catch (SocketException) { }
				catch (ObjectDisposedException) { }
				HangUp();
				host.Close();
			}

			private void Execute(string command)
			{
				lock (modem.Commands) modem.Commands.Add(command);
				string c = command.ToUpperInvariant();
				int i = 0;
				while (i < c.Length)
				{
					char k = c[i++];
					if (k == ' ')
						continue;
					if (k == 'D')
					{
						Dial(c.Substring(i));
						return;
					}
					if (k == '+')
						break;
					if (k == '&')
					{
						i++;
						Number(c, ref i);
						continue;
					}
					if (k == 'S')
					{
						int r = Number(c, ref i);
						if (r >= s.Length || i >= c.Length || c[i] != '=')
						{
							Reply("ERROR");
							return;
						}
						i++;
						s[r] = Number(c, ref i);
						continue;
					}
					int v = Number(c, ref i);
					switch (k)
					{
						case 'E': echo = v != 0; break;
						case 'V': verbose = v != 0; break;
						case 'Z': Reset(); break;
						case 'H': HangUp(); break;
						case 'O':
							if (call == null)
							{
								Reply("NO CARRIER");
								return;
							}
							Reply("CONNECT 9600");
							online = true;
							return;
						case 'Q': case 'X': case 'M': case 'L': break;
						default:
							Reply("ERROR");
							return;
					}
				}
				Reply("OK");
			}

			private void Dial(string rest)
			{
				string number = rest.TrimStart('T', 'P').Replace(" ", "").Replace("-", "");
				int left, port;
				lock (modem.Busy)
				{
					if (modem.Busy.TryGetValue(number, out left) && left > 0)
					{
						modem.Busy[number] = left - 1;
						Reply("BUSY");
						return;
					}
				}
				if (!modem.Lines.TryGetValue(number, out port))
				{
					Thread.Sleep(s[7] * 1000);
					Reply("NO CARRIER");
					return;
				}
				call = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				call.NoDelay = true;
				call.Connect(IPAddress.Loopback, port);
				Socket c = call;
				lock (modem.open) modem.open.Add(c);
				Reply("CONNECT 9600");
				online = true;
				Device.Run(() =>
				{
					byte[] buf = new byte[1024];
					int n;
					while ((n = c.Receive(buf)) > 0)
						if (online && c == call)
							host.Send(Sub(buf, n));
				});
			}

			private void HangUp()
			{
				if (call != null)
					call.Close();
				call = null;
				online = false;
			}

			private void Reply(string text)
			{
				string[] codes = { "OK", "CONNECT", "RING", "NO CARRIER", "ERROR", "", "NO DIALTONE", "BUSY" };
				string code = text.StartsWith("CONNECT") ? "1" : Array.IndexOf(codes, text).ToString();
				host.Send(Encoding.ASCII.GetBytes(verbose ? "\r\n" + text + "\r\n" : code + "\r"));
			}

			private static int Number(string c, ref int i)
			{
				int v = 0;
				while (i < c.Length && char.IsDigit(c[i]))
					v = v * 10 + (c[i++] - '0');
				return v;
			}

			private static byte[] Sub(byte[] buf, int n)
			{
				byte[] d = new byte[n];
				Array.Copy(buf, d, n);
				return d;
			}
		}

		public void Dispose()
		{
			lock (open)
				foreach (IDisposable d in open)
					d.Dispose();
		}
	}
}
