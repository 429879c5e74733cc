using System.Collections.Generic;
using IR.Integration.CQRiTPlugin;
using IR.Integriti.Integration.Interface;

namespace CQRiTPlugin
{
    /// <summary>
    /// Entry point the host uses to discover the plugin descriptions in this assembly.
    /// </summary>
    public class CQRiTPluginHost : IPluginHost
    {

        /// <summary>
        /// There has to be a host out there to let everyone know what there is to load
        /// </summary>
        /// <returns></returns>
        public List<IPluginDescription> GetPluginDescriptors()
        {
            //	Make sure that you add your own plugin to the master list!
            return new List<IPluginDescription>() { new CQRiTPluginDescription(),   };
        }
    }

}
