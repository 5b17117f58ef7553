using System;
using System.IO;
using System.IO.Abstractions;
using System.Threading;
using ASBarcodeLib;
using AutoScan.BarcodeScanningCommon;
using Microsoft.Extensions.Logging;

namespace AutoScan {
  /// <summary>
  /// Starts the AutoScan service with the ini file named by the first argument, and files the
  /// images dropped in the low-level folder until it is stopped.
  /// </summary>
  static class Program {
    static void Main(string[] args) {
      AutoscanIniFileReader ini;
      using (var iniStream = File.OpenRead(args[0])) {
        ini = new AutoscanIniFileReader(iniStream);
      }
      using (var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole())) {
        IAutoscanBackgroundRecogniser recogniser = new AutoscanBackgroundRecogniser(
          loggerFactory.CreateLogger<AutoscanBackgroundRecogniser>(), new FileSystem(), ini,
          new AsBarcodeDecoder(RecogniserLoader.GetRecogniser()));
        while (true) {
          foreach (var file in recogniser.ReadyToScan()) {
            recogniser.DecodeFile(file);
          }
          recogniser.MoveCompletedImages();
          recogniser.MoveFailed();
          recogniser.MoveUnprocessed();
          recogniser.CleanUp();
          Thread.Sleep(TimeSpan.FromSeconds(5));
        }
      }
    }
  }
}
