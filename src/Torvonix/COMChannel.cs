/*
 * Runs a serial-port channel that sends parameter read, write, access-level and reset queries to
 * devices and checks their replies. It supports direct RS-232/RS-485 lines, line adapters, radio
 * modems, Hayes and GSM dial-up modems, and an RS-232-to-CAN adapter. The constructor reads the
 * port and link settings from element options. ConfigutePort applies them to the serial stream SS
 * each time the port is opened: once in Start under the Scada scheduler, otherwise at the start of
 * every InReadThreadProcess pass. Each pass goes through the children created by AddChild, dials
 * or redials a modem when the phone number changes, and calls each child's OnTime. Every public
 * exchange holds Locker, sends through SendToPort and parses the reply from the shared Answer
 * buffer, so no two exchanges may run at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;
using InSAT.OPC;
using InSAT.MasterOpc.Common;
using SerialStreamReader;
using System.Windows.Forms;

namespace MasterOpc.Torvonix
{
	/// <summary>
	/// Also implements ICANChannel through the methods ending in CAN, which send fixed 13-byte
	/// frames with channel number 0 and read fixed 13-byte replies.
	/// </summary>
	public class COMChannel : CommunicationChannel, IDriverElement, ICANChannel
	{
		/// <summary>
		/// The one serial stream used by every exchange, by port set-up and by modem dialing.
		/// Depending on SchedulerType it is opened by Start and closed by Stop, or opened and
		/// closed on every pass of InReadThreadProcess.
		/// </summary>
		private SerialStreamReader.SerialStream SS = new SerialStreamReader.SerialStream();
		/// <summary>
		/// Baud rate from the options. It sets the port speed and also the RTS hold time in
		/// SendToPort. ConfigutePort lowers it to 1200 for the ISM1200 link, and the lower value
		/// stays for the rest of the channel's life.
		/// </summary>
		private uint ComPortSpeed;
		/// <summary>
		/// Chooses the control-line handshake in SendToPort and the case in ConfigutePort. AddChild
		/// changes it to CAN when a CANBus232s child is added.
		/// </summary>
		public TeconLinkType ComPortLinkType;

		/// <summary>
		/// Built in the constructor as a Win32 device path, so option Port 3 gives the name
		/// \\.\COM3; this form also reaches ports numbered above 9.
		/// </summary>
		string ComPortName;
		SerialStreamReader.SerialStream.StopBits ComPortStopBits;
		/// <summary>
		/// Address written six times into the CAN adapter set-up block. It stays 0 until a
		/// CANBus232s child sets it from its device_number option.
		/// </summary>
		byte CANAddressOfComp = 0;
		bool ToneDial = false; // тоновый набор
		string ModemInitString = ""; // Строка инициализации модема
		/// <summary>
		/// InReadThreadProcess also uses it as the number of seconds to wait for a modem result
		/// after each dial.
		/// </summary>
		int DialWaitTime = 0; // множителем выступает S7
		/// <summary>
		/// With a value of 0 or less no number is dialed at all, and the children still get their
		/// OnTime call without a connection.
		/// </summary>
		int DialRetry = 0; // Колличество перезвонов (колличество попыток набора номера)
		/// <summary>
		/// The option is given in seconds, but the constructor stores milliseconds: option 5
		/// becomes 5000, and that value is passed to SS.SetTimeouts.
		/// </summary>
		int ReadTimout = 0; // Таймаут в секундах
		/// <summary>
		/// Once set to true, AddChild refuses every later child, because a CANBus232s element must
		/// be the only element on the channel.
		/// </summary>
		bool CANBus232sAdded = false;
		/// <summary>
		/// Byte placed in the CAN adapter set-up block. It keeps the value 65 until a CANBus232s
		/// child sets it from its CANSpeed option.
		/// </summary>
		byte CanSpeed = 65;

		/// <summary>
		/// Reads every channel setting from the option list by name, each through its string form.
		/// A missing entry or a failed number conversion throws out of the constructor. The one
		/// exception is ModemInitString: any failure there is caught and leaves it empty.
		/// </summary>
		public COMChannel( IElementOptions options, IItemCallback callback ) :
			base( options, callback )
		{
			// The RS option is cast straight to TeconLinkType. A number with no matching case in
			// ConfigutePort leaves the port with only its timeouts set.
			ComPortLinkType = ( TeconLinkType )Convert.ToInt32( Options.Properties.Find( "RS" ).Value.ToString() );

			Protocol = ( TeconProtocol )Convert.ToInt32( Options.Properties.Find( "Protocol" ).Value.ToString() );
			CRC = ( TeconCRC )Convert.ToInt32( Options.Properties.Find( "CRC" ).Value.ToString() );
			ComPortSpeed = Convert.ToUInt32( Options.Properties.Find( "Speed" ).Value.ToString() );
			// Convert.ToInt16 drops any leading zeros or sign, so option "05" gives COM5.
			ComPortName = "\\\\.\\COM" + Convert.ToInt16( Options.Properties.Find( "Port" ).Value.ToString() );
			// Any value other than 1 selects two stop bits. Only the RS232 and RS485 link types
			// use this setting; the other link types fix their stop bits in ConfigutePort.
			if( Convert.ToInt32( Options.Properties.Find( "StopBits" ).Value.ToString() ) == 1 )
				ComPortStopBits = SerialStreamReader.SerialStream.StopBits.One;
			else
				ComPortStopBits = SerialStreamReader.SerialStream.StopBits.Two;
			// Any non-zero DialType selects tone dialing (ATDT instead of ATDP). Only the Hayes
			// link reads this; GSM dials with a bare ATD.
			ToneDial = ( Convert.ToByte( Options.Properties.Find( "DialType" ).Value.ToString() ) > 0 );
			try
			{
				ModemInitString = Options.Properties.Find( "ModemInitString" ).Value.ToString();
			}
			catch( Exception )
			{
				ModemInitString = "";
			}
			DialWaitTime = Convert.ToInt16( Options.Properties.Find( "DialWaitTime" ).Value.ToString() );
			DialRetry = Convert.ToInt16( Options.Properties.Find( "DialRetry" ).Value.ToString() );
			ReadTimout = Convert.ToInt32( Options.Properties.Find( "ReadTimout" ).Value.ToString() ) * 1000;

			// Verbose is turned on only by the exact string True; any other value leaves it as it
			// was.
			if( Options.Properties.Find( "Verbose" ).Value.ToString() == "True" )
				Verbose = true;
		}

		/// <summary>
		/// Sends one query frame q and wraps it in the handshake its link needs: DTR/RTS levels for
		/// line adapters, RTS keying and a channel prefix for the radio links, the start-code
		/// exchange for the Old protocol, and multiplexer channel selection for MIRPS2.
		/// MtpChannelNumber is used only by MIRPS2 and the two radio links; the CAN callers pass 0.
		/// Any exception is logged with the configuration name and then rethrown, so the caller's
		/// exchange fails.
		/// </summary>
		private void SendToPort( byte[] q, byte MtpChannelNumber )
		{
			try
			{
				Thread.Sleep( 2 );
        // These link types have DTR raised before every exchange, whatever level ConfigutePort
        // left it at.
        if ( ( ComPortLinkType == TeconLinkType.IRPS2 ) || ( ComPortLinkType == TeconLinkType.IRPS4 ) 
          || ( ComPortLinkType == TeconLinkType.MIRPS2 ) || ( ComPortLinkType == TeconLinkType.ISM1200 )
          || ( ComPortLinkType == TeconLinkType.Radio_Nevod ) || ( ComPortLinkType == TeconLinkType.Radio_Gamma) )
					SS.Dtr = true;
				// Of all the link types, only IRPS2 has RTS forced low at this point.
				if( ComPortLinkType == TeconLinkType.IRPS2 )
					SS.Rts = false;
				// The Old protocol needs a start exchange before the query: the 0x05 byte goes out
				// and one 0x04 byte must come back. Radio links first send their channel prefix
				// and key RTS, just as they do for the query below.
				if( Protocol == TeconProtocol.Old )
				{
          if ( ( ComPortLinkType == TeconLinkType.ISM1200 ) || ( ComPortLinkType == TeconLinkType.Radio_Nevod ) || ( ComPortLinkType == TeconLinkType.Radio_Gamma ) )
          {
            SS.Rts = true;
            Thread.Sleep( 100 );
          }
          // Radio_Nevod sends the channel as one raw byte, so channel 7 is the byte 7; Radio_Gamma
          // sends it as two characters, so 7 becomes "07".
          if ( ComPortLinkType == TeconLinkType.Radio_Nevod )
            SS.Write( new Byte[] { MtpChannelNumber } );
          else if ( ComPortLinkType == TeconLinkType.Radio_Gamma )
          {
            // The channel number is sent as two text digits.
            Byte[] tb = Encoding.Default.GetBytes( MtpChannelNumber.ToString( "00" ) );
            SS.Write( new Byte[] { tb[0],tb[1] } );
          }
  				SS.Write( new Byte[] { 0x05 } );
          if ( ( ComPortLinkType == TeconLinkType.Radio_Nevod ) || ( ComPortLinkType == TeconLinkType.Radio_Gamma ) )
          {
            // Holds RTS until the start code has left the port: about 12 bit times per byte plus 50 ms.
            // Example: at 9600 baud the 1-byte code gives 1/9600*1000*1*12+50 = 51 ms.
            Thread.Sleep( ( int )( 1.0 / ComPortSpeed * 1000.0 * 1 * 12.0 + 50.0 ) );
            SS.Rts = false;
          }
          // IRPS2 and MIRPS2 read back one byte for the one byte they sent and throw it away, so
          // the 0x04 check below sees the byte after it.
          if ( ( ComPortLinkType == TeconLinkType.IRPS2 ) || ( ComPortLinkType == TeconLinkType.MIRPS2 ) )
					SS.Read( Answer, 0, 1 );
				// ISM1200 skips the start reply check. Every other link must return exactly one
				// byte equal to 0x04, or the exception ends the exchange through the catch below.
				if( ComPortLinkType != TeconLinkType.ISM1200 )
				{
					// Cleared first so that a failed read cannot leave an old 0x04 in the shared
					// Answer buffer and pass the check.
					Answer[ 0 ] = 0;
					if( ( SS.Read( Answer, 0, 1 ) != 1 ) || ( Answer[ 0 ] != 0x04 ) )
						throw new Exception( Options.Context.ConfigurationName + ": Не могу стартовать обмен" );
				}
			}

			// MIRPS2 selects the multiplexer channel after the start exchange and before any query
			// byte is written. If the channel read back does not match, the query is never sent.
			if( ComPortLinkType == TeconLinkType.MIRPS2 )
				SetAndControlMChannel( MtpChannelNumber );
			if( Verbose )
				Services.Logger.AddFrame( q, FrameKind.Tx, Options.Context.ConfigurationName );

      // Radio and ISM1200 links key the transmitter: RTS goes high and the code waits 100 ms
      // before the first byte.
      if ( ( ComPortLinkType == TeconLinkType.ISM1200 ) || ( ComPortLinkType == TeconLinkType.Radio_Nevod ) || ( ComPortLinkType == TeconLinkType.Radio_Gamma ) )
      {
        SS.Rts = true;
        Thread.Sleep( 100 );
      }

      if ( ComPortLinkType == TeconLinkType.Radio_Nevod )
        SS.Write( new Byte[] { MtpChannelNumber } );
      else if ( ComPortLinkType == TeconLinkType.Radio_Gamma )
      {
        Byte[] tb = Encoding.Default.GetBytes( MtpChannelNumber.ToString( "00" ) );
        SS.Write( new Byte[] { tb[ 0 ], tb[ 1 ] } );
      }

			SS.Write( q );
      if ( ( ComPortLinkType == TeconLinkType.ISM1200 ) || ( ComPortLinkType == TeconLinkType.Radio_Nevod ) || ( ComPortLinkType == TeconLinkType.Radio_Gamma ) )
      {
        // RTS is held until the whole frame has left the port: about 12 bit times per byte plus 50
        // ms. A 13-byte frame at 1200 baud gives 1/1200*1000*13*12+50 = 180 ms. A further 100 ms
        // follows after RTS drops.
        Thread.Sleep( ( int )( 1.0 / ComPortSpeed * 1000.0 * q.Length * 12.0 + 50.0 ) );
        SS.Rts = false;
        Thread.Sleep( 100 );
      }
      // IRPS2 and MIRPS2 read q.Length bytes into Answer and discard them, so the caller's reply
      // parsing starts after those bytes.
      if ( ( ComPortLinkType == TeconLinkType.IRPS2 ) || ( ComPortLinkType == TeconLinkType.MIRPS2 ) )
				SS.Read( Answer, 0, q.Length );
			}
			catch( Exception e )
			{
				Services.Logger.AddMessage( Options.Context.ConfigurationName + ": Exception: " + e.Message );
				throw;
			}
		}

		/// <summary>
		/// Returns the number of bytes actually read. Callers compare it with the count they asked
		/// for, and throughout the class a result of 0 counts as a timeout.
		/// </summary>
		private int ReadFromPort( byte[] buf, int index, int count )
		{
			return SS.Read( buf, index, count );
		}

		/// <summary>
		/// Reads one 4-byte parameter of module AdapterNumber behind CAN device DeviceNumber in a
		/// single 13-byte exchange. The reply is read directly, not through the FT12 parser, and no
		/// CRC is checked. It must be exactly 13 bytes long. Status values 1 and 6 in byte 4 throw,
		/// and so does a non-zero packet number that differs from the one sent.
		/// </summary>
		public byte[] ReadShortParamCAN( byte AdapterNumber, byte DeviceNumber, ushort ParamNumber )
		{
			lock( Locker )
			{
				// PacketNum cycles 1, 2, 3, 1 and is never 0 after this step. A reply carrying 0
				// is accepted without matching.
				PacketNum++;
				if( PacketNum > 3 )
					PacketNum = 1;

				byte[] v = new byte[ 13 ];
				byte[] res = new byte[ 13 ];

				v[ 0 ] = DeviceNumber;
				// PacketNum 2 gives 0x80 + (2 << 5) = 0xC0. The reply check gets bits 5-6 back
				// with (res[1] & 0x60) >> 5.
				v[ 1 ] = ( byte )( 0x80 + ( PacketNum << 5 ) );
				v[ 2 ] = 0;
				v[ 3 ] = 0; // счетчик
				v[ 4 ] = 4; // длина
				v[ 5 ] = AdapterNumber; // адрес модуля
				v[ 6 ] = CmdRead; // команда - чтение
				// The parameter number goes low byte first: 0x1234 is sent as 0x34 and then 0x12.
				v[ 7 ] = ( byte )( ParamNumber & 0x00ff ); // номер параметра
				v[ 8 ] = ( byte )( ( ParamNumber & 0xff00 ) >> 8 );

				if( Verbose )
					Services.Logger.AddFrame( v, FrameKind.Tx, Options.Context.ConfigurationName );
				SendToPort( v, 0 );
				int len = ReadFromPort( res, 0, 13 );
				if( len > 0 && Verbose )
					Services.Logger.AddFrame( res, FrameKind.Rx, Options.Context.ConfigurationName );
				if( len != 13 )
					throw new Exception( Options.Context.ConfigurationName + ": Нет ответа от устройства или ответ неполный" );

				if( res[ 4 ] == 1 )
					throw new Exception( Options.Context.ConfigurationName + ": отрицательная квитанция в ответе" );
				if( res[ 4 ] == 6 )
					throw new Exception( Options.Context.ConfigurationName + ": не готов внешний параметр" );

				byte n = ( byte )( ( res[ 1 ] & 0x60 ) >> 5 );
				if( ( n != 0 ) && ( n != PacketNum ) )
					throw new Exception( Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе" );

				// Returns reply bytes 6 to 9 in the order received, without swapping them.
				return new byte[] { res[ 6 ], res[ 7 ], res[ 8 ], res[ 9 ] };
			}
		}

		/// <summary>
		/// Reads Quantity consecutive elements of an indexed parameter, one 13-byte exchange per
		/// element at index Index + i. The four payload bytes of element i go to param[4*i] through
		/// param[4*i+3]. Each element gets up to three attempts: a failure is logged and retried
		/// with a new packet number, and the third failure throws. With Quantity 0 it returns an
		/// empty array and sends nothing.
		/// </summary>
		public byte[] ReadIndexedParamCAN( byte AdapterNumber, byte DeviceNumber, ushort ParamNumber, ushort Index, byte Quantity )
		{
			lock( Locker )
			{
				byte[] v = new byte[ 13 ];
				byte[] res = new byte[ 13 ];
				// Four bytes per element, so Quantity 3 gives a 12-byte result.
				byte[] param = new byte[4 * Quantity];

				for( int i = 0; i < Quantity; i++ )
				{
					int tryCount = 3; // По непонятной причине, на лобовом, такие запросы не всегда выполняются корректно
					// On success, break leaves the loop and the finally block finds tryCount still
					// above 0, so it does nothing. After the third caught failure tryCount is 0,
					// and the finally block throws the general read error.
					while( tryCount > 0 )
					{
						try
						{
							// Every attempt, retries included, takes a new packet number.
							PacketNum++;
							if( PacketNum > 3 )
								PacketNum = 1;

							v[ 0 ] = DeviceNumber;
							v[ 1 ] = ( byte )( 0x80 + ( PacketNum << 5 ) );
							v[ 2 ] = 0;
							v[ 3 ] = 0; // счетчик
							v[ 4 ] = 6; // длина
							v[ 5 ] = AdapterNumber; // адрес модуля
							v[ 6 ] = CmdReadIndexed; // команда - чтение индексного параметра
							v[ 7 ] = ( byte )( ParamNumber & 0x00ff ); // номер параметра
							v[ 8 ] = ( byte )( ( ParamNumber & 0xff00 ) >> 8 );
							// Index + i is computed as int and then masked, so Index 0xFFFF with i
							// = 1 goes out as the two bytes 0x00, 0x00.
							v[ 9 ] = ( byte )( ( Index + i ) & 0x00ff ); // индекс
							v[ 10 ] = ( byte )( ( ( Index + i ) & 0xff00 ) >> 8 );

							if( Verbose )
								Services.Logger.AddFrame( v, FrameKind.Tx, Options.Context.ConfigurationName );
							SendToPort( v, 0 );
							int len = ReadFromPort( res, 0, 13 );
							if( len > 0 && Verbose )
								Services.Logger.AddFrame( res, FrameKind.Rx, Options.Context.ConfigurationName );
							// These messages carry no configuration name; the catch below adds it
							// when it logs them.
							if( len != 13 )
								throw new Exception( "Нет ответа от устройства или ответ неполный" );

							if( res[ 4 ] == 1 )
								throw new Exception( "Отрицательная  квитанция в ответе" );
							if( res[ 4 ] == 6 )
								throw new Exception( "Не готов внешний параметр" );
							byte n = ( byte )( ( res[ 1 ] & 0x60 ) >> 5 );
							if( ( n != 0 ) && ( n != PacketNum ) )
								throw new Exception( Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе" );

								param[ 4 * i + 0 ] = res[ 6 ];
								param[ 4 * i + 1 ] = res[ 7 ];
								param[ 4 * i + 2 ] = res[ 8 ];
								param[ 4 * i + 3 ] = res[ 9 ];
							break;
						}
						catch( Exception ex )
						{
							Services.Logger.AddMessage( Options.Context.ConfigurationName + " Exception: " + ex.Message );
							tryCount--;
						}
						finally
						{
              if ( tryCount == 0 )
								throw new Exception( "Ошибка чтения индексного параметра" );
						}
					}
				}
				return param;
			}
		}

		/// <summary>
		/// Reads the reply to a short query into Answer and checks it. It returns 0 when the value
		/// is in a fixed short frame or an Old-protocol reply, and the user-data length L when an
		/// FT12 variable frame came back. The read methods use this number to choose between the
		/// short and long extractors. All errors are thrown with messages that begin with ": ".
		/// </summary>
		private int GetAnswerShortParam(byte DeviceNumber)
		{
			int i = 0;
			bool OkEnd = false;
			int len;

			switch( Protocol )
			{
				case TeconProtocol.Old:
					// Old protocol: bytes are skipped until 0x06 arrives. A 0x15 byte throws a
					// request error and an empty read throws a timeout. If 256 other bytes arrive
					// first, the loop simply ends and parsing goes on.
					while( !OkEnd && ( i < 256 ) )
					{
						len = ReadFromPort( Answer, 0, 1 );
						if( len > 0 )
						{
							if( Answer[ 0 ] == 6 )
								OkEnd = true;
							else
							{
								if( Answer[ 0 ] == 0x15 )
									throw new Exception( ": Ошибка в запросе" );
								i++;
							}
						}
						else
							throw new Exception( ": Таймаут" );
					}
					// The rest of the reply goes to Answer from index 1, so Answer[0] keeps the
					// 0x06 byte. When more than two bytes came in, it is logged as len + 1 bytes.
					len = ReadFromPort( Answer, 1, 255 );
					if( len > 2 )
					{
						// Отобразить пакет
						byte[] q = new byte[ len + 1 ];
                        for( int j = 0; j < len + 1; j++ )
							q[ j ] = Answer[ j ];
						if( Verbose )
							Services.Logger.AddFrame( q, FrameKind.Rx, Options.Context.ConfigurationName );
					}
					// ISM1200 waits 100 ms and does not check the CRC. Otherwise CountCRCOld over
					// Answer[1] to Answer[len-1] must equal Answer[len]; with len 5, bytes 1 to 4
					// are checked against Answer[5].
					if( ComPortLinkType == TeconLinkType.ISM1200 )
						Thread.Sleep( 100 );
					else
						if( CountCRCOld( Answer, 1, len - 1) != Answer[ len ] )
							throw new Exception( ": Ошибка CRC" );
					break;
				// FT1.1 is refused on every read.
				case TeconProtocol.FT11:
					throw new Exception( "Протокол FT1.1 не поддерживается" );
				case TeconProtocol.FT12:
					// FT12: bytes are read one at a time and kept in head. A 0x10 byte starts a
					// fixed frame, which is handled after the loop. The sequence 0x68, L, L, 0x68
					// starts a variable frame. A 0xE5 byte throws, and up to 256 other bytes are
					// skipped.
					i = 0;
					int pos = 0;
					byte[] head = new byte[256];
					while( !OkEnd && (i < 256 ) )
					{
						len = ReadFromPort( Answer, 0, 1 );
						if( len > 0 )
						{
							head[pos++] = Answer[0];
							if( Answer[ 0 ] == 0x10 )
								OkEnd = true;
							else
							{
								// The variable-frame header is recognized only when it makes up
								// the first four bytes read. The same four bytes found later are
								// skipped one by one.
								if( (pos == 4) && (head[0] == 0x68) && (head[3] == 0x68) && (head[1] == head[2]) )
								{
									for( int j = 0; j < 4; j++ )
										Answer[j] = head[j];
									int h = Answer[1];
									// Reads the L user bytes plus two trailer bytes into Answer
									// from index 4. L = 8 reads 10 bytes, giving a frame of L + 6
									// = 14 bytes.
									len = ReadFromPort( Answer, 4, h + 2 );

									if( len == h + 2 )
									{
										// Отобразить пакет
										byte[] q = new byte[ h + 6 ];
										for( int j = 0; j < h + 6; j++ )
											q[ j ] = Answer[ j ];
										if( Verbose )
											Services.Logger.AddFrame( q, FrameKind.Rx, Options.Context.ConfigurationName );

                    // The packet number is the low nibble of the first user byte, Answer[4]. A
                    // value of 0 is accepted.
                    byte n = ( byte )( Answer[4] & 0x0f );
										if( ( n != 0 ) && ( n != PacketNum ) )
											throw new Exception( Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе" );
										// Проверить CRC
										switch( CRC )
										{
											// Standart: a one-byte CountCRC1 over the user bytes
											// Answer[4] to Answer[4+L-1] is compared with the byte
											// after them, Answer[4+L].
											case TeconCRC.Standart:
												if( CountCRC1( Answer, 4, 4 + h - 1 ) != Answer[ 4 + h ] )
													throw new Exception( ": Ошибка CRC" );
												break;
											// InData: CRC1 over the user bytes is compared with
											// Answer[9], and a two-byte CountCRC2 over all but the
											// last two user bytes is compared with Answer[7] (low)
											// and Answer[8] (high). These fixed positions line up
											// with the frame's layout when L is 5.
											case TeconCRC.InData:
												byte crc1 = CountCRC1( Answer, 4, 4 + h - 1 );
												ushort crc2 = CountCRC2( Answer, 4, 4 + h - 3 );

                        if ( ( crc1 != Answer[ 9 ] ) || ( crc2 != ( ( Answer[ 8 ] << 8 ) | Answer[ 7 ] ) ) )
													throw new Exception( ": Ошибка CRC" );
												break;
											// InCRC: a two-byte CRC2 over the user bytes is
											// compared with the two bytes after them, low byte
											// first.
											case TeconCRC.InCRC:
												if( CountCRC2( Answer, 4, 4 + h - 1 ) != ( ( Answer[ 4 + h + 1 ] << 8 ) | Answer[ 4 + h + 0 ] ) )
													throw new Exception( ": Ошибка CRC" );
												break;
										}
                    return h;
									}
									else
										throw new Exception( ": Неизвестный ответ от устройства, начинается с " + Answer[ 0 ] + ", длинна: " + ( h + 2 ) );
								}
								else
								{
									if( Answer[ 0 ] == 0xE5 )
										throw new Exception( ": Квитанция E5 (нет доступа к параметру)" );
									i++;
								}
							}
						}
						else
							throw new Exception( ": Таймаут" );
					}
					// After the 0x10 byte, the remaining 8 bytes of the fixed frame go to
					// Answer[1] through Answer[8].
					len = ReadFromPort( Answer, 1, 8 );
					if( len > 0 )
					{
            byte[] q = new byte[ len + 1 ];
						for( int j = 0; j < len + 1; j++ )
							q[ j ] = Answer[ j ];
						if( Verbose )
							Services.Logger.AddFrame( q, FrameKind.Rx, Options.Context.ConfigurationName );
					}
					// The fixed frame must have 0x10 at index 0 and the queried address at index
					// 2: DeviceNumber, or AdapterNumber for an extension module. Any other length
					// or content throws.
					if( len == 8 )
					{
						if( ( Answer[ 0 ] == 0x10 ) && ( Answer[ 2 ] == DeviceNumber ) )
						{
              byte n = ( byte )( Answer[ 1 ] & 0x0f );
							if( ( n != 0 ) && ( n != PacketNum ) )
								throw new Exception( Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе" );

							// Проверить CRC
							switch( CRC )
							{
								// Standart compares a one-byte CRC1 of Answer[1] to Answer[6] with
								// Answer[7].
								case TeconCRC.Standart:
									if( CountCRC1( Answer, 1, 6 ) != Answer[ 7 ] )
										throw new Exception( ": Ошибка CRC" );
									break;
								case TeconCRC.InData:
									byte crc1 = CountCRC1( Answer, 1, 8 );
									ushort crc2 = CountCRC2( Answer, 1, 6 );

                  if ( ( crc1 != Answer[ 9 ] ) || ( crc2 != ( ( Answer[ 8 ] << 8 ) | Answer[ 7 ] ) ) )
                    throw new Exception( ": Ошибка CRC" );
									break;
								// InCRC compares a two-byte CRC2 of Answer[1] to Answer[6] with
								// Answer[7] (low) and Answer[8] (high).
								case TeconCRC.InCRC:
									if( CountCRC2( Answer, 1, 6 ) != ( ( Answer[ 8 ] << 8 ) | Answer[ 7 ] ) )
										throw new Exception( ": Ошибка CRC" );
									break;
							}
							// A return of 0 tells the caller that the value is in the fixed short
							// frame.
							return 0;
						}
						else
							throw new Exception( ": Неизвестный ответ от устройства, начинается с " + Answer[ 0 ] + ", длинна: " + ( len + 1 ) );
					}
					else if( len == 0 )
						throw new Exception( ": Таймаут" );
					else
						throw new Exception( ": Неизвестный ответ от устройства, начинается с " + Answer[ 0 ] + ", длинна: " + ( len + 1 ) );
			}
			// Reached by the Old protocol and by any Protocol value without a case; both return 0.
			return 0;
		}

		/// <summary>
		/// Sends a short-parameter query and picks the extractor by the parser's result. A positive
		/// value is the user-data length of an FT12 variable frame and goes to
		/// ExtractLongParamFromAnswer. A result of 0 means a fixed short frame or an Old-protocol
		/// reply.
		/// </summary>
		public override byte[] ReadShortParam( byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, bool ReverseNumber )
		{
			lock( Locker )
			{
				byte[] v = ConstructQuery( DeviceNumber, ParamNumber, ReverseNumber );
				SendToPort( v, MtpChannelNumber );
				int len = GetAnswerShortParam( DeviceNumber );
				if( len > 0 )
					return ExtractLongParamFromAnswer( len );
				else
					return ExtractShortParamFromAnswer();
			}
		}

		/// <summary>
		/// Works like ReadShortParam, addressed through extension module AdapterNumber. The
		/// fixed-frame address check compares against AdapterNumber, not DeviceNumber.
		/// </summary>
		public override byte[] ReadShortParamFromExModule( byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, bool ReverseNumber )
		{
			lock( Locker )
			{
				byte[] v = ConstructQuery( AdapterNumber, DeviceNumber, ParamNumber, ReverseNumber );
				SendToPort( v, MtpChannelNumber );
				int len = GetAnswerShortParam( AdapterNumber );
				if( len > 0 )
					return ExtractLongParamFromAnswer( len );
				else
					return ExtractShortParamFromAnswer();
			}
		}

		/// <summary>
		/// Always uses the long-reply parser. DesiredLen matters only under the Old protocol, where
		/// at least DesiredLen + 1 bytes are collected before the CRC check.
		/// </summary>
		public override byte[] ReadLongParam( byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, int DesiredLen, bool ReverseNumber )
		{
			lock( Locker )
			{
				byte[] v = ConstructQuery( DeviceNumber, ParamNumber, ReverseNumber );
				SendToPort( v, MtpChannelNumber );
				int len = GetAnswerLongParam( DeviceNumber, DesiredLen );
				return ExtractLongParamFromAnswer( len );
			}
		}

		/// <summary>
		/// Copies Quantity four-byte values starting at Answer[6], whatever the protocol. Quantity
		/// 3 copies Answer[6] through Answer[17].
		/// </summary>
		private byte[] ExtractIndexedParamsFromAnswer( byte Quantity )
		{
			byte[] output = new byte[ Quantity * 4 ];
			for( int i = 0; i < Quantity * 4; i++ )
				output[ i ] = Answer[ i + 6 ];
			return output;
		}

		/// <summary>
		/// A single element goes through the short-reply path, the same as ReadShortParam. Several
		/// elements go through the long path with DesiredLen = 4*Quantity + 8, and the values are
		/// then taken from Answer[6] on. With 3 elements the Old protocol waits for at least 21
		/// bytes.
		/// </summary>
		public override byte[] ReadIndexedParams( byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, ushort Index, byte Quantity )
		{
			lock( Locker )
			{
				byte[] v = ConstructQueryIndexedParams( DeviceNumber, ParamNumber, Index, Quantity );
				SendToPort( v, MtpChannelNumber );
				if( Quantity == 1 )
				{
					int len = GetAnswerShortParam( DeviceNumber );
					if( len > 0 )
						return ExtractLongParamFromAnswer( len );
					else
						return ExtractShortParamFromAnswer();
				}
				else
				{
					GetAnswerLongParam( DeviceNumber, Quantity * 4 + 8 );
					return ExtractIndexedParamsFromAnswer( Quantity );
				}
			}
		}

		/// <summary>
		/// Тоже самое что и ReadIndexedParams но только с модуля расширения.
		/// В параметре AdapterNumber указывается адрес модуля расширения.
		/// </summary>
		public override byte[] ReadIndexedParamsFromExModule( byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, ushort Index, byte Quantity )
		{
			lock( Locker )
			{
				byte[] v = ConstructQueryIndexedParams( AdapterNumber, DeviceNumber, ParamNumber, Index, Quantity );
				SendToPort( v, MtpChannelNumber );
				if( Quantity == 1 )
				{
					int len = GetAnswerShortParam( AdapterNumber );
					if( len > 0 )
						return ExtractLongParamFromAnswer( len );
					else
						return ExtractShortParamFromAnswer();
				}
				else
				{
					// Sized the same way as ReadIndexedParams. The length that comes back is
					// ignored, because the values are taken at fixed offsets.
					GetAnswerLongParam( AdapterNumber, Quantity * 4 + 8 );
					return ExtractIndexedParamsFromAnswer( Quantity );
				}
			}
		}

		/// <summary>
		/// Clocks the channel number out to a multiplexer over the control lines and reads it back.
		/// The bits go out most significant first: a set bit means Break off, and each bit is
		/// clocked by an RTS pulse. Eight bits are then read from CTS, each followed by a Break
		/// pulse. Channel 5 (00000101) puts Break on for bits 7 to 3 and for bit 1. If the number
		/// read back differs, the throw ends SendToPort.
		/// </summary>
		private void SetAndControlMChannel( byte mchannel )
		{
			SS.Rts = false; // 5 - старт обмена
			SS.Dtr = false;
			for( int i = 7; i >= 0; i-- )
			{
				if( ( mchannel & ( 1 << i ) ) > 0 )
					SS.Break = false;
				else
					SS.Break = true;
				SS.Rts = true;
				SS.Rts = false;
			}
			SS.Break = false;
			SS.Dtr = true; // 6 - переключение
			SS.Rts = true;
			SS.Dtr = false;
			byte ch = 0x00; // ответ от мультиплексора
			for( int i = 7; i >= 0; i-- )
			{
				// CTS is sampled before each Break pulse, so the first level read lands in bit 7
				// of ch.
				ch = ( byte )( ch | ( ( SS.Cts ? 1 : 0 ) << i ) );
				Thread.Sleep( 2 );
				SS.Break = true;
				SS.Break = false;
			}
			SS.Dtr = true; // 7 - конец обмена
			SS.Rts = false;
			SS.Break = false;
			if( ch != mchannel )
				throw new Exception( "Неисправен мультиплексор (не могу задать номер канала)" );
		}

		/// <summary>
		/// Reads a long reply into Answer and returns the length that ReadLongParam passes to
		/// ExtractLongParamFromAnswer. Under Old this is the number of bytes read; under FT12 it is
		/// the user-data length L of a 0x68 frame. FT12 accepts only variable frames here. A 0xE5
		/// byte throws, and other leading bytes are skipped up to 256.
		/// </summary>
		private int GetAnswerLongParam( byte DeviceNumber, int DesiredLen )
		{
			int i = 0;
			int len;
			bool OkEnd = false;

			switch( Protocol )
			{
				case TeconProtocol.Old:
					while( !OkEnd && ( i < 256 ) )
					{
						len = ReadFromPort( Answer, 0, 1 );
						if( len > 0 )
						{
							if( Answer[ 0 ] == 6 )
								OkEnd = true;
							else
							{
                if ( Answer[ 0 ] == 0x15 )
									throw new Exception( ": Ошибка в запросе" );
								i++;
							}
						}
						else
							throw new Exception( ": Таймаут" );
					}
					// Reading starts again at index 0, so the 0x06 byte is overwritten and is not
					// counted in the returned length. The short parser does this differently.
					len = 0;
					// Keeps reading until at least DesiredLen + 1 bytes are in. Each read can take
					// up to 256 - len bytes; a read that returns nothing is a timeout.
					while( len < DesiredLen + 1 )
					{
						int got = ReadFromPort( Answer, len, 256 - len );
						if( got == 0 )
							throw new Exception( ": Таймаут" );
						len += got;
					}
					if( len > 2 )
					{
            byte[] q = new byte[ len ];
						for( int j = 0; j < len; j++ )
							q[ j ] = Answer[ j ];
						if( Verbose )
							Services.Logger.AddFrame( q, FrameKind.Rx, Options.Context.ConfigurationName );
					}
          // ISM1200 waits 100 ms instead of checking the CRC. Otherwise the CRC over Answer[0] to
          // Answer[len-2] must equal the last byte; len 21 checks bytes 0 to 19 against
          // Answer[20].
          if ( ComPortLinkType == TeconLinkType.ISM1200 )
						Thread.Sleep( 100 );
					else
                if ( CountCRCOld( Answer, 0, len - 2 ) != Answer[ len - 1 ] )
							throw new Exception( ": Ошибка CRC" );
					// The count returned includes the trailing CRC byte.
					return len;
				case TeconProtocol.FT11:
					throw new Exception( "Протокол FT1.1 не поддерживается" );
				case TeconProtocol.FT12:
					i = 0;
					// This loop waits for the first 0x68 byte. A 0x10 fixed frame is not
					// recognized here, and its bytes are skipped as noise.
					while( !OkEnd && ( i < 256 ) )
					{
						len = ReadFromPort( Answer, 0, 1 );
						if( len > 0 )
						{
							if( Answer[ 0 ] == 0x68 )
								OkEnd = true;
							else
							{
                if ( Answer[ 0 ] == 0xe5 )
									throw new Exception( ": Квитанция E5 (нет доступа к параметру)" );
								i++;
							}
						}
						else
							throw new Exception( ": Таймаут" );
					}
					// Reads the other three header bytes straight from SS. Answer[0] still holds
					// 0x68, so the header must read 0x68, L, L, 0x68.
					len = SS.Read( Answer, 1, 3 );
					if( len == 3 )
					{
						if( ( Answer[ 0 ] == 0x68 ) && ( Answer[ 3 ] == 0x68 ) && ( Answer[ 1 ] == Answer[ 2 ] ) )
						{
							int h = Answer[ 1 ];
							len = ReadFromPort( Answer, 4, h + 2 );
							if( len == h + 2 )
							{
								// Отобразить пакет
								byte[] q = new byte[ h + 6 ];
								for( int j = 0; j < h + 6; j++ )
									q[ j ] = Answer[ j ];
								if( Verbose )
									Services.Logger.AddFrame( q, FrameKind.Rx, Options.Context.ConfigurationName );

								byte n = ( byte )( Answer[ 4 ] & 0x0f );
								if( ( n != 0 ) && ( n != PacketNum ) )
									throw new Exception( Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе" );
								// Проверить CRC
								switch( CRC )
								{
									case TeconCRC.Standart:
										if( CountCRC1( Answer, 4, 4 + h - 1 ) != Answer[ 4 + h ] )
											throw new Exception( ": Ошибка CRC" );
										break;
									// The same fixed offsets 7, 8 and 9 as in the short parser,
									// which line up when L is 5.
									case TeconCRC.InData:
										byte crc1 = CountCRC1( Answer, 4, 4 + h - 1 );
										ushort crc2 = CountCRC2( Answer, 4, 4 + h - 3 );
                    if ( ( crc1 != Answer[ 9 ] ) || ( crc2 != ( ( Answer[ 8 ] << 8 ) | Answer[ 7 ] ) ) )
											throw new Exception( ": Ошибка CRC" );
										break;
									case TeconCRC.InCRC:
										if( CountCRC2( Answer, 4, 4 + h - 1 ) != ( ( Answer[ 4 + h + 1 ] << 8 ) | Answer[ 4 + h + 0 ] ) )
											throw new Exception( ": Ошибка CRC" );
										break;
								}
								return h;
							}
							else
								throw new Exception( ": Неизвестный ответ от устройства, начинается с " + Answer[ 0 ] + ", длинна: " + ( h + 2 ) );
						}
						else
							throw new Exception( ": Неизвестный ответ от устройства, начинается с " + Answer[ 0 ] + ", длинна: " + ( len + 4 ) );
					}
					else if( len == 0 )
						throw new Exception( ": Таймаут" );
					else
						throw new Exception( ": Неизвестный ответ от устройства, начинается с " + Answer[ 0 ] + ", длинна: " + ( len + 1 ) );
			}
			return 0;
		}

		/// <summary>
		/// Sends the access-level request with its password and returns whether the first value
		/// byte of the reply equals the requested level. A mismatch returns false; a missing or
		/// malformed reply throws from GetAnswerShortParam.
		/// </summary>
		public override bool SetAccessLevel( byte DeviceNumber, byte MtpChannelNumber, byte level, uint Passwd )
		{
			lock( Locker )
			{
				byte[] v = ConstructQuerySetAccessLevel( DeviceNumber, level, Passwd );
				SendToPort( v, MtpChannelNumber );
				int len = GetAnswerShortParam( DeviceNumber );
				if( len > 0 )
				{
					if( ExtractLongParamFromAnswer( len )[ 0 ] == level )
						return true;
				}
				else
				{
					if( ExtractShortParamFromAnswer()[ 0 ] == level )
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// The extension-module variant expects one 0xA2 reply byte. It then confirms by reading
		/// parameter 0xF01C and comparing that value's first byte with level. If no byte comes
		/// back, or another byte does, it returns false instead of throwing.
		/// </summary>
		public override bool SetAccessLevelForExModule( byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, byte level, uint Passwd )
		{
			lock( Locker )
			{
				byte[] v = ConstructQuerySetAccessLevel( AdapterNumber, DeviceNumber, level, Passwd );
				SendToPort( v, MtpChannelNumber );
				if( ReadFromPort( Answer, 0, 1 ) > 0 )
				{
					// The nested ReadShortParamFromExModule takes Locker again on the same thread,
					// which a C# lock allows.
					if( Answer[ 0 ] == 0xa2 )
					{
						// чтение установленного уровня доступа
						if( ReadShortParamFromExModule( AdapterNumber, DeviceNumber, MtpChannelNumber, 0xF01C, true )[ 0 ] == level )
							return true;
						else
							return false;
					}
					else
						return false;

				}
				else
					return false;
			}
		}

		/// <summary>
		/// Sends the new level and password in one 13-byte frame. It returns true when the 13-byte
		/// reply passes the status and packet-number checks; every failure throws, so false is
		/// never returned.
		/// </summary>
		public bool SetAccessLevelCAN( byte AdapterNumber, byte DeviceNumber, byte level, uint Passwd )
		{
			lock( Locker )
			{
				PacketNum++;
				if( PacketNum > 3 )
					PacketNum = 1;

				byte[] v = new byte[ 13 ];
				byte[] res = new byte[ 13 ];

				v[ 0 ] = DeviceNumber;
				v[ 1 ] = ( byte )( 0x80 + ( PacketNum << 5 ) );
				v[ 2 ] = 0;
				v[ 3 ] = 0; // счетчик
				v[ 4 ] = 7; // длина
				v[ 5 ] = AdapterNumber; // адрес модуля
				v[ 6 ] = CmdSetAccessLevel; // команда - установка уровня доступа
				v[ 7 ] = level; // значение уровня доступа
				// The password goes out most significant byte first: 0x12345678 is sent as 12 34
				// 56 78, unlike the low-byte-first parameter numbers.
				v[ 8 ] = ( byte )( ( Passwd & 0xff000000 ) >> 24 );
				v[ 9 ] = ( byte )( ( Passwd & 0x00ff0000 ) >> 16 );
				v[ 10 ] = ( byte )( ( Passwd & 0x0000ff00 ) >> 8 );
				v[ 11 ] = ( byte )( Passwd & 0x000000ff );

				if( Verbose )
					Services.Logger.AddFrame( v, FrameKind.Tx, Options.Context.ConfigurationName );
				SendToPort( v, 0 );
				int len = ReadFromPort( res, 0, 13 );
				if( len > 0 && Verbose )
					Services.Logger.AddFrame( res, FrameKind.Rx, Options.Context.ConfigurationName );
				if( len != 13 )
					throw new Exception( Options.Context.ConfigurationName + ": Нет ответа от устройства или ответ неполный" );

				if( res[ 4 ] == 1 )
					throw new Exception( Options.Context.ConfigurationName + ": отрицательная квитанция в ответе" );
				if( res[ 4 ] == 6 )
					throw new Exception( Options.Context.ConfigurationName + ": не готов внешний параметр" );

				byte n = ( byte )( ( res[ 1 ] & 0x60 ) >> 5 );
				if( ( n != 0 ) && ( n != PacketNum ) )
					throw new Exception( Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе" );
				return true;
			}
		}

		/// <summary>
		/// Success is a single 0xA2 reply byte. Any other byte, or none within the read timeout,
		/// returns false. Exceptions can still come from SendToPort.
		/// </summary>
		public override bool WriteParam( byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, bool ReverseNumber, byte len, byte[] val )
		{
			lock( Locker )
			{
				byte[] v = ConstructQueryWriteParam( DeviceNumber, ParamNumber, ReverseNumber, len, val );
				SendToPort( v, MtpChannelNumber );
				if( ReadFromPort( Answer, 0, 1 ) > 0 )
				{
					if( Answer[ 0 ] == 0xa2 )
						return true;
					else
						return false;
				}
				else
					return false;
			}
		}

		/// <summary>
		/// Same reply rule as WriteParam, with the query addressed through extension module
		/// AdapterNumber.
		/// </summary>
		public override bool WriteParamToExModule( byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber, ushort ParamNumber, bool ReverseNumber, byte len, byte[] val )
		{
			lock( Locker )
			{
				byte[] v = ConstructQueryWriteParam( AdapterNumber, DeviceNumber, ParamNumber, ReverseNumber, len, val );
				SendToPort( v, MtpChannelNumber );
				if( ReadFromPort( Answer, 0, 1 ) > 0 )
				{
					if( Answer[ 0 ] == 0xa2 )
						return true;
					else
						return false;
				}
				else
					return false;
			}
		}

		/// <summary>
		/// Values longer than 4 bytes are refused, because bytes 9 to 12 are the only room left in
		/// the 13-byte frame. val must hold at least len bytes.
		/// </summary>
		public bool WriteParamCAN( byte AdapterNumber, byte DeviceNumber, ushort ParamNumber, byte len, byte[] val )
		{
			lock( Locker )
			{
				if( len > 4 )
					throw new Exception( Options.Context.ConfigurationName + ": слишком длинный параметр" );
				PacketNum++;
				if( PacketNum > 3 )
					PacketNum = 1;

				byte[] v = new byte[ 13 ];
				byte[] res = new byte[ 13 ];

				v[ 0 ] = DeviceNumber;
				v[ 1 ] = ( byte )( 0x80 + ( PacketNum << 5 ) );
				v[ 2 ] = 0;
				v[ 3 ] = 0; // счетчик
				// The length byte counts module, command and parameter number plus the value, so a
				// 2-byte value gives 6 and fills v[9] and v[10].
				v[ 4 ] = ( byte )( 4 + len ); // длина
				v[ 5 ] = AdapterNumber; // адрес модуля
				v[ 6 ] = CmdWrite; // команда - запись
				v[ 7 ] = ( byte )( ParamNumber & 0x00ff ); // номер параметра
				v[ 8 ] = ( byte )( ( ParamNumber & 0xff00 ) >> 8 );
				for( int i = 0; i < len; i++ )
					v[ 9 + i ] = val[ i ];

				if( Verbose )
					Services.Logger.AddFrame( v, FrameKind.Tx, Options.Context.ConfigurationName );
				SendToPort( v, 0 );
				int l = ReadFromPort( res, 0, 13 );
				if( l > 0 && Verbose )
					Services.Logger.AddFrame( res, FrameKind.Rx, Options.Context.ConfigurationName );
				if( l != 13 )
					throw new Exception( Options.Context.ConfigurationName + ": Нет ответа от устройства или ответ неполный" );

				if( res[ 4 ] == 1 )
					throw new Exception( Options.Context.ConfigurationName + ": отрицательная квитанция в ответе" );
				if( res[ 4 ] == 6 )
					throw new Exception( Options.Context.ConfigurationName + ": не готов внешний параметр" );

				byte n = ( byte )( ( res[ 1 ] & 0x60 ) >> 5 );
				if( ( n != 0 ) && ( n != PacketNum ) )
					throw new Exception( Options.Context.ConfigurationName + ": не совпадает номер пакета в ответе" );
				return true;
			}
		}

		/// <summary>
		/// A single 0xA2 byte means the failures were reset. Any other byte or a silent device
		/// returns false.
		/// </summary>
		public override bool ResetFails( byte DeviceNumber, byte MtpChannelNumber )
		{
			lock( Locker )
			{
				byte[] v = ConstructQueryResetFails( DeviceNumber );
				SendToPort( v, MtpChannelNumber );
				if( ReadFromPort( Answer, 0, 1 ) > 0 )
				{
					if( Answer[ 0 ] == 0xa2 )
						return true;
					else
						return false;

				}
				else
					return false;
			}
		}

		public override bool ResetFailsExModule( byte AdapterNumber, byte DeviceNumber, byte MtpChannelNumber )
		{
			lock( Locker )
			{
				byte[] v = ConstructQueryResetFails( AdapterNumber, DeviceNumber );
				SendToPort( v, MtpChannelNumber );
				if( ReadFromPort( Answer, 0, 1 ) > 0 )
				{
					if( Answer[ 0 ] == 0xa2 )
						return true;
					else
						return false;

				}
				else
					return false;
			}
		}

		/// <summary>
		/// Always throws, so CAN children get an error for a fail reset.
		/// </summary>
		public bool ResetFailsCAN( byte AdapterNumber, byte DeviceNumber )
		{
			throw new Exception( Options.Context.ConfigurationName + ": не реализовано" );
		}

		/// <summary>
		/// Creates the child element named by options.Kind, adds it to Servers and gives it this
		/// channel as its transport. ServerT10 and ServerT17 both create a ServerT17. ServerT20
		/// creates a ServerT19 with NeedReadT19Params turned off. A CANBus232s child must be the
		/// first and only child: it is refused when Servers is not empty, and after it every later
		/// AddChild throws. Any unknown Kind throws.
		/// </summary>
		public IDriverElement AddChild( IElementOptions options, IItemCallback callback )
		{
			IDriverElement el = null;
			switch( options.Kind )
			{
				case "ServerT10":
					if( CANBus232sAdded )
						throw new Exception( string.Format( "Элемент CAN-BUS (RS-232-CAN,АИ-89) должен быть единственным элементом в последовательном канале связи" ) );
					Trace.WriteLine( "Создаётся ServerT10 " + options.Context.ConfigurationName );
					el = new MasterOpc.T17.ServerT17( options, callback, this ) { Services = this.Services };
					Servers.Add( el );
					break;
				case "ServerT17":
					if( CANBus232sAdded )
						throw new Exception( string.Format( "Элемент CAN-BUS (RS-232-CAN,АИ-89) должен быть единственным элементом в последовательном канале связи" ) );
					Trace.WriteLine( "Создаётся ServerT17 " + options.Context.ConfigurationName );
					el = new MasterOpc.T17.ServerT17( options, callback, this ) { Services = this.Services };
					Servers.Add( el );
					break;
				case "ServerT20":
				case "ServerT19":
					if( CANBus232sAdded )
						throw new Exception( string.Format( "Элемент CAN-BUS (RS-232-CAN,АИ-89) должен быть единственным элементом в последовательном канале связи" ) );
					Trace.WriteLine( "Создаётся ServerT19 " + options.Context.ConfigurationName );
					MasterOpc.T19.ServerT19 el1 = new MasterOpc.T19.ServerT19( options, callback, this );
					if( options.Kind == "ServerT20" )
						el1.NeedReadT19Params = false;
					el1.Services = this.Services;
					el1.Verbose = this.Verbose;
					el = el1;
					Servers.Add( el );
					break;
				case "CANBus232":
					if( CANBus232sAdded )
						throw new Exception( string.Format( "Элемент CAN-BUS (RS-232-CAN,АИ-89) должен быть единственным элементом в последовательном канале связи" ) );
					Trace.WriteLine( "Создаётся CANBus " + options.Context.ConfigurationName );
					el = new CANBus( this, options, callback ) { Services = this.Services, Verbose = this.Verbose };
					Servers.Add( el );
					break;
				case "CANBus232s":
					if( CANBus232sAdded || ( Servers.Count > 0 ) )
						throw new Exception( string.Format( "Элемент CAN-BUS (RS-232-CAN,АИ-89) должен быть единственным элементом в последовательном канале связи" ) );
					Trace.WriteLine( "Создаётся CANBus " + options.Context.ConfigurationName );
					el = new CANBus( this, options, callback ) { Services = this.Services, Verbose = this.Verbose };
					Servers.Add( el );
					CANBus232sAdded = true;
					// Takes effect at the next ConfigutePort call, which reads ComPortLinkType,
					// CANAddressOfComp and CanSpeed.
					ComPortLinkType = TeconLinkType.CAN;
					CANAddressOfComp = Convert.ToByte( options.Properties.Find( "device_number" ).Value.ToString() );
					CanSpeed = Convert.ToByte( options.Properties.Find( "CANSpeed" ).Value.ToString() );
					break;
			}
			if( el == null )
				throw new Exception( string.Format( "Несоответствие категорий. kind'{0}'", options.Kind ) );
			return el;
		}

		/// <summary>
		/// Removing a CANBus232s child leaves CANBus232sAdded and the CAN link type as they are.
		/// </summary>
		public void RemoveChild( IDriverElement element )
		{
			Servers.Remove( element );
		}

		/// <summary>
		/// Writes the text with Encoding.Default and adds no line ending, so callers append "\r"
		/// themselves.
		/// </summary>
		private void SendToModem( string q )
		{
			SS.Write( Encoding.Default.GetBytes( q ) );
		}

		/// <summary>
		/// Reads one 256-byte block and decodes all of it. An exact match compares the last line of
		/// the reply, without the zero bytes of the unread tail and the CR LF a modem puts around it;
		/// the block can also hold the reply to an earlier command.
		/// </summary>
		private bool ControlModem( string awaiting, bool exact )
		{
			Byte[] b = new Byte[ 256 ];
			SS.Read( b, 0, b.Length ); // считать ответ модема

			// A reply of "\r\nOK\r\n" followed by zero bytes becomes "\r\nOK", and its last line
			// is "OK".
			String s = Encoding.Default.GetString( b ).TrimEnd( '\0', '\r', '\n' );
			// The non-exact form only needs awaiting to appear somewhere in the decoded block.
			if( exact )
			{
				// If there is no newline, LastIndexOf returns -1, and the whole trimmed string is
				// compared.
				if( s.Substring( s.LastIndexOf( '\n' ) + 1 ) != awaiting )
					throw new Exception( "Модем не выполняет AT-команды" );
			}
			else
				if( s.IndexOf( awaiting ) == -1 )
				throw new Exception( "Модем не выполняет AT-команды" );
			return true;
		}

		/// <summary>
		/// Applies timeouts, line settings and control-line levels for the current link type to SS,
		/// which must already be open; it runs after every Open. The CAN case forces FT12 and sends
		/// the 36-byte adapter set-up block. The modem cases reset the modem with DTR and send AT
		/// set-up commands. All other cases set speed, stop bits and the idle DTR/RTS levels.
		/// </summary>
		private void ConfigutePort()
			{
				{
          // The Old protocol and the other protocols get different timeout values. The Hayes and
          // GSM cases replace both below.
          if ( Protocol != TeconProtocol.Old )
           SS.SetTimeouts( 1000, 0, ReadTimout, 100, 5000 );
				else
					SS.SetTimeouts( 100, 0, ReadTimout, 1000, 1000 );
        }
				switch( ComPortLinkType )
				{
					case TeconLinkType.CAN:
						if( Protocol != TeconProtocol.FT12 )
						{
							if( Verbose )
								Services.Logger.AddMessage( "RS232-CAN адаптер - протокол установлен FT1.2, канал: " + Options.Context.ConfigurationName );
							// The protocol change is permanent, so every later reply on this
							// channel is parsed as FT12.
							Protocol = TeconProtocol.FT12;
						}
						SS.SetPortSettings( 115200, SerialStream.FlowControl.DTR, SerialStreamReader.SerialStream.Parity.None, 8, SerialStream.StopBits.One ); // СНАЧАЛА НАДО УСТАНОВИТЬ НОРМАЛЬНЫЕ УРОВНИ
						SS.Dtr = true;
						Thread.Sleep( 100 );
						SS.Dtr = false;
						Thread.Sleep( 100 );
						SS.Rts = false;
						byte[] ubuf = new byte[]{  
                                    // В нашем случае не 12, а 36 байт
																	 CANAddressOfComp , 0, 0, 0,
                                     CANAddressOfComp, 0, 0, 0,
                                     CANAddressOfComp, 0, 0, 0,
                                     CANAddressOfComp, 0, 0, 0,
                                     CANAddressOfComp, 0, 0, 0,
                                     CANAddressOfComp, 0, 0, 0,
                                     0xFF, 0, 0, 0,
                                     0xFF, 0, 0, 0,
                                     0x02, 0xE0, CanSpeed, 0
                                   };

						// The literal ends with a placeholder 0 at index 35. That slot is replaced
						// by CountCRCOld over indexes 0 to 34.
						ubuf[ 35 ] = CountCRCOld( ubuf, 0, 34 );
						SS.Write( ubuf );
						// A reply shorter than 3 bytes, or one holding 0x30, 0x0A or 0x0D at its
						// three positions, counts as failed. The result is only logged, and only
						// under Verbose; set-up goes on either way.
						if( ( SS.Read( Answer, 0, 3 ) != 3 ) || ( Answer[ 0 ] == 0x30 ) || ( Answer[ 1 ] == 0x0a ) ||
							( Answer[ 2 ] == 0x0d ) )
						{
							if( Verbose )
								Services.Logger.AddMessage( "Ошибка конфигурирования RS232-CAN адаптера, канал: " + Options.Context.ConfigurationName );
						}
						else
							if( Verbose )
								Services.Logger.AddMessage( "Успешно сконфигурирован RS232-CAN адаптер, канал: " + Options.Context.ConfigurationName );
						break;
					// DTR is held low for 500 ms with RTS high, then both are raised. The reply to
					// the first AT command is not checked; only the optional init string must
					// answer OK.
					case TeconLinkType.Hayes:
						SS.SetTimeouts( 1000, 0, ReadTimout, 1000, 1000 );
						SS.SetPortSettings( ComPortSpeed, SerialStream.FlowControl.None, SerialStreamReader.SerialStream.Parity.None, 8, SerialStream.StopBits.One );
						SS.Dtr = true;
						SS.Rts = true;
						Thread.Sleep( 500 );
						SS.Dtr = false;
						SS.Rts = true;
						Thread.Sleep( 500 );
						SS.Dtr = true;
						SS.Rts = true;
						// DialWaitTime 60 sends "AT V1 S7=60 E0\r".
						SendToModem( "AT V1 S7=" + DialWaitTime + " E0\r" );
						if( ModemInitString != "" )
						{
							SendToModem( ModemInitString + "\r" );
							ControlModem( "OK", true );
						}
						break;
					// The same set-up as Hayes but without the DTR pulse, with a one-second pause
					// before and after the commands.
					case TeconLinkType.GSM:
						SS.SetTimeouts( 1000, 0, ReadTimout, 1000, 1000 );
						SS.SetPortSettings( ComPortSpeed, SerialStream.FlowControl.None, SerialStreamReader.SerialStream.Parity.None, 8, SerialStream.StopBits.One );
						SS.Dtr = true;
						SS.Rts = true;
						Thread.Sleep( 1000 );
						SendToModem( "AT V1 S7=" + DialWaitTime + " E0\r" );
						if( ModemInitString != "" )
						{
							SendToModem( ModemInitString + "\r" );
							ControlModem( "OK", true );
						}
						Thread.Sleep( 1000 );
						break;
					// Both control lines start low; SendToPort raises RTS only while it transmits.
					case TeconLinkType.Radio_Nevod:
						SS.SetPortSettings( ComPortSpeed, SerialStream.FlowControl.None, SerialStreamReader.SerialStream.Parity.None, 8, SerialStream.StopBits.One );
						SS.Dtr = false;
						SS.Rts = false;
						break;
					case TeconLinkType.Radio_Gamma:
						SS.SetPortSettings( ComPortSpeed, SerialStream.FlowControl.None, SerialStreamReader.SerialStream.Parity.None, 8, SerialStream.StopBits.One );
						SS.Dtr = false;
						SS.Rts = false;
						break;
					// IRPS2, IRPS4, ISM1200 and MIRPS2 always use two stop bits, whatever the
					// StopBits option says.
					case TeconLinkType.IRPS2:
						SS.SetPortSettings( ComPortSpeed, SerialStream.FlowControl.None, SerialStreamReader.SerialStream.Parity.None, 8, SerialStream.StopBits.Two );
						SS.Dtr = true;
						SS.Rts = false;
						break;
					case TeconLinkType.IRPS4:
						SS.SetPortSettings( ComPortSpeed, SerialStream.FlowControl.None, SerialStreamReader.SerialStream.Parity.None, 8, SerialStream.StopBits.Two );
						SS.Dtr = true;
						SS.Rts = false;
						break;
					// A configured 9600 becomes 1200, and that speed is also used for the RTS hold
					// times in SendToPort.
					case TeconLinkType.ISM1200:
						if( ComPortSpeed > 1200 )
						{
							if( Verbose )
								Services.Logger.AddMessage( "ИСМ1200 - скорость ограничена до 1200, канал: " + Options.Context.ConfigurationName );
							ComPortSpeed = 1200;
						}
						SS.SetPortSettings( ComPortSpeed, SerialStream.FlowControl.None, SerialStreamReader.SerialStream.Parity.None, 8, SerialStream.StopBits.Two );
						SS.Dtr = true;
						SS.Rts = false;
						Thread.Sleep( 1000 );
						break;
					case TeconLinkType.MIRPS2:
						SS.SetPortSettings( ComPortSpeed, SerialStream.FlowControl.None, SerialStreamReader.SerialStream.Parity.None, 8, SerialStream.StopBits.Two );
						SS.Dtr = true;
						SS.Rts = false;
						break;
					case TeconLinkType.MTP73:
						SS.SetPortSettings( ComPortSpeed, SerialStream.FlowControl.None, SerialStreamReader.SerialStream.Parity.None, 8, SerialStream.StopBits.One );
						SS.Dtr = true;
						SS.Rts = false;
						break;
					// Only RS232 and RS485 use the stop bits chosen in the options.
					case TeconLinkType.RS232:
						SS.SetPortSettings( ComPortSpeed, SerialStream.FlowControl.None, SerialStreamReader.SerialStream.Parity.None, 8, ComPortStopBits );
						SS.Dtr = false;
						SS.Rts = false;
						break;
					case TeconLinkType.RS485:
						SS.SetPortSettings( ComPortSpeed, SerialStream.FlowControl.None, SerialStreamReader.SerialStream.Parity.None, 8, ComPortStopBits );
						SS.Dtr = false;
						SS.Rts = false;
						break;
				}
			}

		/// <summary>
		/// Does nothing if the channel is already started. A failure while opening the port or
		/// starting the thread is logged, not thrown: the port is closed and Started is reset, so a
		/// later Start can try again.
		/// </summary>
		public override void Start()
		{
			if( !Started )
			{
				Started = true;
				try
				{
					// Under Scada the port stays open for the life of the channel. In any
					// other mode InReadThreadProcess opens and closes it on each pass.
					if( SchedulerType == TSchedulerType.Scada )
					{
						SS.Open( ComPortName );
						ConfigutePort();
					}
					runner = new Thread( new ThreadStart( ReadThreadProcess ) );
					runner.Name = "COMChannel ReadThreadProcess";
					runner.IsBackground = true;
					runner.Start();
					if( Verbose )
						Services.Logger.AddMessage( "Запущен канал: " + Options.Context.ConfigurationName );
				}
				catch( Exception e )
				{
					Services.Logger.AddMessage( Options.Context.ConfigurationName + ": Exception: " + e.Message );
					SS.Close();
					Started = false;
				}
			}
		}

		/// <summary>
		/// The reader thread is aborted and joined before a Scada port is closed, so no exchange is
		/// using SS when it closes.
		/// </summary>
		public override void Stop()
		{
			if( Started )
			{
				Started = false;
				if( runner != null )
				{
					runner.Abort();
					runner.Join();
				}
				if( SchedulerType == TSchedulerType.Scada )
					SS.Close();
				connected = false; // the closed port hung the modem up
				if( Verbose )
					Services.Logger.AddMessage( "Остановлен канал: " + Options.Context.ConfigurationName );
			}
		}

		/// <summary>
		/// The number the modem is currently connected or dialing to. It is compared with each
		/// child's number, so a modem link dials again only when the number changes or the call was
		/// lost.
		/// </summary>
		string CurrentPhoneNumber = "";
		/// <summary>
		/// Set to true only after a CONNECT reply. It is cleared when the port closes, when a call
		/// is hung up, or in OnException.
		/// </summary>
		private bool connected = false;

		/// <summary>
		/// One polling pass over all children. For Hayes and GSM links it keeps one call per phone
		/// number. A change of number hangs up with +++ and ATH, reopens and reconfigures the port,
		/// then dials up to DialRetry times. Each child's OnTime then runs whether or not the call
		/// succeeded. Ordinary exceptions are logged and the pass goes on; a thread abort closes a
		/// non-Scada port and is rethrown.
		/// </summary>
		public override bool InReadThreadProcess()
		{
			if( SchedulerType != TSchedulerType.Scada )
			{
				SS.Open( ComPortName );
				ConfigutePort();
				connected = false; // closing the port after the last pass hung the modem up
			}

			foreach( ITickElement t in Servers )
			{
				string ph = "";
				// Children of other types keep ph empty.
				if( t is TTecon )
					ph = ( t as TTecon).PhoneNumber;
				else if( t is MasterOpc.T19.ServerT19 )
					ph = ( t as MasterOpc.T19.ServerT19).PhoneNumber;
				else if( t is CANBus )
					ph = ( t as CANBus).PhoneNumber;

				if( ( ComPortLinkType == TeconLinkType.Hayes ) || ( ComPortLinkType == TeconLinkType.GSM ) )
				{
					if( ( CurrentPhoneNumber != ph ) || ( !connected ) )
					{
						if( connected )
						{
							if( Verbose )
								Services.Logger.AddMessage( "разъединение с номером " + CurrentPhoneNumber + ", канал: " + Options.Context.ConfigurationName );
							Thread.Sleep( 1000 );
							SendToModem( "+++" ); // в отдельных случаях +++ может не доходить (плохой сигнал например)
							Thread.Sleep( 1000 );
							SendToModem( "ATH\r" );
							ControlModem( "OK", false );
							Thread.Sleep( 500 );
							SS.Close();
							SS.Open( ComPortName );
							ConfigutePort();
							connected = false;
						}
						CurrentPhoneNumber = ph;
						// On a modem link an empty number skips this child's OnTime for the whole
						// pass; other link types never reach this check.
						if( CurrentPhoneNumber == "" )
						{
							if( Verbose )
								Services.Logger.AddMessage( "Не задан номер телефона, канал: " + Options.Context.ConfigurationName );
							continue;
						}
						int rtr = DialRetry;
						while( !connected && ( rtr > 0 ) )
						{
							if( Verbose )
								Services.Logger.AddMessage( "набор номера " + CurrentPhoneNumber + ", канал: " + Options.Context.ConfigurationName );
							if( ComPortLinkType == TeconLinkType.Hayes )
								SendToModem( "ATD" + ( ToneDial ? "T" : "P" ) + CurrentPhoneNumber + "\r" );
							else
								SendToModem( "ATD" + CurrentPhoneNumber + "\r" );
							if( Verbose )
								Services.Logger.AddMessage( "ожидание соединения, канал: " + Options.Context.ConfigurationName );

							DateTime start = DateTime.Now;
							DateTime current = DateTime.Now;

							// Each block read is searched for the result words. CONNECT sets
							// connected; BUSY, NO DIALTONE or NO CARRIER end this attempt early.
							// Reads without any of them keep waiting until DialWaitTime seconds
							// have passed.
							while( current.Subtract( start ).TotalSeconds < DialWaitTime )
							{
								Byte[] b = new Byte[ 256 ];
								int l = SS.Read( b, 0, b.Length ); // считать ответ модема
								if( l > 0 )
								{
									// The whole 256-byte buffer is decoded, including the zero
									// bytes past l.
									String s = Encoding.Default.GetString( b );
									if( s.IndexOf( "BUSY" ) >= 0 )
									{
										if( Verbose )
											Services.Logger.AddMessage( "номер занят, канал: " + Options.Context.ConfigurationName );
										break;
									}
									else if( s.IndexOf( "NO DIALTONE" ) >= 0 )
									{
										if( Verbose )
											Services.Logger.AddMessage( "нет гудка, канал: " + Options.Context.ConfigurationName );
										break;
									}
									else if( s.IndexOf( "NO CARRIER" ) >= 0 )
									{
										if( Verbose )
											Services.Logger.AddMessage( "нет ответа или голос на номере, канал: " + Options.Context.ConfigurationName );
										break;
									}
									else if( s.IndexOf( "CONNECT" ) >= 0 )
									{
										connected = true;
										break;
									}
								}
								current = DateTime.Now;
								if( Verbose )
									Services.Logger.AddMessage( "ждём уже: " + current.Subtract( start ).TotalSeconds.ToString( "F" ) + " c. канал: " + Options.Context.ConfigurationName );
							}
							if( !connected )
							{
								if( Verbose )
									Services.Logger.AddMessage( "нет соединения, канал: " + Options.Context.ConfigurationName );
								// A failed attempt uses up one retry, so with DialRetry 3 a number
								// is dialed at most three times per pass.
								rtr--;
							}
							else
							{
								if( Verbose )
									Services.Logger.AddMessage( "соединён с номером " + CurrentPhoneNumber + ", канал: " + Options.Context.ConfigurationName );
								current = DateTime.Now;
								if( Verbose )
									Services.Logger.AddMessage( "время набора " + current.Subtract( start ).TotalSeconds.ToString( "F" ) + " с." );
							}
						}
					}
				}
				try
				{
					// OnTime also runs when dialing failed, so the child's exchanges fail and
					// report their own errors.
					t.OnTime();
				}
				catch( ThreadAbortException ex )
				{
					if( SchedulerType != TSchedulerType.Scada )
						SS.Close();
					throw ex;
				}
				catch( Exception ex )
				{
					Services.Logger.AddMessage( "Exception" + ex.Message + ", канал: " + Options.Context.ConfigurationName );
				}
			}
			if( SchedulerType != TSchedulerType.Scada )
				SS.Close();

			return true;
		}

		/// <summary>
		/// After a failure a live modem call is hung up and an ISM1200 line is dropped, so the
		/// next pass dials again.
		/// </summary>
		public override void OnException( Exception ex )
		{
			Services.Logger.AddMessage( "Exception" + ex.Message + ", канал: " + Options.Context.ConfigurationName );
			if( connected )
			{
				if( ( ComPortLinkType == TeconLinkType.Hayes ) || ( ComPortLinkType == TeconLinkType.GSM ) )
				{
					Thread.Sleep( 1000 );
					SS.Write( Encoding.Default.GetBytes( "+++" ) ); // code terminate line
					Thread.Sleep( 1000 );
					SS.Write( Encoding.Default.GetBytes( "ATH\r" ) ); // code drop DTR
				}
				if( ComPortLinkType == TeconLinkType.ISM1200 )
				{
					SS.Dtr = false;
					SS.Rts = false;
					Thread.Sleep( 1000 );
				}
				connected = false;
			}
			// A non-Scada port is closed here, as at the end of a normal pass, so the next pass
			// reopens and reconfigures it.
			if( SchedulerType != TSchedulerType.Scada )
				SS.Close();
		}
	}
}
