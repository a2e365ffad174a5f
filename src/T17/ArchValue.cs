/*
 * Serves one archived value of a T17 device to historical clients by reading hour, day, month or
 * interval archives through the ServerT17 parent. Advise and Read only store their times and
 * answer object, set a flag and register with the parent through ChildAdvise. The reading happens
 * later in OnTime, which picks the archive by Interval. Each read method fetches 4-byte records
 * with Parent.ReadLongParam or ReadShortParam, turns them into int or float values with T17float,
 * and stamps them with local times converted to UTC. Continuation archives, taken from child
 * elements in ArchContList, are sent before the head archive. An Advise keeps moving
 * AdviseStartTime to the last value sent, while a Read is served on one tick only.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using InSAT.MasterOpc.Common;
using InSAT.OPC;
using System.Text;
using MasterOpc.Torvonix;

namespace MasterOpc.T17
{
	/// <summary>
	/// Works both as a configuration node that collects children through AddChild and as a historic
	/// element that OnTime serves while an Advise or Read is pending.
	/// </summary>
	public class ArchValue: IDriverElement, IHistoricAdvising, IHistoricRuntimeElement, ITickElement
	{
		public IElementOptions Options;
		public IItemCallback Callback;
		/// <summary>
		/// Holds every child element added through AddChild, continuation ones included;
		/// RemoveChild also drops a continuation's entry from ArchContList.
		/// </summary>
		public ArrayList ChannelPropertys = new ArrayList();
		/// <summary>
		/// Holds one TArchCont per continuation child. The hour read (without ExtendedHour), the
		/// day read and the interval read walk this list in order before they read the head
		/// archive.
		/// </summary>
		public ArrayList ArchContList = new ArrayList();
		/// <summary>
		/// Archive kind from the IntervalType property: 0 hour, 1 day, 2 month, 3 additional
		/// interval, 4 main interval. For any other value OnTime reads nothing, but it still clears
		/// a pending Read.
		/// </summary>
		public byte Interval;
		/// <summary>
		/// Archive number in the device, combined into the low bits of the parameter numbers that
		/// the read methods build.
		/// </summary>
		public byte Number;
		/// <summary>
		/// When set, the hour read takes the 42-day extension instead of the continuation list.
		/// </summary>
		public bool ExtendedHour = false;
		public OpcValue OPCValue;
		private ServerT17 Parent;
		/// <summary>
		/// Minutes per slot of the interval archive; it starts at 5 and is overwritten from
		/// Parent.TeconInterval on each tick that reads.
		/// </summary>
		private int TeconInterval = 5;
		/// <summary>
		/// Gates the detailed log lines; exceptions from the device are logged whatever its value.
		/// </summary>
		public bool Verbose = false;
        /// <summary>
        /// Set from Standard.ValueType. When true, records are decoded with T17float.ConvertToInt;
        /// otherwise they are decoded with T17float.Convert.
        /// </summary>
        public bool IntegerType = false;

		/// <summary>
		/// Convert.ToByte throws for text that is not a number from 0 to 255, so a bad IntervalType
		/// or Number fails here rather than at read time. ExtendedHour and IntegerType turn on only
		/// for the exact, case-sensitive strings "True" and "integer".
		/// </summary>
		public ArchValue(ServerT17 parent, IElementOptions options, IItemCallback callback)
		{
			Parent = parent;
			Options = options;
			Callback = callback;
			Interval = Convert.ToByte(Options.Properties.Find("IntervalType").Value.ToString());
			Number = Convert.ToByte(Options.Properties.Find("Number").Value.ToString());
			
			OPCValue = new OpcValue(0.0, OpcQuality.NotConnected, DateTime.UtcNow);
			if (Options.Properties.Find("ExtendedHour").Value.ToString() == "True")
				ExtendedHour = true;
            if (Options.Properties.Find("Standard.ValueType").Value.ToString() == "integer")
                IntegerType = true;
		}


		#region IDriverElement members
		/// <summary>
		/// Each child becomes a ChannelPropety. Continuation kinds also get a TArchCont. Its Number
		/// is how many spans back it reaches: 96 hours for the hour archive, one month for the day
		/// archive, 1440 slots for the interval archive. Its NumberInContr is the archive number
		/// used in its parameter numbers.
		/// </summary>
		public virtual IDriverElement AddChild(IElementOptions options,
			IItemCallback callback)
		{
			Trace.WriteLine("ArchValue: Создаётся свойство ArchValue, Kind=" + 
				options.Kind + ", Name=" + options.Context.ConfigurationName);
			ChannelPropety newChannelPropety = new ChannelPropety(options, callback);
			
			ChannelPropertys.Add(newChannelPropety);
			if (options.Kind == "ArchValueCont" || options.Kind == "ArchValueContI")
			{
				TArchCont tmp = new TArchCont();
				tmp.ContNumber = Convert.ToInt16(options.Properties.Find("Number").Value.ToString());
				tmp.NumberInContr = Convert.ToInt16(options.Properties.Find("NumberInContr").Value.ToString());
				ArchContList.Add(tmp);
			}
			return newChannelPropety;
		}
		/// <summary>
		/// The cast means only ChannelPropety elements can be passed here. The TArchCont removed
		/// from ArchContList is rebuilt from the same Number and NumberInContr properties that
		/// AddChild read.
		/// </summary>
		public virtual void RemoveChild(IDriverElement element)
		{
			ChannelPropertys.Remove(element);
			IElementOptions options = ((ChannelPropety)element).Options;
			if (options.Kind == "ArchValueCont" || options.Kind == "ArchValueContI")
			{
				TArchCont tmp = new TArchCont();
				tmp.ContNumber = Convert.ToInt16(options.Properties.Find("Number").Value.ToString());
				tmp.NumberInContr = Convert.ToInt16(options.Properties.Find("NumberInContr").Value.ToString());
				ArchContList.Remove(tmp);
			}
		}
		#endregion
		
		//IHistoricRuntimeElement
		private IServices _Services = null;

		/// <summary>
		/// Read methods log through Services.Logger, so it has to be set before a tick reads
		/// anything, including when an exception is only being logged.
		/// </summary>
		public IServices Services
		{
			get { return _Services; }
			set { _Services = value; }
		}

		/// <summary>
		/// Advise state: the flag stays set across ticks until Cancel, and the start time is pushed
		/// forward as values are sent.
		/// </summary>
		private bool  AdviseFlag = false;
		private DateTime   AdviseStartTime;
		private IHistoricAdviseAnswer AdviseAnswer;
		
		/// <summary>
		/// The start time is turned into local time because every archive timestamp is built from
		/// the local DateTime.Now and goes back to UTC only when a value is made. Returns itself as
		/// the handle whose Cancel stops the advise.
		/// </summary>
		public IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer answer)
		{
			AdviseStartTime = startTime.ToLocalTime();
			AdviseAnswer = answer;
			AdviseFlag = true;
			if(Verbose)
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " Advise, starttime = " + AdviseStartTime.ToString());
			Parent.ChildAdvise(this);

			return this;
		}

		/// <summary>
		/// Read state: one request, served by the next OnTime and then cleared.
		/// </summary>
		private bool  ReadFlag = false;
		private DateTime ReadStartTime;
		private DateTime ReadEndTime;
		private IHistorianReadAnswer ReadAnswer;

		/// <summary>
		/// If an Advise is also active, the next tick serves this Read because OnTime passes
		/// ReadFlag to the read methods. The Advise resumes on later ticks.
		/// </summary>
		void IHistoricRuntimeElement.Read(DateTime startTime, DateTime endTime,
			IHistorianReadAnswer answer)
		{
			ReadFlag = true;
			ReadStartTime = startTime.ToLocalTime();
			ReadEndTime = endTime.ToLocalTime();
			ReadAnswer = answer;
			if(Verbose)
				Services.Logger.AddMessage(Options.Context.ConfigurationName
					+ ": Read, StartTime = " + ReadStartTime.ToString()
					+ ", EndTime = " +	ReadEndTime.ToString());
			Parent.ChildAdvise(this);
		}

		/// <summary>
		/// Clears only the Advise flag; a Read already queued is still served by the next tick.
		/// </summary>
		public void Cancel()
		{
			AdviseFlag = false;
			Parent.ChildCancel(this);
		}

		#region ITickElement members

		/// <summary>
		/// Does nothing unless an Advise or Read is pending. When both are pending, this call
		/// handles the Read.
		/// </summary>
		public void OnTime()
		{
			if (AdviseFlag || ReadFlag)
			{
				// Copied before dispatch so that the interval slot arithmetic uses the parent's
				// current value.
				TeconInterval = Parent.TeconInterval;
				switch (Interval)
				{
					case 0: //часовой
						ReadHourArch(ReadFlag);
						break;
					case 1: //суточный
						ReadDayArch(ReadFlag);
						break;
					case 2: //месячный
						ReadMonthArch(ReadFlag);
						break;
					case 3: //дополнительный интервал
						ReadExIntervalArch(ReadFlag);
						break;
					case 4: //основной интервал
						ReadOsnIntervalArch();
						break;
				}
				// Cleared after one pass whatever happened. A Read therefore gets the answer calls
				// of exactly one tick, and a failing device read is not tried again on a later
				// tick.
				ReadFlag = false;
			}
		}

		#endregion
		#region Reads
		#region ReadExtendedHourArch
		/// <summary>
		/// The extension is a ring of 42 daily blocks of 24 hourly values. The first byte of short
		/// parameter 0x4114 is the ring marker, and the block after it is taken as the oldest day.
		/// Days run from 45 to 4 days before the corrected today, one block per day. Example:
		/// marker 41 wraps to block 0 for the first day, 45 days back.
		/// </summary>
		private OpcValue[] ReadExtendedHourArchForNumber(int arch_number, bool ReadProcess)
		{
			if (Verbose)
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " Чтение расширения архива");  

			//общие параметры архива
			byte cf = Parent.ReadShortParam(0x4114)[0];
			if (Verbose)
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " маркер в приборе = " + cf);   
			// Now is shifted back by Parent.DeltaTimeContr and cut to midnight, so day boundaries
			// follow the corrected clock.
			DateTime adtb = DateTime.Now;
			adtb = adtb.AddSeconds(-Parent.DeltaTimeContr.TotalSeconds);
			adtb = new DateTime(adtb.Year, adtb.Month, adtb.Day, 0, 0, 0);	
			adtb = adtb.AddDays(-45);
			if(Verbose)
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " CDT = " + adtb.ToString());
			cf += 1;
			if (cf == 42)
				cf = 0;

			// 42 days of 24 hours is 1008 slots, the most that one call can collect.
			OpcValue[] tmp = new OpcValue[1008];
			int count = 0;
			for (byte k = 0; k < 42; k++)
			{
				DateTime adte = adtb.AddDays(k);
				if(Verbose)
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " adte = " + adte.ToString());
				bool InDiapasone = false;
				if (ReadProcess)
				{
					// A day block is read when its 24 hours overlap the request; for an Advise,
					// when the block ends at or after the advise start.
					InDiapasone = ReadStartTime <= adte.AddHours(24) && adte <= ReadEndTime;
				}
				else
				{
					InDiapasone = AdviseStartTime <= adte.AddHours(24);
				}
				if(Verbose)
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " InDiapasone = " + InDiapasone.ToString());
				if (InDiapasone)
				{
					//Опрашиваем контроллер несколько раз
					int RepeatCount = 3;
					while (RepeatCount > 0)
					{
						try
						{
							// Builds the block's parameter from 0xE000, the low five bits of cf in
							// bits 8 to 12, 0x80, 0x20 when cf has bit 5 set, and the archive
							// number. Example: cf 33 (0x21) with archive 3 gives 0xE000 + 0x100 +
							// 0x80 + 0x20 + 3 = 0xE1A3.
							ushort n = (ushort)(0xE000 + ((cf & 0x1F) << 8) + 0x80 + ((cf & 0x20) > 0 ? 0x20 : 0x00) + arch_number);
							if(Verbose)
								Services.Logger.AddMessage(Options.Context.ConfigurationName + " nf = " + n.ToString("X"));
							// Holds 24 values of 4 bytes each; value i sits at byte offset i * 4
							// and belongs to hour i of the day.
							byte[] hourdata = Parent.ReadLongParam(n, 24*4);
							if(Verbose)
								Services.Logger.AddMessage(Options.Context.ConfigurationName + " readed param.len = " + hourdata.Length);
							for (byte i = 0; i < 24; i++)
							{
								DateTime adt = adte.AddHours(i);
								if(Verbose)
									Services.Logger.AddMessage(Options.Context.ConfigurationName + " adt = " + adt.ToString());
								bool InDiapasone2 = false;
								if (ReadProcess)
								{
									// The strict comparisons leave out a value stamped exactly at
									// the start or the end of the request.
									InDiapasone2 = ReadStartTime < adt && adt < ReadEndTime;
								}
								else
								{
									InDiapasone2 = AdviseStartTime < adt;
								}
								if(Verbose)
									Services.Logger.AddMessage(Options.Context.ConfigurationName + " InDiapasone2 = " + InDiapasone2.ToString());
								if (InDiapasone2)
								{
                                    if (IntegerType)
                                    {
                                        int value = T17float.ConvertToInt(hourdata, i * 4);
                                        tmp[count++] = new OpcValue(value, OpcQuality.Good, adt.ToUniversalTime());
                                        if (Verbose)
                                            Services.Logger.AddMessage(Options.Context.ConfigurationName + " added value(" + adt + ") = " + value);
                                    }
                                    else
                                    {
                                        float value = T17float.Convert(hourdata, i * 4);
                                        tmp[count++] = new OpcValue(value, OpcQuality.Good, adt.ToUniversalTime());
                                        if (Verbose)
                                            Services.Logger.AddMessage(Options.Context.ConfigurationName + " added value(" + adt + ") = " + value);
                                    }
									// Moving the advise start forward keeps later ticks from
									// sending the same hour twice; a Read leaves it.
									if (!ReadProcess) AdviseStartTime = adt;
								}
							}
						}
						catch(Exception ex)
						{
							// ThreadAbortException is passed on so the retry does not swallow an
							// abort of the polling thread. Any other exception is logged and uses
							// up one of the three attempts.
							if (ex.GetType() == typeof(ThreadAbortException))
								throw;

							Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message );
							RepeatCount--;
							continue;
						}
						// Reached only after a block was read without an exception, and it ends
						// the retry loop.
						break;
					}
					// After three failed attempts the remaining days are skipped; values collected
					// from earlier days are still returned.
					if (RepeatCount == 0)
					{
						//случилось исключение в попытках опроса контроллера
						// считаем, что прочитали все в предыдущем цикле
						break;
					}
				}
				// Moves the ring position in step with k, wrapping 41 back to 0.
				cf += 1;
				if (cf == 42)
					cf = 0;
			}

			// Copies the filled part into an array of the exact length. Null means no values,
			// which the caller uses to decide how to close a Read.
			if (count > 0)
			{
				OpcValue[] result = new OpcValue[count];
				for (int i = 0; i < count; i++)
				{
					result[i] = tmp[i];
				}
				return result;
			}
			else
			{
				return null;
			}
		}
		#endregion
		#region ReadHourArch
		/// <summary>
		/// The head hour archive holds four 24-hour blocks, at j 0x00, 0x20, 0x40 and 0x60,
		/// covering three, two, one and zero days before today. A continuation number moves every
		/// block 96 hours further back. Example: contnumber 1 with j 0x20 starts 48 + 96 = 144
		/// hours before today's midnight.
		/// </summary>
		private OpcValue[] ReadHourArchForNumber(int arch_number, int contnumber, bool ReadProcess)
		{
			if (Verbose)
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " Чтение головного архива");   
			DateTime adtb = DateTime.Now;
			adtb = adtb.AddSeconds(-Parent.DeltaTimeContr.TotalSeconds);
			// Hour of the corrected clock, used below to cut today's block at the last finished
			// hour.
			int hour = adtb.Hour;
			adtb = new DateTime(adtb.Year, adtb.Month, adtb.Day, 0, 0, 0);	
			if(Verbose)
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " CDT = " + adtb.ToString());

            OpcValue[] tmp = new OpcValue[96];
            int count = 0;
			// j takes 0, 32, 64 and 96, the values the switch maps to shifts; the loop ends when j
			// reaches 128.
			for (byte j = 0; j <= 96; j = (byte)(j + 32))
			{
				int RepeatCount = 3;	//Число попыток опроса контроллера
				int shift = 0;
				switch (j)
				{
					case 0x00:
						shift = 72;
						break;
					case 0x20:
						shift = 48;
						break;
					case 0x40:
						shift = 24;
						break;
					case 0x60:
						shift = 0;
						break;
				}
				DateTime adtb2 = adtb.AddHours(-(shift + (contnumber * 96)));
                if (Verbose)
                    Services.Logger.AddMessage(Options.Context.ConfigurationName + " adtb = " + adtb2.ToString());
				bool InDiapasone;
				if (ReadProcess)
				{
					InDiapasone = ReadStartTime <= adtb2.AddHours(24) && adtb2 <= ReadEndTime;
				}
				else
				{
					InDiapasone = AdviseStartTime <= adtb2.AddHours(24);
				}
				if(Verbose)
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " InDiapasone = " + InDiapasone.ToString());
				if (InDiapasone)
				{
					//Опрашиваем контроллер несколько раз
					while (RepeatCount > 0)
					{
						try
						{
							// The OR keeps j and the archive number apart only while the archive
							// number stays below 0x20. Example: j 0x40 with archive 5 gives
							// 0xE045.
							ushort n = (ushort)(0xE000 | j | arch_number);
							if(Verbose)
								Services.Logger.AddMessage(Options.Context.ConfigurationName + " nf = " + n.ToString("X"));
							byte[] HourArchivData = Parent.ReadLongParam(n, 24*4);
							if(Verbose)
								Services.Logger.AddMessage(Options.Context.ConfigurationName + " readed param.len = " + HourArchivData.Length);
							// In today's block of the head archive only the first hour entries are
							// read, because the current hour is not finished. At 10:xx that is
							// entries 0 to 9, stamped 00:00 to 09:00; just after midnight it is
							// none.
							for (int index = 0; index < (contnumber == 0 && j == 96 ? hour : 24); index++)
							{
								DateTime adt = adtb2.AddHours(index);
								if(Verbose)
									Services.Logger.AddMessage(Options.Context.ConfigurationName + " adt = " + adt.ToString());
								bool InDiapasone2 = false;
								if (ReadProcess)
								{
									InDiapasone2 = ReadStartTime < adt && adt < ReadEndTime;
								}
								else
								{
									InDiapasone2 = AdviseStartTime < adt;
								}
								if(Verbose)
									Services.Logger.AddMessage(Options.Context.ConfigurationName + " InDiapasone2 = " + InDiapasone2.ToString());
								if (InDiapasone2)
								{
                                    if (IntegerType)
                                    {
                                        int value = T17float.ConvertToInt(HourArchivData, index * 4);
                                        tmp[count++] = new OpcValue(value, OpcQuality.Good, adt.ToUniversalTime());
                                        if (Verbose)
                                            Services.Logger.AddMessage(Options.Context.ConfigurationName + " added value(" + adt + ") = " + value);
                                    }
                                    else
                                    {
                                        float value = T17float.Convert(HourArchivData, index * 4);
                                        tmp[count++] = new OpcValue(value, OpcQuality.Good, adt.ToUniversalTime());
                                        if (Verbose)
                                            Services.Logger.AddMessage(Options.Context.ConfigurationName + " added value(" + adt + ") = " + value);
                                    }
									if (!ReadProcess) AdviseStartTime = adt;
								}
							}
						}
						catch(Exception ex)
						{
							if (ex.GetType() == typeof(ThreadAbortException))
								throw;

							Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message );
							RepeatCount--;
							continue;
						}
						break;
					}
					// One block failing three times stops the remaining blocks; values already
					// collected are still returned.
					if (RepeatCount == 0)
					{
						//случилось исключение в попытках опроса контроллера
						// считаем, что прочитали все в предыдущем цикле
						break;
					}
				}
			}
			if(count > 0)
			{
				OpcValue[] result = new OpcValue[count];
				for (int i = 0; i < count; i++)
				{
					result[i] = tmp[i];
				}
				return result;
			}
			return null;
		}
		/// <summary>
		/// Extended or continuation values go first with the more-data flag true; the head archive,
		/// or an empty batch when it has nothing, closes the answer with false.
		/// </summary>
		private void ReadHourArch(bool ReadProcess)
		{
            OpcValue[] data;
			bool empty = true;
			// With ExtendedHour the continuation list is not read; the head archive is read after
			// either branch.
			if (ExtendedHour)
			{
				data = ReadExtendedHourArchForNumber(Number, ReadProcess);
				if (data != null)
				{
					empty = false;
					if (ReadProcess)
					{
						ReadAnswer.OnRead(data, true);
					}
					else
					{
						AdviseAnswer.OnRead(data);
					}
					if(Verbose)
						Services.Logger.AddMessage(Options.Context.ConfigurationName + " Отправлено значений из расширения архива: " + data.Length);
				} 
			}
			else if (ArchContList.Count > 0)
			{
				foreach (TArchCont arch in ArchContList)
				{
					data = ReadHourArchForNumber(arch.NumberInContr, arch.ContNumber, ReadProcess);
					if (data != null)
					{
						empty = false;
						if (ReadProcess)
						{
							ReadAnswer.OnRead(data, true);
						}
						else
						{
							AdviseAnswer.OnRead(data);
						}
						if(Verbose)
							Services.Logger.AddMessage(Options.Context.ConfigurationName + " Отправлено значений из архива продолжения: " + data.Length);
					}
				}
			}
			data = ReadHourArchForNumber(Number, 0, ReadProcess);
			if (data != null)
			{
				empty = false;
				if (ReadProcess)
				{
					ReadAnswer.OnRead(data, false);
				}
				else
				{
					AdviseAnswer.OnRead(data);
				}
				if(Verbose)
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " Отправлено значений из головного архива: " + data.Length);
			}
			else if (ReadProcess && !empty)
				ReadAnswer.OnRead(new OpcValue[0], false);
			// Nothing was found in any part: a Read is closed with OnRead(0), while an Advise
			// sends nothing and waits for the next tick.
			if (empty)
			{
				if (ReadProcess)
				{
					if(Verbose)
						Services.Logger.AddMessage(Options.Context.ConfigurationName
							+ ": Нет данных за запрошенный период");
					ReadAnswer.OnRead(0);
				}
			}
		}
		#endregion
		#region ReadDayArch
		/// <summary>
		/// The day archive is one parameter, 0xE0C0 plus the archive number, holding 31 daily
		/// values; slot i belongs to day i + 1. Example: on day 10 of March, reading March, the
		/// first loop takes slots 10 to 27 as February 11 to 28 in a 28-day February. The second
		/// loop takes slots 0 to 8 as March 1 to 9, and slot 9, today, is skipped.
		/// </summary>
		private OpcValue[] ReadDayArchForNumber(int arch_number, int Year, int Mon, bool ReadProcess)
		{
			int ind = 0;
			// Zero-based index of the month's last day, which bounds the second loop.
			int MonthDayCount = DateTime.DaysInMonth(Year,Mon) - 1;
			OpcValue[] tmp = new OpcValue[31];
			// tmpdate is the last day of the month; the month is skipped when none of its days,
			// which reach back into last month, can fall in range.
			DateTime tmpdate = new DateTime(Year,Mon,MonthDayCount + 1);
			// Day numbers below come from today's local date, whatever month is requested, so a
			// continuation month is also split at today's day number.
			DateTime adtb = DateTime.Now;
			// True when the requested month is the current one, which leaves out today's
			// unfinished day.
			bool now = false;
			if (adtb.Year == Year && adtb.Month == Mon)
				now = true;
			bool InDiapasone = false;
			if (ReadProcess)
			{
				InDiapasone = ReadStartTime <= tmpdate && new DateTime(Year,Mon,1).AddMonths(-1) <= ReadEndTime;
			}
			else
			{
				InDiapasone = AdviseStartTime <= tmpdate;
			}
			if (InDiapasone)
			{
				int RepeatCount = 3;	//Число попыток опроса контроллера 
				while (RepeatCount > 0)
				{
					try
					{
						ushort n = (ushort)(0xE0C0 | arch_number);
						// Reads 31 values of 4 bytes in one call.
						byte[] MonArchivData = Parent.ReadLongParam(n, 31 * 4);
						// The buffer has a slot for each day number. Slots after today still hold last
						// month's values, up to its last day, so those entries are stamped a month back.
						for (int i = adtb.Day; i < new DateTime(Year,Mon,1).AddDays(-1).Day; i++)
						{
							DateTime adt = new DateTime(Year,Mon,1).AddMonths(-1);
							adt = adt.AddDays(i);
							bool InDiapasone2 = false;
							if (ReadProcess)
							{
								InDiapasone2 = ReadStartTime < adt && adt < ReadEndTime;
							}
							else
							{
								InDiapasone2 = AdviseStartTime < adt;
							}
							if (InDiapasone2)
							{
                                if (IntegerType)
                                {
                                    int value = T17float.ConvertToInt(MonArchivData, i * 4);
                                    tmp[ind++] = new OpcValue(value, OpcQuality.Good, adt.ToUniversalTime());
                                }
                                else
                                {
                                    float value = T17float.Convert(MonArchivData, i * 4);
                                    tmp[ind++] = new OpcValue(value, OpcQuality.Good, adt.ToUniversalTime());
                                }
								if (!ReadProcess) AdviseStartTime = adt;
							}
						}
						if (adtb.Day > 0)
						{
							// Days before today belong to this month, up to its last day; in the
							// current month today is left out because it is not finished.
							for (int i = 0; i < (adtb.Day - (now ? 1 : 0)) && i <= MonthDayCount; i ++)
							{
								DateTime adt = new DateTime(Year,Mon,i+1);
								bool InDiapasone2 = false;
								if (ReadProcess)
								{
									InDiapasone2 = ReadStartTime < adt && adt < ReadEndTime;
								}
								else
								{
									InDiapasone2 = AdviseStartTime < adt;
								}
								if (InDiapasone2)
								{
                                    if (IntegerType)
                                    {
                                        int value = T17float.ConvertToInt(MonArchivData, i * 4);
                                        tmp[ind++] = new OpcValue(value, OpcQuality.Good, adt.ToUniversalTime());
                                    }
                                    else
                                    {
                                        float value = T17float.Convert(MonArchivData, i * 4);
                                        tmp[ind++] = new OpcValue(value, OpcQuality.Good, adt.ToUniversalTime());
                                    }
									if (!ReadProcess) AdviseStartTime = adt;
								}
							}
						}
					}
					catch(Exception ex)
					{
						if (ex.GetType() == typeof(ThreadAbortException))
							throw;

						Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message );
						RepeatCount--;
						continue;
					}
					break;
				}
				// After three failures the month returns null, which the caller treats the same as
				// no data.
				if (RepeatCount == 0)
				{
					//случилось исключение в попытках опроса контроллера
					// считаем, что прочитали все в предыдущем цикле
					return null;
				}
			}
			if(ind > 0)
			{
				OpcValue[] result = new OpcValue[ind];
				for (int i = 0; i < ind; i++)
				{
					result[i] = tmp[i];
				}
				return result;
			}
			else
			{
				return null; //Ничего не прочитано
			}
		}
		/// <summary>
		/// Continuation n reads the month n months before now; for example, ContNumber 1 in March
		/// reads February. The head reads the current month. Batches are sent and closed in the
		/// same order as in ReadHourArch.
		/// </summary>
		private void ReadDayArch(bool ReadProcess)
		{
			DateTime adtb = DateTime.Now;
			OpcValue[] data;
			bool empty = true;
			if (ArchContList.Count > 0)
			{
				foreach(TArchCont arch in ArchContList)
				{
					DateTime tempTime = adtb.AddMonths(-arch.ContNumber);
					data = ReadDayArchForNumber(arch.NumberInContr, tempTime.Year, tempTime.Month, ReadProcess);
					if (data != null)
					{
						empty = false;
						if (ReadProcess)
						{
							ReadAnswer.OnRead(data, true);
						}
						else
						{
							AdviseAnswer.OnRead(data);
						}
						if(Verbose)
							Services.Logger.AddMessage(Options.Context.ConfigurationName + " Отправлено значений из архива продолжения: " + data.Length);
					}
				}
			}
			data = ReadDayArchForNumber(Number, adtb.Year, adtb.Month, ReadProcess);
			if (data != null)
			{
				empty = false;
				if (ReadProcess)
				{
					ReadAnswer.OnRead(data, false);
				}
				else
				{
					AdviseAnswer.OnRead(data);
				}
				if(Verbose)
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " Отправлено значений из головного архива: " + data.Length);
			}
			else if (ReadProcess && !empty)
				ReadAnswer.OnRead(new OpcValue[0], false);
			if (empty)
			{
				if (ReadProcess)
				{
					if(Verbose)
						Services.Logger.AddMessage(Options.Context.ConfigurationName
							+ ": Нет данных за запрошенный период");
					ReadAnswer.OnRead(0);
				}
			}
		}
		#endregion
		#region ReadMonthArch
		/// <summary>
		/// i is the zero-based month. Its value sits in short parameter 0xC080 with i in the high
		/// byte and the Number field in the low bits; i 1 with Number 2 gives 0xC182. The value is
		/// stamped at midnight of the month's last day, so i 1 in a non-leap year gives February
		/// 28. Returns on the first success and null after three failed attempts.
		/// </summary>
		private OpcValue ReadMonthArchForNumber(int i, int year)
		{
			int RepeatCount = 3;	//Число попыток опроса контроллера 
			while (RepeatCount > 0)
			{
				try
				{
					ushort n = (ushort)(0xC080 | (i << 8) | Number);
					byte[] MonArchivData = Parent.ReadShortParam(n);
                    if (IntegerType)
                    {
                        int value = T17float.ConvertToInt(MonArchivData);
                        // выясняем конец месяца
                        return new OpcValue(value, OpcQuality.Good, new DateTime(year, i + 1, DateTime.DaysInMonth(year, i + 1)).ToUniversalTime());
                    }
                    else
                    {
                        float value = T17float.Convert(MonArchivData);
                        // выясняем конец месяца
                        return new OpcValue(value, OpcQuality.Good, new DateTime(year, i + 1, DateTime.DaysInMonth(year, i + 1)).ToUniversalTime());
                    }
				}
				catch(Exception ex)
				{
					if (ex.GetType() == typeof(ThreadAbortException))
						throw;

					Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message );
					RepeatCount--;
					continue;
				}
			}
			//случилось исключение в попытках опроса контроллера
			// считаем, что прочитали все в предыдущем цикле
			return null;
		}
		/// <summary>
		/// Twelve monthly slots are read as a ring: from the current month's slot to December of
		/// last year, then January up to the month before this one. The current month is not read.
		/// Example: in March cf is 3, so slots 2 to 11 are March to December of last year, then
		/// slots 0 and 1 are January and February of this year.
		/// </summary>
		private void ReadMonthArch(bool ReadProcess)
		{
			DateTime adtb = DateTime.Now;
			int cf = adtb.Month;
			OpcValue[] tmp = new OpcValue[12];
			int count = 0;
			bool exitOuterCycle = false;
			for (byte i = (byte)(cf - 1); i < 12; i++)
			{
				DateTime tempTime = new DateTime(adtb.Year - 1,i + 1,1);
				bool InDiapasone = false;
				if (ReadProcess)
				{
					// The range test uses the first day of the month, while the value itself
					// carries the month's last day.
					InDiapasone = ReadStartTime < tempTime && tempTime < ReadEndTime;
				}
				else
				{
					InDiapasone = AdviseStartTime < tempTime;
				}
				if (InDiapasone)
				{
					OpcValue tmpvalue = ReadMonthArchForNumber(i, adtb.Year -1);
					if (tmpvalue != null)
					{
						tmp[count++] = tmpvalue;
						if (!ReadProcess) AdviseStartTime = tempTime;
					}
					else
					{
						// A failed month skips the second loop; months already read are still
						// sent.
						exitOuterCycle = true;
						break;
					}
				}
			}
			if (!exitOuterCycle)
			{
				for (byte i = 0; i < (cf - 1); i++)
				{
					DateTime tempTime = new DateTime(adtb.Year,i + 1,1);
					bool InDiapasone = false;
					if (ReadProcess)
					{
						InDiapasone = ReadStartTime < tempTime && tempTime < ReadEndTime;
					}
					else
					{
						InDiapasone = AdviseStartTime < tempTime;
					}
					if (InDiapasone)
					{
						OpcValue tmpvalue = ReadMonthArchForNumber(i, adtb.Year);
						if (tmpvalue != null)
						{
							tmp[count++] = tmpvalue;
							if (!ReadProcess) AdviseStartTime = tempTime;
						}
						else
						{
							// Stops at the first failed month of this year.
							break;
						}
					}
				}
			}
			if (count > 0)
			{
				OpcValue[] result = new OpcValue[count];
				for (int i = 0; i < count; i++)
				{
					result[i] = tmp[i];
				}

				if (ReadProcess)
				{
					// All month values go in one batch, closed with more-data false.
					ReadAnswer.OnRead(result, false);
				}
				else
				{
					AdviseAnswer.OnRead(result);
				}
				if(Verbose)
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " Отправлено значений: " + count);
			}
			else
			{
				if (ReadProcess)
				{
					if(Verbose)
						Services.Logger.AddMessage(Options.Context.ConfigurationName
							+ ": Нет данных за запрошенный период");
					ReadAnswer.OnRead(0);
				}
			}
		}
		#endregion
		#region ReadExIntervalArch
		/// <summary>
		/// Interval archive: 44 blocks of 32 slots of TeconInterval minutes; the head's 1440 slots end
		/// at now and a continuation number moves back 1440 slots more.
		/// </summary>
		private OpcValue[] ReadExIntervalArchForNumber(int cont_number, int arch_number, DateTime Now, bool ReadProcess)
		{
			int ind = 0;
			OpcValue[] tmp = new OpcValue[1440];
			// The head starts 1440 slots before now; with interval 5 that is 7200 minutes, five
			// days back, and continuation 1 starts ten days back.
			DateTime tmptime = Now.AddMinutes(-((cont_number + 1) * 1440 * TeconInterval));
			// 44 blocks of 32 slots cover 1408 of the 1440 slots, so tmp never fills.
			for (ushort i = 0; i < 44; i ++)
			{
				// The block index goes in the high byte; for example, block 3 of archive 2 is
				// 0x0332.
				ushort n = (ushort)(0x30 | arch_number | (i << 8));
				int RepeatCount = 3;	//Число попыток опроса контроллера 
				while (RepeatCount > 0)
				{
					try
					{
						DateTime tmptime2 = tmptime.AddMinutes(i * 32 * TeconInterval);
						bool InDiapasone = false;
						if (ReadProcess)
						{
							// A Read takes a block whose 32 slots overlap the request; an Advise
							// takes only a block that starts after the advise start.
							InDiapasone = ReadStartTime < tmptime2.AddMinutes(32 * TeconInterval) && tmptime2 < ReadEndTime;
						}
						else
						{
							InDiapasone = AdviseStartTime < tmptime2;
						}
						if (InDiapasone)
						{
							byte[] HourArchivData = Parent.ReadLongParam(n, 32 * 4);
							// The head takes all 32 slots of each block.
							if (cont_number == 0)
							{
								for (int j = 0; j < 32; j++)
								{
									DateTime tmptime3 = tmptime2.AddMinutes(j * TeconInterval);
									// A Read takes the slots inside its range; an Advise those
									// after its start, which moves with each value.
									if (ReadProcess ? ReadStartTime < tmptime3 && tmptime3 < ReadEndTime : AdviseStartTime < tmptime3)
									{
                                        if (IntegerType)
                                        {
                                            int value = T17float.ConvertToInt(HourArchivData, j * 4);
                                            tmp[ind++] = new OpcValue(value, OpcQuality.Good, tmptime3.ToUniversalTime());
                                        }
                                        else
                                        {
                                            float value = T17float.Convert(HourArchivData, j * 4);
                                            tmp[ind++] = new OpcValue(value, OpcQuality.Good, tmptime3.ToUniversalTime());
                                        }
										if (!ReadProcess) AdviseStartTime = tmptime3;
									}
								}
							}
							else
							{
								// Number of slots already written in the continuation, worked
								// from the time of day and the interval. Example: interval 5 at
								// 10:20 gives 120 + 3 + 1152 = 1275.
								int index2 = Now.Hour * 60/TeconInterval + (Now.Minute / TeconInterval - 1)
									+ 1440 * (TeconInterval - 1)/ TeconInterval;
								for (int j = 0; j < 32 && i * 32 + j < index2; j++)
								{
									DateTime tmptime3 = tmptime2.AddMinutes(j * TeconInterval);
									if (ReadProcess ? ReadStartTime < tmptime3 && tmptime3 < ReadEndTime : AdviseStartTime < tmptime3)
									{
                                        if (IntegerType)
                                        {
                                            int value = T17float.ConvertToInt(HourArchivData, j * 4);
                                            tmp[ind++] = new OpcValue(value, OpcQuality.Good, tmptime3.ToUniversalTime());
                                        }
                                        else
                                        {
                                            float value = T17float.Convert(HourArchivData, j * 4);
                                            tmp[ind++] = new OpcValue(value, OpcQuality.Good, tmptime3.ToUniversalTime());
                                        }
										if (!ReadProcess) AdviseStartTime = tmptime3;
									}
								}
							}
						}
					}
					catch(Exception ex)
					{
						if (ex.GetType() == typeof(ThreadAbortException))
							throw;

						Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message );
						RepeatCount--;
						continue;
					}
					break;
				}
				// Three failures on one block give null for the whole archive, dropping values
				// already collected.
				if (RepeatCount == 0)
				{
					//случилось исключение в попытках опроса контроллера
					// считаем, что прочитали все в предыдущем цикле
					return null;
				}
			}
			if(ind > 0)
			{
				OpcValue[] result = new OpcValue[ind];
				for (int i = 0; i < ind; i++)
				{
					result[i] = tmp[i];
				}
				return result;
			}
			else
			{
				return null; //Ничего не прочитано
			}
		}
		private void ReadExIntervalArch(bool ReadProcess)
		{
			// Now is taken once so that the continuation and head archives use the same reference
			// time.
			DateTime adtb = DateTime.Now;
			OpcValue[] data;
			bool empty = true;
			if (ArchContList.Count > 0)
			{
				foreach(TArchCont arch in ArchContList)
				{
					data = ReadExIntervalArchForNumber(arch.ContNumber, arch.NumberInContr, adtb, ReadProcess);
					if (data != null)
					{
						empty = false;
						if (ReadProcess)
						{
							ReadAnswer.OnRead(data, true);
						}
						else
						{
							AdviseAnswer.OnRead(data);
						}
						if(Verbose)
							Services.Logger.AddMessage(Options.Context.ConfigurationName + " Отправлено значений из архива продолжения: " + data.Length);
					}
				}
			}
			// The head archive is read as continuation number 0 with the element's own Number.
			data = ReadExIntervalArchForNumber(0, Number, adtb, ReadProcess);
			if (data != null)
			{
				empty = false;
				if (ReadProcess)
				{
					ReadAnswer.OnRead(data, false);
				}
				else
				{
					AdviseAnswer.OnRead(data);
				}
				if(Verbose)
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " Отправлено значений из головного архива: " + data.Length);
			}
			else if (ReadProcess && !empty)
				ReadAnswer.OnRead(new OpcValue[0], false);
			if (empty)
			{
				if (ReadProcess)
				{
					if(Verbose)
						Services.Logger.AddMessage(Options.Context.ConfigurationName
							+ ": Нет данных за запрошенный период");
					ReadAnswer.OnRead(0);
				}
			}
		}
		#endregion
		#region ReadOsnIntervalArch
		/// <summary>
		/// Interval 4 only logs. A Read gets no answer call, and OnTime then clears ReadFlag.
		/// </summary>
		private void ReadOsnIntervalArch()
		{
			if(Verbose)
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " этот архив не поддерживается: ");
		}
		#endregion
		#endregion
	}
	#region ChannelPropety
	/// <summary>
	/// Leaf element for one child of an ArchValue that keeps its options and callback. Its AddChild
	/// returns null, so nothing can be nested under it.
	/// </summary>
	public class ChannelPropety: IDriverElement
	{
		public IElementOptions Options;
		public IItemCallback Callback;

		public ChannelPropety(IElementOptions options,
			IItemCallback callback)
		{
			Options = options;
			Callback = callback;
		}
		#region IDriverElement members
		public IDriverElement AddChild(IElementOptions options,
			IItemCallback callback)
		{
			return null;
		}
		public void RemoveChild(IDriverElement element)
		{
		}
		#endregion
	}
	#endregion
}
