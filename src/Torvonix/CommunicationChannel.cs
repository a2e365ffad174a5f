using System;
using System.Collections;
using System.Threading;

using InSAT.MasterOpc.Common;

namespace MasterOpc.Torvonix
{
	/// <summary>
	/// Общая часть каналов связи (последовательного и Ethernet): расписание опроса, поток опроса,
	/// контрольные суммы и построение запросов протоколов FT1.2 и старого.
	/// Запрос FT1.2 с 3 байтами данных - короткий кадр 10 C A K d d d CS 16, остальные - длинный
	/// кадр 68 L L 68 C A K ... CS 16; в младшей тетраде C - номер пакета. Запрос старого протокола -
	/// A K ... CS. Параметр передаётся младшим байтом вперёд, при ReverseNumber - старшим.
	/// </summary>
	public abstract class CommunicationChannel : IStartableElement
	{
		// Команды прибору (те же коды, что и в запросах CAN)
		protected const byte CmdRead = 0x02;
		protected const byte CmdWrite = 0x03;
		protected const byte CmdSetAccessLevel = 0x05;
		protected const byte CmdReadIndexed = 0x08;
		protected const byte CmdResetFails = 0x0A;
		// Признак запроса к модулю за адаптером; с типом разъёма - 0xF0 + тип разъёма
		protected const byte ExModuleMark = 0xFD;

		public IElementOptions Options;
		public IItemCallback Callback;
		private IServices _Services;
		public bool Verbose = false;

		public TeconProtocol Protocol = TeconProtocol.FT12;
		public TeconCRC CRC = TeconCRC.Standart;

		protected object Locker = new object();
		protected byte PacketNum = 1;
		protected byte[] Answer = new byte[256];
		protected ArrayList Servers = new ArrayList();

		protected bool Started = false;
		protected Thread runner;

		protected TSchedulerType SchedulerType = TSchedulerType.Scada;
		protected TimeSpan SchedulerInterval = TimeSpan.FromMilliseconds(1000);
		// Пауза между проходами при расписании Scada, мс (берётся из подписки приборов)
		private int NormalTimerInterval = 1000;

		public CommunicationChannel(IElementOptions options, IItemCallback callback)
		{
			Options = options;
			Callback = callback;
			try
			{
				if (Options.Properties.Find("Verbose").Value.ToString() == "True")
					Verbose = true;
			}
			catch (Exception) { }
			try
			{
				SchedulerType = (TSchedulerType)Convert.ToInt32(Options.Properties.Find("SchedulerType").Value.ToString());
			}
			catch (Exception) { }
			try
			{
				SchedulerInterval = TimeSpan.FromMilliseconds(Convert.ToInt32(Options.Properties.Find("SchedulerInterval").Value.ToString()));
			}
			catch (Exception) { }
		}

		public IServices Services
		{
			get { return _Services; }
			set { _Services = value; }
		}

		//***********************************************************************
		//    *** Операции обмена, которые реализуют каналы ***
		//***********************************************************************

