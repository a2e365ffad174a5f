/*
 * Polls and writes one channel of a T17 server in an OPC driver and exposes its readings as OPC
 * items. ChannelT17 turns configuration elements into ChannelValue items in AddChild, reads
 * parameters through its ServerT17 parent on each OnTime tick, and publishes each result through
 * the item's callback. Writes go from ChannelValue.Write to ChannelT17.Write, which builds the
 * bytes for the parent to send; time writes are finished on a background thread. Start can publish
 * a generated XML item list through ChildElementsDescription and signals it by bumping ChangeTick.
 * ChannelValues is the list shared by these paths, and the channel locks it while polling and
 * while adding or removing children.
 */
using System;
using System.Xml.Serialization;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using InSAT.OPC;
using InSAT.MasterOpc.Common;
using System.Collections.Generic;

namespace MasterOpc.T17
{
	/// <summary>
	/// One numbered channel under a ServerT17. The constructor flags fix its mode for its whole
	/// life. Discrete channels read all their items as bits of one 8-byte image. Other channels
	/// read each item as its own parameter at (Number &lt;&lt; 8) | item Number, plus date, time
	/// and failure items.
	/// </summary>
	public class ChannelT17 : IDriverElement, IDynamicGroupElement, Torvonix.ITickElement, IStartableElement
	{
		public IElementOptions Options;
		public IItemCallback Callback;
        public ServerT17 Parent;
        /// <summary>
        /// Comes from the Number property and stays 0 if that property is missing or is not a byte.
        /// It is shifted into per-channel addresses and indexes the parent's SensorFails arrays.
        /// </summary>
        public Byte Number;
        /// <summary>
        /// When true, OnTime reads every item as one bit of the image and never reaches the date,
        /// time, failure or analog branches.
        /// </summary>
        bool Diskret;
        /// <summary>
        /// Chooses the image address, 16455 for inputs and 16457 for outputs. Only output channels
        /// take the bit-image path in Write.
        /// </summary>
        bool InputDiskret;
        public bool Verbose;
        /// <summary>
        /// Passed to GetFullConfig so that parameter 15 is offered as a writeable ValueW item.
        /// </summary>
        bool IsWriteableOnSerialSensor = false;

        /// <summary>
        /// Not set by the constructor and read only by Start, so it must be assigned before Start
        /// for the generated list to be the 32 alarm items.
        /// </summary>
        public bool IsAlarmModule = false;
		/// <summary>
		/// Интерфейс служебных функций сервера
		/// </summary>
        IServices _Services;
        /// <summary>
        /// OnTime logs failures through it, so it must be set before the first tick. AddChild
        /// copies the current value into each new ChannelValue.
        /// </summary>
        public IServices Services 
        {
            set {_Services = value;}
            get {return (_Services);}
        }
		
		/// <summary>
		/// Holds the property children made by AddChild's default case. Unlike ChannelValues, it is
		/// not locked.
		/// </summary>
		public System.Collections.ArrayList ChannelPropertys = new ArrayList();
		/// <summary>
		/// Every ChannelValue child, in creation order. OnTime iterates it under lock, and Write
		/// scans it to rebuild the output image. On discrete channels each item's Number serves as
		/// its bit position.
		/// </summary>
		public System.Collections.ArrayList ChannelValues = new ArrayList();
        ArrayList Archives = new ArrayList();

        long channels = 0;
        /// <summary>
        /// AutoChannels holds the XML from GetFullConfig, and AddChannels says whether
        /// ChildElementsDescription exposes it. Only Start sets them.
        /// </summary>
        string AutoChannels = "";
        bool AddChannels = false;
        /// <summary>
        /// Guards Start and Stop against running twice. Stop clears it, so a later Start reads
        /// AutoReadChannels again and bumps the counter again.
        /// </summary>
        bool Started = false;

        /// <summary>
        /// Handoff from Write to WriteTimeThread. The thread reads WriteTimeV as soon as it starts
        /// but reads WriteTimeVal only after the minute boundary. A second time write within the
        /// same minute therefore replaces the text the first thread will send.
        /// </summary>
        Thread WriteTimeThreadRunner;
        string WriteTimeVal="";
        ChannelValue WriteTimeV;
		
		/// <summary>
		/// Any failure to read Number is swallowed, which leaves it at 0. The three flags are
		/// stored unchanged and decide how OnTime and Write treat every item.
		/// </summary>
		public ChannelT17(ServerT17 _Parent, IElementOptions options, IItemCallback callback, bool IsDiskret, bool IsInput, bool _IsWriteableOnSerialSensor)
		{
			Options = options;
			Callback = callback;
            Parent = _Parent;
            try
            {
                Number = Convert.ToByte(Options.Properties.Find("Number").Value.ToString());
            }
            catch(Exception)
            {}
            Diskret = IsDiskret;
            InputDiskret = IsInput;
            this.IsWriteableOnSerialSensor = _IsWriteableOnSerialSensor;			
		}

        #region ITickElement Members

        /// <summary>
        /// Stays 0 unless Start turned on auto channels; each such Start adds one.
        /// </summary>
        public long ChangeTick
        {
            get
            {                
                return (this.channels);                
            }
        }

