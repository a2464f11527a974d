// A plain stand-in for the host program's plug-in contract, which cannot be had. It holds only the
// members that OmnichannelSyncPlugin implements.
using System;
using System.Collections.Generic;

namespace InventoryPlusPlugIn
{
    public enum PluginType
    {
        DESKTOP_TOOLS
    }

    public class PluginEventArgs : EventArgs
    {
    }

    public interface IVisualPlugin
    {
        string Name { get; }
        byte[] image { get; }
        List<PluginType> Extention { get; }
        dynamic param { get; set; }
        int Permission { get; }
        event EventHandler<PluginEventArgs> RaisePluginEvent;
        void Proc();
        void Func(dynamic paramIn);
        object GetView();
        object GetView(dynamic paramIn);
    }
}
