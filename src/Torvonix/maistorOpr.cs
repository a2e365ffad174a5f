/*
 * Models one Tecon device on a shared CommunicationChannel. Every read and write goes through
 * Parent, which is passed this device's Number, MtpNumber and NumbersIsReversed. When the
 * channel's scheduler is Scada, writes and fail resets go to the device at once. Under any other
 * scheduler they are queued in WriteRequests, and ProcessWriteRequests later sends them in order.
 * OnTime passes the tick on to the current-data channels and then to the advised archive channels.
 */
using System;
using InSAT.MasterOpc.Common;
using System.Collections;
using FirebirdSql.Data.FirebirdClient;
using System.Windows.Forms;
using SerialStreamReader;

namespace MasterOpc.Torvonix
{
        /// <summary>
        /// A queued device command: either a parameter write or, when ResetFailsReq is set, a fails
        /// reset that needs no parameter data.
        /// </summary>
        public class TeconWriteRequest
        {
            public UInt16 ParamNumber;
            public byte len;
            public byte[] val;
            public bool ResetFailsReq;

            /// <summary>
            /// The bytes are cloned, so a caller that later reuses its array does not change the
            /// queued value; a null _val throws here.
            /// </summary>
            public TeconWriteRequest(UInt16 _ParamNumber, byte _len, byte[] _val)
            {
                ParamNumber = _ParamNumber;
                len = _len;
                val = (byte[])_val.Clone();
            }

            /// <summary>
            /// Builds a reset request. ParamNumber, len and val keep their defaults (0, 0, null),
            /// and ProcessWriteRequests never reads them for this kind.
            /// </summary>
            public TeconWriteRequest()
            {
                ResetFailsReq = true;
            }
        }

        //Этот интерфейс реализуют элементы, желающие получить тик
        public interface ITickElement
        {
            void OnTime();
        }

        /// <summary>
        /// Values run 0 to 6 implicitly, then jump to explicit codes 8 to 12, so no member has the
        /// value 7.
        /// </summary>
        public enum TeconLinkType { RS232, RS485, Hayes, ISM1200, IRPS2, IRPS4, MIRPS2, CAN = 8, GSM = 9, Radio_Nevod = 10, Radio_Gamma = 11, MTP73=12 };
        public enum TeconProtocol { Old, FT11, FT12 };
        public enum TeconChannelType { Main, Module };
        public enum TSchedulerType { Scada, Interval, OnDay, OnAutorityRequest };
        public enum TeconCRC { Standart, InData, InCRC };
        public enum TSocketType { TCP=1, UDP=2 }

    public class TTecon : IDynamicGroupElement, ITickElement //Прибор типа Tecon 17 или 10
        {

            public bool Verbose = false;

            /// <summary>
            /// Device and MTP numbers stay 1 when the matching option is missing or cannot be
            /// parsed.
            /// </summary>
            protected Byte Number = 1;
            protected Byte MtpNumber = 1;

            public IElementOptions Options;
            public IItemCallback Callback;
            public CommunicationChannel Parent;

     
            /// <summary>
            /// OnTime casts every entry to ITickElement, so only tick elements may be added here,
            /// and the list is locked while iterated.
            /// </summary>
            protected ArrayList Channels = new ArrayList();//Каналы текущей информации
            protected ArrayList Archives = new ArrayList();//Архивные каналы
            protected ArrayList AdvisedArchives = new ArrayList();//Архивные каналы

            protected bool Started = false;


            public string PhoneNumber = "";

            public string WritePassword = "";

            protected bool NumbersIsReversed = false;

            public TimeSpan DeltaTimeContr = new TimeSpan(0);


            protected long channels = 0;
            protected Byte ConnectorType = 1;

            protected ArrayList WriteRequests = new ArrayList();

            /// <summary>
            /// While this is false, ChildElementsDescription returns null and AutoChannels is
            /// ignored.
            /// </summary>
            protected bool AddChannels = false;

            public string AutoChannels = "";

            // Период опроса по подписке, мс; канал берёт его при расписании Scada
            public int NormalTimerInterval = 1000;