        #endregion

        #region IDriverElement Members

        /// <summary>
        /// Maps the element kind to flags on a new ChannelValue. Value, ValueW, ValueD and ValueWD
        /// get no flags. ValueFS and ValueF mark sensor failures, ValueFB block failures, and
        /// ValueFR a writeable failure item whose write resets failures. ValueDate and ValueTime
        /// are writeable date or time strings. Any other kind becomes a ChannelPropety. Values are
        /// added under the ChannelValues lock, so a running OnTime never sees the list change
        /// mid-iteration.
        /// </summary>
        public virtual IDriverElement AddChild(IElementOptions options, IItemCallback callback)
		{
            switch (options.Kind)
            {
                case "Value":
                case "ValueW":
                case "ValueD":
                case "ValueWD":
                    //основные аналоговые и дискретные переменные
                    Trace.WriteLine("ChannelT17: Создаётся параметр " + options.Context.ConfigurationName);
                    ChannelValue c = new ChannelValue(this, options, callback);
                    c.Services = Services;
                    lock (ChannelValues)
                    {
                        ChannelValues.Add(c);
                    }
                    return (c);
                case "ValueFS":
                case "ValueF":
                    //отказы
                    Trace.WriteLine("ChannelT17: Создаётся параметр " + options.Context.ConfigurationName);
                    ChannelValue cf = new ChannelValue(this, options, callback);
                    cf.Services = Services;
                    cf.IsFailure = true;
                    lock (ChannelValues)
                    {
                        ChannelValues.Add(cf);
                    }
                    return (cf);
                case "ValueFB":
                    //отказы блоков
                    Trace.WriteLine("ChannelT17: Создаётся параметр " + options.Context.ConfigurationName);
                    ChannelValue cb = new ChannelValue(this, options, callback);
                    cb.Services = Services;
                    cb.IsFailure = true;
                    cb.IsFailureOfBlock = true;
                    lock (ChannelValues)
                    {
                        ChannelValues.Add(cb);
                    }
                    return (cb);
                case "ValueFR":
                    //параметр записи отказов
                    Trace.WriteLine("ChannelT17: Создаётся параметр " + options.Context.ConfigurationName);
                    ChannelValue cr = new ChannelValue(this, options, callback);
                    cr.Services = Services;
                    cr.IsFailure = true;
                    // Set after construction, so it overrides whatever Standard.IsWriteable gave.
                    // OnTime then always reports this item as false, and Write sends it to
                    // ResetFails.
                    cr.IsWriteable = true;
                    lock (ChannelValues)
                    {
                        ChannelValues.Add(cr);
                    }
                    return (cr);
                case "ValueDate":
                    //запись даты - чтение ведётся группой параметров 16406-16407
                    Trace.WriteLine("ChannelT17: Создаётся параметр " + options.Context.ConfigurationName);
                    ChannelValue cd;
                    cd = new ChannelValue(this, options, callback);
                    cd.Services = Services;
                    // Date and time items read fixed addresses that do not include this channel's
                    // Number.
                    cd.IsDate = true;
                    cd.IsWriteable = true;
                    lock (ChannelValues)
                    {
                        ChannelValues.Add(cd);
                    }
                    return (cd);
                case "ValueTime":
                    //запись времени - чтение ведётся группой параметров 16405+16408
                    Trace.WriteLine("ChannelT17: Создаётся параметр " + options.Context.ConfigurationName);
                    ChannelValue ct;
                    ct = new ChannelValue(this, options, callback);
                    ct.Services = Services;
                    ct.IsTime = true;
                    ct.IsWriteable = true;
                    lock (ChannelValues)
                    {
                        ChannelValues.Add(ct);
                    }
                    return (ct);
                default:
                    Trace.WriteLine("ChannelT17: Создаётся свойство, Kind=" + options.Kind + ", Name=" + options.Context.ConfigurationName);
                    ChannelPropety p = new ChannelPropety(options, callback);
                    ChannelPropertys.Add(p);
			        return p;
            }                        
		}

        /// <summary>
        /// Removes the element from each list it may be in. ArrayList.Remove ignores an element
        /// that is absent, and any exception is swallowed.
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
        #endregion

        #region IDynamicGroupElement Members

        /// <summary>
        /// Returns the generated XML only after Start has turned on auto channels, and null
        /// otherwise.
        /// </summary>
        public string ChildElementsDescription
        {
            get {
                if (AddChannels) return (AutoChannels); 
                else return (null); 
            }
        }

        #endregion

        #region ITickElement Members


