/*
 * Represents one controller on a communication channel and owns its TaskT19 children. On each tick
 * of a started server it reads the controller clock and interval once, then requests level 2
 * access if any channel needs it. It then processes queued writes and polls every task. Channel
 * reads arrive through ReadShortParam, which first runs the tasks' priority channels. Channel
 * writes arrive through WriteParam: they go straight to the device under the Scada scheduler and
 * are queued otherwise. Start allows polling only after the protection key check passes.
 */
using System;
using System.Diagnostics;
using InSAT.MasterOpc.Common;
using MasterOpc.Torvonix;

namespace MasterOpc.T19
{
    /// <summary>
    /// Summary description for ServerT19.
    /// </summary>
    public class ServerT19 : MasterOpc.Torvonix.TTecon, IDriverElement, IStartableElement
    {
        /// <summary>
        /// The level 2 password, parsed as hex from the "Password2" option. It stays 0 when the
        /// option is empty or invalid.
        /// </summary>
        public UInt32 Pswd2 = 0;

        protected System.Collections.ArrayList Tasks = new System.Collections.ArrayList();
        /// <summary>
        /// Taken from byte 0 of parameter 0xF020 and logged in minutes. It is read only once,
        /// because nothing resets IntervalReaded.
        /// </summary>
        public Int32 TeconInterval = 5;
        /// <summary>
        /// False makes the next tick read the controller clock. Stop and the time-changed flag
        /// reset it.
        /// </summary>
        private bool TimeReaded = false;
        private bool IntervalReaded = false;
        /// <summary>
        /// True while the clock is being read or priority channels are running. Reads made during
        /// that time skip the priority pass, so ReadShortParam cannot recurse into it.
        /// </summary>
        private bool InPriorityParamsProcess = false;
        /// <summary>
        /// When false, the clock and interval reads are skipped, but TimeReaded is still set.
        /// </summary>
        public bool NeedReadT19Params = true;

        public ServerT19(IElementOptions options, IItemCallback callback, MasterOpc.Torvonix.CommunicationChannel parent)
            : base(options, callback, parent)
        {
            NumbersIsReversed = true;

            try
            {
                string a = ((InSAT.MasterOpc.Common.IOptions)Options).Properties.Find("Password2").Value.ToString();
                if (a != "")
                {
                    Pswd2 = Convert.ToUInt32(a, 16);
                }
            }
            catch (Exception)
            {
            }
        }

        #region IDriverElement Members

        /// <summary>
        /// Accepts only the three task kinds and throws for any other. A new task copies the
        /// Services and Verbose values current at creation time.
        /// </summary>
        public virtual IDriverElement AddChild(IElementOptions options, IItemCallback callback)
        {
            IDriverElement child = null;
            string kind = ((InSAT.MasterOpc.Common.IOptions)options).Kind;
            if (kind == "TaskT19S" || kind == "TaskT19A" || kind == "TaskT19")
            {
                Trace.WriteLine("T19: Создаётся TaskT19 " + options.Context.ConfigurationName);
                TaskT19 t = new TaskT19(this, options, callback);
                t.Services = Services;
                t.Verbose = Verbose;
                child = t;
                lock (Tasks)
                    Tasks.Add(child);
            }

            if (child == null)
                throw new Exception(String.Format("Несоответствие категорий. kind '{0}'", ((InSAT.MasterOpc.Common.IOptions)options).Kind));
            return child;
        }

        public virtual void RemoveChild(IDriverElement element)
        {
            lock (Tasks)
                Tasks.Remove(element);
        }

        #endregion

        #region IStartableElement Members

        /// <summary>
        /// The key is checked only at start. On failure it logs a message and leaves Started false,
        /// so OnTime does nothing.
        /// </summary>
        public void Start()
        {
            if (!Started)
            {
                // Включаем ключ только на время запуска
                // т.к. процесс - серверный.
                try
                {
                    HaspGuard.CheckKey(4);
                }
                catch (Exception ex)
                {
                    Services.Logger.AddMessage("В вашем ключе защиты нет разрешения на работу с ТЭКОН-19");
                    return;
                }

                Started = true;
                if (Verbose)
                    Services.Logger.AddMessage("Запущен контроллер " + Options.Context.ConfigurationName);
            }
        }

