/*
 * Runs a polling channel that talks to metering devices over UDP or TCP. It either dials out to a
 * configured host and port range or, in GPRS and alarm-receiver modes, binds a UDP port and waits
 * for the remote module to announce itself. The constructor reads every setting, Start opens the
 * socket and launches one background thread, and that thread calls OnTime on each child server
 * held in Servers. The overridden read, write, access-level and reset methods share the socket S,
 * the Answer buffer and PacketNum under Locker; each sends a frame with SendToSocket and checks
 * the reply read by ReceiveFromSocket, mostly through GetAnswerShortParam or GetAnswerLongParam.
 * In K104 mode device calls are rerouted through an adapter number, and in K105isp4 mode the
 * connector type taken from the server being polled picks the frame layout.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net;
using InSAT.MasterOpc.Common;
using InSAT.OPC;
using MasterOpc.T19;
using MasterOpc.T17;

namespace MasterOpc.Torvonix
{
	public class EthChannel : CommunicationChannel, IDriverElement, IDynamicGroupElement, ICANChannel
	{
		
		/// <summary>
		/// Host text from the SocketIP setting. Start and InReadThreadProcess first parse it as an
		/// IP literal and, if that throws, resolve it through DNS and take the first address. It
		/// stays empty in GPRS and alarm-receiver modes, which never dial out.
		/// </summary>
		private string SocketIPString = "";
		/// <summary>
		/// The one socket used for every exchange; it is replaced whenever Start or
		/// InReadThreadProcess reconnects, so nothing should keep an older reference to it.
		/// </summary>
		private Socket S;
		/// <summary>
		/// Transport choice, forced to UDP in GPRS and alarm-receiver modes and otherwise taken
		/// from the SocketType setting. It decides between stream sends and per-port datagrams in
		/// SendToSocket, and whether ReceiveFromSocket waits for a full size or returns after one
		/// datagram.
		/// </summary>
		private TSocketType SocketT;
		/// <summary>
		/// Inclusive port range for dial-out exchanges. TCP connects only to SocketPortBegin, while
		/// UDP sends rotate through the whole range; AddChild rewrites both ends for a CANBusIP
		/// adapter.
		/// </summary>
		public int SocketPortBegin;
		public int SocketPortEnd;
		/// <summary>
		/// In dial-out UDP this is the destination port of the next datagram, advanced by
		/// SendToSocket. In GPRS, alarm and K104 modes it is the SocketPortAny port, which Start
		/// binds locally for the two listening modes.
		/// </summary>
		private int CurrentPort;
		/// <summary>
		/// Destination of the current UDP datagram, rebuilt from CurrentPort on each send; for TCP
		/// it holds the endpoint Start connected to.
		/// </summary>
		private IPEndPoint SocketEndPoint;
		private IPAddress SocketIP;
		/// <summary>
		/// Total wait for a reply in milliseconds, since the ReadTimout setting is given in seconds
		/// and multiplied by 1000. ReceiveFromSocket spends it in 100 ms steps, and Start and
		/// InReadThreadProcess also use it as the socket receive timeout.
		/// </summary>
		private int ReadTimout;
		/// <summary>
		/// Number of connection attempts InReadThreadProcess makes when not connected; zero or less
		/// means no attempt, leaving that cycle without a socket.
		/// </summary>
		private int DialRetry;
		/// <summary>
		/// Minimum datagram length, read in GPRS, alarm and K104 modes. Frames are zero-filled up
		/// to it only on the GPRS path of SendToSocket and in the replies of the listening threads.
		/// It stays 0, meaning no padding, when the setting is absent or not a number.
		/// </summary>
		private int PaddingBytes;
		/// <summary>
		/// Operating modes fixed by the constructor. GPRSMode and AlarmRecMode bind a UDP port and
		/// wait for the remote side, K104Mode reroutes every device call through an adapter, and
		/// K105isp4Mode selects connector-specific query builders.
		/// </summary>
		private bool GPRSMode;
		private bool K104Mode;
		private bool K105isp4Mode;
		private bool AlarmRecMode;
		/// <summary>
		/// Adapter address used by K104 mode for every rerouted call: the device_number setting, or
		/// 1 if that is missing or not a byte.
		/// </summary>
		private byte K104AdapterNumber;
		/// <summary>
		/// ChannelT17 alarm modules created by AddChild. AlarmsRecThreadProcess matches their
		/// Number against the logical number of each record in a relayed alarm frame.
		/// </summary>
		protected ArrayList AlarmModules = new ArrayList();
		/// <summary>
		/// ChannelValue items created by AddChild for kind ValueD; their Number, 0 to 31, selects
		/// one alarm bit of a direct alarm frame.
		/// </summary>
		protected ArrayList ChannelValues = new ArrayList();
		private const int delta27 = 6;
		/// <summary>
		/// Set when a server or CAN bus adapter is added. AddChild refuses a CAN bus adapter while
		/// it is set, and RemoveChild clears it.
		/// </summary>
		private bool serverAdded = false;
		/// <summary>
		/// Sender of the last recognised authorization or alarm frame. It is null until one
		/// arrives, and GPRSReadThreadProcess does no interval polling before then.
		/// </summary>
		private EndPoint WhereSend;
		/// <summary>
		/// The same sender as an IPEndPoint, rebuilt from the text of WhereSend. SendToSocket sends
		/// every GPRS request here, so a new authorization from another address redirects all later
		/// polls.
		/// </summary>
		private IPEndPoint WhereSendIpe;
		
		/// <summary>
		/// True while S is ready for dial-out exchanges. It is cleared after every non-Scada TCP
		/// cycle and on socket errors, so that the next InReadThreadProcess call reconnects.
		/// </summary>
		private bool connected = false;
		
		/// <summary>
		/// Frame layout selector for K105isp4 mode, starting at 1. Before each server's OnTime it
		/// is replaced by that server's GetConnectorType when the server is a TTecon, so it holds
		/// the value of the server currently polling.
		/// </summary>
		private byte ConnectorType = 1;
		
		/// <summary>
		/// Generated alarm-item description returned by ChildElementsDescription. AddChannels
		/// records whether it was built, and channels counts the builds so that ChangeTick changes
		/// each time.
		/// </summary>
		private String AutoChannels = "";
		private long channels = 0;
		private bool AddChannels = false;

		public EthChannel(IElementOptions options, IItemCallback callback, bool _GPRSMode, bool _AlarmRecMode, bool _K104Mode, bool _K105isp4Mode):base(options, callback)
		{
			// Settings are read in a fixed order, and some are ignored by mode. GPRS and alarm
			// modes skip SocketIP and DialRetry, alarm mode skips CRC, and GPRS, alarm and K104
			// modes force FT12. A setting read outside a try block that fails to convert throws
			// out of the constructor.
			GPRSMode = _GPRSMode;
			AlarmRecMode = _AlarmRecMode;
			K104Mode = _K104Mode;
			K105isp4Mode = _K105isp4Mode;
			// Verbose sends every transmitted and received frame, plus extra progress messages, to
			// Services.Logger.
			if(Options.Properties.Find ("Verbose").Value.ToString() == "True")
			{
				this.Verbose = true;
			}
			if(GPRSMode || AlarmRecMode || K104Mode)
			{
				this.Protocol = TeconProtocol.FT12;
			} else 
			{
				this.Protocol = (TeconProtocol)(Convert.ToInt32(Options.Properties.Find ("Protocol").Value.ToString()));
			}
			if(AlarmRecMode)
			{
			} else {
				this.CRC = (TeconCRC)(Convert.ToInt32(Options.Properties.Find ("CRC").Value.ToString()));
			}
			if(GPRSMode || AlarmRecMode)
			{
				// UDP is forced here because these modes bind a local port and answer whichever
				// address sent the authorization or alarm frame.
				this.SocketT = TSocketType.UDP;
			} else 
			{
				SocketT = (TSocketType)(Convert.ToInt32(Options.Properties.Find ("SocketType").Value.ToString()));
			}
			if(GPRSMode || AlarmRecMode)
			{
			} else
			{
				try	{
					// Only this lookup is wrapped, so a missing address comes out as a message
					// naming the configuration rather than as a raw conversion error.
					SocketIPString = Options.Properties.Find ("SocketIP").Value.ToString ();
				} catch(Exception)
				{
					throw new Exception(Options.Context.ConfigurationName + ": Не задан IP-адрес или DNS-имя");
				}
			}
			if(GPRSMode || AlarmRecMode)
			{
			} else
			{
				DialRetry = Convert.ToInt16 (Options.Properties.Find ("DialRetry").Value.ToString ());
			}
			// Example: a setting of 5 gives 5000 ms, which is 50 polls of 100 ms in
			// ReceiveFromSocket.
			ReadTimout = Convert.ToInt32 (Options.Properties.Find ("ReadTimout").Value.ToString ())*1000;
			
			if(GPRSMode || AlarmRecMode || K104Mode)
			{
				try
				{
					PaddingBytes = Convert.ToInt16 (Options.Properties.Find ("PaddingBytes").Value.ToString ());
				} catch(Exception)
				{}
			}
			
			// Определение порта или диапазона портов, через который надо подключиться
			if(GPRSMode || AlarmRecMode || K104Mode)
			{
				// The listening and adapter modes use the single SocketPortAny port as both ends
				// of the range.
				CurrentPort = Convert.ToInt32 (Options.Properties.Find ("SocketPortAny").Value.ToString ());
				SocketPortBegin = CurrentPort;
				SocketPortEnd = CurrentPort;
			} else 
			{
				int N = Convert.ToInt32 (Options.Properties.Find ("SocketPort").Value.ToString ());
				// SocketPort holds a code rather than a port. 0 to 7 pick one port from 51952, 8
				// picks the whole 51952 to 51959 range, 10 to 17 pick one port from 51960, 18
				// picks 51960 to 51967, and 20 takes SocketPortAny. Example: 3 gives 51955 and 12
				// gives 51962. Any other code leaves both ends and CurrentPort at 0.
				if(N >= 0 && N <= 7)
				{
					SocketPortBegin = 51952 + N;
					SocketPortEnd = 51952 + N;
					CurrentPort = SocketPortBegin;
				} else if( N == 8)
				{
					SocketPortBegin = 51952;
					SocketPortEnd = 51959;
					CurrentPort = SocketPortBegin;
				} else if( N>=10 && N <= 17)
				{
					SocketPortBegin = 51960 + N - 10;
					SocketPortEnd = 51960 + N - 10;
					CurrentPort = SocketPortBegin;
				} else if( N == 18)
				{
					SocketPortBegin = 51960;
					SocketPortEnd = 51967;
					CurrentPort = SocketPortBegin;
				} else if( N == 20)
				{
					SocketPortBegin = Convert.ToInt32 (Options.Properties.Find ("SocketPortAny").Value.ToString ());
					SocketPortEnd = SocketPortBegin;
					CurrentPort = SocketPortBegin;
				}
			}
			if(K104Mode)
			{
				try
				{
					K104AdapterNumber = Convert.ToByte (Options.Properties.Find ("device_number").Value.ToString ());
				} catch(Exception)
				{
					K104AdapterNumber = 1;
				}
			}
		}
		
		// Отправка в сокет с проверкой деталей исполнения для разных транспортных протоколов и типов каналов связи
		private void SendToSocket(byte[] q)
		{
			// GPRS requests go to the endpoint learned from the last authorization frame. Stale
			// datagrams are drained first, so the next read sees only the answer to this request.
			// Example: a 9-byte frame with PaddingBytes 16 goes out as 16 bytes with the last 7
			// zero, and the padded frame is what gets logged.
			if(this.GPRSMode) // GPRS
			{
				// Очистили приёмник от непрочитанных данных
				while (S.Available > 0) {
					byte[] OldAnswer = new byte[S.Available];
					S.Receive(OldAnswer, 0, S.Available, SocketFlags.None);
				}
				// Если посылка короче, чем надо дополнили их пустыми байтами
				if(q.Length < PaddingBytes) {
					byte[] NewQ = new byte[PaddingBytes];
					for(int i=0; i<q.Length; i++) {
						NewQ[i] = q[i];
					}
					if(Verbose) {
						Services.Logger.AddFrame(NewQ, FrameKind.Tx, this.Options.Context.ConfigurationName);
					}
					S.SendTo(NewQ, WhereSendIpe);
				} else { // отправка в сокет
					if(Verbose) {
						Services.Logger.AddFrame(q, FrameKind.Tx, this.Options.Context.ConfigurationName);
					}
					S.SendTo(q, WhereSendIpe);
				}
			} else {
				// TCP writes to the stream connected by Start or InReadThreadProcess; the port
				// range plays no part here.
				if(SocketT == TSocketType.TCP) { // TCP, все нормально
					if(Verbose) {
						Services.Logger.AddFrame(q, FrameKind.Tx, this.Options.Context.ConfigurationName);
					}
					S.Send(q);
				} else { // UDP, надо работать через несколько портов
					// The endpoint is built from CurrentPort before it advances, so consecutive
					// requests rotate through the range. Example: range 51952 to 51959 sends to
					// 51952, 51953 and so on up to 51959, then wraps back to 51952; a single-port
					// range keeps the same port.
					SocketEndPoint = new System.Net.IPEndPoint(this.SocketIP, this.CurrentPort);
					if(Verbose) {
						Services.Logger.AddFrame(q, FrameKind.Tx, this.Options.Context.ConfigurationName);
					}
					// Очистили приёмник от непрочитанных данных
					while (S.Available > 0)
					{
						byte[] OldAnswer = new byte[S.Available];
						S.Receive(OldAnswer, 0, S.Available, SocketFlags.None);
					}
					S.SendTo(q, SocketEndPoint);
					if(this.CurrentPort == this.SocketPortEnd)
					{
						this.CurrentPort = this.SocketPortBegin;
					} else
					{
						this.CurrentPort++;
					}
				}
			}
		}
		
		// Прием из сокета с проверкой деталей исполнения для разных транспортных протоколов и типов каналов связи
		// Возвращает количество принятых байт
		private int ReceiveFromSocket(byte[] buf, int offset, int size, SocketFlags flags)
		{
			// Polls Available every 100 ms until sleeps worth ReadTimout have passed, and returns
			// 0 if nothing arrived in that time. TCP keeps appending at offset plus the bytes
			// already read until size bytes are in; UDP returns after the first nonempty datagram,
			// whatever its length. Example: size 13 over TCP arriving as 8 and then 5 bytes takes
			// two reads and returns 13.
			int time = 0; // время ожидания ответа
			int TotalRead = 0;
			// Both timeouts are reset to one second on every call. This replaces the ReadTimout
			// value that Start and InReadThreadProcess set, for any later blocking receive on the
			// same socket.
			S.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 1000); // таймаут на чтение из сокета 1 сек
			S.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 1000);
			while(time < ReadTimout) {	// ждем ответа не дольше чем ReadTimout
				if (S.Available > 0) {
					int RealRead = 0;
					// приняли ответ, свернули цикл при TS_TCP
					if(SocketT == TSocketType.TCP) {
						RealRead = S.Receive(buf, offset + TotalRead, size - TotalRead, flags);
					} else {
						// The sender filled into cep is not used afterwards.
						System.Net.EndPoint cep = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
						RealRead = S.ReceiveFrom(buf, (offset + TotalRead), (size - TotalRead), flags, ref cep);
					}
					if(RealRead > 0) {
						// Выделили то, что реально прочитано
						byte[] HisAnswer = new byte[RealRead];
						for(int i = 0; i < RealRead; i++) {
							HisAnswer[i] = buf[i + offset + TotalRead];
						}
						if(Verbose) {
							Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
						}
						TotalRead += RealRead;
						if (TotalRead >= size || SocketT != TSocketType.TCP) {
							break;
						}
					}
				}
				Thread.Sleep(100);
				time += 100; // по 100мсек
			}
			return TotalRead;
		}
		
		public byte[] ReadShortParamCAN(byte AdapterNumber, byte DeviceNumber, UInt16 ParamNumber)
		{
			// Builds a fixed 13-byte CAN request. Byte 0 is the device, byte 1 is 0x80 plus
			// PacketNum in bits 5 and 6, bytes 5 to 8 hold adapter, command and parameter number
			// low byte first, and bytes 9 to 12 stay zero. Example: PacketNum 2 and parameter
			// 0x1234 give byte 1 0xC0, byte 7 0x34 and byte 8 0x12. The reply must be exactly 13
			// bytes, and its data bytes 6 to 9 are returned.
			lock(Locker)
			{
				byte[] query = new byte[13];
				byte[] CanAnswer = new byte[13];
				
				query[0] = DeviceNumber;
				query[1] = (byte)(0x80 + (this.PacketNum << 5)); // PrPrKv + PacketNum
				query[2] = 0;
				query[3] = 0;	// TransportNumber
				query[4] = 4;	//CommandLen (irrelevant in responces)
				query[5] = AdapterNumber; // receiver Adapter Number
				query[6] = CmdRead;	// receiver command code
				query[7] = (byte)(ParamNumber & 0xff);	// Param Number
				query[8] = (byte)((ParamNumber &0xff00) >> 8);
				
				SendToSocket(query);
				
				if(ReceiveFromSocket(CanAnswer, 0, 13, SocketFlags.None) != 13) { 
					throw new Exception(this.Options.Context.ConfigurationName + ": Нет ответа от устройства или ответ неполный");
				}
				
				if(CanAnswer[4] == 0x01) {
					throw new Exception(this.Options.Context.ConfigurationName + ": отрицательная квитанция в ответе");
				}
				if(CanAnswer[4] == 0x06) {
					throw new Exception(this.Options.Context.ConfigurationName + ": не готов внешний параметр");
				}
				
				byte AnsPacketNum = (byte)((CanAnswer[1]&0x60) >> 5);
				// A reply packet number of 0 is accepted as matching any request. Any other value
				// must equal the one sent, which rejects a late answer to an earlier request.
				if(AnsPacketNum != 0 && AnsPacketNum != this.PacketNum) {
					throw new Exception(this.Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе");
				}
				
				// PacketNum advances only after a fully checked reply and cycles 1, 2, 3, 1. After
				// a failed request, the next one therefore reuses the same number.
				this.PacketNum++;
				if(this.PacketNum > 3) {
					this.PacketNum = 1;
				}
				
				return new byte[4] { CanAnswer[6], CanAnswer[7], CanAnswer[8], CanAnswer[9] };
			}
		}	
		
		public byte[] ReadIndexedParamCAN(byte AdapterNumber, byte DeviceNumber, UInt16 ParamNumber, UInt16 Index, byte Quantity)
		{
			// Reads Quantity consecutive indexes with one CAN request each, giving every element
			// up to three attempts before the whole call fails. Example: Index 10 and Quantity 3
			// request indexes 10, 11 and 12 and place their four data bytes at result offsets 0, 4
			// and 8. Quantity 0 returns an empty array without sending anything.
			lock(Locker)
			{
				byte[] query = new byte[13];
				byte[] CanAnswer = new byte[13];
				byte[] ParamsAnswer = new byte[4 * Quantity];
			
				for(int j=0; j < Quantity; j++) {
					int tries = 3;
					do {
						try {
							query[0] = DeviceNumber;
							query[1] = (byte)(0x80 + (this.PacketNum << 5)); // PrPrKv + PacketNum
							query[2] = 0;
							query[3] = 0;	// TransportNumber
							query[4] = 6;	//CommandLen (irrelevant in responces)
							query[5] = AdapterNumber; // receiver Adapter Number
							query[6] = CmdReadIndexed;	// receiver command code
							query[7] = (byte)(ParamNumber & 0xff);	// Param Number
							query[8] = (byte)((ParamNumber &0xff00) >> 8);
							// The index is split low byte first after adding j, so Index 0x00FF
							// with j 1 sends 0x00 and then 0x01.
							query[9] = (byte)(((Index + j) &0xff));	// iIndex
							query[10] = (byte)((((Index + j) &0xff00) >> 8));
							
							SendToSocket(query);
							
							int Len = ReceiveFromSocket(CanAnswer, 0, 13, SocketFlags.None);
							if(Verbose) {
								Services.Logger.AddFrame(CanAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
							}
							if(Len != 13) { 
								throw new Exception("Нет ответа от устройства или ответ неполный");
							}
							
							if(CanAnswer[4] == 0x01) {
								throw new Exception("Отрицательная  квитанция в ответе");
							}
							if(CanAnswer[4] == 0x06) {
								throw new Exception("Не готов внешний параметр");
							}
							
							byte AnsPacketNum = (byte)((CanAnswer[1]&0x60) >> 5);
							if(AnsPacketNum != 0 && AnsPacketNum != this.PacketNum) {
								throw new Exception(this.Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе");
							}
							
							ParamsAnswer[j*4] = CanAnswer[6];
							ParamsAnswer[j*4+1] = CanAnswer[7];
							ParamsAnswer[j*4+2] = CanAnswer[8];
							ParamsAnswer[j*4+3] = CanAnswer[9];
							
							break;
						}
						catch (Exception ex) {
							// Any failure of one element, including a packet-number mismatch,
							// costs only one attempt. The do loop repeats the same element until
							// it succeeds or tries reaches 0.
							if(Verbose) {
								Services.Logger.AddMessage(this.Options.Context.ConfigurationName + " Exception: " + ex.Message);
							}
							tries--;
						}
						if(tries == 0) {
							throw new Exception("Ошибка чтения индексного параметра");
						}
					}
					while(true);
				}
				
				// PacketNum advances once per call, not per element, so every request of this call
				// carries the same packet number.
				this.PacketNum++;
				if(this.PacketNum > 3) {
					this.PacketNum = 1;
				}
				
				return ParamsAnswer;
			}
		}	
		
		// Разбор ответа на чтение короткого параметра протокола Тэкон
		private int GetAnswerShortParam(byte DeviceNumber)
		{
			// Reads one Tecon answer into Answer and tells the caller how to extract it. 0 means a
			// short acknowledgement frame for ExtractShortParamFromAnswer; a positive number means
			// a 68-framed answer for ExtractLongParamFromAnswer. In FT12, timeouts, E5 receipts,
			// packet-number mismatches and checksum failures throw. DeviceNumber is compared with
			// byte 2 of a short acknowledgement.
			int count = 0;
			bool StartReceived = false;
			int num;
			switch(this.Protocol) {
				case TeconProtocol.Old :
					// Old protocol over TCP: up to 256 stray bytes are skipped while waiting for
					// the 0x06 start byte, and a 0x15 byte signals an error in the request. The
					// rest, up to 255 bytes, is then read at offset 1. The Old path ends at the
					// final return 0, so its data is taken by the short extraction.
					if(this.SocketT == TSocketType.TCP) {
						this.Answer[0] = 0;
						while(! StartReceived && count < 256) {
							// Ждем преамбулу (6)
							num = ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None);
							if(num > 0) {
								if(this.Answer[0] == 0x06) {
									// приняли (6)
									StartReceived = true;
								} else if(this.Answer[0] == 0x15) {
									throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка в запросе");
								} else {
									count++;
								}
							} else {
								throw new Exception(this.Options.Context.ConfigurationName + ": Таймаут");
							}
						} // while
						// Считываем остальное
						num = ReceiveFromSocket(this.Answer, 1, 255, SocketFlags.None);
						if(num > 2) {
							byte[] HisAnswer = new byte[num+1];
							for(int i=0; i<num+1; i++) {
								HisAnswer[i] = this.Answer[i];
							}
							if(Verbose) {
								Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
							}
						}
					} else {
						// Over UDP the whole datagram lands at offset 0, and num is decreased by
						// one so that Answer[num] is its last byte, which the checksum test reads.
						// Example: a 10-byte datagram gives num 9 and checks Answer[9].
						num = ReceiveFromSocket(this.Answer, 0, this.Answer.Length, SocketFlags.None);
						if(num > 1) {
							num--;
						}
						if(num > 0) {
							byte[] HisAnswer = new byte[num+1];
							for(int i=0; i<num+1; i++) {
								HisAnswer[i] = this.Answer[i];
							}
							if(Verbose) {
								Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
							}
						}
					}
					if(CountCRCOld(this.Answer, 1, num-1) != this.Answer[num]) {
						throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
					}
					break;
				case TeconProtocol.FT11:
					throw new Exception("Протокол FT1.1 не поддерживается");
				case TeconProtocol.FT12:
					// FT12 over TCP reads byte by byte and keeps every byte in TotalAnswer. This
					// lets a long 68 L L 68 header be recognised from the first four bytes while
					// the loop is still waiting for the 0x10 start of a short acknowledgement.
					if(this.SocketT == TSocketType.TCP) {
						int KolBytes = 0;
						byte[] TotalAnswer = new byte[256];
						while(! StartReceived && count < 256) {
							// Ждем квитанцию (16)
							num = ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None);
							if(num > 0) {
								TotalAnswer[KolBytes++] = this.Answer[0];
								if(this.Answer[0] == 0x10) {
									// приняли (16)
									StartReceived = true;
								} else {
									// Once four bytes form a valid header, L plus 2 more bytes are
									// read: L body bytes and two trailing bytes. The whole frame
									// of L plus 6 bytes is then logged. Example: 68 0C 0C 68 reads
									// 14 more bytes into Answer from index 4 onwards.
									if(KolBytes == 4 && TotalAnswer[0] == 0x68 && TotalAnswer[3] == 0x68 && TotalAnswer[1] == TotalAnswer[2]) {
										for(int i=0; i<4; i++) {
											this.Answer[i] = TotalAnswer[i];
										}
										int AnswerLen = this.Answer[1];
										num = ReceiveFromSocket(this.Answer, 4, AnswerLen+2, SocketFlags.None);
										if(num == (AnswerLen+2)) {
											byte[] HisAnswer = new byte[AnswerLen+6];
											for(int i=0; i<AnswerLen+6; i++) {
												HisAnswer[i] = this.Answer[i];
											}
											if(Verbose) {
												Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
											}
											// In 68-framed answers the packet number is the low
											// nibble of byte 4, with 0 accepted as a wildcard.
											byte AnsPacketNum = (byte)(this.Answer[4] & 0x0F);
											if(AnsPacketNum != 0 && AnsPacketNum != this.PacketNum) {
												throw new Exception(this.Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе");
											}
											// The CRC setting decides where the checksum sits.
											// Standart is one CountCRC1 byte right after the body;
											// InCRC is a CountCRC2 word in the two bytes after the
											// body, low byte first; InData checks a CountCRC1 byte
											// at 9 together with a CountCRC2 word at bytes 7 and
											// 8. Example: with L 8 and Standart the checksum is
											// Answer[12].
											switch(CRC) {
												case TeconCRC.Standart:
													if(CountCRC1(this.Answer, 4, 4+AnswerLen-1) != this.Answer[4 + AnswerLen]) {
														throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
													}
													break;
												case TeconCRC.InData:
													byte CRCInDataInAnswer = CountCRC1(this.Answer, 4, 4+AnswerLen-1);
													UInt16 CRCInCRCInAnswer = CountCRC2(this.Answer, 4, 4+AnswerLen-3);
													if(CRCInDataInAnswer != this.Answer[9] || CRCInCRCInAnswer != ((this.Answer[8]<<8)|(this.Answer[7]))) {
														throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
													}
													break;
												case TeconCRC.InCRC:
													if(CountCRC2(this.Answer, 4, 4+AnswerLen-1) != ((this.Answer[4 + AnswerLen + 1]<<8)|(this.Answer[4 + AnswerLen]))) {
														throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
													}
													break;
											}
											return AnswerLen;
										} else {
											throw new Exception (this.Options.Context.ConfigurationName + ": Неизвестный ответ от устройства, начинается с " + this.Answer[0] + ", длинна: " + (AnswerLen + 2));
										}
									}
									if(this.Answer[0] == 0xe5) {
										// 0х E5
										throw new Exception (": Квитанция E5 (нет доступа к параметру)");
									}
									count++;
								}
							} else {
								throw new Exception(this.Options.Context.ConfigurationName + ": Таймаут");
							}
						} // while
						// Считываем остальное
						num = ReceiveFromSocket(this.Answer, 1, 8, SocketFlags.None);
						if(num > 0) {
							byte[] HisAnswer = new byte[num+1];
							for(int i=0; i<num+1; i++) {
								HisAnswer[i] = this.Answer[i];
							}
							if(Verbose) {
								Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
							}
						}
					} else {
						// Over UDP a 9-byte datagram gives num 8 after the decrement, which
						// matches the short-acknowledgement test below.
						num = ReceiveFromSocket(this.Answer, 0, this.Answer.Length, SocketFlags.None);
						if(num > 1) {
							num--;
						}
						if(num > 0) {
							byte[] HisAnswer = new byte[num+1];
							for(int i=0; i<num+1; i++) {
								HisAnswer[i] = this.Answer[i];
							}
							if(Verbose) {
								Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
							}
						}
					}
				// Short acknowledgement: exactly 8 bytes after the 0x10 start, addressed by
				// DeviceNumber in byte 2, with the packet number in the low nibble of byte 1.
				// Returning 0 tells the caller to use the short extraction.
				if(num == 8 && this.Answer[0] == 0x10 && this.Answer[2] == DeviceNumber) {
						// 10 2A )Д1+1) 07 ЦРС
						byte AnsPacketNum = (byte)(this.Answer[1] & 0x0F);
						if(AnsPacketNum != 0 && AnsPacketNum != this.PacketNum) {
							throw new Exception(this.Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе");
						}
						// Standart checks CountCRC1, called with 1 and 6, against byte 7; the
						// two-byte variants read a word from bytes 7 and 8, low byte first.
						switch(CRC) {
								case TeconCRC.Standart:
									if(CountCRC1(this.Answer, 1, 1+6-1) != this.Answer[7]) {
										throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
									}
									break;
								case TeconCRC.InData:
									byte CRCInDataInAnswer = CountCRC1(this.Answer, 1, 1 + 8 -1);
									UInt16 CRCInCRCInAnswer = CountCRC2(this.Answer, 1, 1 + 6 -1);
									if(CRCInDataInAnswer != this.Answer[9] || CRCInCRCInAnswer != ((this.Answer[8]<<8)|(this.Answer[7]))) {
										throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
									}
									break;
								case TeconCRC.InCRC:
									if(CountCRC2(this.Answer, 1, 1 + 6 -1) != ((this.Answer[8]<<8)|(this.Answer[7]))) {
										throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
									}
									break;
						}
						return 0;
					} else {
						if(num == 0) {
							throw new Exception(this.Options.Context.ConfigurationName + ": Таймаут");
						} else if(this.Answer[0] == 0xe5) {
							// 0х E5
							throw new Exception (": Квитанция E5 (нет доступа к параметру)");
						} else {
							// A UDP datagram that is not a short acknowledgement needs more than
							// four bytes, starting 68 L L 68. It is then checked like the TCP long
							// answer, but the return value is num, the datagram length minus one,
							// instead of L.
							if(num > 3) {
								int FrameLen = this.Answer[1];
								if(this.Answer[0] == 0x68 && this.Answer[3] == 0x68 && this.Answer[1] == this.Answer[2]) {
									// Разбор ответа на чтение короткого параметра протокола ТЭКОН-19 
									byte AnsPacketNum = (byte)(this.Answer[4] & 0x0F);
									if(AnsPacketNum != 0 && AnsPacketNum != this.PacketNum) {
										throw new Exception(this.Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе");
									}
									// начиная с 4-го байта - разбор ответа на команду 1А - зависит от CRC
									switch(CRC) {
										case TeconCRC.Standart:
											if(CountCRC1(this.Answer, 4, 4+FrameLen-1) != this.Answer[4 + FrameLen]) {
												throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
											}
											break;
										case TeconCRC.InData:
											byte CRCInDataInAnswer = CountCRC1(this.Answer, 4, 4+FrameLen-1);
											UInt16 CRCInCRCInAnswer = CountCRC2(this.Answer, 4, 4+FrameLen-3);
											if(CRCInDataInAnswer != this.Answer[9] || CRCInCRCInAnswer != ((this.Answer[8]<<8)|(this.Answer[7]))) {
												throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
											}
											break;
										case TeconCRC.InCRC:
											if(CountCRC2(this.Answer, 4, 4+FrameLen-1) != ((this.Answer[4+FrameLen+1]<<8)|(this.Answer[4+FrameLen]))) {
												throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
											}
											break;
									}
									return num;
								} else {
									throw new Exception (this.Options.Context.ConfigurationName + ": Неизвестный ответ от устройства, начинается с " + this.Answer[0] + ", длинна: " + (num + 1));
								}
							} else {
								throw new Exception (this.Options.Context.ConfigurationName + ": Неизвестный ответ от устройства, начинается с " + this.Answer[0] + ", длинна: " + (num+1));
							}
						}
					}
			}
			// FT11 throws above, so this is reached after the Old path accepts its checksum or
			// when the protocol value matches no case.
			return 0;
		}
		
		// Чтение короткого параметра
		public override byte[] ReadShortParam(byte DeviceNumber, byte MtpChannelNumber, UInt16 ParamNumber, bool ReverseNumber)
		{
			// K104 mode hands the call to the adapter path with K104AdapterNumber. Everything else
			// is one request and reply under Locker, so no other exchange can interleave frames on
			// S or overwrite Answer in between.
			if(K104Mode) {
				return ReadShortParamFromExModule(K104AdapterNumber, DeviceNumber, MtpChannelNumber, ParamNumber, ReverseNumber);
			}
			lock(Locker) {
				byte[] query = this.ConstructQuery(DeviceNumber, ParamNumber, ReverseNumber);
				// Every request of this kind waits 100 ms before sending; ReadIndexedParams and
				// ReadIndexedParamsFromExModule have no such pause.
				Thread.Sleep (100);
				
				// The Old protocol first sends a single 0x05 byte and needs exactly one 0x04 byte
				// back; anything else aborts before the query is sent.
				if(this.Protocol == TeconProtocol.Old) {
					SendToSocket(new byte[] {0x05});
					if((ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None) != 1) || (this.Answer[0] != 0x04)) {
						// нет простых ответов, не могу стартовать обмен
						throw new Exception(this.Options.Context.ConfigurationName + ": Не могу стартовать обмен");
					}
				}//                 1     2     3 4     5 6      78  9  10 1112  13   14 15 1617
				// Длинные параметры запрос (10 01 Dev Cmpr Cms1 Cms2  CRC 16)					1618 	ответ (68 hh hh 68 Dev Cmpr CrCmpr PacketNum len (18 2A)1208 NN? FF? CRC FN? FF? КХ 16)		1619-20		ответ (68 hh hh 68 Dev Cmpr CrCmpr PacketNum len (18 2A)1208 NN? FF? CRC FN? FF? КХ 16)
				// Короткие параметры запрос (68 09 09 68 Dev FD TransportHdr (1A FF)1208   10  03  07  2A )Д1+1) 07 ЦРС 16			181A	ответ (68 08 08 68 Dev FD TransportAnsHdr (18 2A)1208  NN? FF? CRC FN? FF? КХ 16)			1824 		ответ (68 07 07 68 Dev FD TransportAnsHdr (1C 2A)1208  Data(FF) CRC FN? FF? КХ 16)
				SendToSocket(query);
				// rv picks the extraction: a positive value means a long 68-framed answer, and 0
				// means a short acknowledgement.
				int rv = this.GetAnswerShortParam(DeviceNumber);
				if(rv > 0) {
					return this.ExtractLongParamFromAnswer(rv);
				} else {
					return this.ExtractShortParamFromAnswer();
				}
			}
		}
		
		// Чтение короткого параметра из устройства в адаптере
		public override byte[] ReadShortParamFromExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, UInt16 ParamNumber, bool ReverseNumber)
		{
			// K105isp4 mode builds the query with the current ConnectorType. Connector 1 answers
			// like a direct device and is checked against AdapterNumber. Any other connector
			// answers with a long frame whose four value bytes are Answer[9] to Answer[12], and
			// null is returned when GetAnswerLongParam reports 12 or less.
			if(K105isp4Mode) {
				lock(Locker) {
					byte[] query = this.ConstructQuery(AdapterNumber, DeviceNumber, ParamNumber, ReverseNumber, ConnectorType);
					Thread.Sleep (100);
					SendToSocket(query);
					if(this.ConnectorType == 1) {
						int rv = this.GetAnswerShortParam(AdapterNumber);
						if(rv > 0) {
							return this.ExtractLongParamFromAnswer(rv);
						} else {
							return this.ExtractShortParamFromAnswer();
						}
					} else
					{
						//					 0  1  2  3  4  5  6  7  8   9   10  11  12
						// Ответ Адаптера 68 2B 2B 68 3B 3B 08 CF 08 FF XX FF XX
						int ans = GetAnswerLongParam(AdapterNumber, 17);
						if(ans > 12) {
							return new byte[]{Answer[9],Answer[10],Answer[11],Answer[12]};
						}
						return null;
					}
				}
			} else
			{
				lock(Locker) {
					// Without K105isp4, the adapter-addressed query follows the same handshake and
					// parsing as ReadShortParam, with the adapter number expected in a short
					// acknowledgement.
					byte[] query = this.ConstructQuery(AdapterNumber, DeviceNumber, ParamNumber, ReverseNumber);
					Thread.Sleep (100);
					if(this.Protocol == TeconProtocol.Old) {
						SendToSocket(new byte[] {0x05});
						if((ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None) != 1) || (this.Answer[0] != 0x04)) {
							// нет простых ответов, не могу стартовать обмен
							throw new Exception(this.Options.Context.ConfigurationName + ": Не могу стартовать обмен");
						}
					}//                 1     2     3 4     5 6      78  9  10 1112  13   14 15 1617
					// Длинные параметры запрос (10 01 Dev Cmpr Cms1 Cms2  CRC 16)					1618 	ответ (68 hh hh 68 Dev Cmpr CrCmpr PacketNum len (18 2A)1208 NN? FF? CRC FN? FF? КХ 16)		1619-20		ответ (68 hh hh 68 Dev Cmpr CrCmpr PacketNum len (18 2A)1208 NN? FF? CRC FN? FF? КХ 16)
					// Короткие параметры запрос (68 09 09 68 Dev FD TransportHdr (1A FF)1208   10  03  07  2A )Д1+1) 07 ЦРС 16			181A	ответ (68 08 08 68 Dev FD TransportAnsHdr (18 2A)1208  NN? FF? CRC FN? FF? КХ 16)			1824 		ответ (68 07 07 68 Dev FD TransportAnsHdr (1C 2A)1208  Data(FF) CRC FN? FF? КХ 16)
					SendToSocket(query);
					int rv = this.GetAnswerShortParam(AdapterNumber);
					if(rv > 0) {
						return this.ExtractLongParamFromAnswer(rv);
					} else {
						return this.ExtractShortParamFromAnswer();
					}
				}
			}
		}
		
		// Чтение длинного параметра
		public override byte[] ReadLongParam(byte DeviceNumber, byte MtpChannelNumber, UInt16 ParamNumber, int DesiredLen, bool ReverseNumber)
		{
			// K104 mode routes to ReadShortParamFromExModule, which takes no DesiredLen.
			if(K104Mode) {
				return ReadShortParamFromExModule(K104AdapterNumber, DeviceNumber, MtpChannelNumber, ParamNumber, ReverseNumber);
			}
			lock(Locker) {
				byte[] query = this.ConstructQuery(DeviceNumber, ParamNumber, ReverseNumber);
				Thread.Sleep (100);
				if(this.Protocol == TeconProtocol.Old) {
					SendToSocket(new byte[] {0x05});
					if((ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None) != 1) || (this.Answer[0] != 0x04)) {
						// нет простых ответов, не могу стартовать обмен
						throw new Exception(this.Options.Context.ConfigurationName + ": Не могу стартовать обмен");
					}
				}
				SendToSocket(query);
				// DesiredLen only bounds the Old protocol's TCP read; FT12 takes the length from
				// the frame header.
				int rv = this.GetAnswerLongParam(DeviceNumber, DesiredLen);
				return this.ExtractLongParamFromAnswer(rv);
			}
		}
		
		// Разбор ответа на чтение длинного параметра протокола Тэкон
		private int GetAnswerLongParam(byte DeviceNumber, int DesiredLen)
		{
			// Reads a long answer into Answer and returns a length. For Old this is a byte count,
			// for FT12 over TCP it is the body length L, and for FT12 over UDP it is the whole
			// datagram length. Timeouts, 0x15 rejects, E5 receipts, header mismatches and checksum
			// failures throw.
			int count = 0;
			bool StartReceived = false;
			int num;
			switch(this.Protocol) {
				case TeconProtocol.Old :
					// Old over TCP: after the 0x06 start byte, reads continue at offset num
					// starting from 0, so the start byte is overwritten, until at least DesiredLen
					// plus 1 bytes are in. Example: DesiredLen 8 keeps reading until 9 or more
					// bytes have arrived, and a read that returns nothing throws a timeout.
					if(this.SocketT == TSocketType.TCP) {
						this.Answer[0] = 0;
						while(! StartReceived && count < 256) {						
							// Ждем преамбулу (6)
							num = ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None);
							if(num > 0) {
								if(this.Answer[0] == 0x06) {
									// приняли (6)
									StartReceived = true;
								} else if(this.Answer[0] == 0x15) {
									throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка в запросе");
								} else {
									count++;
								}
							} else {
								throw new Exception(this.Options.Context.ConfigurationName + ": Таймаут");
							}
						} // while
						// Считываем остальное
						num = 0;
						while(num < DesiredLen + 1) {
							int got = ReceiveFromSocket(this.Answer, num, 256 - num, SocketFlags.None);
							if(got == 0) {
								throw new Exception(this.Options.Context.ConfigurationName + ": Таймаут");
							}
							num += got;
						}
						if(num > 2) {
							byte[] HisAnswer = new byte[num];
							for(int i=0; i<num; i++) {
								HisAnswer[i] = this.Answer[i];
							}
							if(Verbose) {
								Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
							}
						}						
					} else {
						num = ReceiveFromSocket(this.Answer, 0, this.Answer.Length, SocketFlags.None);
						if(num > 0) {
							byte[] HisAnswer = new byte[num];
							for(int i=0; i<num; i++) {
								HisAnswer[i] = this.Answer[i];
							}
							if(Verbose) {
								Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
							}
						}
						if(num > 1) {
							num--;
						}
						if(this.Answer[0] == 0x15) {
							throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка в запросе");
						}
					}
					// The checksum in the last byte is compared with CountCRCOld called with 1 and
					// num minus 2. Example: 9 TCP bytes check Answer[8].
					if(this.CountCRCOld(this.Answer, 1, num-2) != this.Answer[num-1]) {
						throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
					}
					return num;
				case TeconProtocol.FT11:
					throw new Exception("Протокол FT1.1 не поддерживается");
				case TeconProtocol.FT12:
					// FT12 over TCP: up to 256 bytes other than 0x68 are skipped, and an E5 byte
					// throws at once. Three more bytes must then complete the 68 L L 68 header
					// before L plus 2 body and trailer bytes are read. Example: 68 0C 0C 68 reads
					// 14 more bytes and logs an 18-byte frame.
					if(this.SocketT == TSocketType.TCP) {
						while(! StartReceived && count < 256) {						
							// Ждем начало кадра (68)
							num = ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None);
							if(num > 0) {
								if(this.Answer[0] == 0x68) {
									// приняли (68)
									StartReceived = true;
								} else {
									// 0х E5
									if(this.Answer[0] == 0xe5) {
										throw new Exception (": Квитанция E5 (нет доступа к параметру)");
									}
									count++;
								}
							} else {
								throw new Exception(this.Options.Context.ConfigurationName + ": Таймаут");
							}
						} // while
						// Считываем остальное
						num = ReceiveFromSocket(this.Answer, 1, 3, SocketFlags.None);
						// The numbered messages tell the failing stage apart: (3) the header was
						// cut short, (2) the header bytes did not match, and (1) the body and
						// trailer were cut short.
						if(num == 3) {
							if(this.Answer[0] == 0x68 && this.Answer[3] == 0x68 && this.Answer[1] == this.Answer[2]) {
								int FrameLen = this.Answer[1];
								num = ReceiveFromSocket(this.Answer, 4, FrameLen + 2, SocketFlags.None);
								if(num == (FrameLen+2)) {
									byte[] HisAnswer = new byte[FrameLen+6];
									for(int i=0; i<FrameLen+6; i++) {
										HisAnswer[i] = this.Answer[i];
									}
									if(Verbose) {
										Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
									}
									byte AnsPacketNum = (byte)(this.Answer[4] & 0x0F);
									if(AnsPacketNum != 0 && AnsPacketNum != this.PacketNum) {
										throw new Exception(this.Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе");
									}
									switch(CRC) {
										case TeconCRC.Standart:
											if(CountCRC1(this.Answer, 4, 4+FrameLen-1) != this.Answer[4 + FrameLen]) {
												throw new Exception(": Ошибка CRC");
											}
											break;
										case TeconCRC.InData:
											byte CRCInDataInAnswer = CountCRC1(this.Answer, 4, 4+FrameLen-1);
											UInt16 CRCInCRCInAnswer = CountCRC2(this.Answer, 4, 4+FrameLen-3);
											if(CRCInDataInAnswer != this.Answer[9] || CRCInCRCInAnswer != ((this.Answer[8]<<8)|(this.Answer[7]))) {
												throw new Exception(": Ошибка CRC");
											}
											break;
										case TeconCRC.InCRC:
											if(CountCRC2(this.Answer, 4, 4+FrameLen-1) != ((this.Answer[4+FrameLen+1]<<8)|(this.Answer[4+FrameLen]))) {
												throw new Exception(": Ошибка CRC");
											}
											break;
									}
									return FrameLen;
								} else {
									throw new Exception(": Неизвестный(1) ответ от устройства, начинается с " + this.Answer[0] + ", длинна: " + (FrameLen + 2));
								}
							} else {
								throw new Exception(": Неизвестный(2) ответ от устройства, начинается с " + this.Answer[0] + ", длинна: " + (num+4));
							}
						} else if(num == 0) {
							throw new Exception(": Таймаут");
						} else {
							throw new Exception(": Неизвестный(3) ответ от устройства, начинается с " + this.Answer[0] + ", длинна: " + (num+1));
						}
					} else {
						// FT12 over UDP needs the whole answer in one datagram whose length equals
						// L plus 6, taken from its own header; any other length throws the
						// numbered (4) message.
						num = ReceiveFromSocket(this.Answer, 0, this.Answer.Length, SocketFlags.None);
						if(num == 0) {
							throw new Exception(this.Options.Context.ConfigurationName + ": Таймаут");
						}
						byte[] HisAnswer = new byte[num];
						for(int i=0; i<num; i++) {
							HisAnswer[i] = this.Answer[i];
						}
						if(Verbose) {
							Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
						}
						int FrameLen = this.Answer[1];
						if(this.Answer[0] == 0x68 && this.Answer[3] == 0x68 && this.Answer[1] == this.Answer[2] && num == (FrameLen+6)) {
							byte AnsPacketNum = (byte)(this.Answer[4] & 0x0F);
							if(AnsPacketNum != 0 && AnsPacketNum != this.PacketNum) {
								throw new Exception(this.Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе");
							}
							switch(CRC) {
								case TeconCRC.Standart:
									if(CountCRC1(this.Answer, 4, 4+FrameLen-1) != this.Answer[4 + FrameLen]) {
										throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
									}
									break;
								case TeconCRC.InData:
									byte CRCInDataInAnswer = CountCRC1(this.Answer, 4, 4+FrameLen-1);
									UInt16 CRCInCRCInAnswer = CountCRC2(this.Answer, 4, 4+FrameLen-3);
									if(CRCInDataInAnswer != this.Answer[9] || CRCInCRCInAnswer != ((this.Answer[8]<<8)|(this.Answer[7]))) {
										throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
									}
									break;
								case TeconCRC.InCRC:
									if(CountCRC2(this.Answer, 4, 4+FrameLen-1) != ((this.Answer[4+FrameLen+1]<<8)|(this.Answer[4+FrameLen]))) {
										throw new Exception(this.Options.Context.ConfigurationName + ": Ошибка CRC");
									}
									break;
							}
							return num;
						}
						throw new Exception (this.Options.Context.ConfigurationName + ": Неизвестный(4) ответ от устройства, начинается с " + this.Answer[0] + ", длинна: " + (num));
					}
			}
			return 0;
		}
		
		// Выделить из ответа периода индексных параметров
		private byte[] ExtractIndexedParamsFromAnswer(byte Quantity)
		{
			// Takes Quantity four-byte values starting at Answer[6], as left by the preceding
			// GetAnswerLongParam, whose return value the callers ignore. Example: Quantity 3
			// copies Answer[6] through Answer[17].
			byte[] Params = new byte[Quantity * 4];
			for(int i=0; i < Quantity * 4; i++) {
				Params[i] = this.Answer[i + 6];
			}
			return Params;
		}
		
		// Функция чтения периода индексных параметров из устройства в канале
		public override byte[] ReadIndexedParams(byte DeviceNumber, byte MtpChannelNumber, UInt16 ParamNumber, UInt16 Index, byte Quantity)
		{
			// Quantity 1 goes through GetAnswerShortParam, which accepts either frame kind. More
			// values go through the long parser with DesiredLen 4 times Quantity plus 8, for
			// example 28 for 5 values. The Old-protocol byte exchange is not performed here.
			if(K104Mode) {
				return ReadIndexedParamsFromExModule(K104AdapterNumber, DeviceNumber, MtpChannelNumber, ParamNumber, Index, Quantity);
			}
			lock(Locker) {
				byte[] query = this.ConstructQueryIndexedParams(DeviceNumber, ParamNumber, Index, Quantity);
				SendToSocket(query);
				if(Quantity == 1) {
					int rv = this.GetAnswerShortParam(DeviceNumber);
					if(rv > 0) {
						return this.ExtractLongParamFromAnswer(rv);
					} else {
						return this.ExtractShortParamFromAnswer();
					}
				} else {
					this.GetAnswerLongParam(DeviceNumber, (4 * Quantity + 8));
					return ExtractIndexedParamsFromAnswer(Quantity);
				}
			}
		}
		
		// Функция чтения периода индексных параметров из устройства на адаптере
		public override byte[] ReadIndexedParamsFromExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, UInt16 ParamNumber, UInt16 Index, byte Quantity)
		{
			if(K105isp4Mode) {
				lock(Locker) {
					byte[] query = this.ConstructQueryIndexedParams(AdapterNumber, DeviceNumber, ParamNumber, Index, Quantity, ConnectorType);
					SendToSocket(query);
					if(this.ConnectorType == 1) {
						if(Quantity == 1) {
							int rv = this.GetAnswerShortParam(AdapterNumber);
							if(rv > 0) {
								return this.ExtractLongParamFromAnswer(rv);
							} else {
								return this.ExtractShortParamFromAnswer();
							}
						} else {
							this.GetAnswerLongParam(AdapterNumber, 4 * Quantity + 8);
							return ExtractIndexedParamsFromAnswer(Quantity);
						}
					} else {
						int ans = this.GetAnswerLongParam(AdapterNumber, 4 * Quantity + 8);
						// With a connector other than 1, the values start at Answer[12], and the
						// reported length must exceed 4 times Quantity plus 11. Example: Quantity
						// 2 needs more than 19 and copies Answer[12] to Answer[19]; otherwise null
						// is returned.
						if(ans > 6 + (4 * Quantity) + 5) {
							byte[] ValueFromAdapter = new byte[4 * Quantity];
							for(int i = 0; i < 4 * Quantity; i++) {
								ValueFromAdapter[i] = Answer[6 + i + 6];
							}
							return ValueFromAdapter;
						}
						return null;
					}
				}
			} else
			{
				lock(Locker) {
					byte[] query = this.ConstructQueryIndexedParams(AdapterNumber, DeviceNumber, ParamNumber, Index, Quantity);
					SendToSocket(query);
					if(Quantity == 1) {
						int rv = this.GetAnswerShortParam(AdapterNumber);
						if(rv > 0) {
							return this.ExtractLongParamFromAnswer(rv);
						} else {
							return this.ExtractShortParamFromAnswer();
						}
					} else {
						this.GetAnswerLongParam(AdapterNumber, 4 * Quantity + 8);
						return ExtractIndexedParamsFromAnswer(Quantity);
					}
				}
			}
		}
		
		// Установка уровня доступа
		public override bool SetAccessLevel(byte DeviceNumber, byte MtpChannelNumber, byte level, UInt32 Passwd)
		{
			// Success means the first byte of the extracted answer equals the requested level. A
			// well-formed answer with another level returns false, while parse failures throw.
			if(K104Mode) {
				return SetAccessLevelForExModule(K104AdapterNumber, DeviceNumber, MtpChannelNumber, level, Passwd);
			}
			lock(Locker) {
				byte[] query = this.ConstructQuerySetAccessLevel(DeviceNumber, level, Passwd);
				Thread.Sleep (100);
				if(this.Protocol == TeconProtocol.Old) {
					SendToSocket(new byte[] {0x05});
					if((ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None) != 1) || (this.Answer[0] != 0x04)) {
						// нет простых ответов, не могу стартовать обмен
						throw new Exception(this.Options.Context.ConfigurationName + ": Не могу стартовать обмен");
					}
				}//                 1     2     3 4     5 6      7 8  9 1011  12   13
				// Установка УД запрос (10 01 Dev Cmpr Cms1 Cms2  7E Code CodeN CRC 16)					1218 	ответ (68 add3 add3 68 Dev Cmpr CrCmpr Len 18 2A 1208  2A  CRC 16)
															// Установка УД запрос (68 02 02 68 Dev Cmpr  14 07 Code CodeN CRC 16)			1208     ответ (68 02 02 68 Dev Cmpr  1C 07 Code 7E CRC 16)		1208
				SendToSocket(query);
				int rv = this.GetAnswerShortParam(DeviceNumber);
				if(rv > 0) {
					if(this.ExtractLongParamFromAnswer(rv)[0] == level) {
						return true;
					}
				} else {
					if(this.ExtractShortParamFromAnswer()[0] == level) {
						return true;
					}
				}
				return false;
			}
		}
		
		// Установка уровня доступа в устройстве на адаптере
		public override bool SetAccessLevelForExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, byte level, UInt32 Passwd)
		{
			// K105isp4 reads the whole reply in one call instead of using the parsers. A single
			// byte 0xA2 counts as success. A longer reply counts only when it starts 68 L L 68 and
			// the level matches: the first extracted byte for connector 1, or Answer[12] for other
			// connectors. Any other reply, or a timeout, returns false.
			if(K105isp4Mode) {
				lock(Locker) {
					byte[] query = this.ConstructQuerySetAccessLevel(AdapterNumber, DeviceNumber, level, Passwd, ConnectorType);
					Thread.Sleep(100);
					// Установка УД запрос (10 01 Dev Cmpr Cms1 Cms2  7E Code CodeN CRC 16)					1218 	ответ (68 add3 add3 68 Dev Cmpr CrCmpr Len 18 2A 1208  2A  CRC 16)
					// Установка УД запрос (68 addr add 68 Dev Cmpr Addr Control  Control1 Control2  14 07 Code CodeN CRC 16)			1208     ответ (68 addr add 68 Dev Cmpr Addr Trash1 Trash2  Trash3 2A  Control 07 Code 7E CRC 16)		1208
					SendToSocket(query);
					if(ConnectorType == 1) {
						int ans = this.ReceiveFromSocket(Answer, 0, Answer.Length, SocketFlags.None);
						if(ans > 0) {
							if(ans > 1) {
								byte[] HisAnswer = new byte[ans];
								for(int i = 0; i < ans; i++) {
									HisAnswer[i] = this.Answer[i];
								}
								if(Verbose) {
									Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
								}
								if(Answer[0] == 0x68 && Answer[3] == 0x68 && Answer[1] == Answer[2]) {
									// Answer[1], the body length L from the header, is passed as
									// the length for extraction.
									if(this.ExtractLongParamFromAnswer(Answer[1])[0] == level) {
										return true;
									}
								}
							} else {
								if(Answer[0] == 0xa2) {
									return true;
								}
							}
						}
					} else {
						int ans = this.ReceiveFromSocket(Answer, 0, Answer.Length, SocketFlags.None);
						if(ans > 0) {
							if(ans > 1) {
								byte[] HisAnswer = new byte[ans];
								for(int i = 0; i < ans; i++) {
									HisAnswer[i] = this.Answer[i];
								}
								if(Verbose) {
									Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
								}
								if(ans > 12 && Answer[0] == 0x68 && Answer[3] == 0x68 && Answer[1] == Answer[2] && (Answer[12] == level)) {
									return true;
								}
							} else {
								if(Answer[0] == 0xa2) {
									return true;
								}
							}
						}
					}
					return false;
				}
			} else
			{
				lock(Locker) {
					// Without K105isp4 the Old-protocol byte exchange comes first, and the reply
					// is then judged as for connector 1 above.
					byte[] query = this.ConstructQuerySetAccessLevel(AdapterNumber, DeviceNumber, level, Passwd);
					Thread.Sleep (100);
					if(this.Protocol == TeconProtocol.Old) {
						SendToSocket(new byte[] {0x05});
						if((ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None) != 1) || (this.Answer[0] != 0x04)) {
							// нет простых ответов, не могу стартовать обмен
							throw new Exception(this.Options.Context.ConfigurationName + ": Не могу стартовать обмен");
						}
					}//                 1     2     3 4     5 6      7 8  9 1011  12   13
					// Установка УД запрос (10 01 Dev Cmpr Cms1 Cms2  7E Code CodeN CRC 16)					1218 	ответ (68 add3 add3 68 Dev Cmpr CrCmpr Len 18 2A 1208  2A  CRC 16)
					// Установка УД запрос (68 addr add 68 Dev Cmpr Addr Control  Control1 Control2  14 07 Code CodeN CRC 16)			1208     ответ (68 addr add 68 Dev Cmpr Addr Trash1 Trash2  Trash3 2A  Control 07 Code 7E CRC 16)		1208
					SendToSocket(query);
					int ans = this.ReceiveFromSocket(Answer, 0, Answer.Length, SocketFlags.None);
					if(ans > 0) {
						if(ans > 1) {
							byte[] HisAnswer = new byte[ans];
							for(int i = 0; i < ans; i++) {
								HisAnswer[i] = this.Answer[i];
							}
							if(Verbose) {
								Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
							}
							if(Answer[0] == 0x68 && Answer[3] == 0x68 && Answer[1] == Answer[2]) {
								if(this.ExtractLongParamFromAnswer(Answer[1])[0] == level) {
									return true;
								}
							}
						} else {
							if(Answer[0] == 0xa2) {
								return true;
							}
						}
					}
					return false;
				}
			}
		}
		
		// Запись CAN параметра, запрос чтения короткого параметра CAN
		public bool SetAccessLevelCAN(byte AdapterNumber, byte DeviceNumber, byte level, UInt32 Passwd)
		{
			// Unlike the other CAN requests, the password goes high byte first into bytes 8 to 11,
			// after the level in byte 7. Example: 0x12345678 is sent as 12 34 56 78. The method
			// returns true or throws; it has no false result.
			lock(Locker)
			{
				byte[] query = new byte[13];
				byte[] CanAnswer = new byte[13];
				
				query[0] = DeviceNumber;
				query[1] = (byte)(0x80 + (this.PacketNum << 5)); // PrPrKv + PacketNum
				query[2] = 0;
				query[3] = 0;	// TransportNumber
				query[4] = 7;	//CommandLen (irrelevant in responces)
				query[5] = AdapterNumber; // receiver Adapter Number
				query[6] = CmdSetAccessLevel;	// receiver command code
				query[7] = level;
				query[8] =(byte)((Passwd &0xff000000) >> 24);
				query[9] =(byte)((Passwd &0xff0000) >> 16);
				query[10] = (byte)((Passwd &0xff00) >> 8);
				query[11] = (byte)(Passwd &0xff);
				
				SendToSocket(query);
				
				int Len = ReceiveFromSocket(CanAnswer, 0, 13, SocketFlags.None);
				// The whole 13-byte buffer is logged whenever anything arrived, so a partial reply
				// appears with trailing zeros.
				if(Len > 0) {
					if(Verbose) {
						Services.Logger.AddFrame(CanAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
					}
				}
				if(Len != 13) { 
					throw new Exception(this.Options.Context.ConfigurationName + ": Нет ответа от устройства или ответ неполный");
				}
				
				if(CanAnswer[4] == 0x01) {
					throw new Exception(this.Options.Context.ConfigurationName + ": отрицательная квитанция в ответе");
				}
				if(CanAnswer[4] == 0x06) {
					throw new Exception(this.Options.Context.ConfigurationName + ": не готов внешний параметр");
				}
				
				byte AnsPacketNum = (byte)((CanAnswer[1]&0x60) >> 5);
				if(AnsPacketNum != 0 && AnsPacketNum != this.PacketNum) {
					throw new Exception(this.Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе");
				}
				
				this.PacketNum++;
				if(this.PacketNum > 3) {
					this.PacketNum = 1;
				}
				
				return true;
			}		
		}
			
		// Запись параметра в устройстве в канале
		public override bool WriteParam(byte DeviceNumber, byte MtpChannelNumber, UInt16 ParamNumber, bool ReverseNumber, byte len, byte[] val)
		{
			// Writes are confirmed by a single 0xA2 byte. Any other byte, or no reply within
			// ReadTimout, returns false rather than throwing.
			if(K104Mode) {
				return WriteParamToExModule(K104AdapterNumber, DeviceNumber, MtpChannelNumber, ParamNumber, ReverseNumber, len, val);
			}
			lock(Locker) {
				byte[] query = this.ConstructQueryWriteParam(DeviceNumber, ParamNumber, ReverseNumber, len, val);
				Thread.Sleep (100);
				if(this.Protocol == TeconProtocol.Old) {
					SendToSocket(new byte[] {0x05});
					if((ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None) != 1) || (this.Answer[0] != 0x04)) {
						// нет простых ответов, не могу стартовать обмен
						throw new Exception(this.Options.Context.ConfigurationName + ": Не могу стартовать обмен");
					}
				}
				SendToSocket(query);
				int ans = ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None);
				if(ans > 0) {
					if(Answer[0] == 0xa2) {
						return true;
					} else {
						return false;
					}
				} else {
					return false;
				}
			}
		}
		
		// Запись параметра на адаптере в канале
		public override bool WriteParamToExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, UInt16 ParamNumber, bool ReverseNumber, byte len, byte[] val)
		{
			if(K105isp4Mode) {
				lock(Locker) {
					byte[] query = this.ConstructQueryWriteParam(AdapterNumber, DeviceNumber, ParamNumber, ReverseNumber, len, val, ConnectorType);
					Thread.Sleep (100);
					SendToSocket(query);
					if(this.ConnectorType == 1) {
						int ans = ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None);
						if(ans > 0) {
							if(Answer[0] == 0xa2) {
								return true;
							} else {
								return false;
							}
						} else {
							return false;
						}
					} else {
						// Connectors other than 1 answer with a longer frame whose byte 6 carries
						// the 0xA2 confirmation; up to 11 bytes are read, and at least 7 are
						// needed.
						int ans = ReceiveFromSocket(this.Answer, 0, 11, SocketFlags.None);
						if(ans>6) {
							if(Answer[6] == 0xa2) {
								return true;
							}
						}  
						return false;
					}
				}
			} else
			{
				lock(Locker) {
					byte[] query = this.ConstructQueryWriteParam(AdapterNumber, DeviceNumber, ParamNumber, ReverseNumber, len, val);
					Thread.Sleep (100);
					if(this.Protocol == TeconProtocol.Old) {
						SendToSocket(new byte[] {0x05});
						if((ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None) != 1) || (this.Answer[0] != 0x04)) {
							// нет простых ответов, не могу стартовать обмен
							throw new Exception(this.Options.Context.ConfigurationName + ": Не могу стартовать обмен");
						}
					}
					SendToSocket(query);
					int ans = ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None);
					if(ans > 0) {
						if(Answer[0] == 0xa2) {
							return true;
						} else {
							return false;
						}
					} else {
						return false;
					}
				}
			}
		}
		
		// Запись CAN параметра, запрос записи параметра CAN
		public bool WriteParamCAN(byte AdapterNumber, byte DeviceNumber, UInt16 ParamNumber, byte len, byte[] val)
		{
			lock(Locker)
			{
				// Value bytes go into bytes 9 to 12 of the 13-byte frame, so at most 4 fit, and
				// len 4 fills all of them. CommandLen in byte 4 is 4 plus len, for example 6 for a
				// two-byte value, and val must hold at least len bytes.
				if (len > 4)
				{
					throw new Exception(this.Options.Context.ConfigurationName + ": слишком длинный параметр");
				}
				
				byte[] query = new byte[13];
				byte[] CanAnswer = new byte[13];
				
				query[0] = DeviceNumber;
				query[1] = (byte)(0x80 + (this.PacketNum << 5)); // PrPrKv + PacketNum
				query[2] = 0;
				query[3] = 0;	// TransportNumber
				query[4] = (byte)(4 + len);	//CommandLen (irrelevant in responces)
				query[5] = AdapterNumber; // receiver Adapter Number
				query[6] = CmdWrite;	// receiver command code
				query[7] = (byte)(ParamNumber & 0xff);	// Param Number
				query[8] = (byte)((ParamNumber &0xff00) >> 8);
				for (int i = 0; i < len; i++)
				{
					query[9 + i] = val[i];
				}
				
				SendToSocket(query);
				
				int Len = ReceiveFromSocket(CanAnswer, 0, 13, SocketFlags.None);
				if(Len > 0) {
					if(Verbose) {
						Services.Logger.AddFrame(CanAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
					}
				}
				if(Len != 13) { 
					throw new Exception(this.Options.Context.ConfigurationName + ": Нет ответа от устройства или ответ неполный");
				}
				
				if(CanAnswer[4] == 0x01) {
					throw new Exception(this.Options.Context.ConfigurationName + ": отрицательная квитанция в ответе");
				}
				if(CanAnswer[4] == 0x06) {
					throw new Exception(this.Options.Context.ConfigurationName + ": не готов внешний параметр");
				}
				
				byte AnsPacketNum = (byte)((CanAnswer[1]&0x60) >> 5);
				if(AnsPacketNum != 0 && AnsPacketNum != this.PacketNum) {
					throw new Exception(this.Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе");
				}
				
				this.PacketNum++;
				if(this.PacketNum > 3) {
					this.PacketNum = 1;
				}
				
				return true;
			}		
		}
			
		// Функция сброса отказов и неисправностей
		public override bool ResetFails(byte DeviceNumber, byte MtpChannelNumber)
		{
			// Same shape as WriteParam: the optional Old byte exchange, then a single 0xA2 byte
			// means success and anything else, including silence, means false.
			if(K104Mode) {
				return ResetFailsExModule(K104AdapterNumber, DeviceNumber, MtpChannelNumber);
			}
			lock(Locker) {
				byte[] query = this.ConstructQueryResetFails(DeviceNumber);
				Thread.Sleep (100);
				if(this.Protocol == TeconProtocol.Old) {
					SendToSocket(new byte[] {0x05});
					if((ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None) != 1) || (this.Answer[0] != 0x04)) {
						// нет простых ответов, не могу стартовать обмен
						throw new Exception(this.Options.Context.ConfigurationName + ": Не могу стартовать обмен");
					}
				}
				SendToSocket(query);
				int ans = ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None);
				if(ans > 0) {
					if(Answer[0] == 0xa2) {
						return true;
					} else {
						return false;
					}
				} else {
					return false;
				}
			}
		}
		
		// Функция сброса отказов и неисправностей на адаптере
		public override bool ResetFailsExModule(byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber)
		{
			if(K105isp4Mode) {
				lock(Locker) {
					byte[] query = this.ConstructQueryResetFails(AdapterNumber, DeviceNumber, ConnectorType);
					Thread.Sleep (100);
					SendToSocket(query);
					if(this.ConnectorType == 1) {
						int ans = ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None);
						if(ans > 0) {
							if(Answer[0] == 0xa2) {
								return true;
							} else {
								return false;
							}
						} else {
							return false;
						}
					} else {
						// As for writes, other connectors carry the 0xA2 confirmation in byte 6 of
						// an answer of up to 11 bytes.
						int ans = ReceiveFromSocket(this.Answer, 0, 11, SocketFlags.None);
						if(ans>6) {
							if(Answer[6] == 0xa2) {
								return true;
							}
						}  
						return false;
					}
				}
			} else
			{
				lock(Locker) {
					byte[] query = this.ConstructQueryResetFails(AdapterNumber, DeviceNumber);
					Thread.Sleep (100);
					if(this.Protocol == TeconProtocol.Old) {
						SendToSocket(new byte[] {0x05});
						if((ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None) != 1) || (this.Answer[0] != 0x04)) {
							// нет простых ответов, не могу стартовать обмен
							throw new Exception(this.Options.Context.ConfigurationName + ": Не могу стартовать обмен");
						}
					}
					SendToSocket(query);
					int ans = ReceiveFromSocket(this.Answer, 0, 1, SocketFlags.None);
					if(ans > 0) {
						if(Answer[0] == 0xa2) {
							return true;
						} else {
							return false;
						}
					} else {
						return false;
					}
				}
			}
		}
		
		// Запись CAN параметра, запрос сброса отказов и неисправностей
		public bool ResetFailsCAN(byte AdapterNumber, byte DeviceNumber)
		{
			// Every call throws, so this channel offers no reset over CAN.
			throw new Exception(this.Options.Context.ConfigurationName + ": не реализовано");
		}
			
		
		
		// Добавляет автоматически созданные позиции, что б не читать файл описания (имя файла)
		public IDriverElement AddChild(IElementOptions options, IItemCallback callback)
		{
			// Creates a child by kind. T17, T19 and T20 servers and CAN bus adapters join Servers,
			// which each polling pass walks. Alarm modules and ValueD items go to their own lists,
			// which the alarm receiver reads. An unknown kind leaves res null and throws with that
			// kind in the message.
			IDriverElement res = null;
			switch(options.Kind)
			{
				case "ServerT17":
					Trace.WriteLine("Создаётся ServerT17 " + options.Context.ConfigurationName);
					res = new ServerT17(options, callback, this) { Services = this.Services };
					serverAdded = true;
					Servers.Add(res);
					break;
				case "ServerT20":
				case "ServerT19":
					Trace.WriteLine("Создаётся " + options.Context.ConfigurationName);
					ServerT19 ServerNew = new ServerT19(options, callback, this);
					ServerNew.Services = this.Services;
					// ServerT20 is a ServerT19 with NeedReadT19Params set to false.
					if(options.Kind == "ServerT20") {
						ServerNew.NeedReadT19Params = false;
					}
					res = ServerNew;
					serverAdded = true;
					Servers.Add(res);
					break;
				case "CANBusIP":
					// A CAN bus adapter is refused once any server or adapter has been added,
					// since every branch that fills Servers sets serverAdded. A server added after
					// the adapter is still accepted.
					if(serverAdded == false)
					{
						Trace.WriteLine("Создаётся CANBus " + options.Context.ConfigurationName);
						res = new CANBus(this, options, callback) { Services = this.Services, Verbose = this.Verbose };
						Servers.Add(res);
						serverAdded = true;
						// An IP CAN bus adapter needs both range ends within 51960 to 51967;
						// otherwise the range collapses to the single port 51960. Example:
						// SocketPort code 3, port 51955, becomes 51960, and so does the full 51952
						// to 51959 range.
						if(SocketPortBegin >= 51960 && SocketPortBegin <= 51967 &&
						SocketPortEnd >= 51960 && SocketPortEnd <= 51967) {
							// все нормально
						} else {
							if(Verbose) {
								Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Исправлен Порт IP подключения на CAF8 для поддержки CAN-BUS");
							}
							SocketPortBegin = 51960;
							SocketPortEnd = SocketPortBegin;
							CurrentPort = SocketPortBegin;
						}
					} else {
						throw new Exception("В IP-канале связи может быть только один адаптер CANBus");
					}
					break;
				case "CANBusGPRS":
					if(serverAdded == false)
					{
						Trace.WriteLine("Создаётся CANBus " + options.Context.ConfigurationName);
						res = new CANBus(this, options, callback) { Services = this.Services, Verbose = this.Verbose };
						Servers.Add(res);
						serverAdded = true;
					} else {
						throw new Exception("В GPRS-канале связи может быть только один адаптер CANBus");
					}
					break;
				case "ChannelAlarmsModule":
					Trace.WriteLine("Создаётся " + options.Context.ConfigurationName);
					res = new ChannelT17(null, options, callback, true, true, false) { Services = this.Services, Verbose = this.Verbose, IsAlarmModule = true };
					// Both lists are filled under a lock on the list itself.
					lock(AlarmModules)
					{
						AlarmModules.Add(res);
					}
					break;
				case "ValueD":
					Trace.WriteLine("Создаётся параметр " + options.Context.ConfigurationName);
					ChannelValue chv = new ChannelValue(this, options, callback);
					chv.Services = this.Services;
					lock(ChannelValues)
					{
						ChannelValues.Add(chv);
					}
					res = chv;
					break;
				default:
					break;
			}
			if(res == null)
			{
				throw new Exception(String.Format("Несоответствие категорий. kind'{0}'", options.Kind));
			}
			return res;
		}

		// Удаляет автоматически созданные позиции, что б не читать файл описания
		public void RemoveChild(IDriverElement element)
		{
			// serverAdded is cleared even if other servers remain in Servers, so a CAN bus adapter
			// can be added after any removal.
			Servers.Remove(element);
			serverAdded = false;
		}

		// Запускает поток сбора данных
		public override void Start()
		{
			// Does nothing when already started. With AutoReadChannels set to True, it first
			// builds the description of 32 alarm items and bumps channels so that ChangeTick
			// reports a change. It then opens the socket for the mode and starts the background
			// thread. On any failure it logs, closes S and clears Started, so Start can run again.
			if(Started != true) 
			{
				string res = "";
				try
				{
					res = Options.Properties.Find ("AutoReadChannels").Value.ToString ();
				} catch (Exception)
				{}
				if(res == "True") // здесь надо создавать одно значение на аварию
				{
					AutoChannels = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><Config>";
					// Each element is a ValueD item whose display name, description and Number
					// come from i. The loop yields Numbers 0 to 31, the same bit numbers
					// AlarmsRecThreadProcess reads.
					for(int i = 0; i < 32; i++)
					{
						AutoChannels = AutoChannels + "<Element category=\"DriverItem17ValuesD\" kind=\"ValueD\" displayName=\"Авария "+ i +"\"><Property standartKind=\"TreeImage\" defaultValue=\"DiskretIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Авария "+ i +"\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Номер\" defaultValue= \"" + i + "\"><Type valueType=\"integer\"/></Property></Element>";
					}
					AutoChannels = AutoChannels + "</Config>";
					AddChannels = true;
					channels++;
				}
				// Started is set before the thread starts, because every thread loop runs only
				// while it is true.
				this.Started = true;
				try
				{
					if(AlarmRecMode) {
						// The alarm receiver binds UDP on CurrentPort on every local address and
						// accepts frames from any sender.
						this.S = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
						S.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, this.ReadTimout); // таймаут на чтение из сокета
						S.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 1000);
						IPEndPoint ipep = new IPEndPoint(IPAddress.Any, CurrentPort);
						S.Bind(ipep);
						// Теперь можно слушать
						runner = new Thread(new ThreadStart(AlarmsRecThreadProcess));
						runner.Name = "EthChannel ReadThreadProcess";
						runner.IsBackground = true;
						runner.Start ();
						if(Verbose) {
							Services.Logger.AddMessage("Запущен канал: " + this.Options.Context.ConfigurationName);
						}
					} else if(GPRSMode) {
						this.S = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
						S.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, this.ReadTimout); // таймаут на чтение из сокета
						S.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 1000);
						IPEndPoint ipep = new IPEndPoint(IPAddress.Any, CurrentPort);
						S.Bind(ipep);
						// Теперь можно слушать
						runner = new Thread(new ThreadStart(GPRSReadThreadProcess));
						runner.Name = "EthChannel ReadThreadProcess";
						runner.IsBackground = true;
						runner.Start ();
						if(Verbose) {
							Services.Logger.AddMessage("Запущен канал: " + this.Options.Context.ConfigurationName);
						}
					} else {
						// Dial-out sockets are opened here only for the Scada scheduler or for
						// UDP. Other TCP schedules leave S unopened, and InReadThreadProcess
						// connects at the start of each cycle; TCP connects to SocketPortBegin
						// only.
						if(this.SchedulerType == TSchedulerType.Scada || this.SocketT == TSocketType.UDP) {
							try	{
								SocketIP = IPAddress.Parse(this.SocketIPString);
							} catch(Exception)
							{
								IPHostEntry hostInfo = Dns.GetHostEntry(this.SocketIPString);
								SocketIP = hostInfo.AddressList[0];
							}
							if(SocketT == TSocketType.TCP) {
								S = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
								SocketEndPoint = new System.Net.IPEndPoint(this.SocketIP, SocketPortBegin);
								this.S.Connect(SocketEndPoint);
							} else {
								S = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
							}
							S.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, this.ReadTimout); // таймаут на чтение из сокета
							S.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 1000);
							// connected lets InReadThreadProcess skip dialing for this socket.
							connected = true;
						}
						runner = new Thread(new ThreadStart(ReadThreadProcess));
						runner.Name = "EthChannel ReadThreadProcess";
						runner.IsBackground = true;
						runner.Start ();
						if(Verbose) {
							Services.Logger.AddMessage("Запущен канал: " + this.Options.Context.ConfigurationName);
						}
					}
				}
				catch(Exception ex)
				{
					Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Exception: " + ex.Message);
					if(S != null) {
						S.Close();
					}
					this.Started = false;
				}
			}
		}
		
		private void AlarmsRecThreadProcess()
		{
			// Loops while Started, checking Available and handling two frame kinds: a direct
			// 25-byte alarm frame with header 80 13 13 80, and a relayed frame 80 L L 80 carrying
			// several records. Each recognised frame updates item values and is answered with a
			// checksummed acknowledgement to its sender, followed by a blocking wait for a
			// receipt.
			EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
			if(Verbose) {
				Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Жду аварийного сообщения");
			}
			while(Started) {
				try {
					if (S.Available > 0) 
					{
						byte[] HisAnswer = new byte[S.Available];
						int TotalReceived = S.ReceiveFrom(HisAnswer, ref ep);
						if (TotalReceived > 0) 
						{
							if(Verbose) {
								Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
							}
							
							// Идентификация запроса - 25 байт
							if(TotalReceived == 25) {
								// A direct frame carries 32 alarm bits twice: current state from
								// byte 15 and old state from byte 19, four bytes each. For item n
								// the byte is n / 8 and the bit is n % 8. Example: n 10 tests bit
								// 2 of byte 20, then bit 2 of byte 16.
								if(HisAnswer[0] == 0x80 && HisAnswer[1] == 0x13 &&
								   HisAnswer[2] == 0x13 && HisAnswer[3] == 0x80 && HisAnswer[6] == 0x1A) {
									// ответить на запрос - 10 + HisAnswer[4]на который + HisAnswer[7]сн + 1A 2F F0 00 5F 16
									// Запоминаем ВСЕ состояния в соответствующих этим аварийным объектам переменных
									WhereSend = ep;
									if(Verbose) {
										Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Аварийное сообщение от: " + ep.ToString());
										Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Модуль: " + BitConverter.ToUInt16(HisAnswer, 8).ToString ("X4"));
										Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Сетевой номер: " + HisAnswer[7].ToString ("X2"));
									}
									for(int n = 0; n < 32; n++) {
										foreach (ChannelValue chv in ChannelValues)
										{
											if(chv.Number == n) {
												int ByteNum = n / 8;
												int BitNum = n % 8;
												// A set old-state bit takes precedence and gives
												// false with SensorFailure quality; otherwise the
												// current bit gives true or false with Good quality.
												// Because of the break, only the first ChannelValue
												// with a given Number is updated.
												if((HisAnswer[ByteNum + 16 + 3] & (1 << BitNum)) > 0) { // OldState
													// Сброшена
													chv.LastValue = new OpcValue(false, OpcQuality.SensorFailure, DateTime.UtcNow);
													// Break
													break;
												} else if((HisAnswer[ByteNum + 12 + 3] & (1 << BitNum)) > 0) {// CurrentState
													// установлена
													chv.LastValue = new OpcValue(true, OpcQuality.Good, DateTime.UtcNow);
													break;
												} else {
													// Норма
													chv.LastValue = new OpcValue(false, OpcQuality.Good, DateTime.UtcNow);
													// Break
													break;
												}
											}
										}
									}
									// The reply echoes frame bytes 4 and 7, and reply byte 7 is
									// replaced by the sum of reply bytes 1 to 6 modulo 256.
									// Example: 05 and 02 give 05 + 02 + 1A + 2F + F0 + 00 = 0x140,
									// so the byte is 0x40.
									byte[] ans = new byte[]{0x10, HisAnswer[4], HisAnswer[7], 0x1A, 0x2F, 0xF0, 0x00, 0x5F, 0x16};
									byte contr = 0;
									for(int i = 1; i < 7; i++) {
										contr = (byte)(contr + ans[i]);
									}
									ans[7] = contr;
									// The endpoint is rebuilt from the sender's address:port text,
									// which suits the IPv4 sockets this class creates.
									string[] Split = WhereSend.ToString().Split(new char[] {':'});
									WhereSendIpe = new IPEndPoint(IPAddress.Parse(Split[0]), int.Parse(Split[1]));
									// Padding copies the 9 reply bytes and zero-fills the rest up
									// to PaddingBytes.
									if(ans.Length < PaddingBytes) {
										byte[] BS = new byte[PaddingBytes];
										for(int i=0; i<9; i++) {
											BS[i] = ans[i];
										}
										if(Verbose) {
											Services.Logger.AddFrame(BS, FrameKind.Tx, this.Options.Context.ConfigurationName);
										}
										S.SendTo(BS, WhereSendIpe);
									} else {
										if(Verbose) {
											Services.Logger.AddFrame(ans, FrameKind.Tx, this.Options.Context.ConfigurationName);
										}
										S.SendTo(ans, WhereSendIpe);
									}
									// Читаем квитанцию
									byte[] Answer = new byte[256];
									// The receipt read blocks under the socket receive timeout. A
									// timeout throws and ends up in OnException, which only logs
									// in this mode, and the loop carries on.
									TotalReceived = S.ReceiveFrom(Answer, ref ep);
									if(TotalReceived > 0) {
										byte[] HisAnswer2 = new byte[TotalReceived];
										for(int i=0; i<TotalReceived; i++) {
											HisAnswer2[i] = Answer[i];
										}
										if(Verbose) {
											Services.Logger.AddFrame(HisAnswer2, FrameKind.Rx, this.Options.Context.ConfigurationName);
										}
										if(Answer[0] == 0xa2) {
											if(Verbose) {
												Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Квитировано успешно");
											}
											// With the OnAutorityRequest scheduler, a confirmed
											// receipt immediately triggers one polling pass over
											// all servers on this thread.
											if(SchedulerType == TSchedulerType.OnAutorityRequest) {
												GPRSOnePollingStep();
											}
										} else {
											if(Verbose) {
												Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Ошибка квитирования");
											}
										}
									}
								}
							} else if(HisAnswer[0] == 0x80 && HisAnswer[3] == 0x80 && HisAnswer[6] == 0x1A && HisAnswer[1] == HisAnswer[2]) {
								// Ретранслированное сообщение модуля аварийных сообщений
								WhereSend = ep;
								// Relayed frame: the alarm count is the low nibble of byte 12, and
								// the length byte must equal 7 times the count plus 9, for example
								// 23 for two records. Record ln starts at byte 13 plus 7 times ln
								// with its logical module number. Its 32 alarm bits sit at bytes
								// 16 to 19 shifted by the same 7 times ln.
								byte KolAlarms = (byte)(HisAnswer[12] & 0x0F);
								if(HisAnswer[1] == (7 * KolAlarms + 7 + 2)) {
									if(Verbose) {
										Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Ретранслированное аварийное сообщение от: " + ep.ToString());
										Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Модуль: " + BitConverter.ToUInt16(HisAnswer, 8).ToString ("X4"));
										Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Сетевой номер: " + HisAnswer[7].ToString ("X2"));
										Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Количество сообщений: " + KolAlarms);
									}
									for(byte ln = 0; ln < KolAlarms; ln++) {
										// Records go to the ChannelT17 alarm module whose Number
										// equals the logical number, and a record with no matching
										// module is still acknowledged. Example: n 10 of record 1
										// tests bit 2 of byte 24.
										byte LogNum = HisAnswer[13 + ln * 7];
										foreach (ChannelT17 cht17 in AlarmModules)
										{
											if(cht17.Number == LogNum) {
												// Запомнили сообщение
												for(int n = 0; n < 32; n++) {
													foreach (ChannelValue chv in cht17.ChannelValues)
													{
														if(chv.Number == n) {
															int ByteNum = n / 8;
															int BitNum = n % 8;
															if((HisAnswer[ByteNum + 16 + ln * 7] & (1 << BitNum)) > 0) {
																// установлена
																chv.LastValue = new OpcValue(true, OpcQuality.Good, DateTime.UtcNow);
																break;
															} else {
																// Норма
																chv.LastValue = new OpcValue(false, OpcQuality.Good, DateTime.UtcNow);
																// Break
																break;
															}
														}
													}
												}
												break;
											}
										}
										// Each record gets its own 14-byte acknowledgement naming
										// its logical number, with the sum of bytes 4 to 11 modulo
										// 256 in byte 12. Each also gets its own receipt wait, so
										// K records cost K round trips.
										byte[] ans = new byte[]{0x68, 0x08, 0x08, 0x68, HisAnswer[4], HisAnswer[7], 0x14, 0x04, LogNum, 0x0A, 0x2F, 0xF0, 0x5F, 0x16};
										byte contr = 0;
										for(int i = 4; i < 12; i++) {
											contr = (byte)(contr + ans[i]);
										}
										ans[12] = contr;
										string[] Split = WhereSend.ToString().Split(new char[] {':'});
										WhereSendIpe = new IPEndPoint(IPAddress.Parse(Split[0]), int.Parse(Split[1]));
										if(ans.Length < PaddingBytes) {
											byte[] BS = new byte[PaddingBytes];
											for(int i=0; i<ans.Length; i++) {
												BS[i] = ans[i];
											}
											if(Verbose) {
												Services.Logger.AddFrame(BS, FrameKind.Tx, this.Options.Context.ConfigurationName);
											}
											S.SendTo(BS, WhereSendIpe);
										} else {
											if(Verbose) {
												Services.Logger.AddFrame(ans, FrameKind.Tx, this.Options.Context.ConfigurationName);
											}
											S.SendTo(ans, WhereSendIpe);
										}
										// Читаем квитанцию
										byte[] Answer = new byte[256];
										TotalReceived = S.ReceiveFrom(Answer, ref ep);
										if(TotalReceived > 0) {
											byte[] HisAnswer2 = new byte[TotalReceived];
											for(int i=0; i<TotalReceived; i++) {
												HisAnswer2[i] = Answer[i];
											}
											if(Verbose) {
												Services.Logger.AddFrame(HisAnswer2, FrameKind.Rx, this.Options.Context.ConfigurationName);
											}
											if(Answer[0] == 0xa2) {
												if(Verbose) {
													Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Квитировано успешно");
												}
												if(SchedulerType == TSchedulerType.OnAutorityRequest) {
													GPRSOnePollingStep();
												}
											} else {
												if(Verbose) {
													Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Ошибка квитирования");
												}
											}
										}
									}
								}
							}
						}
					}
				}
				catch(ThreadAbortException)
				{
					// ResetAbort stops the abort from propagating, and clearing Started ends the
					// loop, so the thread returns normally.
					Thread.ResetAbort();
					this.Started = false;
				}
				catch(Exception ex)
				{
					this.OnException(ex) ; 
				}
			}
		}
		
		private void GPRSReadThreadProcess()
		{
			// Waits for an authorization frame 68 08 08 68 with 0x1B in byte 6, replies to its
			// sender and reads the receipt. From then on it polls the servers on each confirmed
			// receipt under OnAutorityRequest, or every SchedulerInterval under Interval.
			EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
			if(Verbose) {
				Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Жду пакета авторизации");
			}
			DateTime time = DateTime.Now;
			while(Started) {
				try {
					if (S.Available > 0) 
					{
						byte[] HisAnswer = new byte[S.Available];
						int TotalReceived = S.ReceiveFrom(HisAnswer, ref ep);
						if (TotalReceived > 0) 
						{
							if(Verbose) {
								Services.Logger.AddFrame(HisAnswer, FrameKind.Rx, this.Options.Context.ConfigurationName);
							}
							//   0    1    2    3    4    5    6    7    8    9    10   11   12   13
							// 68 08 08 68 FD 7B 1B 0D 80 12 11 80 04 01 F3 8B EE 72 16		Стандартный пакет регистрации
							if(TotalReceived >= 14 && HisAnswer[0] == 0x68 && HisAnswer[1] == 0x08 &&
							   HisAnswer[2] == 0x08 && HisAnswer[3] == 0x68 && HisAnswer[6] == 0x1B) {
								// ответить на запрос - 10 + HisAnswer[4]на который + HisAnswer[7]сн + 1B 00 00 ЦРС 16
								WhereSend = ep;
								if(Verbose) {
									Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Пакет авторизации от: " + ep.ToString());
									Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Модуль: " + BitConverter.ToUInt16(HisAnswer, 8).ToString ("X4"));
									Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Сетевой номер: " + HisAnswer[7].ToString ("X2"));
								}
								// The reply is 10, device, network number, 1B, 00, 00, checksum,
								// 16, with byte 7 set to the sum of bytes 1 to 6 modulo 256.
								// Example with device FD and network number 0D from the sample
								// frame: FD + 0D + 1B = 0x125, so the byte is 0x25.
								byte[] ans = new byte[]{0x10, HisAnswer[4], HisAnswer[7], 0x1B, 0x00, 0x00, 0x00, 0x5F, 0x16};
								byte contr = 0;
								for(int i = 1; i < 7; i++) {
									contr = (byte)(contr + ans[i]);
								}
								ans[7] = contr;
								string[] Split = WhereSend.ToString().Split(new char[] {':'});
								// The WhereSendIpe set here is the destination SendToSocket uses
								// for every later GPRS request.
								WhereSendIpe = new IPEndPoint(IPAddress.Parse(Split[0]), int.Parse(Split[1]));
								if(ans.Length < PaddingBytes) {
									byte[] BS = new byte[PaddingBytes];
									for(int i=0; i<9; i++) {
										BS[i] = ans[i];
									}
									if(Verbose) {
										Services.Logger.AddFrame(BS, FrameKind.Tx, this.Options.Context.ConfigurationName);
									}
									S.SendTo(BS, WhereSendIpe);
								} else {
									if(Verbose) {
										Services.Logger.AddFrame(ans, FrameKind.Tx, this.Options.Context.ConfigurationName);
									}
									S.SendTo(ans, WhereSendIpe);
								}
								// Читаем квитанцию
								byte[] Answer = new byte[256];
								TotalReceived = S.ReceiveFrom(Answer, ref ep);
								if(TotalReceived > 0) {
									byte[] HisAnswer2 = new byte[TotalReceived];
									for(int i=0; i<TotalReceived; i++) {
										HisAnswer2[i] = Answer[i];
									}
									if(Verbose) {
										Services.Logger.AddFrame(HisAnswer2, FrameKind.Rx, this.Options.Context.ConfigurationName);
									}
									if(Answer[0] == 0xa2) {
										if(Verbose) {
											Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Квитировано успешно");
										}
										if(SchedulerType == TSchedulerType.OnAutorityRequest) {
											GPRSOnePollingStep();
										}
									} else {
										if(Verbose) {
											Services.Logger.AddMessage(this.Options.Context.ConfigurationName + ": Ошибка квитирования");
										}
									}
								}
							}
						}
					}
					// Interval polling starts only after an authorization. A pass runs once more
					// than SchedulerInterval has passed since the thread started or since the last
					// pass; before any authorization each turn sleeps 100 ms.
					if(WhereSend != null) {
						if(SchedulerType == TSchedulerType.Interval) {
							TimeSpan Th = DateTime.Now - time;
							if(Th.TotalMilliseconds > (int)SchedulerInterval.TotalMilliseconds) {
								GPRSOnePollingStep();
								time = DateTime.Now;
							}
						}
					} else {
						Thread.Sleep(100);
						continue;
					}
				}
				catch(ThreadAbortException)
				{
					Thread.ResetAbort();
					this.Started = false;
				}
				catch(Exception ex)
				{
					this.OnException(ex) ; 
				}
			}
		}
		
		
		// Один цикл запросов GPRS
		private void GPRSOnePollingStep()
		{
			// Runs OnTime on each server, in list order, on the calling thread. In K105isp4 mode
			// ConnectorType is switched to each TTecon server's connector before its turn, and a
			// non-TTecon server keeps the previous value.
			foreach(ITickElement srv in Servers)
			{
				if(K105isp4Mode) {
					TTecon tecon = srv as TTecon;
					if(tecon != null) {
						ConnectorType = tecon.GetConnectorType();
					}
				}
				srv.OnTime();
			}
		}
		
		// Останавливает поток сбора данных
		public override void Stop()
		{
			// Clears Started first so the thread loops exit, then aborts the thread and waits for
			// it. The socket is closed here only when it is held open between cycles: Scada
			// scheduler, GPRS or alarm mode, or a connected UDP channel. Non-Scada TCP sockets are
			// closed by InReadThreadProcess after each cycle.
			if(Started)
			{
				Started = false;
				if(Verbose) {
					Services.Logger.AddMessage("Остановлен канал: " + this.Options.Context.ConfigurationName);
				}
				runner.Abort();
				runner.Join();
				runner = null;
				if(SchedulerType == TSchedulerType.Scada || GPRSMode || AlarmRecMode || (SocketT == TSocketType.UDP && connected)) {
					S.Shutdown(SocketShutdown.Both);
					S.Close();
					connected = false;
				}
			}
		}
				
		// Реализации абстрактных методов
		// Основная функция обмена
		public override bool InReadThreadProcess()
		{
			// One polling cycle. When not connected, it tries up to DialRetry times to resolve the
			// host again and open a socket, counting only a SocketException as a failed try. If
			// connected, it then runs OnTime on every server. A non-Scada TCP socket is closed
			// after the pass, so each such cycle dials anew; the result is true whenever the
			// method returns.
			if((this.SchedulerType != TSchedulerType.Scada && SocketT != TSocketType.UDP) || !connected) {
				if(!connected) {
					// если нет связи
					int td = DialRetry; // попыток дозвона
					while(! connected && td > 0) {
						try {
							try	{
								SocketIP = IPAddress.Parse(this.SocketIPString);
							} catch(Exception)
							{
								IPHostEntry hostInfo = Dns.GetHostEntry(this.SocketIPString);
								SocketIP = hostInfo.AddressList[0];
							}
							if(SocketT == TSocketType.TCP) {
								S = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
								IPEndPoint ep = new System.Net.IPEndPoint(this.SocketIP, SocketPortBegin);
								this.S.Connect(ep);
							} else {
								S = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
							}
							connected = true;
						}
						catch(SocketException ex) {
							Services.Logger.AddMessage ("SocketException: " + ex.Message + ", канал: " + this.Options.Context.ConfigurationName);
							if(S != null) {
								S.Close();
							}
							// Each failed try closes the half-made socket. After DialRetry
							// failures connected stays false, and the cycle does nothing more.
							td--;
						}
					}		
				}
			}
			if(connected) {
				// The timeouts are set again each cycle, since ReceiveFromSocket lowers the
				// receive timeout to one second.
				S.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, this.ReadTimout); // таймаут на чтение из сокета
				S.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 1000);
				try {
					foreach(ITickElement srv in Servers)
					{
						// Same connector switching as in GPRSOnePollingStep.
						if(K105isp4Mode) {
							TTecon tecon = srv as TTecon;
							if(tecon != null) {
								ConnectorType = tecon.GetConnectorType();
							}
						}
						srv.OnTime();
					}
					if(SchedulerType != TSchedulerType.Scada && SocketT != TSocketType.UDP) {
						S.Shutdown(SocketShutdown.Both);
						S.Close();
						connected = false;
					}
				} 
				catch(SocketException ex) {
					// A socket error closes S so the next cycle redials; exceptions of other kinds
					// are only logged and leave the socket as it is.
					Services.Logger.AddMessage ("SocketException: " + ex.Message + ", канал: " + this.Options.Context.ConfigurationName);
					S.Shutdown(SocketShutdown.Both);
					S.Close();
					connected = false;
				}
				catch(ThreadAbortException ex) {
					// On thread abort the socket is closed unless the Scada scheduler keeps it,
					// and the abort is rethrown so the thread ends.
					if(SchedulerType != TSchedulerType.Scada) {
						S.Shutdown(SocketShutdown.Both);
						S.Close();
						connected = false;
					}
					throw ex;
				}
				catch(Exception ex) {
					Services.Logger.AddMessage ("Exception" + ex.Message + ", канал: " + this.Options.Context.ConfigurationName);
				}
			}
			return true;
		}

		// Обработка информации о последней ошибке
		public override void OnException(Exception ex)
		{
			// Logs the error. For dial-out channels not on the Scada scheduler it also closes S
			// and clears connected, so the next cycle reconnects.
			Services.Logger.AddMessage ("Exception" + ex.Message + ", канал: " + this.Options.Context.ConfigurationName);
			// слушающий сокет GPRS и аварийного канала закрывает только Stop
			if(SchedulerType != TSchedulerType.Scada && !GPRSMode && !AlarmRecMode) {
				S.Shutdown(SocketShutdown.Both);
				S.Close();
				connected = false;
			}
		}

		public string ChildElementsDescription
		{
			get
			{
				// Returns the generated alarm-item XML only after Start has built it with
				// AutoReadChannels set to True; otherwise null.
				if(AddChannels) {
					return AutoChannels;
				}
				return null;
			}
		}
		// - Конец поддержки интерфейса IDynamicGroupElement
		public long ChangeTick
		{
			get
			{
				// Grows by one each time Start builds the auto description, so a changed value
				// means ChildElementsDescription was rebuilt.
				return channels;
			}
		}
	}
}
