/*
 * Models one pipeline of a T17 device inside the OPC driver and converts the device's four-byte
 * number format. PipeT17 holds the value, failure-flag, archive and property children that the
 * host creates through AddChild. On each OnTime call it reads every value channel from the parent
 * server, decodes the bytes with T17float and pushes the result through that channel's callback.
 * Start can build an XML element description from the SensorParams table, exposes it through
 * ChildElementsDescription and bumps ChangeTick when it does. T17float decodes the device's
 * exponent-and-mantissa layout to a float or a scaled integer, and ConvertBack encodes a float
 * into that layout.
 */
using System;
using System.Collections;
using System.Diagnostics;

using InSAT.MasterOpc;
using InSAT.MasterOpc.Common;
using InSAT.OPC;

using MasterOpc.Torvonix;

namespace MasterOpc.T17
{
	/// <summary>
	/// One pipeline, addressed by Number within its ServerT17, which supplies ReadShortParam for
	/// device reads and a PipeFails entry for this Number.
	/// </summary>
	public class PipeT17 : IDriverElement, IDynamicGroupElement, ITickElement, IStartableElement
	{
		#region Члены IParentElement
		public IElementOptions Options;
		public IItemCallback Callback;
		public IServices Services
		{
			get { return _Services; }
			set { _Services = value; }
		}
		public ServerT17 Parent;
		public Byte Number;
		public System.Collections.ArrayList ChannelPropertys = new System.Collections.ArrayList();
		public System.Collections.ArrayList ChannelValues = new System.Collections.ArrayList();
		private System.Collections.ArrayList Archives = new System.Collections.ArrayList();
		public bool Verbose;
		IServices _Services = null;
		/// <summary>
		/// Counter returned as ChangeTick; Start raises it each time it produces an automatic
		/// channel description.
		/// </summary>
		long channels = 0;
		string AutoChannels = "";
		/// <summary>
		/// Gates ChildElementsDescription: until Start has built AutoChannels, the property returns
		/// null.
		/// </summary>
		bool AddChannels = false;
		bool Started = false;

		public PipeT17(ServerT17 _Parent, IElementOptions options, IItemCallback callback)
		{
			Options = options;
			Callback = callback;
			Parent = _Parent;
			// Convert.ToByte throws for non-numeric text or values outside 0–255, so a bad Number
			// setting fails construction; the value forms the high address byte and indexes
			// Parent.PipeFails.
			Number = Convert.ToByte(Options.Properties.Find("Number").Value.ToString());
		}

		/// <summary>
		/// Chooses the child by Kind. "Value" and "ValueF" both become ChannelValue entries, the
		/// latter marked IsFailure so OnTime reports the pipeline failure flag instead of reading
		/// the device; "ArchValue" is built against the server; any other Kind becomes a
		/// ChannelPropety.
		/// </summary>
		public virtual IDriverElement AddChild(IElementOptions options, IItemCallback callback)
		{
			switch (options.Kind)
			{
				case "Value":
					System.Diagnostics.Trace.WriteLine("PipeT17: Создаётся параметр " + options.Context.ConfigurationName);
					ChannelValue ch_item0 = new ChannelValue(this, options, callback);
					ch_item0.Services = Services;
					// Locked because OnTime enumerates ChannelValues under the same lock, and an
					// ArrayList enumerator throws if the list changes mid-loop.
					lock (ChannelValues)
					{
						ChannelValues.Add(ch_item0);
					}

					return ch_item0;

				case "ValueF":
					System.Diagnostics.Trace.WriteLine("ChannelT17: Создаётся параметр " + options.Context.ConfigurationName);
					ChannelValue ch_item2 = new ChannelValue(this, options, callback);
					ch_item2.Services = Services;
					ch_item2.IsFailure = true;
					lock (ChannelValues)
					{
						ChannelValues.Add(ch_item2);
					}

					return ch_item2;

				case "ArchValue":
					System.Diagnostics.Trace.WriteLine("T17: Создаётся Архив " + options.Context.ConfigurationName);
					ArchValue archive_item = new ArchValue(Parent, options, callback);
					archive_item.Services = Services;
					lock (Archives)
					{
						Archives.Add(archive_item);
					}

					return archive_item;
			}

			{
				// Reached for every Kind not matched by the cases above.
				System.Diagnostics.Trace.WriteLine("PipeT17: Создаётся свойство, Kind=" + options.Kind + ", Name=" + options.Context.ConfigurationName);
				ChannelPropety ch_item = new ChannelPropety(options, callback);
				ChannelPropertys.Add(ch_item);
				return ch_item;
			}
		}

