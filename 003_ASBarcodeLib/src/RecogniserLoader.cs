using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AutoScan.BarcodeScanningCommon;

namespace ASBarcodeLib
{
    public static class RecogniserLoader
    {
        /// <summary>
        /// Load AutoScan recogniser code modules found in the application directory
        /// </summary>
        private static IEnumerable<PluginInformation> LoadRecogniserPlugins(string path)
        {
            RecognizerPath = path;

            if (!Directory.Exists(path)) return Plugins;

            var pluginFiles = Directory.GetFiles(path, "Autoscan.Plugin.*.dll");
            foreach (var dllFile in pluginFiles)
            {
                // if the file is already loaded, skip it
                if (Plugins.Any(r => r.PluginName.Equals(Path.GetFileNameWithoutExtension(dllFile), StringComparison.InvariantCultureIgnoreCase))) continue;

                var pluginInfo = new PluginInformation { PluginName = Path.GetFileNameWithoutExtension(dllFile) };

                try
                {
                    var plugin = Assembly.LoadFile(dllFile);
                    // Only concrete classes that implement the interface directly or by
                    // inheritance are kept; each needs a public parameterless constructor.
                    var types = plugin.GetTypes().Where(t => t.GetInterfaces().Contains(typeof(IRecognizer)) && !t.IsAbstract).ToList();
                    pluginInfo.PluginVersion = plugin.GetName().Version.ToString();
                    // A plugin with no recognizer types and no error is not recorded at all.
                    if (types.Count > 0)
                    {
                        foreach (var type in types) pluginInfo.Recognizers.Add((IRecognizer)Activator.CreateInstance(type));
                        Plugins.Add(pluginInfo);
                    }
                }
                catch (ReflectionTypeLoadException ex)
                {
                    pluginInfo.PluginErrorMessage = String.Join(",", ex.LoaderExceptions.Select(e => e.Message).ToArray());
                    // Failed plugins are still recorded, which also blocks a later retry of the
                    // same file name.
                    Plugins.Add(pluginInfo);
                }
                catch (Exception ex)
                {
                    pluginInfo.PluginErrorMessage = ex.Message;
                    Plugins.Add(pluginInfo);
                }
            }
            return Plugins;
        }

        private static List<PluginInformation> Plugins { get; set; } = new List<PluginInformation>();

        public static string RecognizerPath { get; set; } = String.Empty;

        /// <summary>
        /// If required, initialise the plugins using the default location
        /// </summary>
        /// <param name="path">If supplied, specifies a file path which will override the default</param>
        public static IEnumerable<PluginInformation> InitPlugins(string path = "")
        {
            // Any earlier load, even one holding only failed plugins, makes this return null
            // instead of the list and skips the path argument.
            if (Plugins.Count > 0) return null;

            if (String.IsNullOrEmpty(path)) path = AppDomain.CurrentDomain.BaseDirectory;
            return LoadRecogniserPlugins(path);
        }

        /// <summary>
        /// List all successfully instantiated recogniser modules
        /// </summary>
        public static IEnumerable<string> ListRecognizers()
        {
            InitPlugins();
            var recognizers = Plugins.SelectMany(r => r.Recognizers).Select(p => p.GetType().FullName).ToArray();
            return recognizers;
        }

        /// <summary>
        /// List error messages from plugin instantiation
        /// </summary>
        public static IEnumerable<string> ListRecognizerErrors()
        {
            InitPlugins();
            // Successful plugins are left out by testing whether the error message has any
            // characters.
            var messages = Plugins.Where(r => r.PluginErrorMessage.Any())
                .Select(r => r.PluginName + ": " + r.PluginErrorMessage);

            return messages;
        }

        /// <summary>
        /// Load any further recognizers found at the defined path
        /// </summary>
        /// <param name="path"></param>
        public static void RefreshPluginsAt(string path)
        {
            LoadRecogniserPlugins(path);
        }

        /// <summary>
        /// Get a single recognizer from the collection, or return null
        /// </summary>
        /// <param name="pluginName"></param>
        /// <param name="recognizerName">Fully-qualified recognizer name</param>
        public static IRecognizer GetRecogniser(string pluginName = "", string recognizerName = "")
        {
            InitPlugins();
            IEnumerable<PluginInformation> plugins = null;

            if (!String.IsNullOrEmpty(pluginName)) plugins = Plugins.Where(r => r.PluginName == pluginName);
            else plugins = Plugins;

            // With no recognizer name this picks the first recognizer of the matching plugins, in
            // load order.
            if (String.IsNullOrEmpty(recognizerName)) return plugins.SelectMany(r => r.Recognizers).FirstOrDefault();

            // A name without a dot is given the plugin namespace prefix, so "Code39" becomes
            // "AutoScan.Plugin.Code39".
            if (!recognizerName.Contains(".")) recognizerName = "AutoScan.Plugin." + recognizerName;
            // The match is on the recognizer's full type name, as ListRecognizers lists it.
            return plugins.SelectMany(r => r.Recognizers).FirstOrDefault(p => p.GetType().FullName == recognizerName);
        }
    }
}