        /// <summary>
        /// Runs on each tick. The first lock covers only the discrete block, which makes one 8-byte
        /// read, sets every item from one bit and returns. Other channels handle items one by one,
        /// each with its own retry loop, so one failing item does not stop the rest. The lock is
        /// held across parameter reads, so AddChild and RemoveChild wait until the poll ends.
        /// </summary>
        public void OnTime()
        {            
            lock (ChannelValues)
            if (Diskret)
            {
                if (InputDiskret)
                {
                    // The loop has no step. Success leaves it with break and each failure lowers
                    // the counter, so at most three reads are made.
                    for (byte RepeatCount = 3; RepeatCount > 0; )
                    {
                        try
                        {
                            // Worked example: Number 2 gives (2 << 8) | 16455 = 512 | 16455 =
                            // 16967.
                            UInt16 adr2 = (UInt16)((Number << 8) | 16455);
                            byte[] val = Parent.ReadLongParam(adr2, 8);
                            if (Verbose) Services.Logger.AddMessage(Options.Context.ConfigurationName + " опрос окончен, RepeatCount=" + (3 - RepeatCount));

                            foreach (ChannelValue cd in ChannelValues)
                            {
                                // The item Number is a bit index into the image: Number 13 gives
                                // byte 1, bit 5. The 8 requested bytes cover 64 items, the count
                                // GetFullConfig generates.
                                int lByte = cd.Number / 8;
                                int bit = cd.Number - (lByte * 8);
                                if ((val[lByte] & (1 << bit)) > 0)
                                {
                                    cd.LastValue = new OpcValue(true, OpcQuality.Good, DateTime.UtcNow);
                                    cd.Callback.OnData(cd.LastValue);
                                }
                                else
                                {
                                    cd.LastValue = new OpcValue(false, OpcQuality.Good, DateTime.UtcNow);
                                    cd.Callback.OnData(cd.LastValue);
                                }

                            }
                            break;
                        }
                        catch (ThreadAbortException ex)
                        {
                            // Rethrown so that an aborting thread leaves the loop instead of
                            // counting as a failed attempt.
                            throw ex;
                        }
                        catch (Exception ex)
                        {
                            Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message);
                            RepeatCount--;
                            // After the third failure every value is set to false with
                            // SensorFailure quality.
                            if (RepeatCount == 0)
                            {
                                foreach (ChannelValue cd in ChannelValues)
                                {
                                    cd.LastValue = new OpcValue(false, OpcQuality.SensorFailure, DateTime.UtcNow);
                                    cd.Callback.OnData(cd.LastValue);
                                }
                            }
                        }
                    }
                }
                else
                {
                    for (byte RepeatCount = 3; RepeatCount > 0; )
                    {
                        try
                        {
                            // Outputs are read from the same address Write sends the output image
                            // to. The values cached here are what Write copies for the outputs it
                            // is not changing.
                            UInt16 adr2 = (UInt16)((Number << 8) | 16457);
                            byte[] val = Parent.ReadLongParam(adr2, 8);
                            if (Verbose) Services.Logger.AddMessage(Options.Context.ConfigurationName + " опрос окончен, RepeatCount=" + (3 - RepeatCount));

                            foreach (ChannelValue cd in ChannelValues)
                            {
                                int lByte = cd.Number / 8;
                                int bit = cd.Number - (lByte * 8);
                                if ((val[lByte] & (1 << bit)) > 0)
                                {
                                    cd.LastValue = new OpcValue(true, OpcQuality.Good, DateTime.UtcNow);
                                    cd.Callback.OnData(cd.LastValue);
                                }
                                else
                                {
                                    cd.LastValue = new OpcValue(false, OpcQuality.Good, DateTime.UtcNow);
                                    cd.Callback.OnData(cd.LastValue);
                                }
                            }
                            break;
                        }
                        catch (ThreadAbortException ex)
                        {
                            throw ex;
                        }
                        catch (Exception ex)
                        {
                            Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message);
                            RepeatCount--;
                            if (RepeatCount == 0)
                            {
                                foreach (ChannelValue cd in ChannelValues)
                                {
                                    cd.LastValue = new OpcValue(false, OpcQuality.SensorFailure, DateTime.UtcNow);
                                    cd.Callback.OnData(cd.LastValue);
                                }
                            }
                        }
                    }
                }
                // Discrete channels never reach the per-item branches below.
                return;
            }

