/*
 * Represents one numbered channel whose current value lives in OPCValue; the server's reader
 * thread replaces that value and the server's timer sends it out through RefreshProcess. Advise
 * starts a background thread that reads this channel's rows newer than the requested start from
 * DETAIL_TBL and hands them to the advise answer in one batch. After that thread ends,
 * RefreshProcess also forwards each later live value through the same answer. Every channel's
 * history thread shares one static Firebird connection and command under a static lock, so
 * downloads run one at a time.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections;

using InSAT.OPC;
using InSAT.MasterOpc.Common;
using FirebirdSql.Data.FirebirdClient;
using System.Windows.Forms;

namespace MasterOpc.Iskra
{
	/// <summary>
	/// Empty type whose single static instance serves as the lock object for history downloads.
	/// </summary>
	internal class Tlocker
	{
	}
	/// <summary>
	/// Канал Iskra
	/// </summary>
	public class IskraChannel : IDriverElement, IRuntimeElement, IHistoricAdvising, InSAT.MasterOpc.Common.IHistoricRuntimeElement
	{
		public IElementOptions Options;
		public IItemCallback Callback;
		public ArrayList ChannelPropertys = new ArrayList();
		/// <summary>
		/// Предок в иерархии
		/// </summary>
		public IskraServer Parent;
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
		/// Starts as 0.0 with NotConnected quality until the server's reader thread assigns a fresh
		/// value.
		/// </summary>
		public InSAT.OPC.OpcValue OPCValue;
		public int channel;
		public bool Verbose = false;

		public IskraChannel(IskraServer _Parent, IElementOptions options, IItemCallback callback)
		{
			Options = options;
			Callback = callback;
			Parent = _Parent;
			// Cast to int, so a property value that is not a boxed int throws here; the number is
			// matched against the server's code column and used as SCODE in history queries.
			channel = (int)Options.Properties.Find("Number").Value;
			OPCValue = new InSAT.OPC.OpcValue(
				0.0,
				InSAT.OPC.OpcQuality.NotConnected,
				System.DateTime.UtcNow);
		}

		#region IDriverElement Members

		public virtual IDriverElement AddChild(IElementOptions options, IItemCallback callback)
		{
			Trace.WriteLine("Iskra: Создаётся свойство IskraChannel, Kind="
				+ options.Kind + ", Name=" + options.Context.ConfigurationName);

			ChannelPropety channelPropety = new ChannelPropety(options, callback);
			ChannelPropertys.Add(channelPropety);

			return channelPropety;
		}

		public virtual void RemoveChild(IDriverElement element)
		{
		}

		#endregion

		#region IRuntimeElement Members

		public void OnChange()
		{
			// Lets the server adopt this item's subscribe period as its polling and timer
			// interval.
			Parent.OnChange(this);
		}

		/// <summary>
		/// Acknowledges every write with 0 and keeps nothing.
		/// </summary>
		public void Write(object value, IWriteAnswer writing)
		{
			//Записывать нечего
			writing.OnWrite(0);
		}

		#endregion
		#region IRuntimeElement Members

		public void Read(InSAT.MasterOpc.Common.IReadAnswer reading)
		{
			reading.OnRead(OPCValue);
		}

		#endregion

		public void RefreshProcess()
		{
			// The live value goes to the subscriber on every tick; the history branch runs only
			// after the advise thread has set AnswerHDA and cleared AdviseProcess.
			Callback.OnData(OPCValue);
			if (AnswerHDA != null && AdviseProcess == false)
			{
				// Only strictly later timestamps pass, so a reading repeated on each tick is
				// forwarded once: if history ended at time t, a live value at t is skipped, and
				// one at t+1s is sent and becomes the new mark.
				if (OPCValue.Time > EndTimeHDA)
				{
					OpcValue[] opcValues = new OpcValue[1];
					opcValues[0] = OPCValue;
					AnswerHDA.OnRead(opcValues);
					EndTimeHDA = OPCValue.Time;
				}
			}
		}
		//--History-------------------------------------------------------
		private DateTime StartTimeHDAAdvise;
		private IHistoricAdviseAnswer AnswerHDAAdvise;
		/// <summary>
		/// Shared by all channels, created by the first history thread, and disposed and nulled
		/// after any failure so that the next download reconnects.
		/// </summary>
		static private FbConnection fbConnection = null;
		static private FbCommand fbCommand = null;
		static private Tlocker locker = new Tlocker();
		private Thread runner = null;

		void AdviseAnswerThread()
		{
			lock (locker)
			{
				if (Verbose == true)
				{
					Services.Logger.AddMessage(
						Options.Context.ConfigurationName + ": Выкачка архива, начало: "
						+ StartTimeHDAAdvise.ToString("F"));
				}
			
				if (fbConnection == null)
				{
					fbConnection = new FbConnection();
					fbCommand = new FbCommand();
					fbCommand.Connection = fbConnection;
					fbConnection.ConnectionString = "User=" + Parent.fb_login
						+ ";Password="
						+ Parent.fb_password
						+ ";Database="
						+ Parent.fb_base
						+ ";DataSource="
						+ Parent.fb_ip
						+ ";Port=3050;Dialect=3;Charset=WIN1251;Role="
						+ Parent.fb_role 
						+ ";Connection lifetime=0;Connection timeout=15;Pooling=True;Packet Size=8192;Server Type=0";
					try
					{
						// If opening fails, the download is skipped, but the code after the lock
						// still turns on live forwarding.
						fbConnection.Open();
	
					}
					catch (Exception e)
					{
						Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message);
						fbConnection.Dispose();
						fbConnection = null;
					}
				}
			
				if (fbConnection != null)
				{
					try
					{
						fbCommand.CommandText = "SELECT * FROM DETAIL_TBL WHERE SCODE = @scode AND SDATE > @sdate ORDER BY SDATE";
						fbCommand.Parameters.Clear();
						fbCommand.Parameters.Add("@scode", channel);
						// The start time was made local in Advise, and row times are treated as
						// local and converted to UTC below.
						fbCommand.Parameters.Add("@sdate", StartTimeHDAAdvise);
						fbCommand.Transaction = fbConnection.BeginTransaction();

						FbDataReader fbDataReader = fbCommand.ExecuteReader();

						ArrayList arrayList = new ArrayList();

						while(fbDataReader.Read())
						{
							// Column 2 is the value and column 0 its timestamp.
							double sval1 = fbDataReader.GetDouble(2);
							DateTime sdate = fbDataReader.GetDateTime(0);
							
							arrayList.Add(
								new InSAT.OPC.OpcValue(
								sval1,
								InSAT.OPC.OpcQuality.Good,
								sdate.ToUniversalTime()));
							// Rows arrive ordered by SDATE, so this ends at the newest row, which
							// RefreshProcess uses as its threshold.
							EndTimeHDA = sdate.ToUniversalTime();
						}
						
						if (arrayList.Count > 0)
						{
							OpcValue[] opcValues = new OpcValue[arrayList.Count];
							arrayList.CopyTo(opcValues);
							AnswerHDAAdvise.OnRead(opcValues);
						}

						if (Verbose == true)
						{
							Services.Logger.AddMessage(Options.Context.ConfigurationName + ": отправлено значений: " + arrayList.Count);
						}

						fbDataReader.Close();
						fbCommand.Transaction.Commit();
					}
					catch (Exception e)
					{
						Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message);
						fbConnection.Dispose();
						fbConnection = null;
					}
				}
			}

			// Runs whether or not the download succeeded, and switches RefreshProcess to live
			// forwarding.
			AnswerHDA = AnswerHDAAdvise;
			AdviseProcess = false;
		}

		public IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer answer)
		{
			AdviseProcess = true;
			// AdviseProcess is set first, so RefreshProcess forwards nothing while history is
			// still being fetched.
			StartTimeHDAAdvise = startTime.ToLocalTime();
			AnswerHDAAdvise = answer;
			Thread adviser = new Thread(new ThreadStart(AdviseAnswerThread));
			adviser.Name = "Iskra HDA Adviser";
			adviser.IsBackground = true;
			// Only the latest thread is kept, so after a second Advise, Cancel aborts only the
			// newer one.
			runner = adviser;
			adviser.Start();
			return this;
		}

		void InSAT.MasterOpc.Common.IHistoricRuntimeElement.Read(System.DateTime startTime, System.DateTime endTime, InSAT.MasterOpc.Common.IHistorianReadAnswer answer)
		{
		}

		/// <summary>
		/// Stops the history download if it still runs, and live history forwarding.
		/// </summary>
		public void Cancel()
		{
			if (runner != null)
			{
				runner.Abort();
				// Join waits until the aborted thread has actually ended before forwarding is
				// cleared below.
				runner.Join();
				runner = null;
			}
			
			AdviseProcess = false;
			AnswerHDA = null;
		}

		public bool AdviseProcess;

		private DateTime EndTimeHDA;
		private IHistoricAdviseAnswer AnswerHDA;
	}
}
