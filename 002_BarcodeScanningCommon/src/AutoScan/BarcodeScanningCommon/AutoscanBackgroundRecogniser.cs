/*
 * Tracks the image files found in the low-level folder and, after barcode decoding, routes each
 * one to the decoded or problems folder. The filesToScan list keeps its entries between calls, and
 * each entry carries a Status that the methods read and change. ReadyToScan adds entries or resets
 * them to Waiting, and DecodeFile marks them ScanSuccess or ScanFailed. MoveCompletedImages,
 * MoveFailed and MoveUnprocessed move the files and mark the entries Completed once handled, and
 * CleanUp then drops the Completed entries. Successful images are named by AutoScanFileNamer, and
 * a per-page trimmed image is used in place of the original when it exists.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Collections.Generic;
using AutoScan.BarcodeScanningCommon.Enums;
using Microsoft.Extensions.Logging;

namespace AutoScan.BarcodeScanningCommon
{
    public class AutoscanBackgroundRecogniser : IAutoscanBackgroundRecogniser
    {
        /// <summary>
        /// {0} takes the valid barcode count and {1} the entity name, e.g. "2 barcode numbers
        /// found"; the other two formats take the entity name first.
        /// </summary>
        private const string FailureReasonMultipleBarcodesFormat = "{0} {1} numbers found";
        private const string FailureReasonNoAcceptable = "No acceptable {0} numbers found.";
        private const string FailureReasonBarcodesFoundNoAcceptable = "No acceptable {0} numbers found. Invalid barcodes found: {1}";

        private readonly IAutoscanIniFileReader config;
        private readonly ILogger<AutoscanBackgroundRecogniser> log;
        private readonly IFileSystem fileSystem;
        private readonly IBarcodeDecoder decoder;
        
        /// <summary>
        /// Entries are added only by ReadyToScan and removed only by CleanUp, so a file's status
        /// and attempt count survive between scan rounds.
        /// </summary>
        private List<ToBeDecodedFile> filesToScan = new List<ToBeDecodedFile>();
        
        public AutoscanBackgroundRecogniser(
            ILogger<AutoscanBackgroundRecogniser> logger,
            IFileSystem fileSystem,
            IAutoscanIniFileReader iniFileReader,
            IBarcodeDecoder barcodeDecoder
        )
        {
            config = iniFileReader;
            log = logger;
            this.fileSystem = fileSystem;
            decoder = barcodeDecoder;
        }

        /// <summary>
        /// Filtered and sorted again on each enumeration, oldest creation time first. Files that
        /// already hold a decoded response are left out, so a successful file is not decoded twice.
        /// A failed file stores no response, so it is picked up again once it is reset to Waiting.
        /// </summary>
        private IEnumerable<ToBeDecodedFile> SortedFilesToScan =>
            filesToScan.Where( f => f.Status == FileStatus.Waiting && f.DecodedResponse == null ).OrderBy( f => f.File.CreationTime );

        public bool LowLevelExists => fileSystem.Directory.Exists(config.LowLevelFolder);

        /// <summary>
        /// Decodes one tracked file and records the outcome on it. The request takes the full path,
        /// a rotation read from the file name and the configured barcode type flags. Only a
        /// successful response is stored on the file, and that removes the file from
        /// SortedFilesToScan.
        /// </summary>
        public BarcodeDecodeResponse DecodeFile(ToBeDecodedFile toScanFile)
        {
            var request = new BarcodeDecodeRequest
            {
                FileName = toScanFile.File.FullName,
                RotationAngle = RotationAngleFromFileName( toScanFile.File.Name ),
                BarcodeFlags = config.BarcodeTypesCode
            };

            toScanFile.Status = FileStatus.Scanning;
            // The attempt is counted before decoding, so a decode call that throws still counts;
            // MoveUnprocessed gives up on a file after more than three attempts.
            toScanFile.DecodeAttempts++;
            var decodedResponse = decoder.Decode(request);
            // A null reply is replaced by a default response whose Ok is false, so it follows the
            // failure path.
            if ( decodedResponse == null)
                decodedResponse = new BarcodeDecodeResponse();

            if ( !decodedResponse.Ok )
            {
                toScanFile.Status = FileStatus.ScanFailed;
                toScanFile.ReasonMessage = decodedResponse == null 
                    ? " Decoded failed to respond to request." 
                    : decodedResponse.BarcodeCount == 0
                        ? " No acceptable barcode barcodes found."
                        : string.Empty;
            }
            else
            {
                decodedResponse.FileName = toScanFile.File.FullName;
                toScanFile.DecodedResponse = decodedResponse;
                toScanFile.Status = FileStatus.ScanSuccess;
            }
            
            return decodedResponse;

        }

        /// <summary>
        /// Reads the number between the first '[' and the first ']' in the name: "page[90].tif"
        /// gives 90, while "page.tif", "a]b[" and "x[abc].tif" all give 0.
        /// </summary>
        private int RotationAngleFromFileName(string name)
        {
            int open = name.IndexOf('[');
            int close = name.IndexOf(']');
            if ( open < 0 || close < 0 || open > close )
                return 0;

            return Int32.TryParse( name.Substring( open + 1, close - open - 1 ), out int angle ) ? angle : 0;
        }

        /// <summary>
        /// Returns an empty list when the low-level folder is missing. Otherwise each matching file
        /// that is not yet tracked is added, with names compared ignoring case. Each tracked file
        /// that is found again is reset to Waiting whatever its current status. The sorted view is
        /// then returned.
        /// </summary>
        public IEnumerable<ToBeDecodedFile> ReadyToScan()
        {
            var readyToScan = new List<ToBeDecodedFile>();
            if( !LowLevelExists )
                return readyToScan;
            
            // The search pattern is the file-name part of the ini scan-to entry, such as "*.tif".
            var found = fileSystem.DirectoryInfo.New( config.LowLevelFolder ).GetFiles(config.ScanToFileSearchStr);
            foreach (var file in found)
            {
                var existing = filesToScan.FirstOrDefault( 
                        existing => existing.File.Name.Equals( file.Name, StringComparison.InvariantCultureIgnoreCase ) 
                    );
                if ( existing == null )
                    filesToScan.Add( new ToBeDecodedFile(file));
                else 
                    existing.Status = FileStatus.Waiting;
            }

            return SortedFilesToScan;
        }


        /// <summary>
        /// A barcode is valid when it matches any configured wildcard rule and its length lies
        /// between DigitsMin and DigitsMax inclusive; with the defaults of 2 and 32, "7" fails on
        /// length. The result is lazy, so each enumeration runs the checks again.
        /// </summary>
        private IEnumerable<string> ValidBarcodes( IEnumerable<string> barcodes )
        {
            var rules = config.AllowedBarcodeRules;
            return barcodes
                .Where( b => MatchBarcodeUtility.Matches( b, rules ) )
                .Where( m => m.Length >= config.DigitsMin && m.Length <= config.DigitsMax );
        }
        
        /// <summary>
        /// Handles every ScanSuccess entry, naming it from the file's creation time and the
        /// document type BestMatch picks for the decoded height. No valid barcode sends the file to
        /// problems, one sends it to decoded, and more follow the configured multi-decode mode. The
        /// single, alias and duplicate helpers catch and log failed file operations, so the entry
        /// is still marked Completed after a failed move. MultiBarcodeMoveToProblems has no catch,
        /// so an exception there leaves the loop before the entry is marked.
        /// </summary>
        public void MoveCompletedImages()
        {
            var successes = filesToScan.Where(f => f.Status == FileStatus.ScanSuccess);

            foreach (var success in successes)
            {
                var nameGenerator = new AutoScanFileNamer(
                    success.File.CreationTime,
                    config.ScannerId,
                    config.DocumentTypes.BestMatch( success.DecodedResponse.HeightMM ),
                    success.File.Extension
                );

                if ( success.DecodedResponse.RotationAngle != 0 )
                    log.LogInformation( $"Note: image rotated {success.DecodedResponse.RotationAngle}" );
                
                var validBarcodes = ValidBarcodes(success.DecodedResponse.BarcodeList);
                int validCount = validBarcodes.Count();

                // With zero valid barcodes, MultiBarcodeMoveToProblems writes the no-acceptable
                // reason, listing every raw barcode found.
                if ( validCount == 0  )
                    MultiBarcodeMoveToProblems( success, validBarcodes, validCount );
                else if ( validCount == 1 )
                    SingleBarcodeMoveToDecoded( success, nameGenerator.FileNameFor( validBarcodes.First() ) );
                else // a few options here depending on decoded type
                {
                    switch (config.AutoProcessMultiDecode)
                    {
                        case AutoProcessMultiDecodeType.None:
                            MultiBarcodeMoveToProblems( success, validBarcodes, validCount );
                            break;
                        case AutoProcessMultiDecodeType.Duplicate:
                            MultiBarcodeDuplicateToDecoded( success, nameGenerator, validBarcodes );
                            break;
                        case AutoProcessMultiDecodeType.Alias:
                            MultiBarcodeAliasToDecoded( success, nameGenerator, validBarcodes );
                            break;
                    }
                }

                success.Status = FileStatus.Completed;
            }
        }

        /// <summary>
        /// Maps each barcode to its .asa name inside the decoded folder and passes that path to the
        /// action; this is used both to write the aliases and to delete them again.
        /// </summary>
        private void PerformAsaAction(IEnumerable<string> barcodes, AutoScanFileNamer namer, Action<string> action)
        {
            foreach (var b in barcodes)
            {
                var aliasName = namer.AsaNameFor(b);
                var aliasPath = Path.Combine(config.DecodedFolder, aliasName);
                action.Invoke(aliasPath);
            }
        }

        /// <summary>
        /// The first valid barcode names the image moved to the decoded folder, and each further
        /// barcode gets a .asa text file holding that target name. With barcodes A, B and C, the
        /// image takes the A name, and the B and C .asa files each contain it.
        /// </summary>
        private void MultiBarcodeAliasToDecoded(ToBeDecodedFile successful, AutoScanFileNamer namer, IEnumerable<string> validBarcodes)
        {
            string targetFile = namer.FileNameFor( validBarcodes.FirstOrDefault() );
            var aliasBarcodes = validBarcodes.Skip(1);

            var trimmedName = AutoScanFileNamer.TrimmedName( successful.File.FullName, successful.DecodedResponse.PageNo );
            var trimmedInfo = fileSystem.FileInfo.New(trimmedName);

            string trimmedMove = string.Empty;

            try
            {
                PerformAsaAction( aliasBarcodes, namer, (path)=>
                {
                    fileSystem.File.WriteAllText( path, targetFile );
                    log.LogInformation($"{successful.File.FullName} aliased to {targetFile} as {path}");
                });

                var targetPath = Path.Combine( config.DecodedFolder, targetFile );

                // A trimmed page image takes the original's place: it is moved to the target and
                // the original is deleted.
                if (trimmedInfo.Exists)
                {
                    trimmedInfo.MoveTo( targetPath );
                    successful.File.Delete();
                    trimmedMove = "Trimmed version of ";
                }
                else
                    successful.File.MoveTo(targetPath);

                log.LogInformation($"{trimmedMove} {successful.File.FullName} moved to {targetPath}");
            }
            catch (Exception ex)
            {
                log.LogError($"Failed to alias images for file {successful.File.Name} with {ex.Message}" );
                // tidy up the aliases made
                PerformAsaAction( aliasBarcodes, namer, (path) =>
                {
                    var info = fileSystem.FileInfo.New(path);
                    if (info.Exists)
                        info.Delete();
                });
            }
        }

        /// <summary>
        /// Copies go to temporary ".___" names first and are renamed only after every copy succeeds;
        /// the source is deleted only after every rename, so a failed run keeps the scanned image.
        /// </summary>
        private void MultiBarcodeDuplicateToDecoded(ToBeDecodedFile successful, AutoScanFileNamer namer, IEnumerable<string> validBarcodes)
        {
            var copiedPaths = new List<string>();
            var trimmedName = AutoScanFileNamer.TrimmedName( successful.File.FullName, successful.DecodedResponse.PageNo );
            var trimmedInfo = fileSystem.FileInfo.New(trimmedName);

            try
            {
                foreach (var barcode in validBarcodes)
                {
                    var name = namer.FileNameFor(barcode);
                    var path = Path.Combine(config.DecodedFolder, name);

                    // The path is recorded before copying, so the catch block also removes a
                    // partly written temporary copy.
                    copiedPaths.Add( path );

                    // Each copy comes from the trimmed page image when it exists and otherwise
                    // from the original; an existing temporary file is overwritten.
                    if (trimmedInfo.Exists)
                        trimmedInfo.CopyTo(Path.ChangeExtension(path,".___"),true);
                    else 
                        successful.File.CopyTo(Path.ChangeExtension(path,".___"),true);

                }
                
                foreach (var path in copiedPaths)
                {
                    var fileinfo = fileSystem.FileInfo.New(Path.ChangeExtension(path,".___"));
                    fileinfo.MoveTo(path);
                    log.LogInformation( $"{successful.File.FullName} moved to {path}");
                }

                successful.File.Delete();
                if ( trimmedInfo.Exists )
                    trimmedInfo.Delete();

            }
            catch (Exception ex)
            {
                log.LogError($"Failed to duplicate images for file {successful.File.Name} with {ex.Message}" );
                
                // tidy up the copies made
                foreach (var path in copiedPaths)
                {
                    var fileinfo = fileSystem.FileInfo.New(Path.ChangeExtension(path,".___"));
                    fileinfo.Delete();
                }
            }
        }
 
        /// <summary>
        /// Used for zero valid barcodes as well as for several. With valid barcodes the reason
        /// reads like "3 barcode numbers found", and without them it lists all raw barcodes. Any
        /// same-named file in problems is deleted first, and the image's trimmed files are removed.
        /// The image is then moved, and a .scn result file is written beside it.
        /// </summary>
        private void MultiBarcodeMoveToProblems(ToBeDecodedFile successful, IEnumerable<string> validBarcodes, int validBarcodeCount)
        {
           successful.ReasonMessage = validBarcodes.Any() 
               ? string.Format( FailureReasonMultipleBarcodesFormat, validBarcodeCount, config.FriendlyEntityName )
               : string.Format( FailureReasonBarcodesFoundNoAcceptable, config.FriendlyEntityName, successful.DecodedResponse.AllBarcodes );

            string filenameToWrite = Path.Combine(config.ProblemsFolder, successful.File.Name );
            if ( File.Exists( filenameToWrite ) )
                fileSystem.File.Delete( filenameToWrite );

            DeleteTrimmedFilesFor( successful.File.FullName );
            
            successful.File.MoveTo( filenameToWrite );
            WriteScanResult( successful, validBarcodes, Path.ChangeExtension(filenameToWrite, ".scn") );
            log.LogInformation( $"{successful.File.FullName} moved to problems: {successful.ReasonMessage}");
        }

        /// <summary>
        /// For "C:\ll\scan.tif" the trimmed name is "C:\ll\scan.0.trimmed", so the search is
        /// "scan*.trimmed" in "C:\ll"; this also matches the trimmed files of other names that
        /// begin with "scan".
        /// </summary>
        private IEnumerable<string> GetTrimmedFileList(string fileName)
        {
            var fileDir = Path.GetDirectoryName(fileName);
            string trimmedName = AutoScanFileNamer.TrimmedName(fileName, 0);
            // We can't just check .1.trimmed because we don't know how many pages were in the file
            // So we have to search. We'll extract the extension so the search is optimal, then
            // Search for fileName because it's less likely to falsly match another file
            var trimmedExtn = Path.GetExtension(trimmedName);
            var fileNameNoExtn = Path.GetFileNameWithoutExtension(trimmedName);
            var basicNameNoExtn = Path.GetFileNameWithoutExtension(fileNameNoExtn);
            var searchName = basicNameNoExtn + "*";
            var searchStr = searchName + trimmedExtn;
            return fileSystem.Directory.EnumerateFiles(fileDir, searchStr);
        }

        public void DeleteTrimmedFilesFor(string fileName)
        {
            var trimmedFiles = GetTrimmedFileList(fileName);
            foreach (var trimmedFile in trimmedFiles)
            {
                fileSystem.File.Delete(trimmedFile);
            }
        }
        
        /// <summary>
        /// Keeps only the valid values under each key of the decoded barcode groups and drops keys
        /// left empty: {"k": ["123", "X"]} with valid "123" gives {"k": ["123"]}. With no valid
        /// barcodes the dictionary stays empty, so the result file carries only the reason.
        /// </summary>
        private void WriteScanResult(ToBeDecodedFile successful, IEnumerable<string> validBarcodes, string path)
        {
            var result = new ScanResultText( fileSystem, path );
            var filteredBarcodes = new Dictionary<string, string[]>();
            if ( validBarcodes.Any() ) // filter invalids
            {
                foreach (string key in successful.DecodedResponse.Barcodes.Keys)
                {
                    var value = successful.DecodedResponse.Barcodes[key];
                    var filteredValue = value.Where(c => validBarcodes.Contains(c));
                    if ( filteredValue.Any() )
                    {
                        filteredBarcodes[key] = filteredValue.ToArray();
                    }
                }
            }

            result.FromResponse(filteredBarcodes, successful.ReasonMessage);
            result.Write();
        }

        private void SingleBarcodeMoveToDecoded( ToBeDecodedFile decodedFile, string fileName )
        {
            // A null name does nothing, leaving the file where it is while it is still marked
            // Completed; so does a failed move, which is logged.
            if (fileName != null)
            {
                var destination = Path.Combine(config.DecodedFolder, fileName);
                // When the trimmed file for the decoded page exists, it becomes the decoded image
                // and the original is deleted.
                var trimmedName = AutoScanFileNamer.TrimmedName(decodedFile.File.FullName, decodedFile.DecodedResponse.PageNo);
                try
                {
                    if ( fileSystem.File.Exists(trimmedName))
                    {
                        fileSystem.File.Move(trimmedName, destination);
                        fileSystem.File.Delete(decodedFile.File.FullName);
                    }
                    else 
                        decodedFile.File.MoveTo(destination);
                
                    log.LogInformation($"{decodedFile.File.FullName} moved to {destination}");
                }
                catch (Exception ex)
                {
                    log.LogError($"Failed to move file {decodedFile.File.Name} to {destination} with {ex.Message}");
                }
            }
        }

        public void MoveFailed()
        {
            var failed = filesToScan.Where(f => f.Status == FileStatus.ScanFailed);
            foreach (ToBeDecodedFile failedFile in failed)
            {
                // An empty reason is replaced by a generic one, so the result file always states a
                // reason.
                string reason = string.IsNullOrEmpty(failedFile.ReasonMessage) ? " Reason for failure is not known" : failedFile.ReasonMessage;
                MoveFailedToProblems(failedFile, reason);
            }
        }

        public void MoveUnprocessed()
        {
            // Selects files with four or more decode attempts that never ended as ScanFailed or
            // ScanSuccess.
            var undecoded = filesToScan.Where(f => f.Status != FileStatus.ScanFailed 
                                                   && f.Status != FileStatus.ScanSuccess 
                                                   && f.DecodeAttempts > 3);
            foreach (ToBeDecodedFile undecodedFile in undecoded)
            {
                string reason = " Image could not be checked for barcodes.";
                MoveFailedToProblems(undecodedFile, reason);
            }
        }

        /// <summary>
        /// Moves the image to the problems folder and writes the reason to a .scn file with the
        /// same base name. On success the entry is marked Completed, so CleanUp forgets it. Any
        /// error marks it HandlingException with the message; no status filter in this class
        /// selects that status, and only ReadyToScan can reset the entry to Waiting.
        /// </summary>
        private void MoveFailedToProblems(ToBeDecodedFile failed, string reason)
        {
            string destination = Path.Combine(config.ProblemsFolder,failed.File.Name); 
            string destinationResultFile = Path.ChangeExtension( destination, ".scn" );

            try
            {
                fileSystem.File.Move(failed.File.FullName, destination);
                ScanResultText.WriteFailed(fileSystem, destinationResultFile, reason );

                log.LogInformation($"{failed.File.FullName} moved to problems: {reason}");
                failed.Status = FileStatus.Completed;
            }
            catch (Exception ex)
            {
                failed.Status = FileStatus.HandlingException;
                failed.ReasonMessage = "Move to Problems Folder caused:" + ex.Message;
                log.LogError( $"{failed.File.FullName} {failed.ReasonMessage}");
            }
        }

        public void CleanUp()
        {
            // ToArray takes a snapshot first, because removing items from filesToScan while
            // enumerating the lazy Where over it would throw.
            var completed = filesToScan.Where(f => f.Status == FileStatus.Completed).ToArray();
            foreach (ToBeDecodedFile removeMe in completed)
            {
                filesToScan.Remove(removeMe);
            }
        }
    }
}
