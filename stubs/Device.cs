// Stand-in for the devices on the line: a Tecon controller, a K-104/K-105 adapter with modules behind it,
// and the RS232-CAN / CAN-IP adapter with controllers on its bus. It serves TCP and UDP on 127.0.0.1 (the
// serial stand-in's line is TCP too) and understands the request frames the channels build:
//   FT1.2 short 10 C A K d d d CS 16, long 68 L L 68 C A K ... CS 16 (C low nibble = packet number);
//   old protocol 05 (answered 04), then A K ... CS (XOR); CAN 13-byte frames; the 36-byte CAN adapter setup.
// Commands: 02 read, 03 write (P P len value), 05 access level (level, password high byte first),
// 08 indexed read (P P I I Q), 0A reset failures. After the address, FD (or F0 + connector type) and a
// module number address a module behind an adapter. Every reply is computed from the request and the
// parameter table: 4 bytes go in a short frame, other lengths in a long one; E5 (old protocol 15) for a
// parameter it does not hold or may not give; A2 acknowledges writes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
	public class Device : IDisposable
	{
		public byte Number = 1;
		// Parameter numbers come high byte first (Tecon-19)
		public bool ReverseNumbers;
		// The line carries 13-byte CAN frames (CAN adapter)
		public bool Can;
		public uint Password2;
		public byte AccessLevel = 1;
		// Parameters that need access level 2
		public readonly HashSet<ushort> Level2 = new HashSet<ushort>();
		public int Resets;
		// Spoils the checksum of every reply (a line fault)
		public bool BadChecksum;
		public int Connections;
		public readonly List<byte[]> Requests = new List<byte[]>();
		// Bytes outside the frames, in order (a radio channel number, padding)
		public readonly List<byte> Other = new List<byte>();
		// Modules behind an adapter, or controllers on the CAN bus, by number
		public readonly Dictionary<byte, Device> Modules = new Dictionary<byte, Device>();

		private readonly Dictionary<ushort, byte[]> table = new Dictionary<ushort, byte[]>();
		private readonly Dictionary<long, byte[]> indexed = new Dictionary<long, byte[]>();
		private readonly List<IDisposable> open = new List<IDisposable>();
		private Socket udp;

		public void Set(ushort param, byte[] value) { lock (table) table[param] = value; }

		public byte[] Get(ushort param)
		{
			byte[] v;
			lock (table) return table.TryGetValue(param, out v) ? v : null;
		}

		public void SetIndexed(ushort param, ushort index, byte[] value) { lock (table) indexed[((long)param << 16) | index] = value; }

		private byte[] GetIndexed(ushort param, ushort index)
		{
			byte[] v;
			lock (table) return indexed.TryGetValue(((long)param << 16) | index, out v) ? v : null;
		}

		//***********************************************************************
		//    *** Transport ***
		//***********************************************************************

		// Listens on TCP; returns the port (0 takes a free one)
		public int ListenTcp(int port = 0)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			lock (open) open.Add(new Closer(listener.Stop));
			Run(() =>
			{
				while (true)
				{
					Socket s = listener.AcceptSocket();
					s.NoDelay = true;
					lock (open) open.Add(s);
					Connections++;
					Run(() => Serve(new NetworkStream(s), data => s.Send(data)));
				}
			});
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		// Listens on UDP: each datagram is one request, answered to its sender
		public int ListenUdp(int port = 0)
		{
			udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			udp.Bind(new IPEndPoint(IPAddress.Loopback, port));
			lock (open) open.Add(udp);
			Run(() =>
			{
				byte[] buf = new byte[2048];
				while (true)
				{
					EndPoint from = new IPEndPoint(IPAddress.Any, 0);
					int n = udp.ReceiveFrom(buf, ref from);
					byte[] d = new byte[n];
					Array.Copy(buf, d, n);
					EndPoint to = from;
					Serve(new MemoryStream(d), data => udp.SendTo(data, to));
				}
			});
			return ((IPEndPoint)udp.LocalEndPoint).Port;
		}

		// Sends a packet of the device's own (GPRS registration, alarm) from its UDP port
		public void SendUdp(int port, byte[] packet)
		{
			udp.SendTo(packet, new IPEndPoint(IPAddress.Loopback, port));
		}

		private void Serve(Stream s, Action<byte[]> send)
		{
			try
			{
				int b;
				while ((b = s.ReadByte()) >= 0)
				{
					byte[] reply = null;
					if (Can)
						reply = CanRequest(s, Read(s, (byte)b, 13));
					else if (b == 0x05)
					{
						send(new byte[] { 0x04 });
						reply = OldRequest(s);
					}
					else if (b == 0x10)
						reply = Ft12Request(Read(s, 0x10, 9), 1);
					else if (b == 0x68)
					{
						byte[] head = Read(s, 0x68, 4);
						byte[] f = new byte[head[1] + 6];
						Array.Copy(head, f, 4);
						Array.Copy(Read(s, null, head[1] + 2), 0, f, 4, head[1] + 2);
						reply = Ft12Request(f, 4);
					}
					// other bytes (a radio channel number, padding) come before or after a frame
					else
						lock (Other) Other.Add((byte)b);
					if (reply != null)
						send(reply);
				}
			}
			catch (IOException) { }
			catch (ObjectDisposedException) { }
			catch (SocketException) { }
		}

		private static byte[] Read(Stream s, byte? first, int count)
		{
			byte[] f = new byte[count];
			int got = 0;
			if (first != null)
				f[got++] = first.Value;
			while (got < count)
			{
				int n = s.Read(f, got, count - got);
				if (n <= 0)
					throw new IOException("линия закрыта");
				got += n;
			}
			return f;
		}

		//***********************************************************************
		//    *** Requests ***
		//***********************************************************************

		private byte[] Ft12Request(byte[] f, int from)
		{
			lock (Requests) Requests.Add(f);
			int end = f.Length - 2;
			if (Sum(f, from, end - 1) != f[end] || f[f.Length - 1] != 0x16)
				return null;
			byte c = f[from];
			byte[] ud = new byte[end - from - 1];
			Array.Copy(f, from + 1, ud, 0, ud.Length);
			// acknowledgement of a registration or alarm packet
			if (ud[1] == 0x1A || ud[1] == 0x1B || ud[1] == 0x14)
				return new byte[] { 0xA2 };
			return Address(c & 0x0F, ud, false);
		}

		private byte[] OldRequest(Stream s)
		{
			byte[] h = Read(s, null, 2);
			int n = h[1] == 0x08 || h[1] == 0x05 ? 5 : 3;
			byte[] args = Read(s, null, n);
			if (h[1] == 0x03)
				args = Concat(args, Read(s, null, args[2]));
			byte[] ud = Concat(h, args);
			byte cs = Read(s, null, 1)[0];
			lock (Requests) Requests.Add(ud);
			if (Xor(ud, 0, ud.Length - 1) != cs)
				return new byte[] { 0x15 };
			return Address(0, ud, true);
		}

		// ud: A K data, or adapter, FD / F0 + connector type, module, K, data
		private byte[] Address(int pn, byte[] ud, bool old)
		{
			if (ud[0] != Number)
				return null;
			if (Modules.Count > 0 && (ud[1] & 0xF0) == 0xF0)
			{
				Device m;
				if (!Modules.TryGetValue(ud[2], out m))
					return old ? new byte[] { 0x15 } : new byte[] { 0xE5 };
				byte[] cmd = new byte[ud.Length - 3];
				Array.Copy(ud, 3, cmd, 0, cmd.Length);
				// the module's own reply, carried in the adapter's long frame (connector 2 and up), 68 2B 2B 68 ...:
				// a reply with data is padded to 41 bytes, a refusal is carried as it is
				if (ud[1] != 0xFD && ud[1] != 0xF1)
				{
					byte[] r = m.Command(pn, ud[2], cmd, false, false);
					return Long(pn, Number, r.Length > 1 ? Concat(r, new byte[Math.Max(0, 41 - r.Length)]) : r);
				}
				return m.Command(pn, Number, cmd, old, true);
			}
			byte[] c = new byte[ud.Length - 1];
			Array.Copy(ud, 1, c, 0, c.Length);
			return Command(pn, Number, c, old, false);
		}

		// cmd: K data; the reply carries address a
		private byte[] Command(int pn, byte a, byte[] cmd, bool old, bool viaAdapter)
		{
			byte[] refuse = old ? new byte[] { 0x15 } : new byte[] { 0xE5 };
			ushort p = ReverseNumbers ? (ushort)(cmd[1] << 8 | cmd[2]) : (ushort)(cmd[2] << 8 | cmd[1]);
			lock (table)
			{
				switch (cmd[0])
				{
					case 0x02:
					{
						byte[] v = Get(p);
						if (v == null || (Level2.Contains(p) && AccessLevel < 2))
							return refuse;
						return Data(pn, a, cmd[0], v, old);
					}
					case 0x08:
					{
						ushort param = (ushort)(cmd[2] << 8 | cmd[1]);
						ushort index = (ushort)(cmd[4] << 8 | cmd[3]);
						byte[] all = new byte[0];
						for (int i = 0; i < cmd[5]; i++)
						{
							byte[] v = GetIndexed(param, (ushort)(index + i));
							if (v == null)
								return refuse;
							all = Concat(all, v);
						}
						return Data(pn, a, cmd[0], all, old);
					}
					case 0x03:
					{
						if (Level2.Contains(p) && AccessLevel < 2)
							return refuse;
						byte[] v = new byte[cmd[3]];
						Array.Copy(cmd, 4, v, 0, v.Length);
						Set(p, v);
						return new byte[] { 0xA2 };
					}
					case 0x05:
					{
						uint pwd = (uint)(cmd[2] << 24 | cmd[3] << 16 | cmd[4] << 8 | cmd[5]);
						if (cmd[1] <= 1 || pwd == Password2)
							AccessLevel = cmd[1];
						if (viaAdapter)
							return AccessLevel == cmd[1] ? new byte[] { 0xA2 } : refuse;
						return old ? Data(pn, a, cmd[0], new byte[] { AccessLevel, 0, 0, 0 }, true) : Long(pn, a, new byte[] { AccessLevel });
					}
					case 0x0A:
						Resets++;
						return new byte[] { 0xA2 };
				}
			}
			return refuse;
		}

		private byte[] Data(int pn, byte a, byte k, byte[] v, bool old)
		{
			if (old)
			{
				byte[] f = v.Length == 4 ? Concat(new byte[] { 0x06, a, k }, v, new byte[1]) : Concat(new byte[] { 0x06 }, v, new byte[1]);
				f[f.Length - 1] = (byte)(Xor(f, 1, f.Length - 2) ^ (BadChecksum ? 0xFF : 0));
				return f;
			}
			if (v.Length != 4)
				return Long(pn, a, v);
			byte[] s = Concat(new byte[] { 0x10, (byte)pn, a }, v, new byte[] { 0, 0x16 });
			s[7] = (byte)(Sum(s, 1, 6) + (BadChecksum ? 1 : 0));
			return s;
		}

		private byte[] Long(int pn, byte a, byte[] v)
		{
			byte[] f = Concat(new byte[] { 0x68, (byte)(v.Length + 2), (byte)(v.Length + 2), 0x68, (byte)pn, a }, v, new byte[] { 0, 0x16 });
			f[f.Length - 2] = (byte)(Sum(f, 4, f.Length - 3) + (BadChecksum ? 1 : 0));
			return f;
		}

		//***********************************************************************
		//    *** CAN adapter ***
		//***********************************************************************

		private byte[] CanRequest(Stream s, byte[] v)
		{
			lock (Requests) Requests.Add(v);
			// the adapter's setup block (RS232-CAN): 36 bytes, checksum of the first 35
			if ((v[1] & 0x80) == 0)
			{
				byte[] block = Concat(v, Read(s, null, 23));
				return System.Text.Encoding.ASCII.GetBytes(Xor(block, 0, 34) == block[35] ? "1\r\n" : "0\r\n");
			}
			byte[] res = new byte[13];
			Array.Copy(v, res, 6);
			res[4] = 1;
			Device m;
			if (v[5] != Number || !Modules.TryGetValue(v[0], out m))
				return res;
			ushort p = (ushort)(v[8] << 8 | v[7]);
			byte[] value = null;
			lock (m.table)
			{
				switch (v[6])
				{
					case 0x02:
						value = m.Get(p);
						break;
					case 0x08:
						value = m.GetIndexed(p, (ushort)(v[10] << 8 | v[9]));
						break;
					case 0x03:
						byte[] w = new byte[v[4] - 4];
						Array.Copy(v, 9, w, 0, w.Length);
						m.Set(p, w);
						value = new byte[4];
						break;
					case 0x05:
						if (v[7] <= 1 || (uint)(v[8] << 24 | v[9] << 16 | v[10] << 8 | v[11]) == m.Password2)
							m.AccessLevel = v[7];
						if (m.AccessLevel == v[7])
							value = new byte[] { m.AccessLevel, 0, 0, 0 };
						break;
				}
			}
			if (value == null)
				return res;
			res[4] = 4;
			Array.Copy(value, 0, res, 6, Math.Min(4, value.Length));
			return res;
		}

		//***********************************************************************

		public static byte Sum(byte[] b, int from, int to)
		{
			byte s = 0;
			for (int i = from; i <= to; i++)
				s += b[i];
			return s;
		}

		public static byte Xor(byte[] b, int from, int to)
		{
			byte s = 0;
			for (int i = from; i <= to; i++)
				s ^= b[i];
			return s;
		}

		public static byte[] Concat(params byte[][] parts)
		{
			List<byte> r = new List<byte>();
			foreach (byte[] p in parts)
				r.AddRange(p);
			return r.ToArray();
		}

		internal static void Run(ThreadStart body)
		{
			Thread t = new Thread(() => { try { body(); } catch (Exception) { } });
			t.IsBackground = true;
			t.Start();
		}

		public void Dispose()
		{
			lock (open)
				foreach (IDisposable d in open)
					d.Dispose();
		}

		internal class Closer : IDisposable
		{
			private readonly Action close;
			public Closer(Action close) { this.close = close; }
			public void Dispose() { close(); }
		}
	}
}