        public void Stop()
        {
            if (Started)
            {
                Started = false;
                TimeReaded = false;
                if (Verbose)
                    Services.Logger.AddMessage("Остановлен контроллер " + Options.Context.ConfigurationName);
            }
        }

        #endregion
        /// <summary>
        /// The channel's subscription period, in milliseconds, becomes the timer interval. For
        /// example, 2000 ms sets 2000. A period of zero or less is ignored.
        /// </summary>
        public void OnChange(ChannelT19 who)
        {
            if ((int)who.Callback.SubscribePeriod.TotalMilliseconds > 0)
            {
                NormalTimerInterval = (int)who.Callback.SubscribePeriod.TotalMilliseconds;
                Parent.OnChange(this);
            }
        }

        #region ITickElement Members
        /// <summary>
        /// Reads a byte's hex digits as a decimal number, so 0x25 gives 25. A byte such as 0x1A,
        /// which has hex letters, makes the conversion throw.
        /// </summary>
        private Int32 ConverFromHex(byte hex)
        {
            return Convert.ToUInt16(hex.ToString("X"));
        }
        public override void OnTime()
        {
            if (Started)
            {
                if (!TimeReaded)
                {
                    InPriorityParamsProcess = true;
                    int k = 3;
                    while (k > 0)
                    {
                        try
                        {
                            if (NeedReadT19Params)
                            {
                                byte[] ReadedData;
                                // Parameter 0xF017 holds the date and 0xF018 the time. Bytes 1 to
                                // 3 of each follow the layout that the channel Date and Time types
                                // decode.
                                ReadedData = Parent.ReadShortParam(Number, MtpNumber, 0xF017, true);
                                byte[] TimeData = Parent.ReadShortParam(Number, MtpNumber, 0xF018, true);
                                try
                                {
                                    // An invalid field throws here and is swallowed.
                                    // DeltaTimeContr then keeps its previous value, but the clock
                                    // still counts as read.
                                    DateTime dt = new DateTime(ConverFromHex(ReadedData[3]) + 2000, ConverFromHex(ReadedData[2]),
                                        ConverFromHex(ReadedData[1]), ConverFromHex(TimeData[3]),
                                        ConverFromHex(TimeData[2]), ConverFromHex(TimeData[1]));
                                    // Local time minus the controller clock, so a positive offset
                                    // means the controller is behind.
                                    DeltaTimeContr = System.DateTime.Now - dt;
                                    if (Verbose)
                                        Services.Logger.AddMessage(Options.Context.ConfigurationName + " Разница во времени: " + DeltaTimeContr.TotalSeconds.ToString("F") + " с.");
                                }
                                catch (Exception)
                                {
                                }
                                if (!IntervalReaded)
                                {
                                    ReadedData = Parent.ReadShortParam(Number, MtpNumber, 0xF020, true);
                                    TeconInterval = ReadedData[0];
                                    if (Verbose)
                                        Services.Logger.AddMessage(Options.Context.ConfigurationName + " Интервал: " + TeconInterval + " мин.");
                                    IntervalReaded = true;
                                }
                            }
                            // The clock offset is kept until a restart or a date or time write.
                            TimeReaded = true;
                        }
                        catch (Exception exc)
                        {
                            if (exc.GetType() == typeof(System.Threading.ThreadAbortException))
                                throw;
                            Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + exc.Message);
                            k--;
                            continue;
                        }
                        break;
                    }
                    // After three failures TimeReaded stays false, so the next tick tries again.
                    if ((k == 0) && Verbose)
                    {
                        Services.Logger.AddMessage(Options.Context.ConfigurationName + " Не удалось прочитать параметры прибора");
                    }
                    InPriorityParamsProcess = false;
                }
                try
                {

                    // Tasks stays locked for the whole pass, so AddChild and RemoveChild wait for
                    // the tick to finish.
                    lock (Tasks)
                    {
                        bool has2 = false;
                        foreach (TaskT19 t in Tasks)
                        {
                            if (t.HasLevel2Params())
                            {
                                has2 = true;
                                break;
                            }
                        }
                        // Level 2 access is requested on every tick while any channel needs it. A
                        // refusal is only logged, and polling goes on.
                        if (has2)
                        {
                            if (Parent.SetAccessLevel(Number, MtpNumber, 2, Pswd2))
                            {
                                if (Verbose)
                                {
                                    Services.Logger.AddMessage(Options.Context.ConfigurationName + " Получен доступ уровня 2");
                                }
                            }
                            else
                            {
                                if (Verbose)
                                {
                                    Services.Logger.AddMessage(Options.Context.ConfigurationName + " Не удалось получить доступ уровня 2");
                                }
                            }
                        }
                        // Queued writes are processed before the tasks are polled in the same
                        // tick.
                        ProcessWriteRequests();
                        if (TimeChangedFlag)
                        {
                            // A date or time write sets this flag. Clearing TimeReaded makes the
                            // next tick read the clock again.
                            TimeReaded = false;
                            TimeChangedFlag = false;
                        }
                        foreach (TaskT19 t in Tasks)
                        {
                            t.OnTime();
                        }
                    }
                }
                catch (Exception exc)
                {
                    // An exception here ends the rest of the tick, so tasks after the failing one
                    // are not polled this time.
                    if (exc.GetType() == typeof(System.Threading.ThreadAbortException))
                        throw;
                    if (Verbose)
                        Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + exc.Message);
                }
            }
        }

        #endregion
        /// <summary>
        /// Under the Scada scheduler it writes directly, trying up to 10 times, and returns false
        /// if every attempt fails. When level 2 access is needed it requests it first, and a
        /// refusal is only logged. Under any other scheduler the request is queued and true is
        /// returned before the device is touched.
        /// </summary>
        public bool WriteParam(UInt16 ParamNumber, byte len, byte[] val, int WriteAccessLevel)
        {
            if (Parent.GetSchedulerType() == TSchedulerType.Scada)
            {
                if (WriteAccessLevel > 1)
                {
                    if (Parent.SetAccessLevel(Number, MtpNumber, 2, Pswd2))
                    {
                        if (Verbose)
                        {
                            Services.Logger.AddMessage(Options.Context.ConfigurationName + ": получен доступ уровня 2");
                        }
                    }
                    else
                    {
                        if (Verbose)
                        {
                            Services.Logger.AddMessage(Options.Context.ConfigurationName + ": Не удалось получить доступ уровня 2");
                        }
                    }
                }
                int ki = 0;
                for (ki = 0; ki < 10; ki++)
                {
                    if (Parent.WriteParam(Number, MtpNumber, ParamNumber, NumbersIsReversed, len, val))
                    {
                        return true;
                    }
                }
                return false;
            }
            else
            {
                lock (WriteRequests)
                {
                    WriteRequests.Add(new TeconWriteRequest(ParamNumber, len, val));
                    return true;
                }
            }
        }

        /// <summary>
        /// Before an ordinary read, it runs the priority channels of every task. Reads made during
        /// that pass go straight to the device.
        /// </summary>
        public byte[] ReadShortParam(UInt16 ParamNumber)
        {
            if (InPriorityParamsProcess)
                return Parent.ReadShortParam(Number, MtpNumber, ParamNumber, NumbersIsReversed);
            else
            {
                InPriorityParamsProcess = true;
                foreach (TaskT19 t in Tasks)
                {
                    if (t.HasPriorityParams)
                        t.ProcessPriorityParams();
                }
                InPriorityParamsProcess = false;
                return Parent.ReadShortParam(Number, MtpNumber, ParamNumber, NumbersIsReversed);
            }
        }
    }
}