            /// <summary>
            /// Each option is read in its own try block, so a missing property or a bad value keeps
            /// that field's default without affecting the others. For example, a device_number of
            /// "300" overflows Convert.ToByte, and Number stays 1.
            /// </summary>
            public TTecon(IElementOptions options, IItemCallback callback, CommunicationChannel parent)
            {
                Options = options;
                Callback = callback;
                Parent = parent;

                try
                {
                    Number = Convert.ToByte(Options.Properties.Find("device_number").Value.ToString());
                }
                catch (Exception) { }

                try
                {
                    MtpNumber = Convert.ToByte(Options.Properties.Find("mtp_number").Value.ToString());
                }
                catch (Exception) { }

                try
                {
                    // The comparison is exact, so "True" enables verbose output, but "true" leaves
                    // it off.
                    if (Options.Properties.Find("Verbose").Value.ToString() == "True")
                    {
                        Verbose = true;
                    }
                }
                catch (Exception) { }

                try
                {
                    PhoneNumber = Options.Properties.Find("PhoneNumber").Value.ToString();
                }
                catch (Exception) { }

                try
                {
                    ConnectorType = Convert.ToByte(Options.Properties.Find("ConnectorType").Value.ToString());
                }
                catch (Exception) { }
            }

            public string ChildElementsDescription
            {
                get
                {
                    if (AddChannels == false)
                    {
                        return null;
                    }
                    else
                    {
                        return AutoChannels;
                    }
                }
            }

            public long ChangeTick
            {
                get
                {
                    return channels;
                }
            }

            protected bool TimeChangedFlag = false;

            private IServices _Services;
            public IServices Services
            {
                get
                {
                    return _Services;
                }
                set
                {
                    _Services = value;
                }
            }

            /// <summary>
            /// Does nothing unless Started is set. Each list is locked and walked in its own try
            /// block. An exception stops the rest of that list for this tick and is logged under
            /// the configuration name, but the archive list is still ticked.
            /// </summary>
            public virtual void OnTime()
            {
                if (Started)
                {
                    try
                    {
                        lock (Channels)
                        {
                            foreach (ITickElement channel in Channels)
                            {
                                channel.OnTime();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message);
                    }

                    try
                    {
                        lock (AdvisedArchives)
                        {
                            foreach (ITickElement channel in AdvisedArchives)
                            {
                                channel.OnTime();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ex.Message);
                    }
                }
            }

            public Byte GetConnectorType()
            {
                return ConnectorType;
            }

            public byte[] ReadShortParam(UInt16 ParamNumber)
            {
                return Parent.ReadShortParam(Number, MtpNumber, ParamNumber, NumbersIsReversed);
            }

            /// <summary>
            /// Under Scada, this returns the channel's real reset result. Under any other scheduler
            /// it queues a reset request and returns true, which only means the request was queued.
            /// </summary>
            public bool ResetFails()
            {
                if (Parent.GetSchedulerType() == TSchedulerType.Scada)
                {
                    return Parent.ResetFails(Number, MtpNumber);
                }
                else
                {
                    lock (WriteRequests)
                    {
                        WriteRequests.Add(new TeconWriteRequest());
                        return true;
                    }
                }
            }

            public byte[] ReadLongParam(UInt16 ParamNumber, int DesiredLen)
            {
                return Parent.ReadLongParam(Number, MtpNumber, ParamNumber, DesiredLen, NumbersIsReversed);
            }

            /// <summary>
            /// Under Scada, the write is tried up to 10 times and returns true on the first
            /// success, or false after ten failures. Under any other scheduler, the request is
            /// queued with a copy of val, and true only means it was queued.
            /// </summary>
            public virtual bool WriteParam(UInt16 ParamNumber, Byte len, Byte[] val)
            {
                int i;

                if (Parent.GetSchedulerType() == TSchedulerType.Scada)
                {
                    //Делаем несколько (до 10) попыток записи данных в прибор. 
                    for (i = 0; i < 10; i++)
                    {
                        if (Parent.WriteParam(Number, MtpNumber, ParamNumber, NumbersIsReversed, len, val))  return true; 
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

            public byte[] ReadIndexedParams(UInt16 ParamNumber, UInt16 Index, Byte Quantity)
            {
                return Parent.ReadIndexedParams(Number, MtpNumber, ParamNumber, Index, Quantity);
            }

            public void TimeChanged()
            {
                TimeChangedFlag = true;
            }

            /// <summary>
            /// Sends queued requests in the order they were added, holding the same lock that the
            /// enqueuing methods take, so new requests wait until the drain ends. Parent's results
            /// are ignored, so a failed write or reset is dropped, not retried.
            /// </summary>
            protected void ProcessWriteRequests()
            {
                lock (WriteRequests)
                {
                    foreach (TeconWriteRequest twr in WriteRequests)
                    {
                        if (twr.ResetFailsReq)
                        {
                            Parent.ResetFails(Number, MtpNumber);
                        }
                        else
                        {
                            Parent.WriteParam(Number, MtpNumber, twr.ParamNumber, NumbersIsReversed, twr.len, twr.val);
                        }
                    }
                    // The list is cleared only after the loop, because changing an ArrayList
                    // during foreach throws.
                    WriteRequests.Clear();
                }
            }
        }
}
