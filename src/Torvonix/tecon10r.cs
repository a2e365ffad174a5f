using InSAT.MasterOpc.Common;
using FirebirdSql.Data.FirebirdClient;
using System.Windows.Forms;
using SerialStreamReader;


using MasterOpc.T19;
using MasterOpc.T17;

namespace MasterOpc.Torvonix
{
}
