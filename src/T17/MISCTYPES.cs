/*
 * Shared small types: a struct pairing an archive's ordinal with its number in the controller, and
 * enums naming device kinds, channel value kinds and archive periods.
 */
using System;
using InSAT.MasterOpc.Common;
using FirebirdSql.Data.FirebirdClient;
using System.Windows.Forms;
using SerialStreamReader;

namespace MasterOpc.T17
{
    public struct TArchCont
    {
        public int ContNumber; // номер архива в контроллере (порядковый)
        public int NumberInContr;
    }

    public enum TTeconType { Unknown, Tecon10b, Tecon10r, Tecon17 };

}

namespace MasterOpc.T19
{
    public enum ChannelT19Type { Boolean, Float, Integer, String, Date, Time };
    public enum TArchType { None, Hour, Day, Month, Interval, t30 }


}