		/// <summary>
		/// Removes the element from all three lists; ArrayList.Remove does nothing when the element
		/// is absent, so one call covers any child kind. Any exception is discarded.
		/// </summary>
		public virtual void RemoveChild(IDriverElement element)
		{
			try
			{
				lock (ChannelValues)
					ChannelValues.Remove(element);
				ChannelPropertys.Remove(element);
				Archives.Remove(element);
			}
			catch (Exception)
			{
				
			}
		}

		public string ChildElementsDescription
		{
			get
			{
				return (AddChannels ? AutoChannels : null);
			}
		}

		public long ChangeTick
		{
			get { return channels; }
		}
		
		public void OnTime()
		{
			// The lock is held for the whole poll, so adding or removing value channels waits
			// until every channel, with up to three reads each, is done.
			lock (ChannelValues)
			foreach (ChannelValue ch in ChannelValues)
			{
				if (ch.IsFailure)
				{
					// Failure channels never touch the device: they publish the server's PipeFails
					// flag for this pipe number as a Good boolean.
					if (Parent.PipeFails[Number])
					{
						ch.LastValue = new InSAT.OPC.OpcValue(true, OpcQuality.Good, DateTime.UtcNow);
					}
					else
					{
						ch.LastValue = new InSAT.OPC.OpcValue(false, OpcQuality.Good, DateTime.UtcNow);
					}
					
					ch.Callback.OnData(ch.LastValue);
				}
				else
				{
					// Up to three read attempts per channel; a successful read breaks out with
					// RepeatCount still above zero.
					int RepeatCount = 3;
					while (RepeatCount > 0)
					{
						try
						{
							// Top bit set, pipe number in the high byte, parameter number in the
							// low byte; shift binds tighter than |, so Number=2 and ch.Number=33
							// give 0x8000|0x0200|0x21 = 0x8221.
							UInt16 u16Par = (UInt16)(0x8000 | Number << 8 | ch.Number);
							byte[] mDatas = Parent.ReadShortParam(u16Par);

							// Integer channels decode as byte 0 times 1000000 plus a 24-bit value;
							// all others use the exponent-mantissa float decoding.
							if (ch.IntegerType)
							{
								int dt1 = T17float.ConvertToInt(mDatas);
								
								ch.LastValue = new InSAT.OPC.OpcValue(dt1, OpcQuality.Good, DateTime.UtcNow);
								ch.Callback.OnData(ch.LastValue);
							}
							else
							{	
								float flValue = T17float.Convert(mDatas);
								
								ch.LastValue = new InSAT.OPC.OpcValue(flValue, OpcQuality.Good, DateTime.UtcNow);
								ch.Callback.OnData(ch.LastValue);
							}

							// 3 - RepeatCount is the number of failed attempts before this
							// success.
							if (Verbose)
								Services.Logger.AddMessage(Options.Context.ConfigurationName + " опрос окончен, RepeatCount=" + (3 - RepeatCount) + ", параметр: " + ch.Number);

							break;
						}
						catch (Exception e)
						{
							// Each failed attempt is logged regardless of Verbose.
							Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message + " параметр: " + ch.Number);
							RepeatCount--;
						}
					}

					// Zero here means all three attempts threw; the channel then gets 0.0 with
					// SensorFailure quality.
					if (RepeatCount == 0)
					{
						ch.LastValue = new InSAT.OPC.OpcValue(0.0, OpcQuality.SensorFailure, DateTime.UtcNow);
						ch.Callback.OnData(ch.LastValue);
					}
				}
			}

		}

		/// <summary>
		/// Started makes repeated Start calls do nothing until Stop.
		/// </summary>
		public void Start()
		{
			if (!Started)
			{
				// The property text must equal "True" exactly; on a match the description is
				// built, AddChannels exposes it, and channels is incremented so ChangeTick differs
				// from its earlier value.
				if (Options.Properties.Find("AutoReadChannels").Value.ToString() == "True")
				{
					AutoChannels = GetFullConfig();
					AddChannels = true;
					channels++;
				}
				Started = true;

				if (Verbose)
					Services.Logger.AddMessage("Запущен трубопровод " + Options.Context.ConfigurationName);
			}
		}

		public static string GetFullConfig()
		{
			return "<?xml version=\"1.0\" encoding=\"utf-8\" ?><Config>" + GetFullConfigElementsOnly() + "</Config>";
		}

