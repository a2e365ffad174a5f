/*
 * Top-level driver node that polls a Firebird database for its channels' latest readings and
 * pushes them to subscribers. Start checks a protection key, reads connection settings from the
 * element properties and opens the database. If AutoReadChannels is set, Start also builds an XML
 * channel description from OCONTROL_TBL, which the host can fetch through
 * ChildElementsDescription. It then starts a timer and a background reader thread: the thread
 * reads LASTVAL_TBL once per NormalTimerInterval and stores a new OpcValue in each matching
 * channel, and each tick calls RefreshProcess on every channel. The two sides share the channels'
 * OPCValue fields and the channel list without a lock. Stop halts both, cancels each channel's
 * history work and closes the connection.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Data;

using InSAT.OPC;
using InSAT.MasterOpc.Common;
using SerialStreamReader;

using FirebirdSql.Data.FirebirdClient;

namespace MasterOpc.Iskra
{
	public class IskraServer : IDriverElement, IStartableElement, IUIElement, IDynamicGroupElement
	{
		public IElementOptions Options;

		public IItemCallback Callback;
		
		/// <summary>
		/// Filled in Start; the channels' history threads also read them to build their own
		/// connection.
		/// </summary>
		public string fb_ip;
		public string fb_base;
		public string fb_login;
		public string fb_password;
		public string fb_role;

		private bool Verbose = false;

		private Thread runner = null;
		private IServices _Services;
		/// <summary>
		/// Iterated by the reader thread, the timer, and Stop.
		/// </summary>
		private ArrayList IskraChannels = new ArrayList();
		private bool Started = false;

		public IskraServer(IElementOptions options, IItemCallback callback)
		{
			Options = options;
			Callback = callback;
			// Only the exact text "True" turns this on; AddChild copies it to each channel created
			// afterwards.
			if (Options.Properties.Find("Verbose").Value.ToString() == "True")
			{
				Verbose = true;
			}
		}

		/// <summary>
		/// A Windows Forms timer delivers Tick through the message loop of the thread that runs it,
		/// not on the reader thread.
		/// </summary>
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		/// <summary>
		/// Replaced after database errors; the same command object is re-attached to each new
		/// connection.
		/// </summary>
		FbConnection fbConnection = new FbConnection();
		FbCommand fbCommand = new FbCommand();
		/// <summary>
		/// Milliseconds between database polls and between ticks; OnChange can replace it.
		/// </summary>
		int NormalTimerInterval = 1000;

		public void ReadThreadProcess()
		{
			while(Started == true)
			{
				//Выкачка показаний
				try
				{
					// Null after an earlier failure, in which case the loop reconnects with the
					// stored settings.
					if (fbConnection == null)
					{
						fbConnection = new FbConnection();
						fbCommand.Connection = fbConnection;
						fbConnection.ConnectionString = "User=" + fb_login
							+ ";Password="
							+ fb_password
							+ ";Database="
							+ fb_base
							+ ";DataSource="
							+ fb_ip
							+ ";Port=3050;Dialect=3;Charset=WIN1251;Role="
							+ fb_role 
							+ ";Connection lifetime=0;Connection timeout=15;Pooling=True;Packet Size=8192;Server Type=0";

						fbConnection.Open();
					}
				
					fbCommand.CommandText = "SELECT * FROM LASTVAL_TBL ORDER BY SCODE";
					fbCommand.Transaction = fbConnection.BeginTransaction();

					FbDataReader fbDataReader = fbCommand.ExecuteReader();
					
					try
					{
						// Each row holds the channel code in column 1, the value in column 2 and a
						// local timestamp in column 0; channels with no row keep their previous
						// value.
						while(fbDataReader.Read())
						{
							int kcode = -1;
							try
							{
								kcode = fbDataReader.GetInt32(1);
								foreach(IskraChannel iskraChannel in IskraChannels)
								{
									if (iskraChannel.channel == kcode)
									{
										double sval = fbDataReader.GetDouble(2);
										DateTime sdate = fbDataReader.GetDateTime(0);
										iskraChannel.OPCValue = new InSAT.OPC.OpcValue(
											sval,
											InSAT.OPC.OpcQuality.Good,
											sdate.ToUniversalTime());

										// Only the first channel with that number is updated, and
										// rows for unknown codes are skipped.
										break;
									}
								}
							}
							catch(InvalidCastException cce)
							{
								// The matching channels are marked SensorFailure; if reading the
								// code itself failed, kcode stays -1 and only a channel numbered
								// -1 would match.
								Services.Logger.AddMessage(Options.Context.ConfigurationName + " InvalidCastException: " + cce.Message);

								foreach(IskraChannel iskraChannel in IskraChannels)
								{
									if (iskraChannel.channel == kcode)
									{
										iskraChannel.OPCValue = new InSAT.OPC.OpcValue(
											0.0,
											InSAT.OPC.OpcQuality.SensorFailure,
											System.DateTime.UtcNow);
									}
								}
							}
						}
					}
					catch(Exception ece)
					{
						// Any other read failure marks every channel NotConnected, and the finally
						// block still closes the reader and commits.
						Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + ece.Message);

						foreach(IskraChannel iskraChannel in IskraChannels)
						{
							iskraChannel.OPCValue = new InSAT.OPC.OpcValue(
								0.0,
								InSAT.OPC.OpcQuality.NotConnected,
								System.DateTime.UtcNow);
						}
					}
					finally
					{
						fbDataReader.Close();
						fbCommand.Transaction.Commit();
					}
				}
				catch(FbException fbe)
				{
					// Driver errors also drop the connection so the next pass reconnects, whereas
					// the InvalidOperationException branch keeps it.
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " FbException: " + fbe.Message);
					//Плохие значения
					foreach(IskraChannel iskraChannel in IskraChannels)
					{
						iskraChannel.OPCValue = new InSAT.OPC.OpcValue(
							0.0,
							InSAT.OPC.OpcQuality.NotConnected,
							System.DateTime.UtcNow);
					}
					fbConnection.Dispose();
					fbConnection = null;
				}
				catch(InvalidOperationException ioe)
				{
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " InvalidOperationException: " + ioe.Message);
					foreach(IskraChannel iskraChannel in IskraChannels)
					{
						iskraChannel.OPCValue = new InSAT.OPC.OpcValue(
							0.0,
							InSAT.OPC.OpcQuality.NotConnected,
							System.DateTime.UtcNow);
					}
				}
				catch(Exception e)
				{
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message);

					foreach(IskraChannel iskraChannel in IskraChannels)
					{
						iskraChannel.OPCValue = new InSAT.OPC.OpcValue(
							0.0,
							InSAT.OPC.OpcQuality.NotConnected,
							System.DateTime.UtcNow);
					}
					fbConnection.Dispose();
					fbConnection = null;
				}

				// The pause runs after every pass, successful or not, so an unreachable database
				// is retried at the same rate.
				Thread.Sleep(NormalTimerInterval);
			}
		}

		public virtual void OnTimer(object sender, EventArgs e)
		{
			//Пробежаться по всем каналам - внести значения в свойства или попросить общий узел - всегда одинаково
			foreach(IskraChannel iskraChannel in IskraChannels)
			{
				iskraChannel.RefreshProcess();
			}
			// The interval is reapplied after each tick, so a change made in OnChange takes effect
			// from the next one.
			this.timer.Interval = NormalTimerInterval;
			this.timer.Enabled = true;
		}

		//invoked on iteme value change
		public void OnChange(IskraChannel who)
		{
			// Non-positive periods are ignored; otherwise the last changed channel sets the
			// interval for all, e.g. a 500 ms period makes both ticks and polls run every 500 ms.
			if ((int)who.Callback.SubscribePeriod.TotalMilliseconds > 0)
			{
				NormalTimerInterval = (int)who.Callback.SubscribePeriod.TotalMilliseconds;
			}
		}

		//invoked to allow server to create item node
		public virtual IDriverElement AddChild(IElementOptions options, IItemCallback callback)
		{
			IDriverElement item = null;
			
			// Any kind other than "IskraChannel" leaves item null and throws below.
			if (options.Kind == "IskraChannel")
			{
				Trace.WriteLine("Iskra: Создаётся IskraChannel " + options.Context.ConfigurationName);

				item = new IskraChannel(this, options, callback);
				(item as IskraChannel).Services = this.Services;
				(item as IskraChannel).Verbose = this.Verbose;
				IskraChannels.Add(item);
			}

			if (item == null)
			{
				throw new Exception(string.Format("Несоответствие категорий. kind'{0}'", options.Kind));
			}

			return item;
		}

		//invoked to allow server to remove item node
		public virtual void RemoveChild(IDriverElement element)
		{
			IskraChannels.Remove(element);
		}

		public InSAT.MasterOpc.Common.IServices Services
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
		/// Методы IStartableElement интерфейса (Listens)
		/// </summary>
		//Method invoked to signal server that configuration is complete and
		//it is time to start normal operation
		public void Start()
		{
			if(!Started)
			{
				try
				{
					// If the key check fails, Start returns with Started still false, so nothing
					// runs and a later Start tries again.
					MasterOpc.Torvonix.HaspGuard.CheckKey(1);
				}
				catch (Exception)
				{
					Services.Logger.AddMessage("В вашем ключе защиты нет разрешения на работу с \"Искрой\"");
					return;
				}

				Started = true;

				timer.Tick += new EventHandler(OnTimer);

				timer.Interval = 1000;
				NormalTimerInterval = 1000;

				// The connection can be null after a failure in an earlier run; a new one is
				// created so the settings below can be applied.
				if (fbConnection == null)
				{
					fbConnection = new FbConnection();
				}
				fbCommand.Connection = fbConnection;
				fb_ip = Options.Properties.Find("IP").Value.ToString();
				fb_base	= Options.Properties.Find("fb_base").Value.ToString();
				fb_login = Options.Properties.Find("fb_login").Value.ToString();
				fb_password	= Options.Properties.Find("fb_password").Value.ToString();
				fb_role = Options.Properties.Find("fb_role").Value.ToString();

				fbConnection.ConnectionString = "User=" + fb_login
					+ ";Password="
					+ fb_password
					+ ";Database="
					+ fb_base
					+ ";DataSource="
					+ fb_ip
					+ ";Port=3050;Dialect=3;Charset=WIN1251;Role="
					+ fb_role 
					+ ";Connection lifetime=0;Connection timeout=15;Pooling=True;Packet Size=8192;Server Type=0";
						
				try
				{
					fbConnection.Open();
				}
				catch (Exception e)
				{
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message);
                    // If the database cannot be opened, the channel list is not read; the timer and
                    // the reader thread still start, and the reader opens the connection later.
					fbConnection.Dispose();
					fbConnection = null;
				}

				// The channel list is built only when the connection is open and AutoReadChannels
				// is exactly "True".
				if (fbConnection != null && Options.Properties.Find("AutoReadChannels").Value.ToString() == "True")
				{
					fbCommand.CommandText = "SELECT * FROM OCONTROL_TBL ORDER BY SCODE";
                    fbCommand.Transaction = fbConnection.BeginTransaction();
					FbDataReader fbDataReader = null;

					try
					{
						fbDataReader = fbCommand.ExecuteReader();
						// Builds a channel-tree XML from OCONTROL_TBL: column 2 is the name and
						// column 0 the channel number.
						AutoChannels = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><Config>";

						while(fbDataReader.Read())
						{
							// Names are XML-escaped because they go into attribute values, while
							// the number is inserted as is; e.g. a row with 5 in column 0 and
							// "A&B" in column 2 gives displayName "A&amp;B" and Number default 5.
							AutoChannels += "<Element category=\"DriverItem\" kind=\"IskraChannel\" displayName=\""
								+ System.Security.SecurityElement.Escape(fbDataReader.GetValue(2).ToString()) + "\"><Property standartKind=\"TreeImage\" defaultValue=\"SawIcon\"/>"
								+ "<Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + System.Security.SecurityElement.Escape(fbDataReader.GetValue(2).ToString()) + "\"/>"
								+ "<Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property>"
								+ "<Property standartKind=\"ValueType\" defaultValue=\"double\"><Type valueType=\"string\"/></Property>"
								+ "<Property name=\"Number\" displayName=\"Номер канала\" defaultValue= \"" + fbDataReader.GetValue(0) + "\">"
								+ "<Type valueType=\"integer\"/></Property></Element>";
						}

						AutoChannels += "</Config>";

						// Publishes the XML and raises ChangeTick so that the host sees a changed
						// description.
						AddChannels = true;
						channels ++;

					}
					catch(Exception e)
					{
						Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message);
					}
					finally
					{
						if (fbDataReader != null)
						{
							fbDataReader.Close();
						}
						// Commit ends the transaction begun above even when reading failed.
						fbCommand.Transaction.Commit();
					}
				}

				if (Verbose == true)
				{
					Services.Logger.AddMessage("Запущен сервер " + Options.Context.ConfigurationName);
				}
				
				// The timer starts before the reader thread, so early ticks can send the initial
				// NotConnected values.
				timer.Enabled = true;

				runner = new Thread(new ThreadStart(ReadThreadProcess));
				runner.Name = "Iskra Reader";
				runner.IsBackground = true;
				runner.Start();
			}
		}
		//Method invoked to signal server that it is time to shutdown normal operation
		public void Stop()
		{
			if(Started)
			{
				Started = false;

				if (Verbose == true)
				{
					Services.Logger.AddMessage("Остановлен сервер " + Options.Context.ConfigurationName);
				}
			
				timer.Enabled = false;
				timer.Tick -= new EventHandler(OnTimer);
				if (runner != null)
				{
					// Join makes sure the reader has ended before channel history is cancelled and
					// the connection is closed.
					runner.Abort();
					runner.Join();
				}
			
				foreach(IskraChannel iskraChannel in IskraChannels)
				{
					iskraChannel.Cancel();
				}

				if (fbConnection != null)
				{
					fbConnection.Close();
				}
			}
		}

		/// <summary>
		/// Методы IUIElement
		/// </summary>
		/// <returns></returns>
		public bool IsEnable(string methodName)
		{
			switch(methodName)
			{
				//Методы автосоздания каналов
				case "GetChannelsList":
					// GetChannelsList is offered only while the list is hidden and
					// RemoveChannelsList only while it is shown; SaveAsLib is always offered, and
					// unknown names are not.
					if (AddChannels == false)
					{
						return true;
					}
					break;
				case "RemoveChannelsList":
					if (AddChannels == true)
					{
						return true;
					}
					break;
				case "SaveAsLib":
					return true;
				default:
					return false;
			}
			return false;
		}

		/// <summary>
		/// Методы IUIElement
		/// </summary>
		public void Execute(string methodName)
		{
			switch(methodName)
			{
				//Методы автосоздания каналов
				case "GetChannelsList":
					// Both actions only toggle whether ChildElementsDescription returns the XML
					// and raise the counter; the XML is not rebuilt, so it stays empty if Start
					// never read it.
					AddChannels = true;
					channels ++;
					break;
				case "RemoveChannelsList":
					AddChannels = false;
					channels ++;
					break;
				case "SaveAsLib":
					// Saves the current XML, which is empty if no channel list was read.
					MasterOpc.T17.ServerT17.SaveConfigToLib(AutoChannels);
					break;
				default:
					break;
			}
		}

		private string AutoChannels = "";

		/// <summary>
		/// IDynamicGroupElement implementation
		/// </summary>
		public string ChildElementsDescription
		{
			get
			{
				// Null means no dynamic children are offered.
				if (AddChannels == true)
				{
					return AutoChannels;
				}
				else
				{
					return null;
				}
			}
		}

		long channels = 0;
		public long ChangeTick
		{
			get
			{
				// The count rises with every change to the published channel list.
				return channels;
			}
		}

		private bool AddChannels = false;

	}
}