		public abstract byte[] ReadShortParam(byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, bool ReverseNumber);
		public abstract byte[] ReadShortParamFromExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, bool ReverseNumber);
		public abstract byte[] ReadLongParam(byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, int DesiredLen, bool ReverseNumber);
		public abstract byte[] ReadIndexedParams(byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, ushort Index, byte Quantity);
		public abstract byte[] ReadIndexedParamsFromExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, ushort Index, byte Quantity);
		public abstract bool SetAccessLevel(byte DeviceNumber, byte MtpChannelNumber, byte level, uint Passwd);
		public abstract bool SetAccessLevelForExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, byte level, uint Passwd);
		public abstract bool WriteParam(byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, bool ReverseNumber, byte len, byte[] val);
		public abstract bool WriteParamToExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, bool ReverseNumber, byte len, byte[] val);
		public abstract bool ResetFails(byte DeviceNumber, byte MtpChannelNumber);
		public abstract bool ResetFailsExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber);

		public abstract void Start();
		public abstract void Stop();
		// Один проход опроса
		public abstract bool InReadThreadProcess();
		public abstract void OnException(Exception ex);

		//***********************************************************************
		//    *** Расписание и поток опроса ***
		//***********************************************************************

		public TSchedulerType GetSchedulerType()
		{
			return SchedulerType;
		}

		/// <summary>
		/// Прибор сообщает период подписки своих значений: он становится паузой между проходами
		/// при расписании Scada.
		/// </summary>
		public virtual void OnChange(TTecon who)
		{
			NormalTimerInterval = who.NormalTimerInterval;
		}

		/// <summary>
		/// Поток опроса: проход, затем пауза по расписанию, пока канал запущен. Ошибка прохода
		/// передаётся в OnException; Stop прерывает поток через Abort.
		/// </summary>
		protected void ReadThreadProcess()
		{
			while (Started)
			{
				try
				{
					InReadThreadProcess();
				}
				catch (ThreadAbortException)
				{
					throw;
				}
				catch (Exception ex)
				{
					OnException(ex);
				}
				switch (SchedulerType)
				{
					case TSchedulerType.Scada:
						Thread.Sleep(NormalTimerInterval);
						break;
					case TSchedulerType.OnDay:
						Thread.Sleep(TimeSpan.FromDays(1));
						break;
					default:
						Thread.Sleep(SchedulerInterval);
						break;
				}
			}
		}

		//***********************************************************************
		//    *** Контрольные суммы (границы включительно) ***
		//***********************************************************************

		// Старый протокол: исключающее ИЛИ байтов
		public byte CountCRCOld(byte[] buf, int from, int to)
		{
			byte crc = 0;
			for (int i = from; i <= to; i++)
				crc ^= buf[i];
			return crc;
		}

		// FT1.2: арифметическая сумма по модулю 256
		public byte CountCRC1(byte[] buf, int from, int to)
		{
			byte crc = 0;
			for (int i = from; i <= to; i++)
				crc = (byte)(crc + buf[i]);
			return crc;
		}

		// Двухбайтовая сумма по модулю 65536, передаётся младшим байтом вперёд
		public ushort CountCRC2(byte[] buf, int from, int to)
		{
			ushort crc = 0;
			for (int i = from; i <= to; i++)
				crc = (ushort)(crc + buf[i]);
			return crc;
		}

		//***********************************************************************
		//    *** Построение запросов ***
		//***********************************************************************

		/// <summary>
		/// Собирает кадр запроса из адреса, команды и данных. Контрольные байты - по режиму CRC:
		/// Standart - сумма; InCRC - двухбайтовая сумма вместо неё; InData - двухбайтовая сумма,
		/// затем сумма всего, что перед ней.
		/// </summary>
		private byte[] Frame(byte[] body)
		{
			ArrayList f = new ArrayList();
			if (Protocol == TeconProtocol.Old)
			{
				f.AddRange(body);
				f.Add(CountCRCOld(body, 0, body.Length - 1));
				return (byte[])f.ToArray(typeof(byte));
			}
			PacketNum++;
			if (PacketNum > 3)
				PacketNum = 1;
			int from;
			if (body.Length == 5)
			{
				f.Add((byte)0x10);
				from = 1;
			}
			else
			{
				f.AddRange(new byte[] { 0x68, (byte)(body.Length + 1), (byte)(body.Length + 1), 0x68 });
				from = 4;
			}
			f.Add((byte)(0x40 | PacketNum));
			f.AddRange(body);
			byte[] b = (byte[])f.ToArray(typeof(byte));
			if (CRC != TeconCRC.Standart)
			{
				ushort crc2 = CountCRC2(b, from, b.Length - 1);
				f.Add((byte)(crc2 & 0xff));
				f.Add((byte)(crc2 >> 8));
				b = (byte[])f.ToArray(typeof(byte));
			}
			if (CRC != TeconCRC.InCRC)
				f.Add(CountCRC1(b, from, b.Length - 1));
			f.Add((byte)0x16);
			return (byte[])f.ToArray(typeof(byte));
		}

		// Адресная часть: прибор, либо адаптер, признак и модуль за ним
		private static byte[] Address(byte AdapterNumber, byte DeviceNumber, byte Mark)
		{
			if (Mark == 0)
				return new byte[] { DeviceNumber };
			return new byte[] { AdapterNumber, Mark, DeviceNumber };
		}

		private static byte[] Concat(params byte[][] parts)
		{
			ArrayList a = new ArrayList();
			foreach (byte[] p in parts)
				a.AddRange(p);
			return (byte[])a.ToArray(typeof(byte));
		}

		private static byte[] Param(ushort ParamNumber, bool ReverseNumber)
		{
			byte lo = (byte)(ParamNumber & 0xff);
			byte hi = (byte)(ParamNumber >> 8);
			return ReverseNumber ? new byte[] { hi, lo } : new byte[] { lo, hi };
		}

		private static byte[] Word(ushort w)
		{
			return Param(w, false);
		}

		private byte[] Query(byte[] address, byte cmd, params byte[][] data)
		{
			return Frame(Concat(address, new byte[] { cmd }, Concat(data)));
		}

		public byte[] ConstructQuery(byte DeviceNumber, ushort ParamNumber, bool ReverseNumber)
		{
			return Query(Address(0, DeviceNumber, 0), CmdRead, Param(ParamNumber, ReverseNumber), new byte[] { 0 });
		}

		public byte[] ConstructQuery(byte AdapterNumber, byte DeviceNumber, ushort ParamNumber, bool ReverseNumber)
		{
			return Query(Address(AdapterNumber, DeviceNumber, ExModuleMark), CmdRead, Param(ParamNumber, ReverseNumber), new byte[] { 0 });
		}

		public byte[] ConstructQuery(byte AdapterNumber, byte DeviceNumber, ushort ParamNumber, bool ReverseNumber, byte ConnectorType)
		{
			return Query(Address(AdapterNumber, DeviceNumber, (byte)(0xF0 + ConnectorType)), CmdRead, Param(ParamNumber, ReverseNumber), new byte[] { 0 });
		}

		public byte[] ConstructQueryIndexedParams(byte DeviceNumber, ushort ParamNumber, ushort Index, byte Quantity)
		{
			return Query(Address(0, DeviceNumber, 0), CmdReadIndexed, Word(ParamNumber), Word(Index), new byte[] { Quantity });
		}

		public byte[] ConstructQueryIndexedParams(byte AdapterNumber, byte DeviceNumber, ushort ParamNumber, ushort Index, byte Quantity)
		{
			return Query(Address(AdapterNumber, DeviceNumber, ExModuleMark), CmdReadIndexed, Word(ParamNumber), Word(Index), new byte[] { Quantity });
		}

		public byte[] ConstructQueryIndexedParams(byte AdapterNumber, byte DeviceNumber, ushort ParamNumber, ushort Index, byte Quantity, byte ConnectorType)
		{
			return Query(Address(AdapterNumber, DeviceNumber, (byte)(0xF0 + ConnectorType)), CmdReadIndexed, Word(ParamNumber), Word(Index), new byte[] { Quantity });
		}

		// Пароль передаётся старшим байтом вперёд, как в запросе CAN
		private static byte[] Password(byte level, uint Passwd)
		{
			return new byte[] { level, (byte)(Passwd >> 24), (byte)(Passwd >> 16), (byte)(Passwd >> 8), (byte)Passwd };
		}

		public byte[] ConstructQuerySetAccessLevel(byte DeviceNumber, byte level, uint Passwd)
		{
			return Query(Address(0, DeviceNumber, 0), CmdSetAccessLevel, Password(level, Passwd));
		}

		public byte[] ConstructQuerySetAccessLevel(byte AdapterNumber, byte DeviceNumber, byte level, uint Passwd)
		{
			return Query(Address(AdapterNumber, DeviceNumber, ExModuleMark), CmdSetAccessLevel, Password(level, Passwd));
		}

		public byte[] ConstructQuerySetAccessLevel(byte AdapterNumber, byte DeviceNumber, byte level, uint Passwd, byte ConnectorType)
		{
			return Query(Address(AdapterNumber, DeviceNumber, (byte)(0xF0 + ConnectorType)), CmdSetAccessLevel, Password(level, Passwd));
		}

		// Значение: длина, затем len байт
		private static byte[] Value(byte len, byte[] val)
		{
			byte[] v = new byte[len + 1];
			v[0] = len;
			Array.Copy(val, 0, v, 1, len);
			return v;
		}

		public byte[] ConstructQueryWriteParam(byte DeviceNumber, ushort ParamNumber, bool ReverseNumber, byte len, byte[] val)
		{
			return Query(Address(0, DeviceNumber, 0), CmdWrite, Param(ParamNumber, ReverseNumber), Value(len, val));
		}

		public byte[] ConstructQueryWriteParam(byte AdapterNumber, byte DeviceNumber, ushort ParamNumber, bool ReverseNumber, byte len, byte[] val)
		{
			return Query(Address(AdapterNumber, DeviceNumber, ExModuleMark), CmdWrite, Param(ParamNumber, ReverseNumber), Value(len, val));
		}

		public byte[] ConstructQueryWriteParam(byte AdapterNumber, byte DeviceNumber, ushort ParamNumber, bool ReverseNumber, byte len, byte[] val, byte ConnectorType)
		{
			return Query(Address(AdapterNumber, DeviceNumber, (byte)(0xF0 + ConnectorType)), CmdWrite, Param(ParamNumber, ReverseNumber), Value(len, val));
		}

		public byte[] ConstructQueryResetFails(byte DeviceNumber)
		{
			return Query(Address(0, DeviceNumber, 0), CmdResetFails, new byte[3]);
		}

		public byte[] ConstructQueryResetFails(byte AdapterNumber, byte DeviceNumber)
		{
			return Query(Address(AdapterNumber, DeviceNumber, ExModuleMark), CmdResetFails, new byte[3]);
		}

		public byte[] ConstructQueryResetFails(byte AdapterNumber, byte DeviceNumber, byte ConnectorType)
		{
			return Query(Address(AdapterNumber, DeviceNumber, (byte)(0xF0 + ConnectorType)), CmdResetFails, new byte[3]);
		}

		//***********************************************************************
		//    *** Разбор ответов, оставленных в Answer ***
		//***********************************************************************

		// Короткий кадр 10 C A d0 d1 d2 d3 CS 16 (в старом протоколе 06 A K d0 d1 d2 d3 CS)
		public byte[] ExtractShortParamFromAnswer()
		{
			return new byte[] { Answer[3], Answer[4], Answer[5], Answer[6] };
		}

		/// <summary>
		/// Длинный кадр 68 h h 68 C A данные CS 16: данные пользователя после C и A. В старом
		/// протоколе h - число принятых байт: данные, затем контрольный байт.
		/// </summary>
		public byte[] ExtractLongParamFromAnswer(int h)
		{
			int from = Protocol == TeconProtocol.Old ? 0 : 6;
			int count = Protocol == TeconProtocol.Old ? h - 1 : h - 2;
			byte[] data = new byte[Math.Max(count, 0)];
			Array.Copy(Answer, from, data, 0, Math.Min(data.Length, Answer.Length - from));
			return data;
		}
	}
}