		/// <summary>
		/// Emits one Value element per SensorParams entry, splitting each at '|' into the parameter
		/// number (np[0]) and its label (np[1]), then one ValueF failure element named Отказ.
		/// </summary>
		public static string GetFullConfigElementsOnly()
		{
			string FullConfig = "";

			string valuetype = "float";
			foreach (string param in SensorParams)
			{
				valuetype = "float";
				string[] np = param.Split('|');
				// Codes 30 and 50, the integral totals in the table, are typed integer; every
				// other entry is float.
				if (np[0] == "30" || np[0] == "50")
					valuetype = "integer";
				FullConfig += "<Element category=\"DriverItem17tValues\" kind=\"Value\" displayName=\"" + np[1] + "\">" +
								"<Property standartKind=\"TreeImage\" defaultValue=\"SawIcon\"/>" +
								"<Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + np[1] + "\"/>" +
								"<Property standartKind=\"IsDaItem\" defaultValue=\"true\"/>" +
								"<Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property>" +
								"<Property standartKind=\"ValueType\" defaultValue=\"" + valuetype + "\"><Type valueType=\"string\"/></Property>" +
								"<Property name=\"Number\" displayName=\"Тип параметра\" defaultValue= \"" + np[0] + "\"><Type valueType =\"integer\"/></Property>" +
							"</Element>";
			}

			FullConfig += "<Element category=\"DriverItem17ValuesF\" kind=\"ValueF\" displayName=\"Отказ\">" +
								"<Property standartKind=\"TreeImage\" defaultValue=\"DiskretIcon\"/>" +
								"<Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Отказ\"/>" +
								"<Property standartKind=\"IsDaItem\" defaultValue=\"true\"/>" +
								"<Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property>" +
								"<Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property>" +
							"</Element>";

			return FullConfig;
		}

		/// <summary>
		/// Each entry is "number|label"; the number stays text, leading zero included for 08 and
		/// 09, and goes into the XML as written.
		/// </summary>
		private static string[] SensorParams = new string[] 
		{
			"08|Тариф основной",
			"09|Тариф ночной/константа влажности газа",
			"10|Диаметр трубопровода",
			"11|Диаметр СУ",
			"12|Kt трубы",
			"13|Kt СУ",
			"15|Процент СО2 в газе",
			"16|Процент азота в газе",
			"17|Калорийность газа/специальная константа 41",
			"18|Плотность газа/специальная константа 42",
			"19|Месячный коэффициент пересчета",
			"20|Расход текущий скорректированный",
			"21|Расход за текущие 5 минут",
			"22|Расход за предыдущие 5 минут",
			"23|Расход средний за 5 минут",
			"24|Расход с начала текущего часа",
			"25|Расход за предыдущий час",
			"26|Расход с начала текущих суток",
			"27|Расход за предыдущие сутки",
			"28|Расход с начала текущего месяца",
			"29|Расход за предыдущий месяц",
			"30|Общий (интегральный) расход",
			"31|Перепад текущий",
			"32|Расход текущий некорректированный",
			"33|Температура среды входная",
			"34|Температура в точке измерения расхода",
			"35|Энтальпия среды/влажность газа",
			"36|Давление среды избыточное",
			"37|Плотность газа/давление источника",
			"38|Калорийность газа/температура источника",
			"39|Коэффициент сжимаемости газа/энтальпия источника",
			"40|Тепловая мощность мгновенная",
			"41|Тепло за текущие 5 минут",
			"42|Тепло за предыдущие 5 минут",
			"43|Тепловая мощность средняя за 5 минут",
			"44|Тепло с начала текущего часа",
			"45|Тепло за предыдущий час",
			"46|Тепло с начала текущих суток",
			"47|Тепло за предыдущие сутки",
			"48|Тепло с начала текущего месяца",
			"49|Тепло за предыдущий месяц",
			"50|Общее (интегральное) тепло",
			"51|Время работы в текущем месяце",
			"52|Время работы в предыдущем месяце",
			"53|Время отказа в текущем месяце",
			"54|Время отказа в предыдущем месяце",
			"55|Плата за предыдущие сутки",
			"56|Плата с начала текущего месяца",
			"57|Плата за предыдущий месяц",
			"58|Действительная доля СО2",
			"59|Действительная доля азота",
			"60|Эквивалентная шероховатость",
			"61|Коэффициент притупления",
			"62|Коэффициент шероховатости",
			"63|Давление среды абсолютное"
		};

