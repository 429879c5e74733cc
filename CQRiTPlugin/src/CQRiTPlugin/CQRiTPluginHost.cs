using System.Collections.Generic;
using IR.Integriti.Integration.Interface;

namespace CQRiTPlugin
{
    //! [PluginHostClass]
    /**
    This class implements the @link IR.Integriti.Integration.Interface.IPluginHost IPluginHost @endlink interface.
    It is used for loading the plugin and returning the plugin's description to the host application upon request.
    */
    public class CQRiTPluginHost : IPluginHost
    {

        /// <summary>
        /// Retrieves the list of plugin descriptions provided by this plugin
        /// </summary>
        /// <returns>List of plugin descriptions</returns>
        public List<IPluginDescription> GetPluginDescriptors()
        {
            // Creates a new description on every call. Connection state lives in static fields, so
            // all instances share it.
            return new List<IPluginDescription> { new CQRiTPluginDescription() };
        }


    }
}
