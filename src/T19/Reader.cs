/*
 * Reads a T19 device database from binary files and turns it into XML configuration text.
 * TTskReader loads a module .tsk file and reads its header. It then reads the system tasks from a
 * second .tsk file named after the module number, and after that the tasks of the first file. Each
 * TTaskDescriptor reads its parameter records, loads the .alg file of its algorithm through
 * TAlgDescriptor, and copies format, direction and archive data onto its parameters by matching
 * their position in the algorithm. GetConfigContent chains from reader to tasks to parameters, and
 * any level returns an empty string to drop itself; ConvertConfigToLib parses that text and
 * rebuilds it as a library document.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using MasterOpc.Torvonix;

namespace MasterOpc.T19
{
    /// <summary>
    /// Указатель внутренней переменной алгоритма 
    /// </summary>
    public class TAlgParamDescriptor : NameProcessor
    {
        /// <summary>
        /// Наименование переменной
        /// </summary>
        public string Name;
        /// <summary>
        /// Указатель внутренней переменной алгоритма 
        /// </summary>        
        public string SName;
        /// <summary>
        /// Порядковий номер переменной в базе данных
        /// </summary>
        public int Num;
        /// <summary>
        /// Долгота поля в архиве
        /// </summary>
        public int ArraySize;
        /// <summary>
        /// Порядковый номер переменной в алгоритме
        /// </summary>
        public int NumInAlg;
        /// <summary>
        /// Битовое поле признаков:
        /// 0 - значение переменной вычисляемое или входное;
        /// 1 - переменная массив а содержит поліматрицу хния иіея;
        /// 2 - обновляемое после каждого расчета значение переменной;
        /// 3 - обновляемое значение параметра
        /// </summary>
        public byte ParamConstant;
        /// <summary>
        /// Length byte from the algorithm record; TParamDescriptor copies it and may later
        /// overwrite its own copy from FormatType.
        /// </summary>
        public byte Len;
        /// <summary>
        /// Формат представления переменной. 
        /// Если 7-ой бит установлен, то строка; если 6-ой бит установлен, то указывает на тип даты или времени;если 5-ой бит установлен, то дата в виде 0xaammdd, иначе 0xddmmaa; если 4-ой бит установлен, то указывает на тип времени:hms или hm;3-ий от 0 бит указывает длину слова. 
        /// Если 7-ой бит сброшен и при этом 15 бит установлен указывает тип числового значения:с плавающей точкой - 1 или целое - 0; 
        /// 14 бит указывает знаковый или беззнаковый тип значения формата: 1 - беззнаковый; 0 - знаковый; 13 бит указывает число битов представления целого числа - 1: 32 бита; 0:16 бит; 12 бит - указывает порядок байтов значения целого слова: 1 младшие байты впереди старших; 0 младшие, старше. 
        /// Биты с 6-ого по 0 несут информацию о длине слова фиксированного порядка: 9 - 39 разрядов; 8 - 38 разрядов и т.д.; 0 - 32 разряда.
        /// </summary>
        public byte FormatType;
        /// <summary>
        /// Тип и направление переменной
        /// </summary>
        public byte InOut;
        /// <summary>
        /// флаг, указывающий что параметр в алгоритме имеет размерность
        /// </summary>
        public bool ArrayFlag;

        /// <summary>
        /// Decodes one 72-byte parameter record starting at startindex, reading fixed offsets
        /// within it; the caller advances by AlgParamDescriptorLen between records.
        /// </summary>
        public void ReadFrom(byte[] content, int startindex)
        {
            // 16-bit values are read with BitConverter, so they follow the machine byte order.
            Num = BitConverter.ToUInt16(content, startindex);
            // NumInAlg is the key that FillParamsFromAlg uses to match task parameters to these
            // records.
            NumInAlg = BitConverter.ToUInt16(content, startindex + 2);
            // The name occupies 51 bytes from offset 5, decoded with Encoding.Default and passed
            // through ProcessName; offset 4 is not read.
            Name = ProcessName(System.Text.Encoding.Default.GetString(content, startindex + 5, 51));
            ArraySize = BitConverter.ToUInt16(content, startindex + 56);
            SName = ProcessName(System.Text.Encoding.Default.GetString(content, startindex + 59, 8));
            Len = content[startindex+67];
            FormatType = content[startindex + 68];
            InOut = content[startindex + 69];
            ParamConstant = content[startindex + 70];
            // Only the lowest bit of the byte at offset 71 counts for ArrayFlag; the other bits
            // are ignored.
            ArrayFlag = (content[startindex + 71] & 1) > 0;
        }

    }
    
    /// <summary>
    /// Параметры алгоритмов хранится в файлах c расширением .alg их количество может быть до 256.
    /// </summary>
    public class TAlgDescriptor : NameProcessor
    {
        /// <summary>
        /// Наименование алгоритма
        /// </summary>
        public string Name;
        /// <summary>
        /// Сокращенная форма имени
        /// </summary>
        public string SName;
        /// <summary>
        /// Регистрационный номер алгоритма
        /// </summary>
        public int Number;
        /// <summary>
        /// Число алгоритмов
        /// </summary>
        public int NumParams;
        /// <summary>
        /// Список переменных алгоритмов
        /// </summary>
        public ArrayList Params = new ArrayList();

        /// <summary>
        /// Holds the whole .alg file after ReadFromFile, and ParseFileContent reads every field
        /// from it.
        /// </summary>
        private byte[] FileContent;

        /// <summary>
        /// Фуникция чтения файла с описаним tsk
        /// </summary>
        /// <param name="_PathToBD">Путь к директории tsk файлов</param>
        /// <param name="number">Номер файла</param>
        public void ReadFromFile(string _PathToBD, int number)
        {
            // When GetFullFN returns null nothing is read, so Params stays empty and
            // FillParamsFromAlg later matches no parameter, leaving their format and archive
            // fields at their defaults.
            string fn = GetFullFN(_PathToBD, number);
            if (fn != null)
            {
                FileInfo fi = new FileInfo(fn);
                int FLen = (int)fi.Length;
                // The file is read into memory whole and closed before any parsing starts.
                BinaryReader Reader = new BinaryReader(new FileStream(fn, FileMode.Open, FileAccess.Read));
                FileContent = new byte[FLen];
                Reader.Read(FileContent, 0, FLen);
                Reader.Close();
                if (FileContent != null)
                    ParseFileContent();
            }
        }

        /// <summary>
        /// Функция парсинга загруженного файла
        /// </summary>
        private void ParseFileContent()
        {
            // Header fields sit at fixed offsets: name from byte 1, short name from 51, number at
            // 58 and parameter count at 64.
            Name = ProcessName(System.Text.Encoding.Default.GetString(FileContent, 1, 47));
            SName = ProcessName(System.Text.Encoding.Default.GetString(FileContent, 51, 8));
            Number = BitConverter.ToUInt16(FileContent, 58);
            NumParams = BitConverter.ToUInt16(FileContent, 64);
            // Parameter records start after the HeaderLen bytes of the header and are
            // AlgParamDescriptorLen bytes apart; for example record j = 2 starts at 70 + 2 * 72 =
            // 214.
            int i = HeaderLen;
            for (int j = 0; j < NumParams; j++)
            {
                TAlgParamDescriptor Param = new TAlgParamDescriptor();
                Param.ReadFrom(FileContent, i);
                Params.Add(Param);
                i += AlgParamDescriptorLen;
            }
        }

        /// <summary>
        /// Длина заголовка
        /// </summary>
        private const int HeaderLen = 70;
        /// <summary>
        /// Длина дискриптора алгоритма
        /// </summary>
        private const int AlgParamDescriptorLen = 72;
    }

    /// <summary>
    /// Переменная задачи
    /// </summary>
    public class TParamDescriptor : NameProcessor
    {
        /// <summary>
        /// Наименование параметра
        /// </summary>
        public string Name;
        /// <summary>
        /// Сокращенная форма имени
        /// </summary>
        public string SName;
        /// <summary>
        /// Номер
        /// </summary>
        public int Num;        
        /// <summary>
        /// Выходная переменная
        /// </summary>
        public bool Output = false;

        /// <summary>
        /// Уровень доступа для чтения
        /// </summary>
        public uint ReadAccesSLevel;
        /// <summary>
        /// Уровень доступа для записи, битовая маска
        /// </summary>
        public uint WriteAccesSLevel;
        /// <summary>
        /// ПорПордковый номер параметра в алгоритме
        /// </summary>
        public int NumInAlg;
        /// <summary>
        /// Принадлежит ли параметр архивной задаче
        /// </summary>
        public TArchType ArchType;

        /// <summary>
        /// The fields below are left unset by ReadFrom and are filled in from the matching
        /// algorithm parameter by TTaskDescriptor.FillParamsFromAlg.
        /// </summary>
        public bool ArrayFlag;
        public int ArraySize;
        public byte FormatType;
        public byte Len;
        /// <summary>
        /// Щитает информацию о переменной из массива
        /// </summary>
        /// <param name="content">Массив</param>
        /// <param name="startindex">Стартовый индекс</param>
        public void ReadFrom(byte[] content, int startindex)
        {
            // Decodes an 84-byte task parameter record at startindex; the caller steps by
            // TTskReader.ParamDescriptorLen.
            Name = ProcessName(System.Text.Encoding.Default.GetString(content, startindex+3, 50));
            SName = ProcessName(System.Text.Encoding.Default.GetString(content, startindex + 54, 8));
            Num = BitConverter.ToUInt16(content, startindex + 62);
            // The high nibble of this word is the read level and the next nibble is the write
            // level; for example 0x2100 gives ReadAccesSLevel 2 and WriteAccesSLevel 1.
            uint ParamAccesLevel = BitConverter.ToUInt16(content, startindex + 66);
            ReadAccesSLevel = (ParamAccesLevel & 0xF000) >> 12;
            WriteAccesSLevel = (ParamAccesLevel & 0x0F00) >> 8;
            NumInAlg = BitConverter.ToUInt16(content, startindex + 68);
        }

        /// <summary>
        /// Returns one XML Element fragment describing this parameter, or an empty string when the
        /// parameter is to be left out of the configuration. It depends on FillParamsFromAlg having
        /// set ArchType, FormatType, ArrayFlag and ArraySize first.
        /// </summary>
        public string GetConfigContent()
        {
            // Both access-level properties are prepared in advance; the write level is appended
            // only to fragments where Output is true.
            string ReadAccessLevel = "<Property name=\"ReadAccessLevel\" displayName=\"Уровень доступа\" defaultValue=\"" + ReadAccesSLevel + "\"><Type valueType=\"integer\"/></Property>";
            string WriteAccessLevel = "<Property name=\"WriteAccessLevel\" displayName=\"Уровень доступа для записи\" defaultValue=\"" + WriteAccesSLevel + "\"><Type valueType=\"integer\"/></Property>";
            // Parameters without an archive type become live data items chosen by FormatType; all
            // others take the archive branch at the end.
            if (ArchType == TArchType.None)
            {
                // Array parameters and parameters with read level 3 or higher are dropped from the
                // live item list.
                if (ArrayFlag) return "";
                if (ReadAccesSLevel > 2) return "";
                // Output is recomputed here, replacing any value set from the algorithm: only
                // write levels 1 and 2 make the item writable, so with the 0x2100 example above it
                // becomes true.
                if ((WriteAccesSLevel > 0) && (WriteAccesSLevel < 3))
                    Output = true;
                else
                    Output = false;
                // Values 0, 4, 5 and 6 give boolean, float, time and date items; any other value
                // is handled by the bit tests in the default branch.
                switch (FormatType)
                {
                    case 0:
                        #region

                        // Writable items get a "W" suffix on category, kind and icon, and
                        // IsWriteable follows Output.
                        return "<Element category=\"TaskT19Params" + (Output ? "W" : "") + "\" kind=\"TaskT19ParamBoolean" + (Output ? "W" : "") + "\" displayName=\"" + SName +
                       "\"><Property standartKind=\"TreeImage\" defaultValue=\"DiskretIcon" + (Output ? "W" : "") + "\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + Name +
                       "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"" + (Output ? "true" : "false") + "\"><Type valueType=\"boolean\"/></Property>" +
                       "<Property standartKind=\"ValueType\" defaultValue=\"boolean\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Адрес параметра\" defaultValue= \"" +
                       Num + "\"><Type valueType=\"integer\"/></Property>" + ReadAccessLevel + (Output ? WriteAccessLevel : "") + "</Element>";
                        #endregion
                    case 4:
                        #region
                        return "<Element category=\"TaskT19Params" + (Output ? "W" : "") + "\" kind=\"TaskT19ParamFloat" + (Output ? "W" : "") + "\" displayName=\"" + SName +
                        "\"><Property standartKind=\"TreeImage\" defaultValue=\"SawIcon" + (Output ? "W" : "") + "\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + Name +
                        "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"" + (Output ? "true" : "false") + "\"><Type valueType=\"boolean\"/></Property>" +
                        "<Property standartKind=\"ValueType\" defaultValue=\"float\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Адрес параметра\" defaultValue= \"" +
                        Num + "\"><Type valueType=\"integer\"/></Property>" + ReadAccessLevel + (Output ? WriteAccessLevel : "") + "</Element>";
                        #endregion
                    case 5:
                        #region
                        // Time and date items are always marked writable with a fixed length of 4,
                        // whatever Output is, although the write-level property still depends on
                        // Output.
                        return "<Element category=\"TaskT19Params\" kind=\"TaskT19ParamTime\" displayName=\"" + SName +
                        "\"><Property standartKind=\"TreeImage\" defaultValue=\"abcIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + Name +
                        "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"true\"><Type valueType=\"boolean\"/></Property>" +
                        "<Property standartKind=\"ValueType\" defaultValue=\"string\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Адрес параметра\" defaultValue= \"" +
                        Num + "\"><Type valueType=\"integer\"/></Property>" +
                        "<Property name=\"Len\" displayName=\"Длина\" defaultValue=\"4\"><Type valueType=\"integer\"/></Property>" +
                        ReadAccessLevel + (Output ? WriteAccessLevel : "") + "</Element>";
                    #endregion
                    case 6:
                        #region
                        return "<Element category=\"TaskT19Params\" kind=\"TaskT19ParamDate\" displayName=\"" + SName +
                        "\"><Property standartKind=\"TreeImage\" defaultValue=\"abcIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + Name +
                        "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"true\"><Type valueType=\"boolean\"/></Property>" +
                        "<Property standartKind=\"ValueType\" defaultValue=\"string\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Адрес параметра\" defaultValue= \"" +
                        Num + "\"><Type valueType=\"integer\"/></Property>" +
                        "<Property name=\"Len\" displayName=\"Длина\" defaultValue=\"4\"><Type valueType=\"integer\"/></Property>" +
                        ReadAccessLevel + (Output ? WriteAccessLevel : "") + "</Element>";
                    #endregion
                    default:
                        #region
                        // Only values with bit 7 set produce an item in the default branch; other
                        // unlisted values reach the break and return an empty string.
                        if ((FormatType & 0x80) > 0)
                        {
                            bool Unsigned = false;
                            bool Stringfmt = false;
                            // Reversed starts true and only bit 4 clears it, while Unsigned needs
                            // bits 6 and 5 and Stringfmt needs bit 3 with bit 6 clear. For example
                            // 0xE3 gives Unsigned true, Reversed true and Len 3, and 0x8A gives a
                            // string of length 2.
                            bool Reversed = true;
                            if ((FormatType & 0x40) > 0)
                            {
                                if ((FormatType & 0x20) > 0)
                                    Unsigned = true;
                            }
                            else
                            {
                                if ((FormatType & 0x8) > 0)
                                    Stringfmt = true;
                            }
                            if ((FormatType & 0x10) > 0)
                                Reversed = false;
                            // Overwrites the Len copied from the algorithm with the low three bits
                            // of the format, so the emitted length always falls in 0..7.
                            Len = (byte)(FormatType & 0x7);
                            // String items are emitted read-only and carry a Format enumeration
                            // property defaulting to 0.
                            if (Stringfmt)
                                return "<Element category=\"TaskT19Params\" kind=\"TaskT19ParamString\" displayName=\"" + SName +
                                "\"><Property standartKind=\"TreeImage\" defaultValue=\"abcIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + Name +
                                "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property>" +
                                "<Property standartKind=\"ValueType\" defaultValue=\"string\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Адрес параметра\" defaultValue= \"" +
                                Num + "\"><Type valueType=\"integer\"/></Property>" +
                                "<Property name=\"Len\" displayName=\"Длина\" defaultValue=\"" + Len + "\"><Type valueType=\"integer\"/></Property>" +
                                "<Property name=\"Format\" displayName=\"Форматирование\" defaultValue=\"0\">" +
                                "<Type valueType=\"integer\" kind=\"Enumeration\" isExact=\"true\"><EnumMember value=\"0\" displayName=\"Нет\"/><EnumMember value=\"1\" displayName=\"Дата\"/><EnumMember value=\"2\" displayName=\"Время\"/></Type></Property>" +
                                ReadAccessLevel + (Output ? WriteAccessLevel : "") + "</Element>";

                            // Integer items carry the Unsigned, Reversed and Len values derived
                            // above as properties.
                            return "<Element category=\"TaskT19Params" + (Output ? "W" : "") + "\" kind=\"TaskT19ParamInteger" + (Output ? "W" : "") + "\" displayName=\"" + SName +
                            "\"><Property standartKind=\"TreeImage\" defaultValue=\"SawIcon" + (Output ? "W" : "") + "\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + Name +
                            "\"/><Property standartKind=\"IsDaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"" + (Output ? "true" : "false") + "\"><Type valueType=\"boolean\"/></Property>" +
                            "<Property standartKind=\"ValueType\" defaultValue=\"integer\"><Type valueType=\"string\"/></Property><Property name=\"Number\" displayName=\"Адрес параметра\" defaultValue= \"" +
                            Num + "\"><Type valueType=\"integer\"/></Property>" +
                            "<Property name=\"Unsigned\" displayName=\"Беззнаковый\" defaultValue= \"" + (Unsigned ? "True" : "False") + "\"><Type valueType=\"boolean\"/></Property>" +
                            "<Property name=\"Reversed\" displayName=\"Старшие байты впереди\" defaultValue= \"" + (Reversed ? "True" : "False") + "\"><Type valueType=\"boolean\"/></Property>" +
                            "<Property name=\"Len\" displayName=\"Длина\" defaultValue=\"" + Len + "\"><Type valueType=\"integer\"/></Property>" +
                            ReadAccessLevel + (Output ? WriteAccessLevel : "") + "</Element>";
                        }
                        #endregion
                        // Ends the switch for bit-7-clear values that no case matched, leading to
                        // the empty result below.
                        break;
                }
                return "";
            }
            else
            {
                // Archive parameters are emitted as history items with neither the array nor the
                // read-level filter. IntervalType is the numeric ArchType and Size is ArraySize,
                // and Output here is still the value FillParamsFromAlg set from the direction bit.
                return "<Element category=\"Arch19Values\" kind=\"Arch19Value\" displayName=\"" + SName +
                "\"><Property standartKind=\"TreeImage\" defaultValue=\"ArchIcon\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + Name +
                "\"/><Property standartKind=\"IsHdaItem\" defaultValue=\"true\"/><Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property>" +
                "<Property standartKind=\"ValueType\" defaultValue=\"float\"><Type valueType=\"string\"/></Property><Property name=\"IntervalType\" displayName=\"Интервал архива\" defaultValue= \"" +
                (int)ArchType + "\"><Type valueType =\"integer\"/></Property><Property name=\"Number\" displayName=\"Адрес параметра\" defaultValue= \"" +
                Num + "\"><Type valueType=\"integer\"/></Property><Property name=\"Size\" displayName=\"Глубина архива\" defaultValue= \"" +
                ArraySize + "\"><Type valueType=\"integer\"/></Property>" +
                ReadAccessLevel + (Output ? WriteAccessLevel : "") + "</Element>";
            }
        }
    }

    /// <summary>
    /// Задача - ассоциируется с алгоритмом
    /// </summary>
    public class TTaskDescriptor : NameProcessor
    {
        /// <summary>
        /// Наименование задачи
        /// </summary>
        public string Name;
        /// <summary>
        /// Сокращенная форма имени
        /// </summary>
        public string SName;
        /// <summary>
        /// Номер задачи
        /// </summary>
        public int Num;
        /// <summary>
        /// Номер алгоритма
        /// </summary>
        public int AlgNumber;
        /// <summary>
        /// Установка в 1 указывает на то, что это текущая задача, уникальная для версии прибора
        /// </summary>
        public int TaskType;
        /// <summary>
        /// Число параметров в задаче
        /// </summary>
        public int NumParams;
        /// <summary>
        /// Массив параметров задачи
        /// </summary>
        public System.Collections.ArrayList Params = new System.Collections.ArrayList();
        /// <summary>
        /// является ли задача архивной
        /// </summary>
        private bool ImArchTask = false;
        /// <summary>
        /// является ли задача системной
        /// </summary>
        public bool ImSysTask = false;


        /// <summary>
        /// Функция еинициализации из массива
        /// </summary>
        /// <param name="content">Массив</param>
        /// <param name="startindex">Стартовый индекс</param>
        public void ReadFrom(byte[] content, int startindex)
        {
            // Decodes an 80-byte task header at startindex, followed immediately by NumParams
            // parameter records.
            Name = ProcessName(System.Text.Encoding.Default.GetString(content, startindex + 1, 50));
            SName = ProcessName(System.Text.Encoding.Default.GetString(content, startindex + 52, 8));
            AlgNumber = BitConverter.ToUInt16(content, startindex + 62);
            // Only the lowest bit of the byte at offset 66 is kept.
            TaskType = content[startindex + 66] & 1;
            NumParams = BitConverter.ToUInt16(content, startindex + 78);
            // Parameter records follow the task header back to back; with NumParams = 3 they start
            // at startindex + 80, + 164 and + 248.
            int tmpindx = startindex + TTskReader.TaskDescriptorLen;
            for (int ind = 0; ind < NumParams; ind++)
            {
                TParamDescriptor Param = new TParamDescriptor();
                Param.ReadFrom(content, tmpindx);
                Params.Add(Param);
                tmpindx += TTskReader.ParamDescriptorLen;
            }
            
        }
        /// <summary>
        /// заполннение данных t19 босновывается на алгоритмах
        /// </summary>
        /// <param name="ad"></param>
        public void FillParamsFromAlg(TAlgDescriptor ad)
        {
           // Each task parameter is compared with every algorithm parameter. If several records
           // share its NumInAlg, the last one decides the copied fields, while Output, once set,
           // is never cleared here.
           foreach (TParamDescriptor td in Params)
            {
                foreach (TAlgParamDescriptor Param in ad.Params)
                {
                    if (td.NumInAlg == Param.NumInAlg)
                    {
                        // Bit 0 of InOut marks the parameter as output.
                        if ((Param.InOut & 1)>0)
                            td.Output = true;
                        // The high nibble of InOut becomes the archive type; for example InOut
                        // 0x21 gives Output true and (TArchType)2.
                        td.ArchType = (TArchType)((Param.InOut & 0xF0) >> 4);
                        td.ArraySize = Param.ArraySize;
                        td.FormatType = Param.FormatType;
                        td.Len = Param.Len;
                        td.ArrayFlag = Param.ArrayFlag;
                        // One archived parameter is enough to turn the whole task into an archive
                        // task for GetConfigContent.
                        if (td.ArchType != TArchType.None) ImArchTask = true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the opening of the task Element, then appends the fragments of all its
        /// parameters, and returns an empty string when every parameter dropped itself, so tasks
        /// with nothing to show disappear.
        /// </summary>
        public string GetConfigContent()
        {
            string rt = "";
            // System tasks get their own category and icon and are always data groups, whatever
            // ImArchTask holds.
            if (ImSysTask)
            {
                rt = "<Element category=\"TasksT19S\" kind=\"TaskT19S\" displayName=\"" + (ImSysTask?"Сист":"") + Num + " - " + SName +
                    "\"><Property standartKind=\"TreeImage\" defaultValue=\"TaskIconS\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + Name +
                    "\"/><Property standartKind=\"IsDaGroup\" defaultValue=\"true\"/><Property standartKind=\"IsHdaGroup\" defaultValue=\"false\"/>" +
                     "<Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property>" +
                    "<Property name=\"Number\" displayName=\"Номер\" defaultValue= \"" + Num + "\"><Type valueType=\"integer\"/></Property>";
            }
            else
            {
                // Archive tasks are history groups instead of data groups, with their own
                // category, kind and icon.
                rt = "<Element category=\"" + 
                    (ImArchTask ? "TasksT19A" : "TasksT19") + "\" kind=\"" + (ImArchTask ? "TaskT19A" : "TaskT19") +
                    "\" displayName=\"" + Num + " - " + SName +
                    "\"><Property standartKind=\"TreeImage\" defaultValue=\"" + (ImArchTask ? "TaskIconA" : "TaskIcon") + "\"/><Property standartKind=\"Description\" displayName=\"Описание\" defaultValue=\"" + Name +
                    "\"/><Property standartKind=\"IsDaGroup\" defaultValue=\"" + (ImArchTask ? "false" : "true") + "\"/><Property standartKind=\"IsHdaGroup\" defaultValue=\"" + (ImArchTask ? "true" : "false") + "\"/>" +
                     "<Property standartKind=\"IsWriteable\" defaultValue=\"false\"><Type valueType=\"boolean\"/></Property>" +
                    "<Property name=\"Number\" displayName=\"Номер\" defaultValue= \"" + Num + "\"><Type valueType=\"integer\"/></Property>";
            }
            // This local string hides the Params field, which is why the loop names this.Params.
            string Params = "";
            foreach(TParamDescriptor td in this.Params)
            {
                Params += td.GetConfigContent();
            }
            if (Params == "") return "";
            // The closing tag is added only after the non-empty check, so a returned fragment
            // always has its parameters.
            rt += Params;
            rt += "</Element>";
            return rt;
        }
    }

    /// <summary>
    /// Структура задачи T19 (.tsk) файла
    /// </summary>
    public class TTskReader : NameProcessor
    {
        /// <summary>
        /// Наименование задачи
        /// </summary>
        public string Name;
        /// <summary>
        /// Наименование задачи QText
        /// </summary>
        public string SName;
        /// <summary>
        /// Число задач
        /// </summary>
        public int NumTasks;
        /// <summary>
        /// Фабричный номер
        /// </summary>
        public int FactoryNumber;
        /// <summary>
        /// Сетевой номер
        /// </summary>
        public int NetNumber;
        /// <summary>
        /// Номер модуля
        /// </summary>
        public int ModuleNumber;
        /// <summary>
        /// Имя модуля QText
        /// </summary>
        public string ModuleName;
        /// <summary>
        /// Размер шапки задачи
        /// </summary>
        public const int TaskHeaderLen = 128;
        /// <summary>
        /// Размер строки задачи
        /// </summary>
        public const int TaskDescriptorLen = 80;
        /// <summary>
        /// Размер строки параметра задачи
        /// </summary>
        public const int ParamDescriptorLen = 84;
        /// <summary>
        /// Путь к директории task файлов
        /// </summary>
        private string PathToBD;
        /// <summary>
        /// Системных задач
        /// </summary>
        public int NumSysTasks;
        /// <summary>
        /// Содержимое .tsk файла
        /// </summary>
        private byte[] TskFileContent;
        /// <summary>
        /// Массив задач - главный массив в котором хранится все нужное для директории и списка параметров
        /// </summary>
        public System.Collections.ArrayList Tasks = new System.Collections.ArrayList();

        /// <summary>
        /// Stores the database directory, which is used to find both the module .tsk file and the
        /// .alg files.
        /// </summary>
        public TTskReader(string _PathToBD)
        {
            this.PathToBD = _PathToBD;
        }

        /// <summary>
        /// Функция чтения из файла
        /// </summary>
        /// <param name="fn">fn - файл конфигурации.</param>
        public void ReadFromFile(string fn)
        {
            FileInfo fi = new FileInfo(fn);
            int FLen = (int)fi.Length;
            BinaryReader Reader = new BinaryReader(new FileStream(fn, FileMode.Open, FileAccess.Read));
            TskFileContent = new byte[FLen];
            Reader.Read(TskFileContent, 0, FLen);
            Reader.Close();
            if (TskFileContent != null)
            {
                GetModuleInfo();
                // System tasks are parsed before the file's own tasks, so they come first in Tasks
                // and in the generated XML.
                ParseModuleTskFileContent();
                ParseTskFileContent();                
            }
        }

        /// <summary>
        /// Функция получения информации о модуле
        /// </summary>
        private void GetModuleInfo()
        {
            // Module header fields sit at fixed offsets; here they are read as signed 16-bit
            // values.
            Name = ProcessName(System.Text.Encoding.Default.GetString(TskFileContent, 1, 47));
            SName = ProcessName(System.Text.Encoding.Default.GetString(TskFileContent, 51, 8));
            FactoryNumber = BitConverter.ToInt16(TskFileContent, 60);
            NetNumber = BitConverter.ToInt16(TskFileContent, 62);
            ModuleNumber = BitConverter.ToInt16(TskFileContent, 64);
            NumTasks = BitConverter.ToInt16(TskFileContent, 124);
        }

        /// <summary>
        /// Функция парсинга модуля
        /// </summary>
        private void ParseModuleTskFileContent()
        {
            // The system task file is named after the module number as four or more hex digits;
            // for example module 26 gives "1A", padded to "001A", so the path is
            // PathToBD\Task\001A.tsk.
            string str = ModuleNumber.ToString("X");
            if (str.Length < 4)
                str = str.PadLeft(4, '0');
            string path = PathToBD + "\\Task\\" + str + ".tsk";
            FileInfo fi = new FileInfo(path);
            // If that file does not exist, NumSysTasks stays 0 and no system tasks are added.
            if (fi.Exists)
            {
                int FLen = (int)fi.Length;
                BinaryReader Reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));
                byte[] ModuleTskFileContent = new byte[FLen];
                Reader.Read(ModuleTskFileContent, 0, FLen);
                Reader.Close();
                if (ModuleTskFileContent != null)
                {
                    // The task count of the system file is at offset 124, the same place as in the
                    // module file header.
                    NumSysTasks = BitConverter.ToInt16(ModuleTskFileContent, 124);
                    int tmpindx = TaskHeaderLen;
                    for (int ind = 0; ind < NumSysTasks; ind++)
                    {                    
                        TTaskDescriptor td = new TTaskDescriptor();
                        // System tasks are numbered from 0 by position, independently of the
                        // regular tasks, which also start at 0.
                        td.Num = ind;
                        td.ImSysTask = true;
                        td.ReadFrom(ModuleTskFileContent, tmpindx);
                        TAlgDescriptor ad = new TAlgDescriptor();
                        // Every task loads its algorithm file anew, even when several tasks share
                        // the same algorithm number.
                        ad.ReadFromFile(PathToBD, td.AlgNumber);
                        td.FillParamsFromAlg(ad);      
                        Tasks.Add(td);
                        // Tasks have variable size, so the next one starts after this header and
                        // its parameters; for example a task at 128 with 3 parameters is followed
                        // by one at 128 + 80 + 3 * 84 = 460.
                        tmpindx += TaskDescriptorLen + td.NumParams * ParamDescriptorLen;
                    }
                }
            }
        }

        /// <summary>
        /// Функция парсинга задачи
        /// </summary>
        private void ParseTskFileContent()
        {
            // Same walk as for system tasks, over the module file loaded by ReadFromFile.
            int tmpindx = TaskHeaderLen;
            for (int ind = 0; ind < NumTasks; ind++)
            {
                TTaskDescriptor td = new TTaskDescriptor();
                td.Num = ind;
                td.ReadFrom(this.TskFileContent, tmpindx);
                TAlgDescriptor ad = new TAlgDescriptor();
                ad.ReadFromFile(PathToBD, td.AlgNumber);
                td.FillParamsFromAlg(ad);
                Tasks.Add(td);
                tmpindx += TaskDescriptorLen + td.NumParams * ParamDescriptorLen;
            }
        }

        /// <summary>
        /// Функция создает информацию для файлы конфигурации
        /// </summary>
        /// <returns>Описание файла конфигурации.</returns>
        public string GetConfigContent()
        {
            // Wraps the fragments of all tasks in one Config root; tasks that return an empty
            // string add nothing.
            string rt = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><Config>";
            foreach (TTaskDescriptor td in Tasks)
            {
                rt += td.GetConfigContent();
            }
            rt += "</Config>";
            return rt;
        }

        /// <summary>
        /// Замена конфигурационного xml файла на библиотечный.
        /// </summary> 
        /// <param name="pelem">Библиотечный xml.</param>   
        /// <param name="nr">Нычальный узел конфигурационного xml</param>         
        private static void ConvertNode(XmlDocument Doc1, XmlElement pelem, XmlNode nr)
        {
            // Only Element and Property children are converted; other child nodes, such as the
            // Type nodes inside properties, are not copied.
            foreach (XmlNode xn in nr.ChildNodes)
            {
                XmlElement el = null;
                if (xn.LocalName == "Element")
                {
                    // New nodes are created by the document passed in, which must be the one that
                    // owns pelem, because AppendChild rejects nodes from another document.
                    el = Doc1.CreateElement("Element");
                    // Kind, display name and category move from attributes into Property children
                    // of the new element.
                    string elkind = xn.Attributes.GetNamedItem("kind").Value;
                    string elname = xn.Attributes.GetNamedItem("displayName").Value;
                    string elcat = xn.Attributes.GetNamedItem("category").Value;
                    XmlElement e;
                    e = Doc1.CreateElement("Property");
                    e.SetAttribute("name", "MasterOpc.Kind");
                    e.SetAttribute("value", elkind);
                    el.AppendChild(e);
                    e = Doc1.CreateElement("Property");
                    e.SetAttribute("name", "MasterOpc.NameInTree");
                    e.SetAttribute("value", elname);
                    el.AppendChild(e);
                    e = Doc1.CreateElement("Property");
                    e.SetAttribute("name", "MasterOpc.Category");
                    e.SetAttribute("value", elcat);
                    el.AppendChild(e);
                    e = Doc1.CreateElement("Property");
                    e.SetAttribute("name", "MasterOpc.Id");
                    // A new GUID is made on every conversion, so ids differ each time the library
                    // is built.
                    e.SetAttribute("value", Guid.NewGuid().ToString());
                    el.AppendChild(e);
                    // The element's children are converted into it before it is appended to its
                    // parent.
                    if (xn.HasChildNodes)
                    {
                        ConvertNode(Doc1,el,xn);
                    }
                    pelem.AppendChild(el);
                }
                else if (xn.LocalName == "Property")
                {
                    el = Doc1.CreateElement("Property");
                    XmlNode kindAttr = xn.Attributes.GetNamedItem("standartKind");
                    XmlNode valueAttr = xn.Attributes.GetNamedItem("defaultValue");
                    // Properties with a standartKind get a "Standard." name prefix; the rest keep
                    // their own name, and both take their value from defaultValue.
                    if (kindAttr != null)
                    {
                        el.SetAttribute("name", "Standard." + kindAttr.Value);
                        el.SetAttribute("value", valueAttr.Value);
                    }
                    else
                    {
                        XmlNode nameAttr = xn.Attributes.GetNamedItem("name");
                        el.SetAttribute("name", nameAttr.Value);
                        el.SetAttribute("value", valueAttr.Value);
                    }
                    pelem.AppendChild(el);
                }
            }
        }

        /// <summary>
        /// Create xml-document with library content.
        /// </summary>
        /// <returns>Data to write to the library file.</returns>
        public XmlDocument ConvertConfigToLib()
        {
            // The configuration text is parsed first so that ConvertNode can walk it as a node
            // tree.
            XmlDocument Doc1 = new XmlDocument();
            Doc1.LoadXml(this.GetConfigContent());

            XmlDocument Doc2 = new XmlDocument();

            // The output document gets a declaration and a Config root holding a single Library
            // element.
            XmlDeclaration xmldecl = Doc2.CreateXmlDeclaration("1.0", "utf-8", null);
            Doc2.AppendChild(xmldecl);
            XmlElement xelRoot = Doc2.CreateElement("Config");
            Doc2.AppendChild(xelRoot);

            XmlElement Library = Doc2.CreateElement("Library");
            Library.SetAttribute("name", "Библиотека");
            Library.SetAttribute("displayName", "Библиотека");
            xelRoot.AppendChild(Library);

            // The parsed document's LastChild is its Config root, which comes after the XML
            // declaration, so conversion starts at the task elements.
            ConvertNode(Doc2, Library, Doc1.LastChild);
            return Doc2;
        }
    }
}
