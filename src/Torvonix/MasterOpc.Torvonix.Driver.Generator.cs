/*
 * Supplies the driver's description text from a file built into this assembly. Each read of
 * Description opens the embedded Config.xml resource, looked up under the namespace of
 * DescriptionGenerator, and returns its whole contents, so every read fetches the resource anew
 * and nothing is cached between reads.
 */
using System;
using System.IO;

using InSAT.MasterOpc.Common;

namespace MasterOpc.Torvonix
{
    public class DescriptionGenerator : IDescriptionGenerator
    {
        //-----------------------------------------------------------
        //    *** DescriptionGenerator Constructor ***
        //-----------------------------------------------------------
        public DescriptionGenerator()
            : base()
        { }

        //-----------------------------------------------------------
        //    *** Private Service Method ***
        //-----------------------------------------------------------
        private static Stream GetResourceStream(Type type, string filename)
        {
            // This overload prefixes filename with the type's namespace, so the resource must be
            // named MasterOpc.Torvonix.Config.xml; a missing resource gives null, which the
            // StreamReader constructor rejects with an exception.
            return type.Assembly.GetManifestResourceStream(type, filename);
        }

        //-----------------------------------------------------------
        //    *** Interface Public Members ***
        //-----------------------------------------------------------
        public string Description
        {
            get
            {
                string fileName = "Config.xml";

                // Disposing the reader also closes the resource stream it wraps, on each read.
                using (StreamReader reader = new StreamReader(GetResourceStream(typeof(DescriptionGenerator), fileName)))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
