/*
 * Polls one controller parameter and publishes it as an OPC value, and writes new values back to
 * the controller. The constructor reads the channel settings from the element options. OnTime asks
 * the parent TaskT19 for the parameter's raw bytes, which come from ServerT19. It decodes them by
 * the channel type and sends the result with its quality to the item callback. It also caches the
 * result in LastValue, which Read returns. Write turns a client value back into bytes and sends it
 * up the same parent chain. Date and time writes also flag the controller clock to be read again.
 */
using System;
using System.Reflection;
using InSAT.MasterOpc.Common;
using MasterOpc.Torvonix;

namespace MasterOpc.T19
{
    /// <summary>
    /// Summary description for ChannelT19.
    /// </summary>
    public class ChannelT19 : IDriverElement, ITickElement, IRuntimeElement
    {
        /// <summary>
        /// Holds the configuration properties that the constructor looks up by name, and the
        /// context whose ConfigurationName labels the log messages.
        /// </summary>
        public IElementOptions Options;
        public IItemCallback Callback;
        public TaskT19 Parent;

        /// <summary>
        /// Fixed at construction, chooses the decoding branch in OnTime, the fallback value after
        /// failed reads and the encoding used in Write.
        /// </summary>
        private ChannelT19Type Type;
        /// <summary>
        /// The parameter number passed on every read and write of this channel.
        /// </summary>
        public UInt16 Number = 0;
        public bool IsPriorityParam = false;
        /// <summary>
        /// The minimum number of seconds between reads that PriorityOnTime triggers.
        /// </summary>
        public UInt16 PriorityInterval = 5;
        public bool Verbose = false;
        /// <summary>
        /// Write sends data only when this is true. Otherwise it answers OPC_E_READONLY.
        /// </summary>
        public bool Output = false;
        /// <summary>
        /// Reverses the first Len bytes of integer values, both after a read and before a write.
        /// </summary>
        public bool Reversed = false;
        public bool Unsigned = false;
        private int FormatType = 0;
        private InSAT.MasterOpc.Common.IServices _Services;
        /// <summary>
        /// Starts as OutOfService, so a Read before the first poll reports that quality. Each poll
        /// replaces it.
        /// </summary>
        private InSAT.OPC.OpcValue LastValue = new InSAT.OPC.OpcValue(null, InSAT.OPC.OpcQuality.OutOfService, DateTime.UtcNow);

        public System.Collections.ArrayList ChannelPropertys = new System.Collections.ArrayList();
        /// <summary>
        /// The number of value bytes. It defaults to 4, and the constructor forces it to 1 for
        /// Boolean channels.
        /// </summary>
        private byte Len = 4;
        /// <summary>
        /// A level above 1 in either of the two access fields makes LevelNot1 true.
        /// </summary>
        private int ReadAccessLevel = 1;
        private int WriteAccessLevel = 1;
        /// <summary>
        /// DateTime.MinValue means the channel has never been polled. OnTime sets it at the start
        /// of every poll.
        /// </summary>
        private DateTime LastPriorityOnTimeDT = DateTime.MinValue;

