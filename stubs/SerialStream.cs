// Stand-in for the serial-port library (SerialStreamReader.SerialStream). It carries the line over TCP,
// as a serial device server does: Open("\\.\COMn") connects to the host:port that the environment
// variable COMn names (for example COM3=127.0.0.1:5003). Read keeps the Win32 timeout rules that
// SetTimeouts gives; the modem lines are kept, and CTS reads false.
using System;
using System.Net.Sockets;

namespace SerialStreamReader
{
	public class SerialStream
	{
		public enum StopBits { One, Two }
		public enum FlowControl { None, DTR }
		public enum Parity { None }

		private Socket socket;
		private int readInterval, readMultiplier, readConstant;

		public bool Dtr { set; private get; }
		public bool Rts { set; get; }
		public bool Break { set; private get; }
		public bool Cts { get { return false; } }

		public void Open(string portName)
		{
			string name = portName.Substring(portName.LastIndexOf('\\') + 1);
			string address = Environment.GetEnvironmentVariable(name);
			if (string.IsNullOrEmpty(address))
				throw new Exception("Порт " + name + " не задан");
			string[] hostPort = address.Split(':');
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socket.NoDelay = true;
			socket.Connect(hostPort[0], int.Parse(hostPort[1]));
		}

		public void Close()
		{
			if (socket != null)
				socket.Close();
			socket = null;
		}

		// Milliseconds: the longest gap between two bytes, the total per byte, the total constant;
		// the write timeouts are not needed over TCP.
		public void SetTimeouts(int readIntervalTimeout, int readTotalMultiplier, int readTotalConstant, int writeTotalMultiplier, int writeTotalConstant)
		{
			readInterval = readIntervalTimeout;
			readMultiplier = readTotalMultiplier;
			readConstant = readTotalConstant;
		}

		public void SetPortSettings(uint baudRate, FlowControl flowControl, Parity parity, int dataBits, StopBits stopBits)
		{
		}

		// The bytes that came within the timeouts; 0 on timeout.
		public int Read(byte[] buffer, int offset, int count)
		{
			DateTime deadline = DateTime.Now.AddMilliseconds(readMultiplier * count + readConstant);
			int got = 0;
			while (got < count)
			{
				int wait = (int)(deadline - DateTime.Now).TotalMilliseconds;
				if (got > 0 && readInterval > 0 && readInterval < wait)
					wait = readInterval;
				if (wait <= 0 || !socket.Poll(wait * 1000, SelectMode.SelectRead))
					break;
				int n = socket.Receive(buffer, offset + got, count - got, SocketFlags.None);
				if (n == 0)
					break;
				got += n;
			}
			return got;
		}

		public void Write(byte[] data)
		{
			socket.Send(data);
		}
	}
}
