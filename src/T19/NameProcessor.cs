/*
 * Helpers for derived classes. ProcessName strips trailing NUL characters and escapes XML special
 * characters. GetFullFN finds an .alg file named by a number in the subfolders of a database's Alg
 * directory.
 */
using System;
using InSAT.MasterOpc.Common;
using System.IO;

namespace MasterOpc.T19
{
    public class NameProcessor
    {
        public NameProcessor()
        {
        }
        protected string ProcessName(string name)
        {
            // The ampersand is replaced first, so the entities added afterwards are not escaped
            // again.
            return name.TrimEnd('\0').Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
        /// <summary>
        /// Pads the number to at least four uppercase hex digits, so 26 looks for 001A.alg. It
        /// searches only one folder level below Alg, returns the first match, and returns null if
        /// there is none.
        /// </summary>
        protected string GetFullFN(string _PathToBD, int number)
        {
            string HexNumber = number.ToString("X");
            if (HexNumber.Length < 4)
            {
                while (HexNumber.Length < 4) HexNumber = "0" + HexNumber;
            }
            string searchName = HexNumber + ".alg";

            DirectoryInfo dir = new DirectoryInfo(_PathToBD + "\\Alg");
            foreach (System.IO.DirectoryInfo di in dir.GetDirectories())
            {
                foreach (FileInfo fi in di.GetFiles("*.alg"))
                {
                    if (fi.Name == searchName)
                    {
                        return _PathToBD + "\\Alg\\" + di.Name + "\\" + searchName;

                    }
                }
            }
            return null;
        }
    }
}