        public ChannelT19(TaskT19 _Parent, InSAT.MasterOpc.Common.IElementOptions options, IItemCallback callback, ChannelT19Type _Type)
        {
            Options = options;
            Callback = callback;
            Parent = _Parent;
            Type = _Type;
            // Number is read outside any try block, so a missing or non-numeric value makes the
            // constructor throw.
            Number = Convert.ToUInt16(((InSAT.MasterOpc.Common.IOptions)Options).Properties.Find("Number").Value.ToString());
            // Reversed and Unsigned are read each on its own. The other options are read in pairs
            // inside one try block: if the first of a pair is missing or invalid, the second is
            // skipped too and keeps its default.
            try
            {
                Reversed = Convert.ToBoolean(((InSAT.MasterOpc.Common.IOptions)Options).Properties.Find("Reversed").Value.ToString());
            }
            catch (Exception)
            {
            }
            try
            {
                Unsigned = Convert.ToBoolean(((InSAT.MasterOpc.Common.IOptions)Options).Properties.Find("Unsigned").Value.ToString());
            }
            catch (Exception)
            {
            }
            try
            {
                Len = Convert.ToByte(((InSAT.MasterOpc.Common.IOptions)Options).Properties.Find("Len").Value.ToString());
                FormatType = Convert.ToUInt16(((InSAT.MasterOpc.Common.IOptions)Options).Properties.Find("Format").Value.ToString());
            }
            catch (Exception)
            {
            }
            try
            {
                PriorityInterval = Convert.ToUInt16(((InSAT.MasterOpc.Common.IOptions)Options).Properties.Find("PriorityInterval").Value.ToString());
                IsPriorityParam = Convert.ToBoolean(((InSAT.MasterOpc.Common.IOptions)Options).Properties.Find("IsPriorityParam").Value.ToString());
            }
            catch (Exception)
            {
            }
            try
            {
                ReadAccessLevel = Convert.ToUInt16(((InSAT.MasterOpc.Common.IOptions)Options).Properties.Find("ReadAccessLevel").Value.ToString());
                WriteAccessLevel = Convert.ToUInt16(((InSAT.MasterOpc.Common.IOptions)Options).Properties.Find("WriteAccessLevel").Value.ToString());
            }
            catch (Exception)
            {
            }
            // Overrides any configured Len, so a Boolean write sends exactly one byte.
            if (Type == ChannelT19Type.Boolean) Len = 1;
        }

        /// <summary>
        /// Lets TaskT19.HasLevel2Params find channels that need level 2 access before the server
        /// polls.
        /// </summary>
        public bool LevelNot1()
        {
            return ReadAccessLevel > 1 || WriteAccessLevel > 1;
        }

        #region IDriverElement Members

        /// <summary>
        /// The kind is not checked: every child becomes a property object kept in ChannelPropertys.
        /// </summary>
        public virtual IDriverElement AddChild(IElementOptions options, IItemCallback callback)
        {
            System.Diagnostics.Trace.WriteLine("ChannelT19: Создаётся свойство, Kind=" + ((InSAT.MasterOpc.Common.IOptions)options).Kind
                + ", Name=" + options.Context.ConfigurationName);
            MasterOpc.T17.ChannelPropety child = new MasterOpc.T17.ChannelPropety(options, callback);
            ChannelPropertys.Add(child);
            return child;
        }

        public virtual void RemoveChild(IDriverElement element)
        {
            ChannelPropertys.Remove(element);
        }


        #endregion
        /// <summary>
        /// Example: with an interval of 5 and a last poll at 10:00:00, a call at 10:00:04 does
        /// nothing and a call at 10:00:06 reads. Ordinary polls also restart this wait, because
        /// OnTime stamps the time itself.
        /// </summary>
        public void PriorityOnTime()
        {

            if ((LastPriorityOnTimeDT == DateTime.MinValue ||
                (DateTime.Now - LastPriorityOnTimeDT).TotalSeconds > PriorityInterval))
            {
                OnTime();
            }
        }

        /// <summary>
        /// Only the first byte counts: any nonzero value is true.
        /// </summary>
        private bool ConvertToBoolean(byte[] param)
        {
            if (param[0] > 0) return true;
            else return false;
        }
        /// <summary>
        /// Decodes the first four bytes in the platform byte order used by BitConverter.
        /// </summary>
        private float ConvertToFloat(byte[] param)
        {
            return BitConverter.ToSingle(param, 0);
        }
        #region ITickElement Members

