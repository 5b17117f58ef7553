/*
 * Checks the recogniser loader: its default recogniser reads a drawn page, recognisers are listed
 * and fetched by their full type name, and a plug-in file that cannot load is reported while later
 * plug-ins still load. The last test replaces the loader's private static plug-in list with an
 * empty one, so the tests in this class share state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ASBarcodeLib;
using AutoScan.BarcodeScanningCommon;
using Xunit;

namespace AutoScan.Tests
{
    public class LoaderTests
    {
        /// <summary>
        /// Full type name under which the loader lists and hands out the plug-in's factory.
        /// </summary>
        const string Spire4 = "AutoScan.Plugin.Spire4.Spire4RecogniserFactory";

        [Fact]
        public void TheLoadedRecogniserDecodesACode128Png()
        {
            var file = Pages.Save(Pages.Draw("INV-000123"), Pages.TempFolder(), "page.png");

            // Reads page 0 with an empty region, which means the whole page, no rotation and no
            // barcode flags.
            var response = RecogniserLoader.GetRecogniser().DecodeImage(file, 0, new ImageRegion(), 0, 0);

            Assert.True(response.Ok, response.ErrorMessage);
            Assert.Equal(new[] { "INV-000123" }, response.BarcodeList.ToArray());
        }

        [Fact]
        public void ARecogniserListedByNameIsHandedOutByThatName()
        {
            Assert.Contains(Spire4, RecogniserLoader.ListRecognizers());

            Assert.Equal(Spire4, RecogniserLoader.GetRecogniser(recognizerName: Spire4)?.GetType().FullName);
            // An unknown name gives null instead of some other recogniser.
            Assert.Null(RecogniserLoader.GetRecogniser(recognizerName: "AutoScan.Plugin.None"));
        }

        [Fact]
        public void APluginFileThatIsNoAssemblyShowsInTheErrorsAndTheNextPluginIsHandedOut()
        {
            // Start from an empty loader, so that the failed plug-in is the first one recorded.
            typeof(RecogniserLoader).GetProperty("Plugins", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new List<PluginInformation>());
            var folder = Pages.TempFolder();
            File.WriteAllText(Path.Combine(folder, "Autoscan.Plugin.Broken.dll"), "not an assembly");

            // The broken file's error is recorded first, and refreshing the test's own folder then
            // adds the working plug-in.
            RecogniserLoader.RefreshPluginsAt(folder);
            RecogniserLoader.RefreshPluginsAt(AppDomain.CurrentDomain.BaseDirectory);

            var error = Assert.Single(RecogniserLoader.ListRecognizerErrors());
            Assert.StartsWith("Autoscan.Plugin.Broken: ", error);
            // The failed entry is passed over, and the working factory is handed out.
            Assert.Equal(Spire4, RecogniserLoader.GetRecogniser()?.GetType().FullName);
        }
    }
}
