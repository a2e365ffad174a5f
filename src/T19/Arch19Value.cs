/*
 * Serves archived values of one controller parameter to the OPC historian, either as a one-off
 * read over a time window or as an ongoing advise subscription. Read and Advise only store their
 * window or start time and the answer object, then register the element with the parent task. The
 * task later calls OnTime, which picks the reader for the configured archive type: hour, day,
 * month, interval or 30-minute. Each reader works out which ring slots match, fetches them through
 * the parent's ReadIndexedParams, unpacks four-byte floats into time-stamped OpcValues and passes
 * them to the answer. A read is answered once and then cleared. An advise keeps running and moves
 * its start time past the last value sent, so later ticks deliver only newer records.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO.Ports;
using MasterOpc.T17;
using InSAT.OPC;
using InSAT.MasterOpc.Common;
using System.Collections.Generic;
namespace MasterOpc.T19
{
  public class Arch19Value : IDriverElement, IHistoricAdvising, IHistoricRuntimeElement, MasterOpc.Torvonix.ITickElement
  {
    /// <summary>
    /// Children created by AddChild and dropped by RemoveChild, stored untyped.
    /// </summary>
    public ArrayList ChannelPropertys = new ArrayList();
    public IElementOptions Options;
    public IItemCallback Callback;
    /// <summary>
    /// Archive type code from the IntervalType property. OnTime casts it to TArchType, and a code
    /// that matches no case makes a tick do nothing except clear ReadFlag.
    /// </summary>
    public byte Interval;
    /// <summary>
    /// Parameter number passed as the first argument to every ReadIndexedParams call.
    /// </summary>
    public ushort Number;
    /// <summary>
    /// Archive depth in records. It is the ring length when times are mapped to slots and the
    /// capacity of each value buffer. ReadDayArch overwrites it with 365 or 366.
    /// </summary>
    public int Size;
    public OpcValue OPCValue;
    private TaskT19 Parent;
    /// <summary>
    /// Controls most log messages. The bad month-depth message in ReadMonthArch is logged
    /// regardless.
    /// </summary>
    public bool Verbose;
    private int TeconInterval = 5;
    private IServices _Services;
    public IServices Services { get => _Services; set => _Services = value; }

    /// <summary>
    /// Advise state. The flag keeps OnTime serving the subscription until Cancel. The start time is
    /// host local time, and each reader moves it forward after sending.
    /// </summary>
    private bool AdviseFlag;
    private DateTime AdviseStartTime;
    private IHistoricAdviseAnswer AdviseAnswer;

    /// <summary>
    /// One-shot read state, set by Read and cleared by OnTime after one tick. The window starts in
    /// host local time until ReadHourArch shifts it.
    /// </summary>
    private bool ReadFlag;
    private DateTime ReadStartTime;
    private DateTime ReadEndTime;
    private IHistorianReadAnswer ReadAnswer;

    public Arch19Value(TaskT19 parent, IElementOptions options, IItemCallback callback)
    {
      this.Parent = parent;
      this.Options = options;
      this.Callback = callback;
      // Each property must exist and parse: Convert.ToByte throws outside 0–255, Convert.ToUInt16
      // outside 0–65535, and both throw on text that is not a number.
      this.Interval = Convert.ToByte(Options.Properties.Find("IntervalType").Value.ToString());
      this.Number = Convert.ToUInt16(Options.Properties.Find("Number").Value.ToString());
      this.Size = Convert.ToUInt16(Options.Properties.Find("Size").Value.ToString());
      this.OPCValue = new OpcValue(0.0, OpcQuality.NotConnected, DateTime.UtcNow);
    }
    /// <summary>
    /// Every created property is kept in ChannelPropertys so that RemoveChild can drop it later.
    /// </summary>
    public virtual IDriverElement AddChild(IElementOptions options, IItemCallback callback)
    {
      Trace.WriteLine(("Arch19Value: Создаётся свойство Arch19Value, Kind=" + options.Kind + ", Name=" + options.Context.ConfigurationName));
      ChannelPropety newChannelPropety = new ChannelPropety(options, callback);
      this.ChannelPropertys.Add(newChannelPropety);
      return newChannelPropety;
    }
    public virtual void RemoveChild(IDriverElement element)
    {
      this.ChannelPropertys.Remove(element);
    }

    /// <summary>
    /// Only records the subscription; nothing is read here. Values arrive later from OnTime. The
    /// returned object is this element, so Cancel on it ends this same subscription.
    /// </summary>
    public IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer answer)
    {
      // Converted to local time because the readers compare it with slot times built from
      // DateTime.Now.
      this.AdviseStartTime = startTime.ToLocalTime();
      this.AdviseAnswer = answer;
      this.AdviseFlag = true;
      if (Verbose)
      {
        Services.Logger.AddMessage(Options.Context.ConfigurationName + " Advise, starttime = " + AdviseStartTime);
      }
      // Registers with the parent task so that its ticks reach OnTime. Read uses the same call.
      Parent.ChildAdvise(this);
      return this;
    }

    /// <summary>
    /// Like Advise, this only stores the window and waits for the next OnTime, which answers once.
    /// A second Read before that tick replaces the window and answer of the first.
    /// </summary>
    void IHistoricRuntimeElement.Read(DateTime startTime,
        DateTime endTime,
        IHistorianReadAnswer answer)
    {
      this.ReadFlag = true;
      this.ReadStartTime = startTime.ToLocalTime();
      this.ReadEndTime = endTime.ToLocalTime();
      this.ReadAnswer = answer;
      if (Verbose)
      {
        Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Read, StartTime = " +
            ReadStartTime + ", EndTime = " + ReadEndTime);
      }
      Parent.ChildAdvise(this);
    }

    /// <summary>
    /// Clears only the advise flag; ReadFlag is not touched here.
    /// </summary>
    public void Cancel()
    {
      this.AdviseFlag = false;
      Parent.ChildCancel(this);
    }

    /// <summary>
    /// When both flags are set, the reader gets ReadFlag true and serves the read. Because ReadFlag
    /// is cleared at the end of this tick, the advise is served on a later one.
    /// </summary>
    public void OnTime()
    {
      if (AdviseFlag || ReadFlag)//Высылаем, либо на Advise, либо на Read
      {
        TeconInterval = Parent.Parent.TeconInterval;
        switch ((TArchType)Interval)
        {
          case TArchType.Hour:
            this.ReadHourArch(ReadFlag);
            break;
          case TArchType.Day:
            this.ReadDayArch(ReadFlag);
            break;
          case TArchType.Month:
            this.ReadMonthArch(ReadFlag);
            break;
          case TArchType.Interval:
            this.ReadIntervalArch(ReadFlag);
            break;
          case TArchType.t30:
            this.Read30Arch(ReadFlag);
            break;
        }
        // Clearing after the dispatch makes a read one-shot, even when no case matched or the
        // reader found nothing.
        ReadFlag = false;
      }
    }

    /// <summary>
    /// Walks the last Size whole hours, oldest first. Matching hours are grouped into runs of ring
    /// slots, each run is read with one ReadIndexedParams call, and every value is stamped at the
    /// end of its hour in UTC.
    /// </summary>
    private void ReadHourArch(bool ReadProcess)
    {
      DateTime DateStart = DateTime.Now;
      // Current controller time, pulled back 30 seconds, so just after an hour boundary the hour
      // before still counts as current. Example: 10:00:20 controller time gives DateStart 09:00.
      DateStart = DateStart.AddSeconds(-Parent.Parent.DeltaTimeContr.TotalSeconds - 30);
      DateStart = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, DateStart.Hour, 0, 0);
      if (ReadProcess)
      {
        // The read window is moved into controller time once per call. A new Read call resets it.
        // The advise start stays in host time; it is moved into controller time where compared.
        ReadStartTime = ReadStartTime.AddSeconds(-Parent.Parent.DeltaTimeContr.TotalSeconds);
        ReadEndTime = ReadEndTime.AddSeconds(-Parent.Parent.DeltaTimeContr.TotalSeconds);
      }
      OpcValue[] Values = new OpcValue[Size];// массив значений
      int iCount = 0;// количество записей в значении опроса стенда
      // Whole-hour UTC offset of the local zone on that day. Subtracting it turns local stamps
      // into UTC; .Hours drops any minute part of the offset.
      int UTC = TimeZone.CurrentTimeZone.GetUtcOffset(new DateTime(DateStart.Year, DateStart.Month, DateStart.Day)).Hours;
      int RecordNumber = 0;
      int hour = 0;
      DateTime RecordDate = new DateTime();
      byte[] ByteArchieveRecord = null;
      bool flag = true;
      // i runs from Size down to 1, so ThisHour goes from Size hours back to the hour just before
      // DateStart. The hour starting at DateStart is never included.
      for (int i = Size; i > 0; i--)
      {
        DateTime ThisHour = DateStart.AddHours(-1 * i);
        bool ThisFlag = false;
        if (ReadProcess)
        {
          // Values are stamped at ThisHour plus one hour, so both bounds move back one hour and
          // the test becomes: stamp after ReadStartTime and before ReadEndTime. Example: a window
          // of 08:00–12:00 takes the hours starting 08:00, 09:00 and 10:00, stamped 09:00, 10:00
          // and 11:00.
          ThisFlag = ((ReadStartTime.AddHours(-1)) < ThisHour) && (ThisHour < (ReadEndTime.AddHours(-1)));
        }
        else
        {
          // The same one-hour shift applies to Advise. An hour passes when its end-of-hour stamp
          // is after AdviseStartTime, with both compared in controller time.
          ThisFlag = (AdviseStartTime.AddSeconds(-Parent.Parent.DeltaTimeContr.TotalSeconds).AddHours(-1)) < ThisHour;
        }
        if (ThisFlag)//// если запись подходит под условие
        {
          // Counts 365 days per year since 2000, plus one day per four years, plus the zero-based
          // day of year, plus one outside leap years.
          int dayP = 365 * (ThisHour.Year - 2000) + (ThisHour.Year - 2000) / 4 + (ThisHour.DayOfYear - 1) + (DateTime.IsLeapYear(ThisHour.Year) ? 0 : 1);
          // Slot in a ring of Size / 24 days of 24 hours each. Example: Size 48 gives a two-day
          // ring, so an odd dayP at 05:00 gives 1 * 24 + 5 = 29. A Size below 24 makes the divisor
          // zero, and the modulo then throws.
          int num_hour = dayP % (Size / 24) * 24 + ThisHour.Hour;
          // A run is read at its last hour: the newest, the last of a read window, or the last slot
          // of the ring, so that a run never passes slot 0.
          bool last = i == 1 || num_hour == Size - 1 || (ReadProcess && ThisHour.AddHours(1) >= ReadEndTime.AddHours(-1));
          // The first matching hour opens a run. Later hours extend it until a read is triggered.
          // When the first match is also the run's last hour, the read happens at once.
          if (flag)
          {
            flag = false;
            RecordNumber = num_hour;
            RecordDate = ThisHour;
            if (!last)
              continue;
          }
          if (last)
          {
            // Number of records from the run's first slot, RecordNumber, through this one. The
            // read starts at RecordNumber.
            hour = num_hour - RecordNumber + 1;
            ByteArchieveRecord = Parent.ReadIndexedParams(Number, (ushort)RecordNumber, (byte)hour);// Читаем данные из стенда
            flag = true;
          }
          else if (num_hour - RecordNumber + 1 >= 60)
          {
            hour = num_hour - RecordNumber + 1;
            ByteArchieveRecord = Parent.ReadIndexedParams(Number, (ushort)RecordNumber, (byte)hour);// Читаем данные из стенда
            flag = true;
          }
          else if (num_hour == 0)
          {
            hour = Size - RecordNumber;
            ByteArchieveRecord = Parent.ReadIndexedParams(Number, (ushort)RecordNumber, (byte)hour);
            RecordNumber = num_hour;
          }
          // Unpacks one four-byte float per record. Record j is stamped RecordDate plus j + 1
          // hours, minus the UTC offset. Example: a run opened at 08:00 with offset +3 stamps
          // record 0 at 06:00.
          if (ByteArchieveRecord != null)
          {
            for (int j = 0; j < hour; j++)
            {
              Values[iCount++] = new OpcValue(BitConverter.ToSingle(ByteArchieveRecord, j * 4),
                  OpcQuality.Good, RecordDate.AddHours(j + 1 - UTC));
            }
            // Reset so that the next matching hour does not unpack the same bytes again.
            ByteArchieveRecord = null;
          }
          if (num_hour == 0)
          {
            RecordDate = ThisHour;
          }
        }
      }
      // Values has room for Size records but only the first iCount are filled, so a trimmed copy
      // is sent.
      if (iCount > 0)
      {

        OpcValue[] ToSend = new OpcValue[iCount];
        for (int ii = 0; ii < iCount; ii++)
        {
          ToSend[ii] = Values[ii];
          // For Advise, the last value's time, converted back to local and to host time, becomes
          // the new start. The next tick then sends only newer hours.
          if (ii == iCount - 1)
            if (!ReadProcess)
              AdviseStartTime = Values[ii].Time.AddHours(UTC).AddSeconds(Parent.Parent.DeltaTimeContr.TotalSeconds);
        }
        if (ReadProcess)
        {
          ReadAnswer.OnRead(ToSend, false);
        }
        else
        {
          AdviseAnswer.OnRead(ToSend);
        }
        if (Verbose)
        {
          Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Отправлено значений: " + iCount);
        }
      }
      else
      {
        // An empty read still gets an answer through OnRead(0). An empty advise tick sends nothing
        // and keeps its start time.
        if (ReadProcess)
        {
          if (Verbose)
          {
            Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Нет данных за запрошенный период");
          }
          ReadAnswer.OnRead(0);
        }
      }
    }
    /// <summary>
    /// Чтение дневноых архівов
    /// </summary>
    /// <param name="ReadProcess">Истина если был запрос на Read(), ложь - на Advise().</param>
    /// <remarks>И на Read и на Advise используються одни и те же переменные уровня класса.</remarks>
    void ReadDayArch(bool ReadProcess)
    {
      DateTime DateStart, DateStop;
      if (ReadProcess)
      {
        // The window is moved into controller time and back a further 30 seconds before it is
        // truncated to days.
        DateStart = ReadStartTime.AddSeconds(-Parent.Parent.DeltaTimeContr.TotalSeconds - 30);
        DateStop = ReadEndTime.AddSeconds(-Parent.Parent.DeltaTimeContr.TotalSeconds - 30);
      }
      else
      {
        DateStart = AdviseStartTime.AddSeconds(-Parent.Parent.DeltaTimeContr.TotalSeconds - 30);
        DateStop = DateTime.Now.AddSeconds(-Parent.Parent.DeltaTimeContr.TotalSeconds - 30);
      }
      // Only whole days strictly after the start day and before the stop day are read, so the
      // current day is never sent. Example: after day D is sent, AdviseStartTime is midnight of D
      // + 1 plus the delta. Subtracting the delta and 30 s gives D at 23:59:30, which truncates to
      // D and then becomes D + 1, the first day not yet sent.
      DateStart = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, 0, 0, 0).AddDays(1);
      DateStop = new DateTime(DateStop.Year, DateStop.Month, DateStop.Day, 0, 0, 0);
      // The ring holds 366 days when the stop year or the year before it is a leap year, otherwise
      // 365. This replaces the configured Size for this call and all later ones.
      if (System.DateTime.IsLeapYear(DateStop.Year) || System.DateTime.IsLeapYear(DateStop.Year - 1))
      {
        Size = 366;
      }
      else
      {
        Size = 365;
      }
      int UTC = TimeZone.CurrentTimeZone.GetUtcOffset(DateStop).Hours;
      int day;
      OpcValue[] Values = new OpcValue[Size];
      int i_Values = 0;
      for (DateTime CalendarDay = DateStart; CalendarDay < DateStop; CalendarDay = CalendarDay.AddDays(day))
      {
        // Whole days left until the stop day.
        day = (int)(DateStop.Subtract(CalendarDay).TotalDays);
        // When more days remain than the ring holds, this step skips the excess without reading,
        // so the next pass has exactly Size days left. Example: 400 days left with Size 365 skips
        // 35.
        if (day > Size)
        {
          day -= Size;
        }
        else
        {
          // Each request takes at most 60 days and never runs past the ring's end. Example: day of
          // year 350 with 30 days left and Size 365 gives 380 > 365, so 16 days are read, slots
          // 349 to 364.
          if (day > 60)
          {
            day = 60;
          }
          if (CalendarDay.DayOfYear + day > Size)
          {
            day = Size - CalendarDay.DayOfYear + 1;
          }
          // The ring slot is the zero-based day of year. The loop then steps forward by the days
          // just read.
          byte[] ByteArchieveRecord = Parent.ReadIndexedParams(Number, (ushort)(CalendarDay.DayOfYear - 1), (byte)day);
          for (int idx = 0; idx < day; idx++)
          {
            // A day's value is stamped at local midnight at the start of that day, minus the UTC
            // offset of the stop day.
            Values[i_Values++] = new OpcValue(BitConverter.ToSingle(ByteArchieveRecord, idx * 4),
                OpcQuality.Good, CalendarDay.AddDays(idx).AddHours(-UTC));
            // For Advise, updated for every value to the next day in host time. Advise then resumes
            // after the last day sent, even if a later request returns nothing.
            if (!ReadProcess)
              AdviseStartTime = CalendarDay.AddDays(idx + 1).AddSeconds(Parent.Parent.DeltaTimeContr.TotalSeconds);//На случай если она уже не будет обновлятся
          }
        }
      }
      // For Advise, the start time was already moved inside the loop, so only the answer is sent
      // here.
      if (i_Values > 0)
      {
        OpcValue[] ToSend = new OpcValue[i_Values];
        for (int i = 0; i < i_Values; i++)
        {
          ToSend[i] = Values[i];
        }
        if (ReadProcess)
        {
          ReadAnswer.OnRead(ToSend, false);
        } else
        {
          AdviseAnswer.OnRead(ToSend);
        }
        if (Verbose)
        {
          Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Отправлено значений: " + i_Values);
        }
      }
      else
      {
        if (ReadProcess)
        {
          if (Verbose)
          {
            Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Нет данных за запрошенный период");
          }
          ReadAnswer.OnRead(0);
        }
      }
    }
    /// <summary>
    /// Чтение месячных архивов.
    /// </summary>
    /// <param name="ReadProcess">Истина если был запрос на Read(), ложь - на Advise().</param>
    /// <remarks>И на Read и на Advise используються одни и те же переменные уровня класса.</remarks>
    void ReadMonthArch(bool ReadProcess)
    {
      // Only the current time is used here. Both depths walk fixed months that end with the month
      // before the current one. Each month is matched by its last day at midnight, and the window
      // and advise start are compared without a delta shift.
      DateTime DateStop = DateTime.Now.AddSeconds(-Parent.Parent.DeltaTimeContr.TotalSeconds - 30);
      int currMonth = DateStop.Month;
      int UTC = TimeZone.CurrentTimeZone.GetUtcOffset(new DateTime(DateStop.Year, DateStop.Month, DateStop.Day)).Hours;
      OpcValue[] Values = new OpcValue[Size];
      int i_Values = 0;
      // Ring of 12 slots indexed by zero-based month. The months run from the current month of
      // last year through December, then from January to the previous month of this year, oldest
      // first. Example: in March, slots 2–11 of last year come first, then slots 0 and 1 of this
      // year. In January the second loop is empty.
      if (Size == 12)
      {
        for (byte month = (byte)(currMonth - 1); month < 12; month++)
        {
          DateTime Date = new DateTime(DateStop.Year - 1, month + 1, DateTime.DaysInMonth(DateStop.Year - 1, month + 1));
          bool ThisFlag = false;
          if (ReadProcess)
          {
            // A month matches when its last day at midnight lies strictly inside the window.
            ThisFlag = (ReadStartTime < Date) && (Date < ReadEndTime);
          }
          else
          {
            ThisFlag = AdviseStartTime < Date;
          }
          if (ThisFlag)
          {
            // One record per call: slot is the zero-based month, the float sits at offset 0, and
            // the stamp is the month's last day minus the UTC offset.
            OpcValue MonthValue = new OpcValue(BitConverter.ToSingle(Parent.ReadIndexedParams(Number, month, 1), 0),
                OpcQuality.Good, Date.AddHours(-UTC));
            Values[i_Values++] = MonthValue;
            // Advise moves its start to the month just sent, so the next tick needs a later
            // month-end.
            if(!ReadProcess)
              AdviseStartTime = Date;
          }
        }
        for (byte month = 0; month < (currMonth - 1); month++)
        {
          DateTime Date = new DateTime(DateStop.Year, month + 1, DateTime.DaysInMonth(DateStop.Year, month + 1));
          bool ThisFlag = false;
          if (ReadProcess)
          {
            ThisFlag = (ReadStartTime < Date) && (Date < ReadEndTime);
          }
          else
          {
            ThisFlag = AdviseStartTime < Date;
          }
          if (ThisFlag)
          {
            OpcValue MonthValue = new OpcValue(BitConverter.ToSingle(Parent.ReadIndexedParams(Number, month, 1), 0),
                OpcQuality.Good, Date.AddHours(-UTC));
            Values[i_Values++] = MonthValue;
            if (!ReadProcess)
              AdviseStartTime = Date;
          }
        }
      }
      else if (Size == 48)
      {
        // Ring of 48 slots over four years, where slot = (year % 4) * 12 + month - 1. idx runs
        // from 48 down to 1, covering the 48 months before the current one, oldest first. Example:
        // May in a year with year % 4 == 3 gives 3 * 12 + 4 = 40.
        for (int idx = 48; idx > 0; idx--)
        {
          DateTime Date = DateStop.AddMonths(-idx);
          byte ByteNumBlock = (byte)((Date.Year % 4) * 12 + Date.Month - 1);
          DateTime Month = new DateTime(Date.Year, Date.Month, DateTime.DaysInMonth(Date.Year, Date.Month));
          bool ThisFlag = false;
          if (ReadProcess)
          {
            ThisFlag = (ReadStartTime < Month) && (Month < ReadEndTime);
          }
          else
          {
            ThisFlag = AdviseStartTime < Month;
          }
          if (ThisFlag)
          {
            OpcValue MonthValue = new OpcValue(BitConverter.ToSingle(Parent.ReadIndexedParams(Number, ByteNumBlock, 1), 0),
                OpcQuality.Good, Month.AddHours(-UTC));
            Values[i_Values++] = MonthValue;
            if (!ReadProcess)
              AdviseStartTime = Month;
          }
        }
      }
      else
      {
        // Any other depth is logged even without Verbose, and the method returns without calling
        // either answer.
        Services.Logger.AddMessage(Options.Context.ConfigurationName + " Неправильная глубина месячного архива: " + Size);
        return;
      }
      if (i_Values > 0)
      {
        OpcValue[] ToSend = new OpcValue[i_Values];
        for (int i = 0; i < i_Values; i++)
        {
          ToSend[i] = Values[i];
        }
        if (ReadProcess)
        {
          ReadAnswer.OnRead(ToSend, false);
        } else
        {
          AdviseAnswer.OnRead(ToSend);
        }
        if (Verbose)
        {
          Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Отправлено значений: " + i_Values);
        }
      }
      else
      {
        if (ReadProcess)
        {
          if (Verbose)
          {
            Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Нет данных за запрошенный период");
          }
          ReadAnswer.OnRead(0);
        }
      }
    }

    /// <summary>
    /// Reads the ring of intervals whose length in minutes comes from the grandparent task. Runs
    /// work as in the hour archive, but values are stamped at the start of each slot and the read
    /// window gets no delta shift.
    /// </summary>
    private void ReadIntervalArch(bool ReadProcess)
    {
      int interval = Parent.Parent.TeconInterval;
      DateTime DateStart = DateTime.Now;
      // Controller time minus 10 seconds, truncated down to a multiple of interval minutes.
      // Example: interval 5 at 10:37:04 gives 10:35. An interval of 0 makes the division throw.
      DateStart = DateStart.AddSeconds(-Parent.Parent.DeltaTimeContr.TotalSeconds - 10);
      DateStart = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, DateStart.Hour, DateStart.Minute/interval * interval, 0);
      OpcValue[] Values = new OpcValue[Size];// массив значений
      int iCount = 0;// количество записей в значении опроса стенда
      int UTC = TimeZone.CurrentTimeZone.GetUtcOffset(new DateTime(DateStart.Year, DateStart.Month, DateStart.Day)).Hours;
      int RecordNumber = 0;
      int hour = 0;
      DateTime RecordDate = new DateTime();
      byte[] ByteArchieveRecord = null;
      bool flag = true;
      // i runs from Size - 1 down to 0, so the slot starting at DateStart, the current interval,
      // is the last one checked.
      for (int i = Size-1; i >= 0; i--)
      {
        DateTime ThisHour = DateStart.AddMinutes(-1 * i*interval);
        bool ThisFlag = false;
        if (ReadProcess)
        {
          // Slot start times are compared directly, with none of the one-hour shift used in the
          // hour archive.
          ThisFlag = (ReadStartTime < ThisHour) && (ThisHour < ReadEndTime);
        }
        else
        {
          ThisFlag = AdviseStartTime < ThisHour;
        }
        if (ThisFlag)//// если запись подходит под условие
        {
          // Same day count as the hour archive, except that the year terms use DateStart's year
          // rather than the slot's.
          int dayP = 365 * (DateStart.Year - 2000) + (DateStart.Year - 2000) / 4 + (ThisHour.DayOfYear - 1) + (DateTime.IsLeapYear(DateStart.Year) ? 0 : 1);
          // Slot index with 60 / interval slots per hour over a ring of interval days. Example:
          // interval 5, dayP % 5 == 2 and a slot at 10:35 give 12 * (48 + 10) + 7 = 703.
          int num_interval = (60/interval) * (dayP % interval * 24 + ThisHour.Hour) + (ThisHour.Minute / interval);
          // A run is read at its last slot: the newest, the last of a read window, or the last slot
          // of the ring.
          bool last = i == 0 || num_interval == Size - 1 || (ReadProcess && ThisHour.AddMinutes(interval) >= ReadEndTime);
          if (flag)
          {
            flag = false;
            RecordNumber = num_interval;
            RecordDate = ThisHour;
            if (!last)
              continue;
          }
          if (last)//иначе во время чтения произойдёт эксепшен ( ссылка в ніл)
          {
            hour = num_interval - RecordNumber + 1;
            ByteArchieveRecord = Parent.ReadIndexedParams(Number, (ushort)RecordNumber, (byte)hour);// Читаем данные из стенда
            flag = true;
          }
          else if (num_interval - RecordNumber + 1 >= 60)
          {
            hour = num_interval - RecordNumber + 1;
            ByteArchieveRecord = Parent.ReadIndexedParams(Number, (ushort)RecordNumber, (byte)hour);// Читаем данные из стенда
            flag = true;
          }
          else if (num_interval == 0)
          {
            hour = Size - RecordNumber;
            ByteArchieveRecord = Parent.ReadIndexedParams(Number, (ushort)RecordNumber, (byte)hour);
            RecordNumber = num_interval;
          }
          if (ByteArchieveRecord != null)
          {
            // The count comes from the returned bytes, four per slot. Slot j is stamped RecordDate
            // plus j intervals, minus the UTC offset.
            for (int j = 0; j < ByteArchieveRecord.Length/4; j++)
            {
              Values[iCount++] = new OpcValue(BitConverter.ToSingle(ByteArchieveRecord, j * 4),
                  OpcQuality.Good, RecordDate.AddMinutes(j * interval).AddHours(-UTC));
            }
            ByteArchieveRecord = null;
          }
          if (num_interval == 0)
          {
            RecordDate = ThisHour;
          }
        }
      }
      if (iCount > 0)
      {

        OpcValue[] ToSend = new OpcValue[iCount];
        for (int ii = 0; ii < iCount; ii++)
        {
          ToSend[ii] = Values[ii];
          // For Advise, the last stamp with the offset added back becomes the start. That value is
          // the slot start in local time without the delta, and the strict comparison then takes
          // only later slots.
          if (ii == iCount - 1)
            if (!ReadProcess)
              AdviseStartTime = Values[ii].Time.AddHours(UTC);
        }
        if (ReadProcess)
        {
          ReadAnswer.OnRead(ToSend, false);
        }
        else
        {
          AdviseAnswer.OnRead(ToSend);
        }
        if (Verbose)
        {
          Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Отправлено значений: " + iCount);
        }
      }
      else
      {
        if (ReadProcess)
        {
          if (Verbose)
          {
            Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Нет данных за запрошенный период");
          }
          ReadAnswer.OnRead(0);
        }
      }
    }

    /// <summary>
    /// Works like the interval archive but with a fixed 30-minute slot. The ring spans 30 * Size /
    /// 1440 days; for example, Size 480 gives 10 days.
    /// </summary>
    private void Read30Arch(bool ReadProcess)
    {
      int TimeInterval = 30;
      // A Size below 48 makes day zero, and the modulo in the slot formula then throws.
      int day = TimeInterval * Size / 1440;
      DateTime DateStart = DateTime.Now;
      // Same 10-second margin and truncation as the interval archive, here to a half hour.
      DateStart = DateStart.AddSeconds(-Parent.Parent.DeltaTimeContr.TotalSeconds - 10);
      DateStart = new DateTime(DateStart.Year, DateStart.Month, DateStart.Day, DateStart.Hour, DateStart.Minute / TimeInterval * TimeInterval, 0);
      OpcValue[] Values = new OpcValue[Size];// массив значений
      int iCount = 0;// количество записей в значении опроса стенда
      int UTC = TimeZone.CurrentTimeZone.GetUtcOffset(new DateTime(DateStart.Year, DateStart.Month, DateStart.Day)).Hours;
      int RecordNumber = 0;
      int hour = 0;
      DateTime RecordDate = new DateTime();
      byte[] ByteArchieveRecord = null;
      bool flag = true;
      for (int i = Size - 1; i >= 0; i--)
      {
        DateTime ThisHour = DateStart.AddMinutes(-1 * i * TimeInterval);
        bool ThisFlag = false;
        if (ReadProcess)
        {
          ThisFlag = (ReadStartTime < ThisHour) && (ThisHour < ReadEndTime);
        }
        else
        {
          ThisFlag = AdviseStartTime < ThisHour;
        }
        if (ThisFlag)//// если запись подходит под условие
        {
          int dayP = 365 * (DateStart.Year - 2000) + (DateStart.Year - 2000) / 4 + (ThisHour.DayOfYear - 1) + (DateTime.IsLeapYear(DateStart.Year) ? 0 : 1);
          // Two slots per hour. Example: Size 480 gives a 10-day ring, so dayP % 10 == 3 at 07:30
          // gives 2 * (72 + 7) + 1 = 159.
          int num_interval = (60 / TimeInterval) * (dayP % day * 24 + ThisHour.Hour) + (ThisHour.Minute / TimeInterval);
          // A run is read at its last slot, as in the interval archive.
          bool last = i == 0 || num_interval == Size - 1 || (ReadProcess && ThisHour.AddMinutes(TimeInterval) >= ReadEndTime);
          if (flag)
          {
            flag = false;
            RecordNumber = num_interval;
            RecordDate = ThisHour;
            if (!last)
              continue;
          }
          if (last)//иначе во время чтения произойдёт эксепшен ( ссылка в ніл)
          {
            hour = num_interval - RecordNumber + 1;
            ByteArchieveRecord = Parent.ReadIndexedParams(Number, (ushort)RecordNumber, (byte)hour);// Читаем данные из стенда
            flag = true;
          }
          else if (num_interval - RecordNumber + 1 >= 60)
          {
            hour = num_interval - RecordNumber + 1;
            ByteArchieveRecord = Parent.ReadIndexedParams(Number, (ushort)RecordNumber, (byte)hour);// Читаем данные из стенда
            flag = true;
          }
          else if (num_interval == 0)
          {
            hour = Size - RecordNumber;
            ByteArchieveRecord = Parent.ReadIndexedParams(Number, (ushort)RecordNumber, (byte)hour);
            RecordNumber = num_interval;
          }
          if (ByteArchieveRecord != null)
          {
            // Slot j is stamped RecordDate plus j half hours, minus the UTC offset.
            for (int j = 0; j < ByteArchieveRecord.Length / 4; j++)
            {
              Values[iCount++] = new OpcValue(BitConverter.ToSingle(ByteArchieveRecord, j * 4),
                  OpcQuality.Good, RecordDate.AddMinutes(j * TimeInterval).AddHours(-UTC));
            }
            ByteArchieveRecord = null;
          }
          if (num_interval == 0)
          {
            RecordDate = ThisHour;
          }
        }
      }
      if (iCount > 0)
      {

        OpcValue[] ToSend = new OpcValue[iCount];
        for (int ii = 0; ii < iCount; ii++)
        {
          ToSend[ii] = Values[ii];
          // Advise resumes after the last slot sent, as in the interval archive.
          if (ii == iCount - 1)
            if (!ReadProcess)
              AdviseStartTime = Values[ii].Time.AddHours(UTC);
        }
        if (ReadProcess)
        {
          ReadAnswer.OnRead(ToSend, false);
        }
        else
        {
          AdviseAnswer.OnRead(ToSend);
        }
        if (Verbose)
        {
          Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Отправлено значений: " + iCount);
        }
      }
      else
      {
        if (ReadProcess)
        {
          if (Verbose)
          {
            Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Нет данных за запрошенный период");
          }
          // An empty read is still answered. An empty advise tick leaves its start time unchanged.
          ReadAnswer.OnRead(0);
        }
      }
    }
  }
}
