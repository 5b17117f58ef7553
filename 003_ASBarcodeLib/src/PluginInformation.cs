using System.Collections.Generic;
using AutoScan.BarcodeScanningCommon;

namespace ASBarcodeLib
{
    /// <summary>
    /// A plug-in assembly found by the recogniser loader, with its recognizers or the error that
    /// stopped it loading.
    /// </summary>
    public class PluginInformation
    {
        public string PluginName { get; set; } = string.Empty;
        public string PluginVersion { get; set; } = string.Empty;
        public string PluginErrorMessage { get; set; } = string.Empty;
        public List<IRecognizer> Recognizers { get; } = new List<IRecognizer>();
    }
}