		/// <summary>
		/// Only clears Started and logs; a later Start rebuilds the description and increments the
		/// counter again.
		/// </summary>
		public void Stop()
		{
			if (Started)
			{
				Started = false;
				if (Verbose)
					Services.Logger.AddMessage("Остановлен трубопровод " + Options.Context.ConfigurationName);
			}
		}
		#endregion

	}


	/// <summary>
	/// Работа с числами с плавающей точкой в формате Т17.
	/// </summary>
	public class T17float
	{
		/// <summary>
		/// Конвертирует массив байт, представленных в формате Т17, в целое число.
		/// </summary>
		/// <param name="src">Массив исходных байт</param>
		/// <returns>Целое число.</returns>
		public static int ConvertToInt(byte[] src)
		{
			return ConvertToInt(src, 0);
		}

		/// <summary>
		/// Конвертирует массив байт, представленных в формате Т17, в целое число.
		/// </summary>
		/// <param name="src">Массив исходных байт</param>
		/// <param name="start">Отступ в массиве *src* с которого должно начинаться число</param>
		/// <returns>Целое число.</returns>
		public static int ConvertToInt(byte[] src, int start)
		{
			// Byte 0 counts millions and bytes 1–3 form a big-endian 24-bit number added to it;
			// {2, 0x01, 0x00, 0x05} gives 2000000 + 65536 + 5 = 2065541. Needs four bytes from
			// start.
			return src[start] * 1000000 + ((src[start + 1] << 16) + (src[start + 2] << 8) + src[start + 3]);
		}
		
		/// <summary>
		/// Конвертирует массив байт, представленных в формате Т17, в представление по стандарту ANSI IEEE.
		/// </summary>
		/// <param name="src">Массив исходных байт</param>
		/// <returns>Число с плавающей точкой, содержащее записанную величину Т17</returns>
		public static float Convert(byte[] src)
		{
			return Convert(src, 0);
		}

		/// <summary>
		/// Конвертирует массив байт, представленных в формате Т17, в представление по стандарту ANSI IEEE.
		/// </summary>
		/// <param name="src">Массив исходных байт</param>
		/// <param name="start">Отступ в массиве *src* с которого должно начинаться число</param>
		/// <returns>Число с плавающей точкой, содержащее записанную величину Т17</returns>
		public static float Convert(byte[] src, int start)
		{
			double dest = 0;
			// Mantissa is the low 23 bits of bytes 1–3 divided by 2^23, a fraction in [0, 1) with
			// no implied leading bit; bit 7 of byte 1 is the sign, applied below.
			double man = ((((src[start + 1] & 0x7F) << 16) + (src[start + 2] << 8) + src[start + 3]) / 8388608.0);
			// Exponent carries a bias of 128, so byte 0x81 means 2^1 and 0x80 leaves the mantissa
			// unscaled.
			int exp = src[start + 0] - 128;
			{
				if (exp > 0)
					dest = man * Math.Pow(2, exp);
				else if (exp < 0)
					dest = man / Math.Pow(2, -exp);
				else
					dest = man;
			}

			// Example: {0x81, 0x40, 0, 0} gives mantissa 0.5 times 2 = 1.0; with byte 1 = 0xC0 the
			// sign bit makes it -1.0.
			if ((src[start + 1] & 0x80) == 0x80)
			    dest *= -1;

			return (float)dest;
		}

		public static byte[] ConvertBack(Single srcf)
		{
			// Zero has no normalized IEEE form to map, so it becomes four zero bytes, which
			// Convert decodes to 0.
			if (srcf == 0)
			{
				byte[] cv2 = new Byte[4];
				cv2[0] = cv2[1] = cv2[2] = cv2[3] = 0;
				return cv2;
			}
			// Multiplying by 4 raises the IEEE biased exponent by 2: IEEE stores 1.f·2^(E−127),
			// this format 0.1f·2^(e−128) = 1.f·2^(e−129), so e = E + 2. cv[3] is read as the
			// sign-and-exponent byte, the order BitConverter gives on little-endian hosts.
			byte[] cv = System.BitConverter.GetBytes(srcf * 4);
			byte[] cv2r = new Byte[4];
			// Restores the implied leading 1 as bit 23 of the 24-bit mantissa and shifts right
			// once, landing it at bit 22 as the 0.5 place and dropping the lowest mantissa bit;
			// bytes go big-endian into cv2r[1..3].
			byte[] tmp = System.BitConverter.GetBytes(((cv[0] + (cv[1] * 0x100) + (((cv[2] | 0x80) * 0x10000)))) >> 1);
			cv2r[3] = tmp[0];
			cv2r[2] = tmp[1];
			cv2r[1] = tmp[2];
			// Reassembles the 8-bit IEEE exponent from bit 7 of cv[2] and the low 7 bits of cv[3].
			// Trace for 1.0: 4.0 is 0x40800000, giving exponent 0x81 and mantissa bytes 0x40 0x00
			// 0x00, which Convert reads back as 1.0.
			uint exp = ((uint)(cv[2] & 0x80) >> 7) + ((uint)(cv[3] & 0x7F) << 1);
			cv2r[0] = (byte)exp;
			// The IEEE sign goes to bit 7 of byte 1, which the shift above always leaves clear and
			// where Convert looks for it.
			if ((cv[3] & 0x80) == 0x80)
				cv2r[1] |= 0x80;
			return cv2r;
		}
	}
}
