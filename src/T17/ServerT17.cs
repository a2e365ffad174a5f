/*
 * Drives one controller as a driver element. It creates and removes child items (sensor channels,
 * pipes, discrete groups and archives) and polls the device on every timer tick. It also builds
 * the controller's configuration tree as one XML string in AutoChannels. That string comes from a
 * device scan or an imported .bfm/.nam pair (ReadConfigFromTecon with AnaliseArch and
 * FindParentAndInsertCont), from a .t_cfg file, or from the edit form; each path that produces a
 * result sets AddChannels and increments channels. Menu commands pass through IsEnable and
 * Execute, which share the ConfigReading flag with the scan loops; the loops stop as soon as it is
 * cleared.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Text;

namespace MasterOpc.T17
{
	/// <summary>
	/// ServerT17 описывает контроллер ТЭКОН-17
	/// </summary>
	public class ServerT17 : Torvonix.TTecon, InSAT.MasterOpc.Common.IDriverElement, InSAT.MasterOpc.Common.IStartableElement, InSAT.MasterOpc.Common.IUIElement {
        /// <summary>
        /// Device type, read from the device or from byte 0 of an imported .bfm file. OnTime
        /// re-reads the device's type, interval and clock while this is TTeconType.Unknown.
        /// ReadConfigFromTecon adds discrete groups only when it is known, and uses it to size the
        /// extended archive range.
        /// </summary>
        private TTeconType Type; // Тип прибора
        /// <summary>
        /// Whole .bfm file held in memory by ImportConfigFromDialog. The
        /// Get*DescriptorFromImportFileContent helpers index into it directly, so it must be loaded
        /// before ReadConfigFromTecon(true) runs.
        /// </summary>
        private byte[] ImportFileContent = null; // Прочитанный из файла конфигурации прибора массив данных конфигурации
        /// <summary>
        /// Whole .nam file, or null when no file sits beside the .bfm. Each name entry is 17 bytes
        /// long, and the name text is the 16 bytes after the entry's first byte.
        /// </summary>
        private byte[] ImportNameFileContent = null; // Прочитанный из файла конфигурации прибора массив имён параметров
        /// <summary>
        /// Overwritten by the device reads in Start, OnTime and ReadConfigFromTecon, and by the
        /// import, so 5 only holds until one of these succeeds.
        /// </summary>
        public int TeconInterval = 5; // Стандартный опрос в сек.

        // Смещения для расчета параметров датчика в архиве bfm файла
        private const int SensorRecordsBegin = 4;
        /// <summary>
        /// Sensor records start at byte 4 and are 88 bytes each. Sensor 63 therefore ends by byte 4
        /// + 88*64 = 5636, which is exactly PipeRecordsBegin. The 16 pipe records of 132 bytes end
        /// at 5636 + 2112 = 7748, where the archive table begins.
        /// </summary>
        private const int SensorRecordLen = 88;
        private const int PipeRecordsBegin = 5636;
        private const int PipeRecordLen = 132;
        /// <summary>
        /// The archive table is split into sub-tables at fixed offsets from here, which
        /// GetArchDescriptorFromImportFileContent picks by base parameter number. Each entry is 4
        /// bytes.
        /// </summary>
        private const int ArchRecordsBegin = 7748;
        private const int TSpecRecordBegin = 15448;
        /// <summary>
        /// Continuation archives found by AnaliseArch during one scan. The list is recreated at the
        /// start of each archive pass, sorted, and then merged into their parents' XML.
        /// </summary>
        ArrayList ArchContDesc; // массив описаний продолжений
        /// <summary>
        /// Scan in progress and cancel flag. Execute and Start set it before a scan,
        /// StopGetTeconInfo clears it, and every scan loop tests it between reads. IsEnable uses it
        /// to grey out commands that would start a second scan.
        /// </summary>
        private bool ConfigReading;

        /// <summary>
        /// One flag per sensor (0..63), filled by OnTime from four separate 8-byte bitmaps. Each
        /// read unpacks bit i from byte i/8, least significant bit first.
        /// </summary>
        public bool[] SensorFailsSumm = new bool[64];
        public bool[] SensorFailsLogCut = new bool[64];
        public bool[] SensorFailsGoMax = new bool[64];
        public bool[] SensorFailsGoMin = new bool[64];
        public bool[] PipeFails = new bool[16];
        /// <summary>
        /// Indexed by byte*10 + bit of the block bitmap. The largest index is 5*10 + 7 = 57, which
        /// is why the array has 58 slots. These indices match the numeric codes in BlockFailTypes.
        /// </summary>
        public bool[] BlockFails = new bool[58];
		/// <summary>
		/// Any exception while reading the Password property is swallowed, so a configuration
		/// without it still constructs and WritePassword keeps whatever value it had.
		/// </summary>
		public ServerT17(InSAT.MasterOpc.Common.IElementOptions options, InSAT.MasterOpc.Common.IItemCallback callback, Torvonix.CommunicationChannel parent) : base(options, callback, parent) {
            try {
                WritePassword = Options.Properties.Find("Password").Value.ToString();
            }
            catch (Exception) { }
		}

		/// <summary>
		/// Maps each configured kind to a child object that inherits this controller's Services and
		/// Verbose. Channels and pipes go into Channels, which OnTime ticks under the same lock.
		/// Archives go into Archives and are only ticked once advised.
		/// </summary>
		public virtual InSAT.MasterOpc.Common.IDriverElement AddChild(InSAT.MasterOpc.Common.IElementOptions options, InSAT.MasterOpc.Common.IItemCallback callback) {
			InSAT.MasterOpc.Common.IDriverElement retVal = null;

			switch (options.Kind) {
				// Writable sensor channel: the third flag is true. The kind strings here must
				// match those that ReadConfigFromTecon writes into AutoChannels.
				case "ChannelT17WritibleOnSerial":
					Trace.WriteLine("T17: Создаётся ChannelT17 " + options.Context.ConfigurationName);
					retVal = new ChannelT17(this, options, callback, false, false, true)
					         {Services = this.Services, Verbose = this.Verbose};
					lock (Channels) {
						Channels.Add(retVal);
					}
					break;
				case "ChannelT17":
					Trace.WriteLine("T17: Создаётся ChannelT17 " + options.Context.ConfigurationName);
					retVal = new ChannelT17(this, options, callback, false, false, false)
					         {Services = this.Services, Verbose = this.Verbose};
					lock (Channels) {
						Channels.Add(retVal);
					}
					break;
				// Discrete groups pass true as the first flag, and inputs also pass true as the
				// second. The output case below differs only in that second flag.
				case "ChannelT17diskretOutput":
					Trace.WriteLine("T17: Создаётся ChannelT17 " + options.Context.ConfigurationName);
					retVal = new ChannelT17(this, options, callback, true, false, false)
					         {Services = this.Services, Verbose = this.Verbose};
					lock (Channels) {
						Channels.Add(retVal);
					}
					break;
				case "ChannelT17diskretInput":
					Trace.WriteLine("T17: Создаётся ChannelT17 " + options.Context.ConfigurationName);
					retVal = new ChannelT17(this, options, callback, true, true, false)
					         {Services = this.Services, Verbose = this.Verbose};
					lock (Channels) {
						Channels.Add(retVal);
					}
					break;
				case "PipeT17":
					Trace.WriteLine("T17: Создаётся PipeT17 " + options.Context.ConfigurationName);
					retVal = new PipeT17(this, options, callback)
					         {Services = this.Services, Verbose = this.Verbose};
					lock (Channels) {
						Channels.Add(retVal);
					}
					break;
				case "ArchValue":
					Trace.WriteLine("T17: Создаётся Архив " + options.Context.ConfigurationName);
					retVal = new ArchValue(this, options, callback)
					         {Services = this.Services, Verbose = this.Verbose};
					lock (Archives) {
						Archives.Add(retVal);
					}
					break;
				// Same archive class as ArchValue, but with IntegerType set. ReadConfigFromTecon
				// itself only emits kind "ArchValue", with ValueType "integer" where it applies.
				case "ArchValueI":
					Trace.WriteLine("T17: Создаётся Архив " + options.Context.ConfigurationName);
					retVal = new ArchValue(this, options, callback) {
					              Services = this.Services,
					              Verbose = this.Verbose,
					              IntegerType = true
					         };
					lock (Archives) {
						Archives.Add(retVal);
					}
					break;
			}
			// An unknown kind is reported by throwing, so the caller sees the mismatch rather than
			// getting a null child.
			if (retVal == null) {
				throw (new Exception(string.Format("Несоответствие категорий. kind '{0}'", options.Kind)));
			}

			return retVal;
		}

		
		/// <summary>
		/// The element belongs to only one of the two lists; ArrayList.Remove ignores items it does
		/// not hold, so both lists are tried. Any exception is swallowed.
		/// </summary>
		public virtual void RemoveChild(InSAT.MasterOpc.Common.IDriverElement element) {
			try {
				lock (Channels) {
					Channels.Remove(element);
				}
				lock (Archives) {
					Archives.Remove(element);
				}
			}
		    catch (Exception) { }
		}

		/// <summary>
		/// Runs once per stop/start cycle: it returns early, without setting Started, when the key
		/// check fails, so a later Start tries again. Loading from file happens before the device
		/// scan. With both options on, a scan that finds anything replaces the loaded text.
		/// </summary>
		public void Start() {
			if (!Started) {
                try {
                    // Without this key permission the controller never starts, and OnTime then
                    // only runs its garbage collection calls.
                    Torvonix.HaspGuard.CheckKey(2);
                }
                catch (Exception) {
                    Services.Logger.AddMessage("В вашем ключе защиты нет разрешения на работу с ТЭКОН-17");
                    return;
                }
			    
                // The property value is compared as the exact string "True", so other spellings
                // such as "true" leave auto-loading off.
                if (Options.Properties.Find("AutoLoadChannels").Value.ToString() == "True") {
                    ReadConfigFromFile(false);
                    try {
                        // Reads the type and interval up front. When Type becomes known here,
                        // OnTime skips its own identification block, including the
                        // clock-difference measurement. A failure is only logged, and OnTime then
                        // retries.
                        byte[] buf = Parent.ReadShortParam(Number, MtpNumber, 16670, false);
                        Type = (TTeconType)buf[0];
                        buf = Parent.ReadShortParam(Number, MtpNumber, 16898, false);
                        TeconInterval = buf[1];
                    } catch (Exception e) {
                        Services.Logger.AddMessage(Options.Context.ConfigurationName + "Exception: " + e.Message);
                    }
                    
                }
			    if (Options.Properties.Find("AutoReadChannels").Value.ToString() == "True") {
			        // This scan runs synchronously on the calling thread. ConfigReading is set first,
			        // as Execute does, so that its loops run.
			        ConfigReading = true;
			        ReadConfigFromTecon(false);
			    }
			    
				// Set after the loading and scanning steps, so OnTime does not poll while a
				// synchronous scan here is still running.
				Started = true;
				if (Verbose == true) {
					this.Services.Logger.AddMessage("Запущен контроллер " + Options.Context.ConfigurationName);
				}
			}
		}

		/// <summary>
		/// Чтение конфигурации из файла
		/// </summary>
	    public void ReadConfigFromFile(bool usedialog) {
			// по-умолчанию
			string filename = "";
		
			// With the dialog, cancelling returns at once and leaves AutoChannels untouched.
			// Without it, the name comes from the AutoLoadChannelsFileName property.
			if (usedialog) {
				OpenFileDialog opendialog = new OpenFileDialog();
				opendialog.Filter = "файлы конфигурации (*.t_cfg)|*.t_cfg";
				opendialog.RestoreDirectory = true;
				opendialog.CheckFileExists = true;
				if (opendialog.ShowDialog() == DialogResult.OK)  {
					filename = opendialog.FileName;
				} else
					return;
			} else {
				// Tries the name as given, then with ".t_cfg" appended, then prefixed with the
				// current directory string. If none exists the method returns quietly and sets no
				// flags.
				filename = Options.Properties.Find("AutoLoadChannelsFileName").Value.ToString();
			    if (!File.Exists(filename)) {
			        if (!File.Exists(filename + ".t_cfg")) {
			            // The current directory is joined by plain string concatenation, so this
			            // candidate only forms a path when the stored name begins with a
			            // separator.
			            if (!File.Exists(Directory.GetCurrentDirectory() + filename)) {
			                return;
			            } else {
			                filename = Directory.GetCurrentDirectory() + filename;
			            }
			        } else {
			            filename += ".t_cfg";
			        }
			    }
			}
		
			// Lines are joined with no separator, so the file's line breaks disappear. A tag split
			// across two lines still rejoins correctly, because nothing is inserted between them.
			AutoChannels = "";
		    StreamReader FILE = File.OpenText(filename);
            String Record;
                
            // ... и до конца...
            while ((Record = FILE.ReadLine()) != null) {
                AutoChannels += Record;
            }

            FILE.Close();
		
			// Raised whenever a file was read, even an empty one, unlike ReadConfigFromTecon,
			// which raises it only when it found something.
			AddChannels = true;
			channels++;
	    }
	/// <summary>
	/// Сохранение конфигурации в файл
	/// </summary>
	private void SaveConfigToFile(){
			// Writes the current AutoChannels as indented XML. LoadXml throws on an empty or
			// malformed string, and nothing here catches that.
			SaveFileDialog savedialog = new SaveFileDialog();
			savedialog.Filter = "файлы конфигурации (*.t_cfg)|*.t_cfg";
			savedialog.RestoreDirectory = true;
			if (savedialog.ShowDialog() == DialogResult.OK)  {
				// The extension is appended only when ".t_cfg" appears nowhere in the name, so a
				// name already containing it anywhere is kept as is.
				if (savedialog.FileName.IndexOf(".t_cfg") == -1) {
					savedialog.FileName += ".t_cfg";
				}
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.LoadXml(AutoChannels);
				System.Xml.XmlTextWriter w = new System.Xml.XmlTextWriter(savedialog.FileName, System.Text.Encoding.UTF8);
				w.Formatting = System.Xml.Formatting.Indented;
				w.Indentation = 4;
				doc.Save(w);
				w.Close();
			}
		}
	/// <summary>
	/// Сохранение конфигурации в компактную библиотеку
	/// </summary>
	public void SaveConfigToLib() {
		// Instance shortcut that converts and saves this controller's current configuration text.
		SaveConfigToLib(AutoChannels);
	}
	/// <summary>
	/// Static, so it can convert any configuration string. It checks key permission 3 first and
	/// shows a message box, not a log entry, when the permission is missing.
	/// </summary>
	public static void SaveConfigToLib(string config){
        try {
            Torvonix.HaspGuard.CheckKey(3);
        }
        catch (Exception) {
            MessageBox.Show("В вашем ключе защиты нет разрешения на редактор-конвертор", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        SaveFileDialog savedialog = new SaveFileDialog();
        savedialog.Filter = "файлы библиотек (*.m_opc_lib)|*.m_opc_lib";
        savedialog.RestoreDirectory = true;
        if (savedialog.ShowDialog() == DialogResult.OK) {
            if (savedialog.FileName.IndexOf(".m_opc_lib") == -1) {
                savedialog.FileName += ".m_opc_lib";
            }
            // The library name is derived from the chosen file name before the document is written
            // to that same file.
            System.Xml.XmlDocument doc = ConvertConfigToLib(savedialog.FileName, config);

            System.Xml.XmlTextWriter w = new System.Xml.XmlTextWriter(savedialog.FileName, System.Text.Encoding.UTF8);
            w.Formatting = System.Xml.Formatting.Indented;
            w.Indentation = 4;
            doc.Save(w);
            w.Close();
        }
    }
    /// <summary>
    /// Recursively copies the Element and Property nodes under nr into pelem in library form. Any
    /// other child node, such as the Type and EnumMember nodes nested in properties, is not copied,
    /// because only Element nodes are recursed into.
    /// </summary>
    private static void ConvertNode(System.Xml.XmlDocument Doc1, System.Xml.XmlElement pelem, System.Xml.XmlNode nr) {
        foreach (System.Xml.XmlNode nrr in nr) {
            System.Xml.XmlElement e = null;

            if (nrr.LocalName == "Element") {
                e = Doc1.CreateElement("Element");
                string kindstr = nrr.Attributes.GetNamedItem("kind").Value;
                string displayNamestr = nrr.Attributes.GetNamedItem("displayName").Value;
                string categorystr = nrr.Attributes.GetNamedItem("category").Value;
                
                System.Xml.XmlElement p = Doc1.CreateElement("Property");
                p.SetAttribute("name", null, "MasterOpc.Kind");
                p.SetAttribute("value", null, kindstr);
                e.AppendChild(p);
                
                p = Doc1.CreateElement("Property");
                p.SetAttribute("name", null, "MasterOpc.NameInTree");
                p.SetAttribute("value", null, displayNamestr);
                e.AppendChild(p);

                p = Doc1.CreateElement("Property");
                p.SetAttribute("name", null, "MasterOpc.Category");
                p.SetAttribute("value", null, categorystr);
                e.AppendChild(p);

                p = Doc1.CreateElement("Property");
                p.SetAttribute("name", null, "MasterOpc.Id");
                // A fresh Guid is generated on each conversion, so converting the same
                // configuration twice gives different Ids.
                p.SetAttribute("value", null, Guid.NewGuid().ToString());
                e.AppendChild(p);
                
                // Children of the source Element (its properties and any nested elements) are
                // appended to the new element after the four generated properties.
                if (nrr.HasChildNodes) {
                    ConvertNode(Doc1, e, nrr);
                }
                pelem.AppendChild(e);
            } else if (nrr.LocalName == "Property") {
                e = Doc1.CreateElement("Property");
                
                System.Xml.XmlNode sk = nrr.Attributes.GetNamedItem("standartKind");
                System.Xml.XmlNode dv = nrr.Attributes.GetNamedItem("defaultValue");
                
                if (sk != null) {
                    e.SetAttribute("name", null, "Standard." + sk.Value);
                    e.SetAttribute("value", null, dv.Value);
                } else {
                    System.Xml.XmlNode n = nrr.Attributes.GetNamedItem("name");
                    e.SetAttribute("name", null, n.Value);
                    e.SetAttribute("value", null, dv.Value);
                }
                pelem.AppendChild(e);
            }
        }
    }

    /// <summary>
    /// Builds Config/Library from a configuration string and returns it without saving. The caller
    /// writes the file.
    /// </summary>
    public static System.Xml.XmlDocument ConvertConfigToLib(string filename, string config) {
        // Removes ".m_opc_lib" and keeps the text after the last backslash; for example
        // "C:\libs\boiler.m_opc_lib" gives the library name "boiler".
        String[] filenameparts = filename.Replace(".m_opc_lib", "").Split(new Char[] { '\\' });
        String libname = filenameparts[filenameparts.Length - 1];
        
        System.Xml.XmlDocument Doc = new System.Xml.XmlDocument();
        Doc.LoadXml(config);

        System.Xml.XmlDocument Doc1 = new System.Xml.XmlDocument();
        System.Xml.XmlDeclaration xmldecl = Doc1.CreateXmlDeclaration("1.0", "utf-8", null);
        Doc1.AppendChild(xmldecl);

        System.Xml.XmlElement el1 = Doc1.CreateElement("Config");
        Doc1.AppendChild(el1);

        System.Xml.XmlElement lib1 = Doc1.CreateElement("Library");
        lib1.SetAttribute("name", null, libname);
        lib1.SetAttribute("displayName", null, libname);
        el1.AppendChild(lib1);
                
        // For text built by ReadConfigFromTecon, the last child is the Config element (after the
        // XML declaration), so its top-level elements become the library's entries.
        ConvertNode(Doc1, lib1, Doc.LastChild);
        
        return Doc1;
    }
    /// <summary>
	/// Импорт конфигурации из файла программы `Диалог`.
	/// </summary>
	public void ImportConfigFromDialog() {
            // Requires key permission 3 like the library export. The whole import, including the
            // scan, then runs on the calling thread.
            try {
                Torvonix.HaspGuard.CheckKey(3);
            }
            catch (Exception) {
                Services.Logger.AddMessage("В вашем ключе защиты нет разрешения на редактор-конвертор");
                return;
            }
            
			string filename = "";
			OpenFileDialog opendialog = new OpenFileDialog();
			opendialog.Filter = "файлы конфигурации программы `Диалог` (*.bfm)|*.bfm";
			opendialog.RestoreDirectory = true;
			opendialog.CheckFileExists = true;
			if (opendialog.ShowDialog() == DialogResult.OK)  {
				filename = opendialog.FileName;
				FileInfo info = new FileInfo(filename);
				// The .bfm file is read whole into memory. All later descriptor lookups index into
				// this array by fixed offsets.
				int numBytes = (int)info.Length;
				BinaryReader brFile = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read));
				ImportFileContent = new byte[numBytes];
				brFile.Read(ImportFileContent, 0, numBytes);
				brFile.Close();
				
				if (ImportFileContent != null) {
					Type = (TTeconType) (ImportFileContent[0]);
					// The interval is taken from a fixed byte of the file rather than from the
					// device.
					TeconInterval = ImportFileContent[15468];
					
					// A stored value of 29 is stored as 30; every other value is kept unchanged.
					switch (TeconInterval) {
						case 29:
							TeconInterval = 30;
							break;
					}
				}
				
				// Поищем также файл с именами
				filename = opendialog.FileName.Replace(".bfm", ".nam");
				if (File.Exists(filename)) {
					FileInfo info1 = new FileInfo(filename);
					numBytes = (int)info1.Length;
					BinaryReader brFile1 = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read));
					ImportNameFileContent = new byte[numBytes];
					brFile1.Read(ImportNameFileContent, 0, numBytes);
					brFile1.Close();
				} else {
					ImportNameFileContent = null;
				}
				
				// The flag is raised before the synchronous scan, because all the scan loops exit
				// immediately while it is false.
				ConfigReading = true;
				ReadConfigFromTecon(true);
			}
		}
		/// <summary>
		/// Returns four bytes of the sensor's record with the first two swapped. For sensor 2 the
		/// record starts at 4 + 88*2 = 180, and the bytes at 185, 184, 186 and 187 are returned.
		/// The scan then reads the high nibble of element 0 as the sensor class.
		/// </summary>
		private byte[] GetSensorDescriptorFromImportFileContent(ushort sensor) {
			// для датчиков есть всего 4 байта
			// перевыпишем
			return new byte[] {ImportFileContent[SensorRecordsBegin + SensorRecordLen * sensor + 5],
				ImportFileContent[SensorRecordsBegin + SensorRecordLen * sensor + 4],
				ImportFileContent[SensorRecordsBegin + SensorRecordLen * sensor + 6],
				ImportFileContent[SensorRecordsBegin + SensorRecordLen * sensor + 7]};
		}
		
		/// <summary>
		/// Same swap as for sensors. For pipe 3 the record starts at 5636 + 132*3 = 6032, giving
		/// the bytes at 6037, 6036, 6038 and 6039.
		/// </summary>
		private byte[] GetPipeDescriptorFromImportFileContent(ushort pipe) {
			// для трубопроводов есть всего 4 байта
			// перевыпишем
			return new byte[] {ImportFileContent[PipeRecordsBegin + PipeRecordLen * pipe + 5],
				ImportFileContent[PipeRecordsBegin + PipeRecordLen * pipe + 4],
				ImportFileContent[PipeRecordsBegin + PipeRecordLen * pipe + 6],
				ImportFileContent[PipeRecordsBegin + PipeRecordLen * pipe + 7]};
		}
		
		// получает имя из файла по номеру датчика
		private string GetSensorNameFromFile(ushort sensor) {
			if (ImportNameFileContent != null) {
				// Decodes 16 bytes with the system ANSI code page. Only NUL padding is trimmed, so
				// trailing spaces stay in the name.
				return System.Text.Encoding.Default.GetString(ImportNameFileContent, sensor * 17 + 1, 16).TrimStart('\0').TrimEnd('\0');
			} else
				return "";
		}
		
		// получает имя из файла по номеру трубопровода
		private string GetPipeNameFromFile(ushort pipe) {
			if (ImportNameFileContent != null) {
				// The pipe offset 1089 equals 64*17 + 1, so pipe entries follow directly after 64
				// sensor entries of 17 bytes. Pipe 2 reads from 1089 + 34 = 1123.
				return System.Text.Encoding.Default.GetString(ImportNameFileContent, pipe * 17 + 1089, 16).TrimStart('\0').TrimEnd('\0');
			} else
				return "";
		}
		
		// получает имя из файла по номеру типа архива
		private string GetArchNameFromFile(ushort interval, ushort arch) {
			if (ImportNameFileContent != null) {
				// Each interval has its own block of 17-byte entries. An interval outside 0..3, or
				// a missing names file, yields "".
				switch (interval) {
					case 0:
						return System.Text.Encoding.Default.GetString(ImportNameFileContent, arch * 17 + 1361, 16).TrimStart('\0').TrimEnd('\0');
					case 1:
						return System.Text.Encoding.Default.GetString(ImportNameFileContent, arch * 17 + 1922, 16).TrimStart('\0').TrimEnd('\0');
					case 2:
						return System.Text.Encoding.Default.GetString(ImportNameFileContent, arch * 17 + 3010, 16).TrimStart('\0').TrimEnd('\0');
					case 3:
						return System.Text.Encoding.Default.GetString(ImportNameFileContent, arch * 17 + 4098, 16).TrimStart('\0').TrimEnd('\0');
				}
			}
			return "";
		}
		
		/// <summary>
		/// Picks the sub-table by base number and swaps the first two bytes, as for sensors and
		/// pipes. Hourly archive 3 reads 7748 + 12 = 7760, returning the bytes at 7761, 7760, 7762
		/// and 7763. An unknown base number returns four zero bytes.
		/// </summary>
		private byte[] GetArchDescriptorFromImportFileContent(ushort basenum, ushort arch) {
			
			byte[] retval = new byte[4];
			switch (basenum) {
				case 16394:
					// часовые, первые два байта меняем местами
					retval[0] = ImportFileContent[ArchRecordsBegin + 4 * arch + 1];
					retval[1] = ImportFileContent[ArchRecordsBegin + 4 * arch + 0];
					retval[2] = ImportFileContent[ArchRecordsBegin + 4 * arch + 2];
					retval[3] = ImportFileContent[ArchRecordsBegin + 4 * arch + 3];
					break;
				case 16395:
					// суточные, первые два байта меняем местами
					retval[0] = ImportFileContent[ArchRecordsBegin + 384 + 4 * arch + 1];
					retval[1] = ImportFileContent[ArchRecordsBegin + 384 + 4 * arch + 0];
					retval[2] = ImportFileContent[ArchRecordsBegin + 384 + 4 * arch + 2];
					retval[3] = ImportFileContent[ArchRecordsBegin + 384 + 4 * arch + 3];
					break;
				case 16396:
					// месячные, первые два байта меняем местами
					retval[0] = ImportFileContent[ArchRecordsBegin + 1152 + 4 * arch + 1];
					retval[1] = ImportFileContent[ArchRecordsBegin + 1152 + 4 * arch + 0];
					retval[2] = ImportFileContent[ArchRecordsBegin + 1152 + 4 * arch + 2];
					retval[3] = ImportFileContent[ArchRecordsBegin + 1152 + 4 * arch + 3];
					break;
				case 45:
					// расширенные, первые два байта меняем местами
					retval[0] = ImportFileContent[ArchRecordsBegin + 1908 + 4 * arch + 1];
					retval[1] = ImportFileContent[ArchRecordsBegin + 1908 + 4 * arch + 0];
					retval[2] = ImportFileContent[ArchRecordsBegin + 1908 + 4 * arch + 2];
					retval[3] = ImportFileContent[ArchRecordsBegin + 1908 + 4 * arch + 3];
					break;
                // The cases from here down cover 39 and the three hourly, daily and monthly bases
                // plus 41 (16435, 16436, 16437), which AnaliseArch uses for the second descriptor
                // of an archive.
                case 39:
                    retval[0] = ImportFileContent[ArchRecordsBegin + 2064 + 4 * arch + 1];
                    retval[1] = ImportFileContent[ArchRecordsBegin + 2064 + 4 * arch + 0];
                    retval[2] = ImportFileContent[ArchRecordsBegin + 2064 + 4 * arch + 2];
                    retval[3] = ImportFileContent[ArchRecordsBegin + 2064 + 4 * arch + 3];
                    break;
                case 16435:
					retval[0] = ImportFileContent[ArchRecordsBegin + 128 + 4 * arch + 1];
					retval[1] = ImportFileContent[ArchRecordsBegin + 128 + 4 * arch + 0];
					retval[2] = ImportFileContent[ArchRecordsBegin + 128 + 4 * arch + 2];
					retval[3] = ImportFileContent[ArchRecordsBegin + 128 + 4 * arch + 3];
					break;
				case 16436:
					retval[0] = ImportFileContent[ArchRecordsBegin + 640 + 4 * arch + 1];
					retval[1] = ImportFileContent[ArchRecordsBegin + 640 + 4 * arch + 0];
					retval[2] = ImportFileContent[ArchRecordsBegin + 640 + 4 * arch + 2];
					retval[3] = ImportFileContent[ArchRecordsBegin + 640 + 4 * arch + 3];
					break;
				case 16437:
					retval[0] = ImportFileContent[ArchRecordsBegin + 1404 + 4 * arch + 1];
					retval[1] = ImportFileContent[ArchRecordsBegin + 1404 + 4 * arch + 0];
					retval[2] = ImportFileContent[ArchRecordsBegin + 1404 + 4 * arch + 2];
					retval[3] = ImportFileContent[ArchRecordsBegin + 1404 + 4 * arch + 3];
					break;
				// There is no case for 45 + 41 = 86, so an extended archive's second descriptor
				// comes back as zeros when importing.
				default:
					break;
			}
			
			return retval;
		}
		
		/// <summary>
		/// One continuation archive found by AnaliseArch: its interval, the parent archive number,
		/// the continuation's own number and its archive number in the controller.
		/// </summary>
		private struct TArchContDesc : IComparable {
			public int interval;
			public int parent_number;
			public int con_number;
			public int num_in_contr;
			
			/// <summary>
			/// The parameters come in the order interval, continuation number, parent number,
			/// archive number, which differs from the field order. Callers must pass them in this
			/// order.
			/// </summary>
			public TArchContDesc(int _interval, int _con_number, int _parent_number, int _num_in_contr) {
				interval = _interval;
				parent_number = _parent_number;
				con_number = _con_number;
				num_in_contr = _num_in_contr ;
			}
			
			/// <summary>
			/// Orders by interval, then parent, then continuation number, then archive number.
			/// After sorting, continuations of one parent are inserted in ascending order; each
			/// goes just before the parent's closing tag, so they end up ascending in the XML.
			/// </summary>
			public int CompareTo(object obj) {
				if (obj is TArchContDesc) {
					TArchContDesc o = (TArchContDesc)obj;
					if (interval < o.interval) {
						return -1;
					}
					
					if (interval > o.interval) {
						return 1;
					}
					
					if (parent_number < o.parent_number) {
						return -1;
					}
					
					if (parent_number > o.parent_number) {
						return 1;
					}
					
					if (con_number < o.con_number) {
						return -1;
					}
					
					if (con_number > o.con_number) {
						return 1;
					}
					
					if (num_in_contr < o.num_in_contr) {
						return -1;
					}
					
					if (num_in_contr > o.num_in_contr) {
						return 1;
					}
					
					return 0;
				}
				
				// Objects of any other type compare as equal, which cannot happen with the list
				// filled here.
				return 0;
			}
		}
		
		/// <summary>
		/// Обмен с контроллером. Чтение конфигурации из прибора.
		/// </summary>
		private void ReadConfigFromTecon(bool usefile) {
			string description = "";
			string sensorName = "";
			string pipeName = "";
			byte[] buf = null;

			if (!usefile) {
				// A device that does not answer ends the scan here and keeps the tree it had.
				try {
					buf = Parent.ReadShortParam(Number, MtpNumber, 16670, false);
					Type = (TTeconType)buf[0];
					buf = Parent.ReadShortParam(Number, MtpNumber, 16898, false);
					TeconInterval = buf[1];
				} catch (Exception e) {
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message);
					ConfigReading = false;
					return;
				}
			}

			// The text starts over, and is built by concatenation; tree elements are closed only
			// at the end of the method. Names and descriptions are placed into attributes as they
			// are.
			AutoChannels = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><Config>";
			int sensorCount = 0;

			if (Verbose) {
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " Анализ наличия датчиков");
			}

			// Sensors 0..63 are probed one by one. Clearing ConfigReading stops the loop between
			// reads, and the rest of the method still closes the XML.
			for (ushort sensor = 0; sensor <= 63 && ConfigReading; sensor++) {
				sensorName = "";
				if (Verbose) {
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " датчик " + sensor.ToString("X"));
				}

				// Each descriptor gets up to three attempts. A success after a retry is logged
				// with its retry count when Verbose is on.
				int repeat = 3;
				while (repeat > 0 && ConfigReading) {
					try {
						if (usefile) {
							buf = GetSensorDescriptorFromImportFileContent(sensor);
							sensorName = GetSensorNameFromFile(sensor);
						} else {
							// The sensor number goes into the high byte of the parameter address,
							// e.g. sensor 5 reads address 0x0500.
							buf = Parent.ReadShortParam(Number, MtpNumber, (ushort)(sensor << 8), false);
						}
						if (repeat != 3 && Verbose) {
							Services.Logger.AddMessage(Options.Context.ConfigurationName + " Success, RepeatCount=" + (3 - repeat) + ", датчик: " + sensor.ToString("X"));
						}
					} catch (Exception e) {
						// A thread abort is rethrown so that it is never counted as a failed
						// attempt, and the scan thread can end.
						if (e.GetType() == typeof(ThreadAbortException)) {
							throw;
						}
						Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message + " датчик: " + sensor.ToString("X"));
						repeat--;
						continue;
					}
					break;
				}

				// After three failures the remaining sensors are skipped, but ConfigReading stays
				// set, so the pipe and archive passes still run. On cancel, every later loop exits
				// too.
				if (repeat <= 0 || !ConfigReading) {
					break;
				}

				bool exists = false;
				// The high nibble of the first byte selects the sensor class; any other value
				// means no sensor is configured at this number. For example, 0x94 gives class 9
				// with kind 4.
				switch ((buf[0] & 0xF0) >> 4) {
					case 1:
						description = "Аналоговый датчик без хранения";
						exists = true;
						break;
					case 8:
						description = "Условный датчик";
						exists = true;
						break;
					case 9:
						description = "Аналоговый датчик с хранением";
						exists = true;
						break;
					case 11:
						description = "Числоимпульсный датчик";
						exists = true;
						break;
					case 12:
						description = "Частотный датчик";
						exists = true;
						break;
				}

				if (exists) {
					bool writable = false;
					// The low nibble gives the measured quantity. Kind 0 is writable only when the
					// second byte is 128; otherwise it is read-only.
					byte kind = (byte)(buf[0] & 0x0F);
					string kindName = "";
					switch (kind) {
						case 0:
							if (buf[1] == 128) {
								kindName = "Датчик с вводимым по п.к. значением";
								writable = true;
							} else {
								kindName = "Напряжение аккумулятора";
							}
							break;
						case 1:
							kindName = "Давление";
							break;
						case 2:
							kindName = "Перепад давления";
							break;
						case 3:
							kindName = "Расход";
							break;
						case 4:
							kindName = "Температура";
							break;
						case 5:
							kindName = "Прочие";
							break;
					}

					// An imported name from the .nam file wins as the display name, and the kind
					// name is then appended to the description. Otherwise the kind name itself
					// becomes the display name.
					if (usefile && sensorName != "") {
						description = description + ", " + kindName;
					} else {
						sensorName = kindName;
					}

					sensorCount++;
					// Writable sensors get their own category, kind and icon. The displayed name
					// is prefixed with the sensor number, e.g. "5 - ...".
					AutoChannels += "<Element category=\"DriverItem17" + (writable ? "W" : "") + "\" kind=\"" + (writable ? "ChannelT17WritibleOnSerial" : "ChannelT17") + "\" displayName=\"" + sensor + " - " + sensorName + "\"><Property standartKind=\"TreeImage\" defaultValue=\"" + (writable ? "SensorIconW" : "SensorIcon") + "\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + description + "\"/><Property standartKind=\"IsDaGroup\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"float\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Номер\" defaultValue= \"" + sensor + "\"><Type valueType=\"integer\"/></Property><Property name=\"AutoReadChannels\" displayName=\"Автоматически прочитать список параметров при старте\" defaultValue= \"False\"><Type valueType=\"boolean\"/></Property>";
					// Child value elements for the channel come from ChannelT17. The last flag
					// mirrors the writable choice made above.
					AutoChannels += ChannelT17.GetFullConfigElementsOnly(false, false, false, writable);
					AutoChannels += "</Element>";
				}
			}

			if (Verbose) {
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " Анализ наличия трубопроводов");
			}

			int pipeCount = 0;
			// Pipes 0..15 use the same three-attempt pattern as sensors, with the same rules for
			// failure and cancel.
			for (ushort pipe = 0; pipe <= 15 && ConfigReading; pipe++) {
				if (Verbose) {
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " трубопровод " + pipe.ToString("X"));
				}

				int repeat = 3;
				while (repeat > 0 && ConfigReading) {
					try {
						if (usefile) {
							buf = GetPipeDescriptorFromImportFileContent(pipe);
							pipeName = GetPipeNameFromFile(pipe);
						} else {
							// Bit 15 marks a pipe address, and the pipe number goes into the high
							// byte, e.g. pipe 3 reads 0x8300.
							buf = Parent.ReadShortParam(Number, MtpNumber, (ushort)(0x8000 | pipe << 8), false);
						}
						if (repeat != 3 && Verbose) {
							Services.Logger.AddMessage(Options.Context.ConfigurationName + " Success, RepeatCount=" + (3 - repeat) + ", трубопровод: " + pipe);
						}
					} catch (Exception e) {
						if (e.GetType() == typeof(ThreadAbortException)) {
							throw;
						}
						Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message + ", трубопровод: " + pipe);
						repeat--;
						continue;
					}
					break;
				}

				if (repeat <= 0 || !ConfigReading) {
					break;
				}

				// The high nibble of the first byte is the medium. Any value not listed below
				// leaves the pipe out of the tree.
				byte medium = (byte)((buf[0] & 0xF0) >> 4);
				bool exists = false;
				string mediumName = "";
				string pipeDescription = "Трубопровод";
				switch (medium) {
					case 1:
						mediumName = "Вода";
						exists = true;
						break;
					case 2:
						mediumName = "Пар перегретый";
						exists = true;
						break;
					case 3:
						mediumName += "Пар насыщенный";
						exists = true;
						break;
					case 4:
						mediumName += "Газ природный";
						exists = true;
						break;
					case 5:
						mediumName += "Технический газ";
						exists = true;
						break;
					case 7:
						mediumName += "Техническая жидкость";
						exists = true;
						break;
					case 8:
						mediumName += "Электроэнергия";
						exists = true;
						break;
				}

				// As with sensors, a name from the .nam file is kept and the medium moves into the
				// description. Otherwise the medium name is shown.
				if (usefile && pipeName != "") {
					pipeDescription = pipeDescription + ", " + mediumName;
				} else {
					pipeName = mediumName;
				}

				if (exists) {
					pipeCount++;
					AutoChannels += "<Element category=\"DriverItem17t\" kind=\"PipeT17\" displayName=\"" + pipe + " - " + pipeName + "\"><Property standartKind=\"TreeImage\" defaultValue=\"PipeIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + pipeDescription + "\"/><Property standartKind=\"IsDaGroup\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"float\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Номер\" defaultValue= \"" + pipe + "\"><Type valueType=\"integer\"/></Property><Property name=\"AutoReadChannels\" displayName=\"Автоматически прочитать список параметров при старте\" defaultValue= \"False\"><Type valueType=\"boolean\"/></Property>";
					AutoChannels += PipeT17.GetFullConfigElementsOnly();
					AutoChannels += "</Element>";
				}
			}

			int archCount = 0;
			// Created fresh for each scan, because AnaliseArch appends continuations to it and
			// this method then consumes them.
			ArchContDesc = new ArrayList();

			if (Verbose) {
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " Анализ наличия часовых архивов");
			}
			// The four archive passes: hourly 0..31, daily 0..63, monthly 0..62 and extended. Each
			// passes its interval index (0..3), which selects the name block, the interval name
			// and the IntervalType value.
			AutoChannels += AnaliseArch(ref archCount, 16394, 0, 31, 0, usefile);

			if (Verbose) {
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " Анализ наличия суточных архивов");
			}
			AutoChannels += AnaliseArch(ref archCount, 16395, 0, 63, 1, usefile);

			if (Verbose) {
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " Анализ наличия месячных архивов");
			}
			AutoChannels += AnaliseArch(ref archCount, 16396, 0, 62, 2, usefile);

			if (Verbose) {
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " Анализ наличия расширенных архивов интевалов");
			}
			// The two types tested here get one more extended archive, 0..12 instead of 0..11.
			if (Type == TTeconType.Tecon10b || Type == TTeconType.Tecon10r) {
				AutoChannels += AnaliseArch(ref archCount, 45, 0, 12, 3, usefile);
			} else {
				AutoChannels += AnaliseArch(ref archCount, 45, 0, 11, 3, usefile);
			}

			// вставим продолжения архивов в их родителей
			ArchContDesc.Sort();
			// Runs after all passes, since a continuation can only be attached once its parent's
			// element is already in AutoChannels. A continuation with no matching parent is
			// dropped.
			foreach (TArchContDesc desc in ArchContDesc) {
				AutoChannels = FindParentAndInsertCont(AutoChannels, desc.interval, desc.con_number, desc.parent_number, desc.num_in_contr);
			}

			// Discrete groups are added only for a known type. Tecon10r gets four input and four
			// output groups numbered 0..3; every other type gets one of each, numbered 0.
			if (Type != TTeconType.Unknown) {
				if (Type == TTeconType.Tecon10r) {
					for (int group = 0; group < 4; group++) {
						AutoChannels += "<Element category=\"DriverItem17diskretInputs\" kind=\"ChannelT17diskretInput\" displayName=\"Группа дискретных входов " + group + "\"><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Группа дискретных входов " + group + "\"/><Property standartKind=\"IsDaGroup\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Номер\" defaultValue= \"" + group + "\"><Type valueType=\"integer\"/></Property><Property name=\"AutoReadChannels\" displayName=\"Автоматически прочитать список параметров при старте\" defaultValue= \"False\"><Type valueType=\"boolean\"/></Property>";
						AutoChannels += ChannelT17.GetFullConfigElementsOnly(false, true, true, false);
						AutoChannels += "</Element>";
						// Each group counts as a sensor, so any known type makes the final check
						// below succeed even when no sensors or pipes were found.
						sensorCount++;

						AutoChannels += "<Element category=\"DriverItem17diskretOutputs\" kind=\"ChannelT17diskretOutput\" displayName=\"Группа дискретных выходов " + group + "\"><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Группа дискретных выходов " + group + "\"/><Property standartKind=\"IsDaGroup\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Номер\" defaultValue= \"" + group + "\"><Type valueType=\"integer\"/></Property><Property name=\"AutoReadChannels\" displayName=\"Автоматически прочитать список параметров при старте\" defaultValue= \"False\"><Type valueType=\"boolean\"/></Property>";
						AutoChannels += ChannelT17.GetFullConfigElementsOnly(false, true, false, false);
						AutoChannels += "</Element>";
						sensorCount++;
					}
				} else {
					AutoChannels += "<Element category=\"DriverItem17diskretInputs\" kind=\"ChannelT17diskretInput\" displayName=\"Группа дискретных входов\"><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Группа дискретных входов\"/><Property standartKind=\"IsDaGroup\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Номер\" defaultValue= \"0\"><Type valueType=\"integer\"/></Property><Property name=\"AutoReadChannels\" displayName=\"Автоматически прочитать список параметров при старте\" defaultValue= \"False\"><Type valueType=\"boolean\"/></Property>";
					AutoChannels += ChannelT17.GetFullConfigElementsOnly(false, true, true, false);
					AutoChannels += "</Element>";
					sensorCount++;

					AutoChannels += "<Element category=\"DriverItem17diskretOutputs\" kind=\"ChannelT17diskretOutput\" displayName=\"Группа дискретных выходов\"><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Группа дискретных выходов\"/><Property standartKind=\"IsDaGroup\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Номер\" defaultValue= \"0\"><Type valueType=\"integer\"/></Property><Property name=\"AutoReadChannels\" displayName=\"Автоматически прочитать список параметров при старте\" defaultValue= \"False\"><Type valueType=\"boolean\"/></Property>";
					AutoChannels += ChannelT17.GetFullConfigElementsOnly(false, true, false, false);
					AutoChannels += "</Element>";
					sensorCount++;
				}
			}

			// контроль блока
			AutoChannels += "<Element category=\"Driver17Controls\" kind=\"ChannelT17\" displayName=\"Контроль блока\"><Property standartKind=\"TreeImage\" defaultValue=\"abcIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Контроль блока\"/><Property standartKind=\"IsDaGroup\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property>";
			// The "Контроль блока" element is left open so that date, time, failure reset and the
			// failure items below nest inside it. It is closed after the loop.
			AutoChannels += "<Element category=\"DriverItem17ControlValues\" kind=\"ValueDate\" displayName=\"Дата\"><Property standartKind=\"TreeImage\" defaultValue=\"abcIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Дата\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"true\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"string\"><Type valueType=\"string\"/></Property></Element>";
			AutoChannels += "<Element category=\"DriverItem17ControlValues\" kind=\"ValueTime\" displayName=\"Время\"><Property standartKind=\"TreeImage\" defaultValue=\"abcIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Время\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"true\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"string\"><Type valueType=\"string\"/></Property></Element>";
			AutoChannels += "<Element category=\"DriverItem17ValuesFR\" kind=\"ValueFR\" displayName=\"Сброс отказов\"><Property standartKind=\"TreeImage\" defaultValue=\"DiskretIconW\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Отказ\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"true\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property></Element>";

			// Each entry is "code|label". The code becomes the item's FailureType, and the label
			// is shown after "Отказ ".
			foreach (string failType in BlockFailTypes) {
				string[] parts = failType.Split(new char[] { '|' });
				AutoChannels += "<Element category=\"DriverItem17ValuesFB\" kind=\"ValueFB\" displayName=\"Отказ " + parts[1] + "\"><Property standartKind=\"TreeImage\" defaultValue=\"DiskretIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Отказ " + parts[1] + "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property><Property name=\"FailureType\" displayName=\"Вид отказа\" defaultValue= \"" + parts[0] + "\"><Type valueType =\"integer\"/></Property></Element>";
			}

			// The first tag closes the control element; the second closes Config, which was opened
			// at the start.
			AutoChannels += "</Element>";
			AutoChannels += "</Config>";

			// Only a scan that found something announces the new text. The XML is still finished
			// on cancel, though, so a partial scan with results is announced too.
			if (sensorCount > 0 || pipeCount > 0 || archCount > 0) {
				AddChannels = true;
				channels++;
			}

			// Cleared on every normal exit, so IsEnable re-enables the scan commands and
			// StopGetTeconInfo is disabled again.
			ConfigReading = false;
		}

		/// <summary>
		/// Probes archives startnumber..endnumber for one interval and returns their XML.
		/// Continuation archives are not emitted; they are recorded in ArchContDesc for later
		/// insertion.
		/// </summary>
		private string AnaliseArch(ref int archcount, ushort basenum, ushort startnumber, ushort endnumber, ushort interval, bool usefile) {
			string result = "";
			byte[] buf = null;
			string archName = "";
			string[] intervalNames = new string[] { "Часовой", "Суточный", "Месячный", "Расширенный интервальный", "Основной интервальный" };

			for (ushort arch = startnumber; arch <= endnumber && ConfigReading; arch++) {
				archName = "";
				if (Verbose) {
					Services.Logger.AddMessage(Options.Context.ConfigurationName + " Архив " + arch.ToString("X"));
				}

				int repeat = 3;
				while (repeat > 0 && ConfigReading) {
					try {
						if (usefile) {
							buf = GetArchDescriptorFromImportFileContent(basenum, arch);
							archName = GetArchNameFromFile(interval, arch);
						} else {
							// The archive number is ORed into the high byte of the base address,
							// e.g. hourly archive 2 reads 16394 | 0x200 = 16906.
							buf = Parent.ReadShortParam(Number, MtpNumber, (ushort)(basenum | arch << 8), false);
						}
						if (repeat != 3 && Verbose) {
							Services.Logger.AddMessage(Options.Context.ConfigurationName + " Success, RepeatCount=" + (3 - repeat) + ", архив: " + arch);
						}
					} catch (Exception e) {
						Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message + ", архив: " + arch);
						repeat--;
						continue;
					}
					break;
				}

				// As in the sensor loop, three failures end this interval's pass, but the caller
				// still starts the next pass.
				if (repeat <= 0 || !ConfigReading) {
					break;
				}

				bool exists = false;
				string valueType = "float";
				string source = "";
				// Bit 7 is masked off before the switch, so for example 0x82 is treated as type 2.
				// That bit is tested again below for ExtendedHour.
				switch (buf[0] & 0x7F) {
					case 0:
						if (buf[1] == 64) {
							source = "произвольного параметра";
							exists = true;
							byte[] paramDesc;
							if (usefile) {
								// A second descriptor at base + 41 decides whether the value is
								// integer. When importing, this maps to the 16435..16437
								// sub-tables.
								paramDesc = GetArchDescriptorFromImportFileContent((ushort)(basenum + 41), arch);
							} else {
								paramDesc = Parent.ReadShortParam(Number, MtpNumber, (ushort)(basenum + 41 | arch << 8), false);
							}
							// Integer only when the high nibble is 8 and the second byte is 30 or
							// 50; every other case stays float.
							if ((paramDesc[0] & 0xF0) == 0x80 && (paramDesc[1] == 30 || paramDesc[1] == 50)) {
								valueType = "integer";
							}
						}
						break;
					// In cases 1, 2, 4 and 8, a second byte of 128 means the archive holds a
					// combined value. Any other second byte is the number of the sensor or pipe
					// used as the source.
					case 1:
						if (buf[1] == 128) {
							source = "разности измеренных значений двух датчиков";
						} else {
							source = "измеренного значения датчика " + buf[1];
						}
						exists = true;
						break;
					case 2:
						if (buf[1] == 128) {
							source = "алгебраической суммы расходов трубопроводов";
						} else {
							source = "расхода из трубопровода " + buf[1];
						}
						exists = true;
						break;
					case 4:
						if (buf[1] == 128) {
							source = "алгебраической суммы количества тепла трубопроводов";
						} else {
							source = "количества тепла из трубопровода " + buf[1];
						}
						exists = true;
						break;
					case 8:
						if (buf[1] == 128) {
							source = "алгебраической суммы оплаты трубопроводов";
						} else {
							source = "оплаты из трубопровода " + buf[1];
						}
						exists = true;
						break;
					// These values are 16*n + 8 for n = 1..7, and case 16 below is also
					// continuation 1. The continuation number is the high nibble of the unmasked
					// byte, e.g. 0x38 (56) gives 3, and the second byte names the parent archive.
					case 24:
					case 40:
					case 56:
					case 72:
					case 88:
					case 104:
					case 120: {
						// продолжение архива
						int contNumber = buf[0] >> 4;
						exists = false;
						// A continuation gets no element of its own here; it is inserted later
						// inside its parent element.
						ArchContDesc.Add(new TArchContDesc(interval, contNumber, buf[1], arch));
						break;
					}
					case 16:
						exists = false;
						ArchContDesc.Add(new TArchContDesc(interval, 1, buf[1], arch));
						break;
				}

				if (exists) {
					// With an imported name, the display name is "<interval> архив, <name>" and
					// the source goes into the description. Without one, the display name carries
					// the source and the description only names the interval.
					string archDescription = intervalNames[interval];
					if (archName != "") {
						archName = archDescription + " архив, " + archName;
						archDescription = archDescription + " архив, " + source;
					} else {
						archName = archDescription + " архив " + source;
						archDescription += " архив ";
					}

					// Only hourly archives whose first byte has high nibble 8 (0x80..0x8F) are
					// marked ExtendedHour.
					string extendedHour = ((buf[0] & 0xF0) == 0x80 && interval == 0) ? "True" : "False";

					// IntervalType and Number are written in this order, and
					// FindParentAndInsertCont depends on that order to locate a parent.
					result += "<Element category=\"ArchValues\" kind=\"ArchValue\" displayName=\"" + archName + "\"><Property standartKind=\"TreeImage\" defaultValue=\"ArchIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + archDescription + "\"/><Property standartKind=\"IsHdaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property><Property standartKind=\"ValueType\" defaultValue=\"" + valueType + "\"><Type valueType=\"string\"/></Property><Property name=\"IntervalType\" displayName=\"Интервал архива\" defaultValue= \"" + interval + "\"><Type valueType =\"integer\" kind=\"Enumeration\" isExact=\"true\"><EnumMember value=\"0\" displayName=\"Часовой\"/><EnumMember value=\"1\" displayName=\"Суточный\"/><EnumMember value=\"2\" displayName=\"Месячный\"/><EnumMember value=\"3\" displayName=\"Расширенный\"/></Type></Property><Property name=\"Number\" displayName=\"Номер\" defaultValue= \"" + arch + "\"><Type valueType=\"integer\"/></Property><Property name=\"ExtendedHour\" displayName=\"Расширенный (для часовых архивов)\" defaultValue= \"" + extendedHour + "\"><Type valueType=\"boolean\"/></Property></Element>";
				}
			}

			return result;
		}

		/// <summary>
		/// Searches the XML text, not a parsed DOM, for the ArchValue element whose IntervalType
		/// and Number match, and inserts a continuation element just before its closing tag. If no
		/// parent matches, src is returned unchanged.
		/// </summary>
		private string FindParentAndInsertCont(string src, int interval, int con_number, int parent_number, int num_in_contr) {
			string cont = "<Element category=\"ArchValuesCont\" kind=\"ArchValueCont\" displayName=\"Продолжение " + con_number + "\"><Property standartKind=\"TreeImage\" defaultValue=\"ArchIconCont\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"Архив-продолжение\"/><Property standartKind=\"IsDaItem\" defaultValue=\"false\"/><Property standartKind=\"IsHdaItem\" defaultValue=\"false\"/><Property standartKind=\"IsDaGroup\" defaultValue=\"false\"/><Property standartKind=\"IsHdaGroup\" defaultValue=\"false\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"/><Property standartKind=\"ValueType\" defaultValue=\"float\"/><Property name=\"Number\" displayName=\"Номер продолжения\" defaultValue= \"" + con_number + "\"><Type valueType=\"integer\"/></Property><Property name=\"NumberInContr\" displayName=\"Номер в контроллере\" defaultValue= \"" + num_in_contr + "\"><Type valueType=\"integer\"/></Property></Element>";

			try {
				int pos = 0;
				int from = 0;
				while (true) {
					// The closing quote in the pattern keeps it from matching
					// kind="ArchValueCont", so continuations already inserted are never taken as
					// parents.
					pos = src.IndexOf("kind=\"ArchValue\"", from);
					if (pos == -1) {
						break;
					}

					int intervalPos = src.IndexOf("name=\"IntervalType\"", pos);
					if (intervalPos != -1) {
						int valuePos = src.IndexOf("defaultValue", intervalPos);
						if (valuePos != -1) {
							int quotePos = src.IndexOf("\"", valuePos);
							// Only the first character of the IntervalType value is compared,
							// which works because the passes here use intervals 0..3.
							if (quotePos != -1 && Convert.ToInt16(src.Substring(quotePos + 1, 1)) == interval) {
								int numberPos = src.IndexOf("Property name=\"Number\"", quotePos + 2);
								if (numberPos != -1) {
									int numValuePos = src.IndexOf("defaultValue", numberPos);
									int numStart = src.IndexOf("\"", numValuePos);
									int numEnd = src.IndexOf("\"", numStart + 1);
									// The Number value is read from the quotes after the next
									// Number property, e.g. defaultValue= "7" gives 7.
									if (Convert.ToInt16(src.Substring(numStart + 1, numEnd - numStart - 1)) == parent_number) {
										// ищем закрывающий тег родителя
										int tagPos = numEnd;
										// Depth starts at 1 because the scan begins inside the
										// parent element. Earlier continuations are balanced
										// open/close pairs, so depth first reaches 0 at the
										// parent's own closing tag, and the new continuation lands
										// after any earlier ones.
										int depth = 1;
										while ((tagPos = src.IndexOf("<", tagPos + 1)) != -1) {
											// Nine characters are exactly the length of "<Element
											// " and "</Element", so one substring tells an opening
											// tag from a closing one.
											string tag = src.Substring(tagPos, 9);
											if (tag == "<Element ") {
												depth++;
											}
											if (tag == "</Element") {
												depth--;
											}
											if (depth == 0) {
												src = src.Insert(tagPos, cont);
												return src;
											}
										}
									}
								}
							}
						}
					}

					// Not a match, so the search resumes one character past this ArchValue.
					from = pos + 1;
				}
			} catch (Exception e) {
				// Any parsing exception is logged and the text is returned unchanged, so that
				// continuation is lost.
				Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message + ", архив: " + num_in_contr);
			}

			return src;
		}

		/// <summary>
		/// Clearing Started makes OnTime skip all polling; the children are not stopped or removed.
		/// </summary>
		public void Stop() {
			if (Started) {
				Started = false;
				if (Verbose) {
					this.Services.Logger.AddMessage("Остановлен контроллер " + Options.Context.ConfigurationName);
				}
			}
		}

		/// <summary>
		/// Each code is a block-bitmap index: tens digit = byte, units digit = bit. For example
		/// "23" is byte 2, bit 3, which OnTime stores in BlockFails[23].
		/// </summary>
		private static string[] BlockFailTypes = new string[]{
	    "0|Программа внутр.",
	    "1|Программа внешн.",
	    "2|Месяцы и итоги",
	    "3|Архивы суток",
	    "4|Конст. пользоват",
	    "5|Сбой записи РПЗУ",
	    "6|Конст. заводские",
	    "7|Перезапуск",
	    "13|Поверка/аттест.",
	    "14|Программа нестан.",
	    "15|Осн. канал",
	    "16|Аккумулятор",
	    "17|Нет 220 В",
	    "20|Часы",
	    "21|Недопуст. время",
	    "22|Сбой дня",
	    "23|Сбой месяца",
	    "24|Скачок времени",
	    "25|Порча этал. даты",
	    "26|Порча года",
	    "27|Обмен с часами",
	    "30|Не готов дисплей",
	    "31|Модуль частотн. 0",
	    "32|Модуль частотн. 1",
	    "33|Модуль частотн. 2",
	    "34|Модуль частотн. 3",
	    "35|Нет ответа АЦП",
	    "36|Память имен",
	    "37|Не сохр. инф. ОЗУ",
	    "43|Адаптер принтера",
	    "50|Интерф. модуль",
	    "51|Модем МПИ",
	    "52|Осн. модем"
	};
		
		/// <summary>
		/// The controller takes the subscription period of the value that changed last. Periods
		/// of zero or less are ignored.
		/// </summary>
		public void OnChange(ChannelValue who) {
			// The cast truncates, so a period of 2500.7 ms becomes 2500 and one below 1 ms becomes
			// 0 and is ignored. After the interval changes, the controller is passed to
			// Parent.OnChange.
			if ((int)who.Callback.SubscribePeriod.TotalMilliseconds > 0) {
				this.NormalTimerInterval = (int)(who.Callback.SubscribePeriod.TotalMilliseconds);
				Parent.OnChange(this);
			}
		}

		/// <summary>
		/// Pipe values use the same rule as channel values. The last positive period wins.
		/// </summary>
		public void OnChangePipe(ChannelValue who) {
			// Identical in body to OnChange; it is kept separate so that pipe values have their
			// own entry point.
			if ((int)who.Callback.SubscribePeriod.TotalMilliseconds > 0) {
				this.NormalTimerInterval = (int)(who.Callback.SubscribePeriod.TotalMilliseconds);
				Parent.OnChange(this);
			}
		}

	    /// <summary>
	    /// Commands that start a scan or touch the configuration are disabled while a scan runs,
	    /// and StopGetTeconInfo is enabled only then. Any other name is always enabled.
	    /// </summary>
	    public bool IsEnable(string methodName) {
	        switch (methodName) {
                case "GetTeconInfo":
                case "LoadTeconInfo":
                case "SaveTeconInfo":
                case "ImportTeconInfo":
                case "SaveTeconInfoAsLib":
	                return !ConfigReading;

                case "StopGetTeconInfo":
                    return ConfigReading;

                case "EditTeconInfo":
                    // Editing also needs some configuration text, so it stays disabled until a
                    // load, import or scan has produced one.
                    return !ConfigReading && AutoChannels != "";

	            default:
	                return true;
	        }
	    }
	
	    /// <summary>
	    /// Parameterless wrapper so that the device scan fits ThreadStart. It always reads from the
	    /// device, never from an imported file.
	    /// </summary>
	    private void ReadConfigFromTeconTS() {
            ReadConfigFromTecon(false);
        }
        
        /// <summary>
        /// On OK the edited text replaces AutoChannels and is announced. On cancel nothing changes.
        /// </summary>
        public void EditConfig() {
            Torvonix.T17EditConfigForm f = new Torvonix.T17EditConfigForm(AutoChannels);
            if (f.ShowDialog() == DialogResult.OK) {
                AutoChannels = f.Config;
                AddChannels = true;
                channels++;
            }
        }
        
		/// <summary>
		/// Only GetTeconInfo runs on a new thread. Loading, import, save and edit run on the
		/// calling thread and show their dialogs there. Unknown names are ignored.
		/// </summary>
		public void Execute(string methodName) {
			switch (methodName) {
                case "GetTeconInfo":
                    Thread th = new Thread(new ThreadStart(this.ReadConfigFromTeconTS));
                    // Raised before the thread starts, so the scan loops do not exit at once and
                    // IsEnable reports a running scan immediately.
                    ConfigReading = true;
                    th.Start();
                    break;
                case "StopGetTeconInfo":
                    // Only clears the flag; the scan thread notices it between reads, so the read
                    // in progress finishes first.
                    ConfigReading = false;
                    break;
                case "LoadTeconInfo":
                    ReadConfigFromFile(true);
                    break;
                case "SaveTeconInfoAsLib":
                    this.SaveConfigToLib();
                    break;
                case "SaveTeconInfo":
                    this.SaveConfigToFile();
                    break;
                case "ImportTeconInfo":
                    this.ImportConfigFromDialog();
                    break;
                case "EditTeconInfo":
                    EditConfig();
                    break;
			}
		}
		
		/// <summary>
		/// AdvisedArchives is locked here and in OnTime, so removing an archive waits until a
		/// running archive tick finishes.
		/// </summary>
		public void ChildCancel(ArchValue who) {
			lock(AdvisedArchives) {
				AdvisedArchives.Remove(who);
			}
		}
		
		/// <summary>
		/// Only advised archives are ticked by OnTime; an archive added through AddChild is not
		/// polled until it is advised here.
		/// </summary>
		public void ChildAdvise(ArchValue who) {
			lock(AdvisedArchives) {
				AdvisedArchives.Add(who);
			}
		}

		/// <summary>
		/// Рутина контроллера.
		/// </summary>
		public override void OnTime() {
			// While started, each tick identifies the device if needed, then refreshes failure
			// flags, processes writes, ticks the channels and ticks the advised archives. Each of
			// those four stages has its own try, so a failure in one does not skip the next.
			if ((Started)) {
                int count = 3;
                // Identification runs only while the type is unknown, with up to three attempts. A
                // failed attempt resets Type to Unknown, so a partly successful read is not kept.
                if (Type == TTeconType.Unknown) {
                    while (count > 0) {
                        try {
                            byte[] buf = Parent.ReadShortParam(Number, MtpNumber, 16670, false);
                            Type = (TTeconType)buf[0];
                            buf = Parent.ReadShortParam(Number, MtpNumber, 16898, false);
                            TeconInterval = buf[1];

                            byte[] HW = Parent.ReadShortParam(Number, MtpNumber, 16405, false);
                            byte[] MW = Parent.ReadShortParam(Number, MtpNumber, 16406, false);
                            byte[] YW = Parent.ReadShortParam(Number, MtpNumber, 16407, false);
                            byte[] SW = Parent.ReadShortParam(Number, MtpNumber, 16408, false);

                            // The year is YW[0]*100 + YW[1] (bytes 12 and 34 give 1234). Month is
                            // MW[1], day MW[0], hour and minute come from HW, and seconds from
                            // SW[1]. Impossible values make the constructor throw, which counts as
                            // a failed attempt.
                            DateTime dt = new DateTime(YW[0]*100+YW[1],MW[1],MW[0],HW[0],HW[1],SW[1]);
                            
                            // A positive difference means the device clock is behind this
                            // computer's. It is measured only when identification runs here.
                            DeltaTimeContr = DateTime.Now - dt;
                            
                            if (Verbose) {
                                this.Services.Logger.AddMessage(Options.Context.ConfigurationName + " Type: " + Type);
                                this.Services.Logger.AddMessage(Options.Context.ConfigurationName + " Interval: " + TeconInterval);
                                this.Services.Logger.AddMessage(Options.Context.ConfigurationName + " Разница во времени: " + DeltaTimeContr.TotalSeconds.ToString("F") + " с.");
                            }

                        } catch (Exception e) {
                            if (e.GetType() == typeof(ThreadAbortException)) {
                                throw;
                            }
                            Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message);
                            count--;
                            // Retries continue after a failure; count reaches 0 only after three
                            // failures in a row.
                            Type = TTeconType.Unknown;
                            continue;
                        }
                        break;
                    }
                }
				
				// If Type was already known, count stays 3 and polling proceeds. After three
				// failures the tick stops here, and the next tick tries again.
				if (count == 0) {
                    Services.Logger.AddMessage(Options.Context.ConfigurationName + " Не удалось прочитать параметры прибора");
                    return;
                }

                // прочитаем общую информацию
                try {
                    // Each 8-byte bitmap holds one bit per sensor; sensor 10 is byte 1, bit 2. A
                    // shorter reply clears the flags it does not cover. Any exception skips the
                    // remaining bitmaps, which then keep their old values.
                    byte[] currentShortSensorFails = Parent.ReadLongParam(Number, MtpNumber, 16451, 8, false);
                    for (int i=0; i<64; i++) {
                        int a = i / 8;
                        int b = i % 8;
                        if (a < currentShortSensorFails.Length) {
                            SensorFailsSumm[i] = (currentShortSensorFails[a] & (1 << b)) != 0;
                        } else {
                            SensorFailsSumm[i] = false;
                        }
                    }

                    currentShortSensorFails = Parent.ReadLongParam(Number, MtpNumber, 16963, 8, false);
                    for (int i=0; i<64; i++) {
                        int a = i / 8;
                        int b = i % 8;
                        if (a < currentShortSensorFails.Length) {
                            SensorFailsLogCut[i] = (currentShortSensorFails[a] & (1 << b)) != 0;
                        } else {
                            SensorFailsLogCut[i] = false;
                        }
                    }

                    currentShortSensorFails = Parent.ReadLongParam(Number, MtpNumber, 17219, 8, false);
                    for (int i=0; i<64; i++) {
                        int a = i / 8;
                        int b = i % 8;
                        if (a < currentShortSensorFails.Length) {
                            SensorFailsGoMax[i] = (currentShortSensorFails[a] & (1 << b)) != 0;
                        } else {
                            SensorFailsGoMax[i] = false;
                        }
                    }

                    currentShortSensorFails = Parent.ReadLongParam(Number, MtpNumber, 17475, 8, false);
                    for (int i=0; i<64; i++) {
                        int a = i / 8;
                        int b = i % 8;
                        if (a < currentShortSensorFails.Length) {
                            SensorFailsGoMin[i] = (currentShortSensorFails[a] & (1 << b)) != 0;
                        } else {
                            SensorFailsGoMin[i] = false;
                        }
                    }

                    // The same reply fills BlockFails from bytes 0..5 and PipeFails from bytes 6
                    // and 7.
                    currentShortSensorFails = Parent.ReadLongParam(Number, MtpNumber, 16450, 8, false);
                    for (int i=0; i<48; i++) {
                        int a = i / 8;
                        int b = i % 8;
                        if (a < currentShortSensorFails.Length) {
                            // byte*10 + bit spreads bits into decimal-style slots; byte 4, bit 6
                            // goes to index 46, matching code "46" in BlockFailTypes if such a
                            // code exists.
                            BlockFails[a * 10 + b] = (currentShortSensorFails[a] & (1 << b)) != 0;
                        } else {
                            BlockFails[a * 10 + b] = false;
                        }
                    }
                    // Pipes 0..7 come from byte 7 and pipes 8..15 from byte 6, bit = pipe mod 8;
                    // pipe 9 is byte 6, bit 1.
                    for (int i = 0; i < 16; i++) {
                        int a = ((i < 8) ? 7 : 6);
                        int b = i % 8;
                        if (a < currentShortSensorFails.Length) {
                            PipeFails[i] = (currentShortSensorFails[a] & (1 << b)) != 0;
                        } else {
                            PipeFails[i] = false;
                        }
                    }
                }

                catch (Exception e) {
                    // Thread aborts are rethrown so the polling thread can end; every other
                    // exception is only logged.
                    if (e.GetType() == typeof(ThreadAbortException)) {
                        throw;
                    }
                    Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message);
                }

                // обработали очереди запросов
                try {
                    // Queued writes are processed after the failure flags are read and before the
                    // channels are ticked.
                    ProcessWriteRequests();
                }
                catch (Exception e) {
                    if (e.GetType() == typeof(ThreadAbortException)) {
                        throw;
                    }
                    Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message);
                }

                // Запланируем проверку для каналов
                try {
                    // An exception from one channel ends this loop, so channels after it are not
                    // ticked on this cycle.
                    lock (Channels) {
                        foreach (MasterOpc.Torvonix.ITickElement ch in Channels) {
                            ch.OnTime();
                        }
                    }
                }
                catch (Exception e) {
                    if (e.GetType() == typeof(ThreadAbortException)) {
                        throw;
                    }
                    Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message);
                }

                // прочитаем данные по подписке за архивами
                try {
                    // Only archives registered through ChildAdvise are ticked. The lock blocks
                    // ChildAdvise and ChildCancel while they run.
                    lock (AdvisedArchives) {
                        foreach (MasterOpc.Torvonix.ITickElement ch in AdvisedArchives) {
                            ch.OnTime();
                        }
                    }
                }
                catch (Exception e) {
                    if (e.GetType() == typeof(ThreadAbortException)) {
                        throw;
                    }
                    Services.Logger.AddMessage(Options.Context.ConfigurationName + " Exception: " + e.Message);
                }
            }

            // Runs on every tick, even when stopped or when identification fails, because it sits
            // outside the Started check.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
	}
}