        /// <summary>
        /// Tries up to three reads. Each exception is logged and uses up one attempt, and the first
        /// success leaves the loop. After three failures it publishes a SensorFailure value of a
        /// default that fits the type.
        /// </summary>
        public void OnTime()
        {
            LastPriorityOnTimeDT = DateTime.Now;
            int k = 3;
            while (k > 0)
            {
                try
                {
                    if (Type == ChannelT19Type.Boolean)
                    {
                        byte[] level = Parent.ReadShortParam(Number);
                        bool val = ConvertToBoolean(level);

                        LastValue = new InSAT.OPC.OpcValue(val, InSAT.OPC.OpcQuality.Good, DateTime.UtcNow);
                        Callback.OnData(LastValue);
                    }
                    else if (Type == ChannelT19Type.Float)
                    {
                        byte[] level = Parent.ReadShortParam(Number);
                        float val = ConvertToFloat(level);

                        LastValue = new InSAT.OPC.OpcValue(val, InSAT.OPC.OpcQuality.Good, DateTime.UtcNow);
                        Callback.OnData(LastValue);
                    }
                    else if (Type == ChannelT19Type.Integer)
                    {
                        // An integer longer than 4 bytes throws. That counts as a failed attempt,
                        // so after three tries the channel reports SensorFailure.
                        if (Len <= 4)
                        {
                            byte[] level = Parent.ReadShortParam(Number);

                            object val = null;
                            if (Reversed)
                            {
                                // Swaps the bytes in place. For Len 2, bytes 12 34 become 34 12.
                                // For Len 3, bytes 0 and 2 swap and the middle byte stays.
                                for (int i = 0; i < Len / 2; i++)
                                {
                                    byte temp = level[i];
                                    level[i] = level[Len - i - 1];
                                    level[Len - i - 1] = temp;
                                }
                            }
                            // Len 3 goes through the four-byte conversion, so its fourth byte is
                            // filled from the sign of the third (zero when unsigned).
                            if (Len == 3) level[3] = (byte)(!Unsigned && level[2] > 0x7F ? 0xFF : 0);
                            if (Unsigned)
                            {
                                // Unsigned results widen by length: 1 byte gives ushort, 2 bytes
                                // give UInt16, and 3 or 4 bytes give UInt32.
                                if (Len == 1) val = (ushort)level[0];
                                else if (Len == 2) val = BitConverter.ToUInt16(level, 0);
                                else val = BitConverter.ToUInt32(level, 0);
                            }
                            else
                            {
                                // A one-byte value is widened with its sign, so 0xFF gives -1.
                                if (Len == 1) val = (short)(sbyte)level[0];
                                else if (Len == 2) val = BitConverter.ToInt16(level, 0);
                                else val = BitConverter.ToInt32(level, 0);
                            }
                            if (val != null)
                            {
                                LastValue = new InSAT.OPC.OpcValue(val, InSAT.OPC.OpcQuality.Good, DateTime.UtcNow);
                                Callback.OnData(LastValue);
                            }
                            else
                            {
                                LastValue = new InSAT.OPC.OpcValue(0, InSAT.OPC.OpcQuality.ConfigError, DateTime.UtcNow);
                                Callback.OnData(LastValue);
                            }
                        }
                        else
                        {
                            throw new Exception("Не реализовано чтение целых длиннее 4-х байт");
                        }
                    }
                    else if (Type == ChannelT19Type.String)
                    {
                        // Every returned byte is used here, not just Len. Each 0xFF byte becomes
                        // 0, and the bytes are rendered as hyphenated hex pairs. For example, 01
                        // FF 2A 00 becomes "01-00-2A-00".
                        if (Len <= 4)
                        {
                            byte[] level = Parent.ReadShortParam(Number);
                            string val = "";
                            for (int i = 0; i < level.Length; i++)
                            {
                                if (level[i] == Byte.MaxValue)
                                    level[i] = 0;
                            }
                            val = BitConverter.ToString(level, 0);

                            LastValue = new InSAT.OPC.OpcValue(val, InSAT.OPC.OpcQuality.Good, DateTime.UtcNow);
                            Callback.OnData(LastValue);
                        }
                        else
                        {
                            throw new Exception("Не реализовано чтение строк длиннее 4-х байт");
                        }
                    }
                    else if (Type == ChannelT19Type.Date)
                    {
                        byte[] level = Parent.ReadShortParam(Number);
                        string val = "";
                        // Byte 0 is ignored. Bytes 1 and 2 print as two hex digits each, so a
                        // stored 0x15 shows as "15". Adding 8192 (0x2000) to byte 3 puts "20" in
                        // front of the year's two hex digits.
                        val = level[1].ToString("X2") + "-" + level[2].ToString("X2") + "-" + (level[3] + 8192).ToString("X4");
                        LastValue = new InSAT.OPC.OpcValue(val, InSAT.OPC.OpcQuality.Good, DateTime.UtcNow);
                        Callback.OnData(LastValue);
                    }
                    else if (Type == ChannelT19Type.Time)
                    {
                        byte[] level = Parent.ReadShortParam(Number);
                        string val = "";
                        // Shows bytes 3, 2 and 1 as hex pairs in hours:minutes:seconds order. Byte
                        // 0 is ignored.
                        val = level[3].ToString("X2") + ":" + level[2].ToString("X2") + ":" + level[1].ToString("X2");
                        LastValue = new InSAT.OPC.OpcValue(val, InSAT.OPC.OpcQuality.Good, DateTime.UtcNow);
                        Callback.OnData(LastValue);
                    }
                    else
                    {
                        LastValue = new InSAT.OPC.OpcValue(0, InSAT.OPC.OpcQuality.ConfigError, DateTime.UtcNow);
                        Callback.OnData(LastValue);
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {
                    throw;
                }
                catch (Exception exc)
                {
                    Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + exc.Message);
                    k--;
                    continue;
                }
                break;
            }
            if (k == 0)
            {
                switch (Type)
                {
                    case ChannelT19Type.Boolean:
                        LastValue = new InSAT.OPC.OpcValue(false, InSAT.OPC.OpcQuality.SensorFailure, DateTime.UtcNow);
                        Callback.OnData(LastValue);
                        break;
                    case ChannelT19Type.Float:
                        LastValue = new InSAT.OPC.OpcValue(0.0, InSAT.OPC.OpcQuality.SensorFailure, DateTime.UtcNow);
                        Callback.OnData(LastValue);
                        break;
                    case ChannelT19Type.Integer:
                        LastValue = new InSAT.OPC.OpcValue(0, InSAT.OPC.OpcQuality.SensorFailure, DateTime.UtcNow);
                        Callback.OnData(LastValue);
                        break;
                    case ChannelT19Type.String:
                    case ChannelT19Type.Date:
                    case ChannelT19Type.Time:
                        LastValue = new InSAT.OPC.OpcValue(String.Empty, InSAT.OPC.OpcQuality.SensorFailure, DateTime.UtcNow);
                        Callback.OnData(LastValue);
                        break;
                    default:
                        LastValue = new InSAT.OPC.OpcValue(0.0, InSAT.OPC.OpcQuality.ConfigError, DateTime.UtcNow);
                        Callback.OnData(LastValue);
                        break;
                }
            }
        }

        public InSAT.MasterOpc.Common.IServices Services
        {
            set
            {
                _Services = value;
            }
            get
            {
                return _Services;
            }
        }
        public void OnChange()
        {
            Parent.OnChange(this);
        }

        /// <summary>
        /// Strings use the system default encoding. Any other value is passed by reflection to the
        /// BitConverter.GetBytes overload that matches its exact runtime type, so an int gives 4
        /// bytes and a double 8. A type with no such overload makes the call throw.
        /// </summary>
        public static byte[] GetBytes(object value)
        {

            String type = value.GetType().ToString();

            if (type == "System.String")
            {
                return System.Text.Encoding.Default.GetBytes((string)value);
            }
            else
            {
                
                return (byte[])typeof(BitConverter).GetMethod("GetBytes", BindingFlags.Public | BindingFlags.Static, null, new Type[] { value.GetType() }, null).Invoke(null, new object[]{ value });
            }
        }

        /// <summary>
        /// Expects the "DD-MM-YYYY" form that the read path produces, with each part read as hex.
        /// DateTime.Parse is used only to get the weekday. If either parsing step throws
        /// FormatException, the method returns null, which Write answers with E_INVALIDARG.
        /// </summary>
        public byte[] GetBytesFromDateString(string val)
        {
            try
            {
                DateTime dt = DateTime.Parse(val);
                string[] part = val.Split(new char[] { '-' });
                if (part.Length != 3)
                    return null;
                byte year = (byte)(UInt32.Parse(part[2], System.Globalization.NumberStyles.HexNumber) - 8192);
                byte month = byte.Parse(part[1], System.Globalization.NumberStyles.HexNumber);
                byte day = byte.Parse(part[0], System.Globalization.NumberStyles.HexNumber);
                // Byte order matches the read layout: weekday (Monday 0 to Sunday 6), day, month, year.
                byte[] a = new byte[4] { (byte)(((int)dt.DayOfWeek + 6) % 7), day, month, year };
                return a;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses "HH:MM:SS" with each part read as hex, the reverse of the read path. Byte 0 is
        /// set to zero.
        /// </summary>
        public byte[] GetBytesFromTimeString(string val)
        {
            try
            {
                string[] part = val.Split(new char[] { ':' });
                if (part.Length != 3)
                    return null;
                byte h = byte.Parse(part[0], System.Globalization.NumberStyles.HexNumber);
                byte m = byte.Parse(part[1], System.Globalization.NumberStyles.HexNumber);
                byte s = byte.Parse(part[2], System.Globalization.NumberStyles.HexNumber);
                byte[] a = new byte[4] { 0, s, m, h };
                return a;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// The answer codes are 0 on success, E_FAIL when the device write fails, E_INVALIDARG when
        /// conversion gives null or too few bytes, and OPC_E_READONLY when Output is off. For
        /// example, an Int32 written to a Len 2 integer channel gives four bytes, and only the
        /// first two are sent.
        /// </summary>
        public void Write(object val, IWriteAnswer wa)
        {
            Type type = val.GetType();

            if (Verbose)
                Services.Logger.AddMessage(Options.Context.ConfigurationName + ": запрос на запись, значение: " + val + ", тип: " + type.FullName);
            if (Output)
            {
                byte[] buf_value = null;
                if (this.Type == ChannelT19Type.Date)
                {
                    buf_value = GetBytesFromDateString(val.ToString());
                    // The clock-changed signal is raised before the converted buffer is checked.
                    Parent.Parent.TimeChanged();
                }
                else if (this.Type == ChannelT19Type.Time)
                {
                    buf_value = GetBytesFromTimeString(val.ToString());
                    Parent.Parent.TimeChanged();
                }
                else
                {
                    // A float channel takes a number of any type as a four-byte float.
                    buf_value = GetBytes(this.Type == ChannelT19Type.Float && !(val is string) ? Convert.ToSingle(val) : val);
                }
                if (buf_value != null)
                {
                    // The converted buffer must cover at least Len bytes; only the first Len are
                    // sent, reversed as on read when the integer channel is Reversed.
                    if (buf_value.Length >= Len)
                    {
                        if (Reversed && this.Type == ChannelT19Type.Integer)
                            Array.Reverse(buf_value, 0, Len);
                        if (Parent.WriteParam(Number, Len, buf_value, WriteAccessLevel))
                        {
                            wa.OnWrite(0);
                            // Under the Scada scheduler the server writes at once, so an immediate
                            // poll publishes the value the device now holds. Otherwise the write
                            // is only queued.
                            if (Parent.Parent.Parent.GetSchedulerType() == TSchedulerType.Scada)
                            {
                                OnTime(); //Сразу чтобы обновить значения
                            }

                        }
                        else
                        {
                            wa.OnWrite(-2147467259); //E_FAIL                        
                        }
                    }
                    else
                    {
                        wa.OnWrite(-2147024809); //E_INVALIDARG;
                    }
                }
                else
                {
                    wa.OnWrite(-2147024809); //E_INVALIDARG
                }
            }
            else
            {
                wa.OnWrite(-1073479674);//OPC_E_READONLY                                                 
            }

        }
        /// <summary>
        /// Returns the cached value from the last poll without reading the device.
        /// </summary>
        public void Read(IReadAnswer ra)
        {
            ra.OnRead(LastValue);
        }
        #endregion
    }
}