            // Each item is read and published in turn, and its kind flags pick the branch.
            lock (ChannelValues)
            foreach (ChannelValue cd in ChannelValues)
            {
                if (cd.IsDate)
                {
                byte RepeatCount = 3;
                while (RepeatCount > 0)
                {
                    try
                    {
                        // Both reads use fixed addresses, so every date item reads the same two
                        // parameters.
                        byte[] val = Parent.ReadShortParam(16406);
                        byte[] val2 = Parent.ReadShortParam(16407);
                        // The year arrives as hundreds and remainder: {12, 34} gives 12 * 100 + 34
                        // = 1234, the inverse of the split Write does. The day-month-year order
                        // matches what Write parses, so a read value can be written back.
                        string str2 = val[0].ToString("D2") + "-" + val[1].ToString("D2") + "-" + ((val2[0] * 100) + val2[1]).ToString("D2");
                        cd.LastValue = new OpcValue(str2, OpcQuality.Good, DateTime.UtcNow);
                        cd.Callback.OnData(cd.LastValue);
                        break;
                    }
                    catch (ThreadAbortException ex)
                    {
                        throw ex;
                    }
                    catch (Exception ex)
                    {
                            Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message + " параметр: " + cd.Number);
                            RepeatCount--;
                    }
                    }
                    // The counter reaches 0 only when all three attempts failed. An empty string
                    // with SensorFailure is published then.
                    if (RepeatCount == 0)
                    {
                        cd.LastValue = new OpcValue("", OpcQuality.SensorFailure, DateTime.UtcNow);
                        cd.Callback.OnData(cd.LastValue);
                    }
                }
                else
                    if (cd.IsTime)
                    {
                        byte RepeatCount = 3;
                        while (RepeatCount > 0)
                        {
                            try
                            {
                                byte[] val = Parent.ReadShortParam(16405);
                                byte[] val2 = Parent.ReadShortParam(16408);
                                // Hours and minutes come from the two bytes at 16405, and seconds
                                // from the second byte at 16408. The first byte at 16408 is not
                                // used.
                                string str2 = val[0].ToString("D2") + ":" + val[1].ToString("D2") + ":" + val2[1].ToString("D2");
                                cd.LastValue = new OpcValue(str2, OpcQuality.Good, DateTime.UtcNow);
                                cd.Callback.OnData(cd.LastValue);
                                break;
                            }
                            catch (ThreadAbortException ex)
                            {
                                throw ex;
                            }
                            catch (Exception ex)
                            {
                                Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message + " параметр: " + cd.Number);
                                RepeatCount--;
}
                        }
                        if (RepeatCount == 0)
                        {
                            cd.LastValue = new OpcValue("", OpcQuality.SensorFailure, DateTime.UtcNow);
                            cd.Callback.OnData(cd.LastValue);
                        }
                    }
                    else
                        if (cd.IsFailure)
                        {
                            // Failure items make no read here; they copy flags held by the parent
                            // server. A writeable failure item always reads false.
                            if (cd.IsWriteable)
                            {
                                cd.LastValue = new OpcValue(false, OpcQuality.Good, DateTime.UtcNow);
                            }
                            else
                            if (cd.IsFailureOfBlock)
                            {
                                // Block failures are indexed by FailureType, while sensor failures
                                // below are indexed by this channel's Number.
                                if (Parent.BlockFails[cd.FailureType]) cd.LastValue = new OpcValue(true, OpcQuality.Good, DateTime.UtcNow);
                                else cd.LastValue = new OpcValue(false, OpcQuality.Good, DateTime.UtcNow);
                            }
                            else
                            switch (cd.FailureType)
                            {
                                // FailureType picks which of the parent's flag arrays is read,
                                // matching codes 0 to 3 in SensorFails. An item with no
                                // FailureType property keeps 0 and so reads the summary flag.
                                case 0:
                                    if (Parent.SensorFailsSumm[Number]) cd.LastValue = new OpcValue(true, OpcQuality.Good, DateTime.UtcNow);
                                    else cd.LastValue = new OpcValue(false, OpcQuality.Good, DateTime.UtcNow);
                                    break;
                                case 1:
                                    if (Parent.SensorFailsLogCut[Number]) cd.LastValue = new OpcValue(true, OpcQuality.Good, DateTime.UtcNow);
                                    else cd.LastValue = new OpcValue(false, OpcQuality.Good, DateTime.UtcNow);
                                    break;
                                case 2:
                                    if (Parent.SensorFailsGoMin[Number]) cd.LastValue = new OpcValue(true, OpcQuality.Good, DateTime.UtcNow);
                                    else cd.LastValue = new OpcValue(false, OpcQuality.Good, DateTime.UtcNow);
                                    break;
                                case 3:
                                    if (Parent.SensorFailsGoMax[Number]) cd.LastValue = new OpcValue(true, OpcQuality.Good, DateTime.UtcNow);
                                    else cd.LastValue = new OpcValue(false, OpcQuality.Good, DateTime.UtcNow);
                                    break;
                                // A FailureType outside 0..3 has no source and is reported as
                                // ConfigError.
                                default:
                                    cd.LastValue = new OpcValue(false, OpcQuality.ConfigError, DateTime.UtcNow);
                                    break;
                            }
                            // Published for every failure item, including the writeable one.
                            cd.Callback.OnData(cd.LastValue);
                        }
                        else
                        {
                            byte RepeatCount = 3;
                            while (RepeatCount > 0)
                            {
                                try
                                {
                                    // Worked example: channel 3 and item 17 give (3 << 8) | 17 =
                                    // 768 + 17 = 785.
                                    UInt16 adr2 = (UInt16)((Number << 8) | cd.Number);
                                    byte[] val = Parent.ReadShortParam(adr2);
                                    // IntegerType is set when the item's Standard.ValueType is
                                    // integer. Otherwise the bytes are decoded as a float.
                                    if (cd.IntegerType)
                                    {
                                        int i = T17float.ConvertToInt(val);
                                        cd.LastValue = new OpcValue(i, OpcQuality.Good, DateTime.UtcNow);
                                        cd.Callback.OnData(cd.LastValue);
                                    }
                                    else
                                    {
                                        float f = T17float.Convert(val);
                                        cd.LastValue = new OpcValue(f, OpcQuality.Good, DateTime.UtcNow);
                                        cd.Callback.OnData(cd.LastValue);
                                    }
                                    if (Verbose) Services.Logger.AddMessage(Options.Context.ConfigurationName + " опрос окончен, RepeatCount=" + (3 - RepeatCount) + ", параметр: " + cd.Number);
                                    break;
                                }
                                catch (ThreadAbortException ex)
                                {
                                    throw ex;
                                }
                                catch (Exception ex)
                                {
                                    Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message + " параметр: " + cd.Number);
                                    RepeatCount--;
                                }
                            }
                            if (RepeatCount == 0)
                            {
                                // The failure value is the double 0.0, even for integer items.
                                cd.LastValue = new OpcValue(0.0, OpcQuality.SensorFailure, DateTime.UtcNow);
                                cd.Callback.OnData(cd.LastValue);
                            }
                        }
            }
        }

        #endregion

        /// <summary>
        /// Each entry is a parameter number and a display name joined by '|'. The number becomes
        /// the item's Number, which OnTime puts in the low byte of the read address. Entry 15 is
        /// the parameter Write targets for float writes.
        /// </summary>
        static string[] SensorParams = new string[] {
            "15|Вводимое значение",
            "16|Мгновенный сигнал",
            "17|Измеренное значение",
            "18|Сумма за текущие 5 минут",
            "19|Сумма за предыдущие 5 минут",
            "20|Среднее за 5 минут",
            "21|Сумма с начала часа",
            "22|Среднее за текущий час",
            "23|Значение за предыдущий час",
            "24|Сумма с начала суток",
            "25|Среднее за текущие сутки",
            "26|Значение за предыдущие сутки",
            "27|Сумма с начала месяца",
            "28|Среднее за текущий месяц",
            "29|Значение за предыдущий месяц"
        };

        /// <summary>
        /// Failure codes and names in the same format. The code becomes FailureType, which picks
        /// the flag array in OnTime.
        /// </summary>
        static string[] SensorFails = new string[]
        {
            "0|Суммарный",
            "1|Логический обрыв",
            "2|Выход за минимум",
            "3|Выход за максимум",
        };

        #region Статическая конфигурация
        /// <summary>
        /// Wraps the element list in a Config root with an XML declaration. Start stores the result
        /// for ChildElementsDescription.
        /// </summary>
        public static string GetFullConfig(bool IsAlarmModule, bool IsDiskret, bool IsInput, bool IsWriteableOnSerialSensor)
        {
            return ("<?xml version=\"1.0\" encoding=\"utf-8\" ?><Config>" + GetFullConfigElementsOnly(IsAlarmModule, IsDiskret, IsInput, IsWriteableOnSerialSensor) + "</Config>");
        }

        /// <summary>
        /// Builds one Element per item, checking the flags in a fixed order. An alarm module yields
        /// 32 ValueD items numbered 0 to 31 and nothing else. A discrete channel yields 64 items
        /// numbered 0 to 63, ValueD for inputs or writeable ValueWD for outputs. Any other channel
        /// gets the 15 SensorParams items followed by the 4 failure items. Only the kinds Value,
        /// ValueW, ValueD, ValueWD and ValueFS are produced here.
        /// </summary>
        public static string GetFullConfigElementsOnly(bool IsAlarmModule, bool IsDiskret, bool IsInput, bool IsWriteableOnSerialSensor)
        {
            string s1 = "";

            if (IsAlarmModule)
            {
                for (int i = 0; i < 32; i++)
                {
                    s1 = s1 + "<Element category=\"DriverItem17Values\" kind=\"ValueD\" displayName=\"Авария " + i + "\"><Property standartKind=\"TreeImage\" defaultValue=\"DiskretIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Авария " + i + "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Номер\" defaultValue= \"" + i + "\"><Type valueType =\"integer\"/></Property></Element>";
                }
                return(s1);
            }

            if (IsDiskret)
            {
                if (IsInput)
                {
                    for (int i = 0; i < 64; i++)
                    {
                        s1 = s1 + "<Element category=\"DriverItem17Values\" kind=\"ValueD\" displayName=\"Вход " + i + "\"><Property standartKind=\"TreeImage\" defaultValue=\"DiskretIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Вход " + i + "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Номер\" defaultValue= \"" + i + "\"><Type valueType =\"integer\"/></Property></Element>";
                    }
                }
                else
                {
                    for (int i = 0; i < 64; i++)
                    {
                        s1 = s1 + "<Element category=\"DriverItem17Values\" kind=\"ValueWD\" displayName=\"Выход " + i + "\"><Property standartKind=\"TreeImage\" defaultValue=\"DiskretIconW\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Выход " + i + "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"true\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Номер\" defaultValue= \"" + i + "\"><Type valueType =\"integer\"/></Property></Element>";
                    }
                }
                return(s1);
            }

            foreach (string s in SensorParams)
            {
                string[] s2 = s.Split('|');
                // Only parameter 15 can become writeable, and only when IsWriteableOnSerialSensor
                // is set; it then uses kind ValueW and the W icon. Every other entry becomes a
                // read-only Value item. The non-short-circuit & evaluates both sides but gives the
                // same result as && here.
                if (s2[1] == "Вводимое значение" & IsWriteableOnSerialSensor) s1 = s1 + "<Element category=\"DriverItem17Values\" kind=\"ValueW\" displayName=\"" + s2[1] + "\"><Property standartKind=\"TreeImage\" defaultValue=\"SawIconW\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + s2[1] + "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"true\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"float\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Тип параметра\" defaultValue= \"" + s2[0] + "\"><Type valueType =\"integer\"/></Property></Element>";
                else s1 = s1 + "<Element category=\"DriverItem17Values\" kind=\"Value\" displayName=\"" + s2[1] + "\"><Property standartKind=\"TreeImage\" defaultValue=\"SawIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + s2[1] + "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"float\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Тип параметра\" defaultValue= \"" + s2[0] + "\"><Type valueType =\"integer\"/></Property></Element>";
            }

            foreach (string s in SensorFails)
            {
                string[] s2 = s.Split('|');
                // Failure elements carry FailureType instead of Number, so their Number stays 0 in
                // ChannelValue.
                s1 = s1 + "<Element category=\"DriverItem17ValuesFS\" kind=\"ValueFS\" displayName=\"Отказ " + s2[1] + "\"><Property standartKind=\"TreeImage\" defaultValue=\"DiskretIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Отказ " + s2[1] + "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property><Property name=\"FailureType\" displayName=\"Вид отказа\" defaultValue= \"" + s2[0] + "\"><Type valueType =\"integer\"/></Property></Element>";
            }
            return(s1);
        }
        #endregion

        #region IStartableElement Members

        /// <summary>
        /// A missing AutoReadChannels property leaves the text empty, and only the exact text True
        /// turns on auto channels. The values of IsAlarmModule and the constructor flags at this
        /// moment decide which list is generated.
        /// </summary>
        public void Start()
        {
            if (!Started)
            {
                string aut="";
                try
                {
                    aut = Options.Properties.Find("AutoReadChannels").Value.ToString(); 
                }
                catch (Exception)
                {}
            if (aut == "True")
                {
                    AutoChannels = ChannelT17.GetFullConfig(IsAlarmModule,Diskret,InputDiskret,IsWriteableOnSerialSensor);
                    AddChannels = true;
                    channels ++;
                }
            Started = true;
                if (Verbose) Services.Logger.AddMessage("Запущен датчик " + Options.Context.ConfigurationName);
        }
        }

        /// <summary>
        /// Only clears Started. The auto-channel XML and the change counter are kept.
        /// </summary>
        public void Stop()
        {
            if (Started)
            {
                Started = false;
                if (Verbose) Services.Logger.AddMessage("Остановлен датчик " + Options.Context.ConfigurationName);
            }
        }

        #endregion

        static Tlocker locker = new Tlocker();

        /// <summary>
        /// Handles every item write, checking routes in order: first a discrete output channel,
        /// then the writeable item's kind (date, time, failure reset, or float). Each route answers
        /// through wa with 0 on success or E_FAIL on failure.
        /// </summary>
        public void Write(ChannelValue v, object val, IWriteAnswer wa)
        {
            Type t = val.GetType();
            if (Verbose) Services.Logger.AddMessage(v.Options.Context.ConfigurationName + " запрос на запись, значение: " + val + ", тип: " + t.FullName);

            // Output bits are written as one 8-byte image, so every other output's state must be
            // known. It is taken from each item's LastValue as last read by OnTime.
            if (Diskret && (!InputDiskret))
            {
                UInt16 adr2 = (UInt16)((Number << 8) | 16457);
                byte[] val2 = new byte[8];
                foreach (ChannelValue cd in ChannelValues)
                {
                    // Uses the same bit-position rule as OnTime: Number 13 is byte 1, bit 5.
                    int lByte = cd.Number / 8;
                    int bit = cd.Number - (lByte * 8);
                    if (cd == v)
                    {
                        // The target bit is set only for true. A false value leaves it cleared in
                        // the zeroed buffer.
                        if ((bool)val) val2[lByte] |= (byte)(1 << bit);
                    }
                    else
                    {
                        // If any other output's state is not Good, the write is refused with
                        // E_FAIL. Otherwise a guessed bit would be sent for that output.
                        if (cd.LastValue.Quality != OpcQuality.Good)
                        {
                            wa.OnWrite(unchecked((int)0x80004005));
                            return;
                        }
                        if ((bool)cd.LastValue.Value) val2[lByte] |= (byte)(1 << bit);
                    }
                }
                // Worked example: writing true to output 2 while only output 0 is on sends {5, 0,
                // 0, 0, 0, 0, 0, 0}.
                if (Parent.WriteParam(adr2, 8, val2))
                {
                    wa.OnWrite(0);
                    // With the Scada scheduler the channel is polled again right after a
                    // successful write.
                    if (Parent.Parent.GetSchedulerType() == Torvonix.TSchedulerType.Scada) OnTime();
                    return;
                }
                wa.OnWrite(unchecked((int)0x80004005));
                return;
            }

            if (v.IsWriteable)
            {
                if (v.IsDate)
                {
                    // Чтение
                    // 16406 Days, 16407 Year
                    // Запись
                    // 16391 = {191, 233}, 16406 = Days
                    // 16391 = {191, 232}, 16407 = Year
                    string[] day_month_year = val.ToString().Split(new char[] { '-' });
                    // The text must split on '-' into exactly three fields, read as day, month and
                    // year. Anything else is refused before any parameter is written.
                    if (day_month_year.Length != 3) { wa.OnWrite(unchecked((int)0x80004005)); return; }

                    // A configured password is written first to 16392 in BitConverter byte order,
                    // which is low byte first on little-endian machines. A non-numeric password is
                    // skipped silently, and the write goes on without it.
                    if (Parent.WritePassword != "")
                    {
                        try
                        {
                            UInt16 passw = UInt16.Parse(Parent.WritePassword);
                            Parent.WriteParam(16392, 2, BitConverter.GetBytes(passw));
                        }
                        catch (FormatException)
                        { }
                    }

                    // Day and month must parse as bytes and the year as a UInt16, or Parse throws
                    // out of Write.
                    byte day = byte.Parse(day_month_year[0]);
                    byte month = byte.Parse(day_month_year[1]);
                    UInt16 year = UInt16.Parse(day_month_year[2]);

                    // The four writes form a chain in which each runs only if the previous one
                    // succeeded. The first failure sends E_FAIL, and the earlier writes stay in
                    // place.
                    if (Parent.WriteParam(16391, 2, new byte[] { 191, 233 }))
                    {
                        if (Parent.WriteParam(16406, 2, new byte[] { day, month }))
                        {
                            if (Parent.WriteParam(16391, 2, new byte[] { 191, 232 }))
                            {
                                // The year is split into hundreds and remainder: 1234 becomes {12,
                                // 34}, the form OnTime decodes.
                                if (Parent.WriteParam(16407, 2, new byte[] { (byte)(year / 100), (byte)(year % 100) }))
                                {
                                    // Успешно!!!
                                    wa.OnWrite(0);
                                    if (Parent.Parent.GetSchedulerType() == Torvonix.TSchedulerType.Scada) OnTime();
                                    return;
                                }
                            }
                        }
                    }

                    wa.OnWrite(unchecked((int)0x80004005));
                    return;
                }
                else
                    if (v.IsTime)
                    {
                        //запись выполняется в отдельном потоке, чтобы ждать границу минуты
                        wa.OnWrite(0);
                        // The client has already received 0 at this point, so the result of the
                        // deferred write is not reported back.
                        WriteTimeV = v;
                        WriteTimeVal=val.ToString();
                        WriteTimeThreadRunner = new Thread(WriteTimeThread);
                WriteTimeThreadRunner.Name = "COMChannel WriteTimeThread";
                // A background thread, so it does not keep the process alive while it waits for
                // the minute boundary.
                WriteTimeThreadRunner.IsBackground = true;
                WriteTimeThreadRunner.Start();

                return;
                    }
                else
                    if (v.IsFailure)
                    {
                        //отказы - сброс
                        wa.OnWrite(Parent.ResetFails() ? 0 : unchecked((int)0x80004005));
                        return;
                    }
                else
                {
                    // Float writes always go to parameter 15 of this channel, whatever the item's
                    // own Number. For example, channel 3 gives (3 << 8) | 15 = 783.
                    UInt16 adr2 = (UInt16)((Number << 8) | 15);
                    // The value must arrive boxed as a float. T17float.ConvertBack turns it into
                    // the 4 bytes that are sent.
                    byte[] val2 = T17float.ConvertBack((float)val);
                    if (Parent.WriteParam(adr2, 4, val2))
                    {
                        wa.OnWrite(0);
                        if (Parent.Parent.GetSchedulerType() == Torvonix.TSchedulerType.Scada) OnTime();
                        return;
                    }
                    wa.OnWrite(unchecked((int)0x80004005));
                    return;
                }
            }

            // Reached only when the item is not writeable and the channel is not a discrete
            // output. This code differs from the E_FAIL used for failed writes.
            wa.OnWrite(unchecked((int)0xC0040006));
        }

        /// <summary>
        /// Checks the local clock every 100 ms until its minute changes, which can take up to a
        /// minute, and then writes. Nothing is reported to the writer. The only visible effect is
        /// the immediate poll under the Scada scheduler.
        /// </summary>
        private void WriteTimeThread()
        {
            if (Verbose) Services.Logger.AddMessage(WriteTimeV.Options.Context.ConfigurationName + " жду границы минуты...");
            int m1 = DateTime.Now.Minute;
            while (m1 == DateTime.Now.Minute) { Thread.Sleep(100); }
            if (Verbose) Services.Logger.AddMessage(WriteTimeV.Options.Context.ConfigurationName + " граница минуты. запись.");

            string[] HM = WriteTimeVal.Split(new char[] { ':' });
            // Input such as "14:30" or "14:30:15" is accepted, but only hours and minutes are
            // written. Input without a colon, or whose hours or minutes are no number from 0 to
            // 255, ends the thread with no device write.
            if (HM.Length < 2) { return; }
            byte h, m;
            if (!byte.TryParse(HM[0], out h) || !byte.TryParse(HM[1], out m)) { return; }

            if (Parent.WritePassword != "")
            {
                try
                {
                    UInt16 passw = UInt16.Parse(Parent.WritePassword);
                    Parent.WriteParam(16392, 2, BitConverter.GetBytes(passw));
                }
                catch (FormatException)
                { }
            }

            // The same password-then-prefix sequence as the date write, using its own byte pair
            // before 16405. A false result from either write ends the thread quietly.
            if (Parent.WriteParam(16391, 2, new byte[] { 191, 234 }))
            {
                if (Parent.WriteParam(16405, 2, new byte[] { h, m }))
                {
                    // Успешно!!!
                    if (Parent.Parent.GetSchedulerType() == Torvonix.TSchedulerType.Scada) OnTime();
                }
            }
        }

    }


    /// <summary>
    /// One item under a ChannelT17 or a PipeT17. It caches LastValue, which the parent's poll sets
    /// and Read returns, and it sends writes and change notices back through whichever parent it
    /// has.
    /// </summary>
    public class ChannelValue : IDriverElement, IRuntimeElement
	{
		public IElementOptions Options;
		public IItemCallback Callback;
        public Byte Number;
		
        public System.Collections.ArrayList ChannelPropertys = new ArrayList();
        public OpcValue OPCValue;
        /// <summary>
        /// Stays OutOfService until the first poll sets it.
        /// </summary>
        public OpcValue LastValue = new OpcValue(0, OpcQuality.OutOfService, DateTime.UtcNow); //Последнее значение
        public bool IntegerType;
        public bool Verbose;
        ChannelT17 Parent;
        PipeT17 PipeParent;
        public bool IsWriteable;
        public bool IsDate;
        public bool IsTime;
        public bool IsFailure;
        public bool IsFailureOfBlock;
        /// <summary>
        /// Selects the failure source: codes 0 to 3 for sensor failures in OnTime, or an index into
        /// the parent's BlockFails for block failures.
        /// </summary>
        public Byte FailureType;
		
		/// <summary>
		/// Интерфейс служебных функций сервера
		/// </summary>
        IServices _Services;
        public IServices Services
        {
            set {_Services = value; }
            get {return(_Services); }
        }
				
		/// <summary>
		/// The parent's exact runtime type decides whether Parent or PipeParent is set; a derived
		/// type or null sets neither. Number and FailureType stay 0, and IntegerType stays false,
		/// when their properties are missing. Standard.IsWriteable must be present and convertible,
		/// because its read is not inside a try.
		/// </summary>
		public ChannelValue(object _Parent, IElementOptions options, IItemCallback callback)
		{
			if (_Parent!=null) 
			{
			   	if (_Parent.GetType()==typeof(ChannelT17)) Parent=(ChannelT17)_Parent;
			   	if (_Parent.GetType()==typeof(PipeT17)) PipeParent=(PipeT17)_Parent;
			}
			Options = options;
			Callback = callback;
            try
            {
                Number = Convert.ToByte(Options.Properties.Find("Number").Value.ToString());
            }
            catch (Exception)
            { }

            OPCValue = new OpcValue(0.0, OpcQuality.NotConnected, DateTime.UtcNow);
                       
            String ValueType = ""; 
            try
            {
                ValueType = Options.Properties.Find("Standard.ValueType").Value.ToString(); 
            }
            catch (Exception)
            { }
            if(ValueType=="integer") IntegerType = true;

            try
            {
                FailureType = Convert.ToByte(Options.Properties.Find("FailureType").Value.ToString());
            }
            catch (Exception)
            { }

            IsWriteable = Convert.ToBoolean(Options.Properties.Find("Standard.IsWriteable").Value.ToString());
		}

        /// <summary>
        /// Items can hold property children of their own, kept only in ChannelPropertys.
        /// </summary>
        public virtual IDriverElement AddChild(IElementOptions options, IItemCallback callback)
		{
			Trace.WriteLine("ChannelValue: Создаётся свойство, Kind="+options.Kind+", Name="+options.Context.ConfigurationName);
			ChannelPropety p = new ChannelPropety(options, callback);
            ChannelPropertys.Add(p);
			return p;
		}

        public virtual void RemoveChild(IDriverElement element)
        {
            ChannelPropertys.Remove(element);
        }

        # region IRuntimeElement Members

        /// <summary>
        /// Forwards a change notice upward: through the channel to its ServerT17's OnChange, or
        /// through the pipe's Parent to OnChangePipe.
        /// </summary>
        public void OnChange()
        {
            if (Parent != null) Parent.Parent.OnChange(this);
            if (PipeParent != null) PipeParent.Parent.OnChangePipe(this);
        }

        #endregion

        /// <summary>
        /// Only items under a ChannelT17 forward writes; an item under a PipeT17 calls nothing
        /// here.
        /// </summary>
        public void Write(object val, IWriteAnswer wa)
        {
            if (Parent != null) Parent.Write(this, val, wa);
        }

        /// <summary>
        /// Answers from the cached LastValue without reading a parameter, so the value is as old as
        /// the last poll.
        /// </summary>
        public void Read(IReadAnswer reading)
        {
            reading.OnRead(LastValue);
        }
	}
}
