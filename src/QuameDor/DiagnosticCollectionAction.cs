/*
 * Gathers a diagnostic bundle into a fresh folder under the app-data path and zips it into
 * log_collection.zip beside that folder. RunLogCollection drives every step in a fixed order: it
 * writes systeminfo.txt (process details, WMI tables and captured command output), exports
 * registry keys to .reg files, copies crash dumps, event logs and the Swell log files, writes
 * events.json and the orphaned native image stats, then zips and deletes the folder.
 * RunDiagnosticProcess runs external commands either into a shared StreamWriter or left to write
 * their own files, and GetWMIInfo turns WMI query results into text tables. Most failures are
 * logged and skipped, so a bundle can be partial.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Serilog;
using MivoRia;

namespace QuameDor
{
namespace Actions
{
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DiagnosticCollectionAction
{
#region Private Members
    /// <summary>
    /// Prefix for every log message written by this class.
    /// </summary>
    static readonly string _moduleName = "DiagnosticCollection";
    /// <summary>
    /// Shared width for the centred command headers and the footer, so each command section in
    /// systeminfo.txt is framed by lines of equal length.
    /// </summary>
    static readonly int _headerSize = 120;
    static readonly string _footer = new string('=', _headerSize);
    /// <summary>
    /// 40 * 1024 * 1024 = 41,943,040 bytes; a dump of exactly this size is still copied because the
    /// check below uses &lt;=.
    /// </summary>
    static readonly int _dumpSizeLimit = 40 * 1024 * 1024; // 40mb

#endregion //Private Members

#region Private Methods

    /// <summary>
    /// Runs each command in list order and waits for it before starting the next. With OutputStream
    /// set, standard output is captured into that stream between a centred header and a footer;
    /// without it, output is not redirected and the command is expected to write its own files. A
    /// command that fails to start is logged and the loop moves on, and a non-zero exit code only
    /// produces a warning.
    /// </summary>
    public static void RunDiagnosticProcess(LogCollection LogProcesses)
    {
        // The presence of OutputStream picks the mode.
        if (LogProcesses.OutputStream != null)
        {
            // The writer is not disposed here; the caller owns it and closes it.
            StreamWriter writer = LogProcesses.OutputStream;
            foreach (var command in LogProcesses.Commands)
            {
                try
                {
                    // Header is the file name and arguments centred in '=' padding, e.g. "====
                    // fltmc instances ====" scaled to 120 characters.
                    writer.WriteLine(CenterTextWithPadding(command.Filename, command.CommandLine, '=', _headerSize));
                    using (Process process = new Process())
                    {
                        // Shell execution must be off for standard output to be redirected.
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.FileName = command.Filename;
                        process.StartInfo.Arguments = command.CommandLine;
                        process.StartInfo.RedirectStandardOutput = true;
                        // Each line is written as it arrives on a background thread; at end of
                        // stream Data is null and WriteLine(null) writes an empty line.
                        process.OutputDataReceived += (sender, e) =>
                        {
                            writer.WriteLine(e.Data);
                        };

                        Log.Logger.Information($"{_moduleName}: Running diagnostic {command.Filename} {command.CommandLine}");

                        // Start the process
                        bool started = process.Start();

                        // Begin asynchronous reading of the output stream
                        if (started)
                            process.BeginOutputReadLine();

                        // Wait for the process to finish
                        process.WaitForExit();

                        // Capture the Exit Code for later use.
                        int exitCode = process.ExitCode;
                        // A non-zero exit is only logged; the captured output and the footer are
                        // still written.
                        if (exitCode != 0)
                        {
                            Log.Logger.Warning($"{_moduleName}: Command: {command.Filename} exited with {exitCode}");
                        }
                        // The parameterless WaitForExit also waits for the asynchronous output
                        // handlers to finish, so the footer follows the command's last output
                        // line.
                        writer.WriteLine(_footer);
                    }
                }
                catch (Exception e) when (e is InvalidOperationException || e is Win32Exception)
                {
                    // If the start fails, the header has already been written, so that section in
                    // the file has no footer.
                    Log.Logger.Warning($"{_moduleName}: {e}");
                }
            }
        }
        else
        {
            // Without redirection the child shares this process's standard streams, so only side
            // effects such as files it writes are kept.
            foreach (var command in LogProcesses.Commands)
            {
                using (Process process = new Process())
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = command.Filename;
                    process.StartInfo.Arguments = command.CommandLine;

                    Log.Logger.Information($"{_moduleName}: Running diagnostic {command.Filename} {command.CommandLine}");

                    // Only the start and the wait are guarded here; the Process setup above it
                    // sits outside the try.
                    try
                    {
                        process.Start();

                        process.WaitForExit();

                        int exitCode = process.ExitCode;
                        if (exitCode != 0)
                        {
                            Log.Logger.Warning($"{_moduleName}: Command: {command.Filename} {command.CommandLine} exited with {exitCode}");
                        }
                    }
                    catch (Exception e) when (e is InvalidOperationException || e is Win32Exception)
                    {
                        // Only the command is logged, not the exception text.
                        Log.Logger.Warning($"{_moduleName}: Failed to run command {command.Filename} {command.CommandLine}");
                    }


                }
            }
        }
    }

    /// <summary>
    /// Converts bytes to mebibytes rounded to two decimals, e.g. 1,572,864 / 1,048,576 = 1.5.
    /// </summary>
    private static double BytesToMB(Int64 bytes)
    {
        return Math.Round(bytes / (1024.0 * 1024.0), 2);
    }
    /// <summary>
    /// Writes a header and then details of the current process: version, runtime, account, command
    /// line, memory, CPU and the full environment.
    /// </summary>
    private static void GetQuameDorInfo(StreamWriter output)
    {
        // One Process snapshot supplies the start time and the memory, thread and handle counters
        // below.
        Process me = Process.GetCurrentProcess();
        output.WriteLine("==================== QuameDor info ====================\n");

        //  Version info
        output.WriteLine($"{me.ProcessName} {SwellCommon.GetExecutableVersion()} running on {Environment.OSVersion} with {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
        //  Who we're running as
        output.WriteLine($"PID is {Environment.ProcessId}, started at {me.StartTime}");
        output.WriteLine("Running under " + System.Security.Principal.WindowsIdentity.GetCurrent().Name + " on " + Environment.MachineName);
        //  command line
        output.WriteLine("Command line is " + Environment.CommandLine);
        //  Performance info
        output.WriteLine($"Working set MB (private / private + shared / private + shared max): {BytesToMB(me.PrivateMemorySize64)} / {BytesToMB(me.WorkingSet64)} / {BytesToMB(me.PeakWorkingSet64)}");
        // These counters describe this process only, not the machine.
        output.WriteLine($"Priority class: {me.PriorityClass}");
        output.WriteLine($"Thread count: {me.Threads.Count}");
        output.WriteLine($"Handle count: {me.HandleCount}");
        output.WriteLine($"User processor time: {me.UserProcessorTime}");
        output.WriteLine("Environment: ");
        // Every environment variable of this process is written as an indented "KEY = value" line.
        foreach (System.Collections.DictionaryEntry item in System.Environment.GetEnvironmentVariables())
        {
            output.WriteLine($"    {item.Key} = {item.Value}");
        }
    }
    /// <summary>
    /// Queries every instance of className and keeps only the listed properties, as trimmed
    /// strings. Output depends on the number of rows: "No data available" for none, one "Property:
    /// value" line per property for one, and a padded pipe-separated table for more. With
    /// rowFilters, only instances whose Caption equals a filter (case-insensitive) are kept. Errors
    /// are logged and a blank line always ends the section.
    /// </summary>
    private static void GetWMIInfo(StreamWriter output, string className, IReadOnlyCollection<string> properties, List<string>? rowFilters = null)
    {
        try
        {
            // className goes into the WQL text as is; the query runs only when Get() is called
            // below.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT * FROM {className}");
            // The section header is written before the query runs, so a query that throws leaves
            // the header followed only by the trailing blank line.
            output.WriteLine($"\n==================== {className} ====================\n");
            // Determine column widths based on the selected properties
            Dictionary<string, int> columnWidths = new Dictionary<string, int>();
            // Rows are buffered in full because column widths are only known once every value has
            // been seen.
            List<Dictionary<string, string>> rowsList = new List<Dictionary<string, string>>();

            // Add column headers to the table
            foreach (string property in properties)
            {
                // Widths start at the header length, so a column is never narrower than its name.
                columnWidths[property] = property.Length;
            }

            // Each instance becomes one row dictionary keyed by property name.
            foreach (ManagementObject queryObject in searcher.Get())
            {
                Dictionary<string, string> rowDictionary = new Dictionary<string, string>();

                //  Apply filters if supplied
                if (rowFilters != null)
                {
                    // A row is kept if any filter matches; the loop checks all filters without
                    // stopping early.
                    bool bIncludeRow = false;
                    // Filtering always reads the Caption property, whatever properties were
                    // requested.
                    string captionValue = queryObject["Caption"].ToString();

                    // e.g. with filter "System", a Caption of "system" matches because case is
                    // ignored.
                    foreach (string filter in rowFilters)
                    {
                        if (String.Compare(captionValue, filter, ignoreCase: true) == 0)
                            bIncludeRow = true;
                    }

                    // Skipped rows never reach rowsList, so they neither print nor widen any
                    // column.
                    if (!bIncludeRow)
                        continue;   //  Caption didn't match - skip this record.
                }
                // Add empty values for each selected property
                foreach (string property in properties)
                {
                    // Pre-filling "" gives every row a key for each property, which the printing
                    // loops index directly even when a value is null or its lookup throws.
                    rowDictionary[property] = "";
                }

                // Update column widths and row values
                foreach (string property in properties)
                {
                    // Each property is guarded separately so one failing lookup leaves "" in that
                    // cell and the rest of the row still filled.
                    try
                    {
                        //  Store each value as a string.
                        string convertedValue;
                        // Indexing by a name the class does not define throws and lands in the
                        // catch below.
                        var value = queryObject[property];
                        // A null value keeps the "" placeholder and leaves the column width
                        // unchanged.
                        if (value == null)
                            continue;   //  Skip - no (printable) value for this property on this record

                        // Array elements are joined with ", " after each one and the Trim below
                        // removes only the final space, e.g. {"a", "b"} becomes "a, b,".
                        if (value is Array)
                        {
                            //  If the value is an array, treat it specially
                            StringBuilder sb = new StringBuilder();
                            foreach (var element in (Array)value)
                            {
                                sb.Append(element.ToString());
                                sb.Append(", ");
                            }
                            convertedValue = sb.ToString();
                        }
                        else
                        {
                            //  Special case for values that look like they are times or dates, converting these from the WMI datetime format to a
                            //  date string.
                            if (property.ToLower().Contains("time") || property.ToLower().Contains("date"))
                            {
                                // Names such as UserModeTime and KernelModeTime also contain
                                // "time", so non-date values reach this parse as well and keep
                                // their raw text if it throws.
                                try
                                {
                                    // The DMTF datetime string is turned into a DateTime and
                                    // formatted with the current culture's default format.
                                    convertedValue = ManagementDateTimeConverter.ToDateTime(value.ToString()).ToString();
                                }
                                catch (Exception)
                                {
                                    //  Unable to convert to datetime, just use the value.
                                    convertedValue = value.ToString();
                                }
                            }
                            else
                                convertedValue = value.ToString();

                        }

                        //  Trim extra whitespace
                        convertedValue = convertedValue.Trim();

                        // The cell value replaces the "" placeholder set above.
                        rowDictionary[property] = convertedValue;
                        // e.g. a "Name" column (width 4) that sees "svchost.exe" grows to width
                        // 11.
                        columnWidths[property] = Math.Max(columnWidths[property], convertedValue.Length);
                    }
                    catch (Exception ex)
                    {
                        //  Some properties throw when accessed on some machines.
                        Log.Logger.Error($"{_moduleName}: Could not get WMI {className}:{property}. {ex.Message}");
                    }
                }

                // The row is added even if every property failed, giving a row of empty cells.
                rowsList.Add(rowDictionary);
            }

            // Format and print the table
            if (rowsList.Count == 0)
            {
                // Also printed when filters removed every instance.
                output.WriteLine("No data available");
            }
            else if (rowsList.Count == 1)
            {
                foreach (string property in properties)
                {
                    // A single row is printed vertically, so the computed widths are not used.
                    output.WriteLine($"{property}: {rowsList[0][property]}");
                }

            }
            else
            {
                // Header line: each name padded to its column width and followed by " | ",
                // including the last column.
                StringBuilder sbRow = new StringBuilder();

                foreach (string property in properties)
                {
                    sbRow.Append(property.PadRight(columnWidths[property]));
                    sbRow.Append(" | ");
                }
                output.WriteLine(sbRow.ToString());
                // The one builder is reused for every line, so it is cleared before each.
                sbRow.Clear();

                // Print separator line
                foreach (string property in properties)
                {
                    // The dash run matches the column width so separators line up with headers and
                    // cells.
                    sbRow.Append(new string('-', columnWidths[property]));
                    sbRow.Append(" | ");
                }
                output.WriteLine(sbRow.ToString());

                // Print data rows
                foreach (Dictionary<string, string> row in rowsList)
                {
                    sbRow.Clear();

                    foreach (string property in properties)
                    {
                        // Since each width is the maximum seen, PadRight only ever adds spaces and
                        // cells line up.
                        sbRow.Append(row[property].PadRight(columnWidths[property]));
                        sbRow.Append(" | ");
                    }
                    output.WriteLine(sbRow.ToString());
                }
            }

        }
        catch (Exception ex)
        {
            // Rows are only printed after the loop, so a failure during the query loses the whole
            // table, not just the failing row.
            Log.Logger.Error($"{_moduleName}: Could not get WMI {className}. {ex.Message}");
        }
        // Written on both success and failure to separate sections.
        output.WriteLine();
    }

    /// <summary>
    /// Doubles single quotes so the value can sit inside a single-quoted PowerShell string, e.g.
    /// C:\it's becomes C:\it''s; null stays null and then interpolates as an empty string.
    /// </summary>
    private static string? EscapePowerShell(string? value)
    {
        return value?.Replace("'", "''");
    }
    #endregion //Private Methods

#region Public Methods

    /// <summary>
    /// Returns false only when the temporary folder cannot be created or the zip cannot be written;
    /// other failed steps are logged and collection continues with what was gathered.
    /// </summary>
    public static bool RunLogCollection()
    {
        //  Write systeminfo.txt to a temporary directory
        Log.Logger.Information($"{_moduleName}: Collecting systeminfo.txt");
        // A random name gives each run its own new subfolder under the app-data path.
        String tempDir = Path.Combine(SwellCommon.GetAppDataPath(), Path.GetRandomFileName());

        try
        {
            Directory.CreateDirectory(tempDir);
        }
        catch (Exception e)
        {
            Log.Logger.Error($"{_moduleName}: Unable to create diagnostic collection directory: {e.Message}");
            // Nothing has been written yet, so there is nothing to clean up.
            return false;
        }

        String systemInfoPath = Path.Combine(tempDir, "systeminfo.txt");
        // The writer must be closed before the zip is built, which the end of this using block
        // ensures; the share flags still let other processes read, write or delete the file while
        // it is open.
        using (StreamWriter fileStream = new StreamWriter(systemInfoPath, new FileStreamOptions {
            Access = FileAccess.Write,
            Mode = FileMode.Append,
            Share = FileShare.Read | FileShare.Write | FileShare.Delete
        }))
        {
            // Sections appear in systeminfo.txt in the order of the calls below.
            GetQuameDorInfo(fileStream);
                        
            // Supplies the install folder used in several PowerShell commands below.
            RegistryConfiguration registry = RegistryConfiguration.Instance;

            // Each call appends one WMI section with the listed properties in the listed order as
            // columns.
            GetWMIInfo(fileStream, "Win32_ComputerSystem", new List<string> {"Domain", "Name", "Manufacturer", "Model", "TotalPhysicalMemory", "SystemType" });
            GetWMIInfo(fileStream, "Win32_OperatingSystem", 
                new List<string> {
                    "Name", "Version", "BuildNumber", "RegisteredUser", "FreePhysicalMemory", "InstallDate", "LastBootUpTime", "LocalDateTime",
                    "OSLanguage", "OSType", "SystemDevice", "SystemDirectory", "FreePhysicalMemory", "FreeSpaceInPagingFiles", "TotalVisibleMemorySize"
                });
            GetWMIInfo(fileStream, "Win32_Processor", new List<string> { "Caption", "DeviceID", "Manufacturer", "MaxClockSpeed", "Name", "NumberOfCores", "NumberOfLogicalProcessors" });
            GetWMIInfo(fileStream, "Win32_Volume", new List<string> { "Caption", "DriveType", "FileSystem", "FreeSpace", "Capacity", "Label", "BlockSize", "BootVolume", "SystemVolume" });
            GetWMIInfo(fileStream, "Win32_DiskPartition", 
                new List<string> { 
                    "DiskIndex", "Caption", "Description", "Bootable", "BootPartition", "BlockSize", "Size", "StartingOffset"
                });
            GetWMIInfo(fileStream, "Win32_DiskDrive",
                new List<string> {
                    "Caption", "DeviceID", "Model", "Partitions", "BytesPerSector", "Size","MediaType", "CapabilityDescriptions"
                });

            GetWMIInfo(fileStream, "Win32_StartupCommand",
                new List<string> {
                    "Name", "User", "Command", "Location"
                });
            GetWMIInfo(fileStream, "Win32_Service",
                new List<string>
                {
                    "ProcessId",
                    "State",
                    "StartMode",
                    "Status",
                    "AcceptStop",
                    "ExitCode",
                    "Name",
                    "DisplayName",
                    "PathName"
                });
            // Only processes whose Caption is one of the four filter names are listed here;
            // tasklist /v below covers the full process list.
            GetWMIInfo(fileStream, "Win32_Process", new List<string> {
                "Caption",
                "ProcessId",
                "ParentProcessId",
                "SessionId",
                "CreationDate",
                "CommandLine",
                "HandleCount",
                "ThreadCount",
                "WorkingSetSize",
                "PeakWorkingSetSize",
                "UserModeTime",
                "KernelModeTime"
            }, new List<string> {"QuameDor.exe", "SwellUpdate.exe", "System", "System Idle Process"}); //   Filter processes
            
            // Commands whose standard output is captured into systeminfo.txt after the WMI
            // sections.
            LogCollection cmdList = new LogCollection();
            cmdList.Commands = new List<CommandToLog> {
                new CommandToLog{Filename="netsh", CommandLine = "winhttp show proxy"},
                new CommandToLog{Filename="fltmc", CommandLine = "instances"},
                new CommandToLog{Filename="dotnet", CommandLine = "--info"},
                new CommandToLog{Filename="tasklist", CommandLine = "/v"},
                new CommandToLog{Filename="powershell", CommandLine = $"Get-ChildItem -Recurse '{EscapePowerShell(registry.GetInstallFolder())}'"},
                new CommandToLog{Filename="powershell", CommandLine = $"Get-ChildItem -Recurse '{EscapePowerShell(Path.Combine(SwellCommon.GetAppDataPath(), "data"))}'"},
                new CommandToLog{Filename="powershell", CommandLine = $"Get-ChildItem '{EscapePowerShell(Path.Combine(Environment.GetEnvironmentVariable("WINDIR"), "minidump"))}'"},
                new CommandToLog{Filename="powershell", CommandLine = $"(Get-Item '{EscapePowerShell(Path.Combine(registry.GetInstallFolder(), "QuameDor.exe"))}').VersionInfo.FileVersion"},
                new CommandToLog{Filename="powershell", CommandLine = $"(Get-Item '{EscapePowerShell(Path.Combine(registry.GetInstallFolder(), "SWLib.dll"))}').VersionInfo.FileVersion"},
                new CommandToLog{Filename="powershell", CommandLine = $"(Get-Item '{EscapePowerShell(Path.Combine(registry.GetInstallFolder(), "e_sqlite3.dll"))}').VersionInfo.FileVersion"},
                new CommandToLog{Filename="powershell", CommandLine = $"(Get-Item '{EscapePowerShell(Path.Combine(Environment.GetEnvironmentVariable("WINDIR"), "system32", "drivers", "SWAgent.sys"))}').VersionInfo.FileVersion"},
                new CommandToLog{Filename="powershell", CommandLine = $"Get-ChildItem '{EscapePowerShell(Path.Combine(Environment.GetEnvironmentVariable("WINDIR"), "MEMORY.DMP"))}'"}
            };
            // Setting the stream selects the capturing mode of RunDiagnosticProcess.
            cmdList.OutputStream = fileStream;
            RunDiagnosticProcess(cmdList);
        }
        // Runs after systeminfo.txt is closed; each reg export writes its own .reg file into the
        // temporary folder, so no OutputStream is set.
        LogCollection cmdSecondList = new LogCollection();
        cmdSecondList.Commands = new List<CommandToLog> {
            new CommandToLog{Filename="reg", CommandLine = $"export HKLM\\Software\\Alrelio {Path.Combine(tempDir, "swell.reg")}"},
            new CommandToLog{Filename="reg", CommandLine = $"export HKLM\\SYSTEM\\CurrentControlSet\\Services\\SWAgent {Path.Combine(tempDir, "alrelio_driver.reg")}"},
            new CommandToLog{Filename="reg", CommandLine = $"export HKLM\\SYSTEM\\CurrentControlSet\\Services\\AlrelioForwarder {Path.Combine(tempDir, "alrelio_service.reg")}"},
            new CommandToLog{Filename="reg", CommandLine = $"export HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall {Path.Combine(tempDir, "uninstall.reg")}"},
            new CommandToLog{Filename="reg", CommandLine = $"export HKLM\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall {Path.Combine(tempDir, "uninstallwow64.reg")}"},
            new CommandToLog{Filename="reg", CommandLine = $"export \"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" {Path.Combine(tempDir, "internet.reg")}"},
            new CommandToLog{Filename="reg", CommandLine = $"export \"HKLM\\Software\\Microsoft\\Windows\\Windows Error Reporting\\LocalDumps\\QuameDor.exe\" {Path.Combine(tempDir, "swell_wer.reg")}"},
            new CommandToLog{Filename="reg", CommandLine = $"export \"HKLM\\software\\microsoft\\windows nt\\currentversion\\image file execution options\" {Path.Combine(tempDir, "ifeo.reg")}"},
            new CommandToLog{Filename="reg", CommandLine = $"export \"HKLM\\software\\microsoft\\windows nt\\currentversion\\AppCompatFlags\\Custom\" {Path.Combine(tempDir, "appcompat.reg")}"}
        };
        // A key that cannot be exported only produces a warning and the remaining exports still
        // run.
        RunDiagnosticProcess(cmdSecondList);

        //  Look for crash dumps
        var dumpTargetDir = Path.Combine(tempDir, "dumps");
        try
        {
            Log.Logger.Information($"{_moduleName}: Collecting minidumps");

            // The dumps folder is created before the registry lookup, so it exists even when no
            // dump is found.
            Directory.CreateDirectory(dumpTargetDir);
            try
            {
                // Dumps are located only through the LocalDumps key for QuameDor.exe. Without
                // that key, no dumps are collected.
                using (Microsoft.Win32.RegistryKey? dumpKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting\\LocalDumps\\QuameDor.exe"))
                {
                    if (dumpKey != null)
                    {
                        Log.Logger.Information($"{_moduleName}: Collecting QuameDor.exe dump");

                        // DumpFolder is the value Windows Error Reporting uses as the local dump
                        // location for this executable.
                        string? dumpFolder = (string?)dumpKey.GetValue("DumpFolder");
                        // The pattern is matched case-insensitively, so QuameDor_1.DMP and
                        // quamedor.dmp both match.
                        string[] dumps = Directory.GetFiles(dumpFolder, "quamedor*.dmp", new System.IO.EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive });
                        foreach (var dump in dumps)
                        {
                            try
                            {
                                // Oversized dumps are skipped individually; existing copies are
                                // overwritten.
                                if (new FileInfo(dump).Length <= _dumpSizeLimit)
                                    File.Copy(dump, Path.Combine(dumpTargetDir, Path.GetFileName(dump)), true);
                                else
                                    Log.Logger.Warning($"{_moduleName}: Not copying {dump} -- above limit of 40mb.");
                            }
                            catch (Exception e)
                            {
                                // One failed copy does not stop the remaining dumps.
                                Log.Logger.Warning($"{_moduleName}: Unable to copy dump {dump}: {e.Message}");
                            }
                        }
                    }
                    else
                    {
                        // Without the key the dump step ends here, leaving the dumps folder empty.
                        Log.Logger.Warning($"{_moduleName}: Can't open QuameDor.exe dump key");
                    }
                }
            }
            catch (Exception e)
            {
                // Covers a failed key open, value read or folder listing; copies already made are
                // kept.
                Log.Logger.Error($"{_moduleName}: Unable to open SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting\\LocalDumps\\QuameDor.exe: {e.Message}");
            }
        }

        catch (Exception e)
        {
            // If the dumps folder cannot be created, the registry lookup is skipped entirely.
            Log.Logger.Warning($"{_moduleName}: Unable to create target directory for dump collection: {e.Message}");
        }

        // Event logs go into their own winevt subfolder of the bundle.
        var evtxTargetDir = Path.Combine(tempDir, "winevt");
        Log.Logger.Information($"{_moduleName}: Collecting Windows event logs");
        Directory.CreateDirectory(evtxTargetDir);

        // Each log is copied separately, so one that cannot be read only skips that file.
        var evtxNameList = new List<string> { "Application.evtx", "System.evtx", "Setup.evtx" };
        var winEvtSourceDir = Path.Combine(Environment.GetEnvironmentVariable("WINDIR"), "system32", "winevt", "Logs");
        foreach (var evt in evtxNameList)
        {
            try
            {
                // Copied from %WINDIR%\system32\winevt\Logs, overwriting any earlier copy.
                File.Copy(Path.Combine(winEvtSourceDir, evt), Path.Combine(evtxTargetDir, Path.GetFileName(evt)), true);
            }
            catch (Exception e)
            {
                Log.Logger.Warning($"{_moduleName}: Unable to collect event logs: {e.Message}");
            }
        }

        // Capture and archive the swell logs...
        Log.Logger.Information($"{_moduleName}: Stopping and re-starting kernel trace to collect Swell logs");
        // Kernel tracing is switched off while the log folder is listed and copied, and switched
        // back on after the last file is copied, or after a failed listing or copy, which ends
        // the copying.
        DriverConnection.GetInstance().SWEnableKernelTrace(false);
        // Log folder under the app-data path.
        String logDir = Path.Combine(SwellCommon.GetAppDataPath(), "logs");
        try
        {
            // Only files directly in the folder are taken, not subfolders.
            String[] logFiles = Directory.GetFiles(logDir);
            foreach (var logFile in logFiles)
            {
                // Log files land in the root of the bundle beside systeminfo.txt.
                File.Copy(logFile, Path.Combine(tempDir, Path.GetFileName(logFile)), true);
            }
        }
        catch (Exception e)
        {
            Log.Logger.Warning($"{_moduleName}: Unable to collect Swell logs: {e.Message}");
        }

        // Runs whether or not the copy succeeded, since the catch above swallows its exception.
        DriverConnection.GetInstance().SWEnableKernelTrace(true);


        //  Collect "events" from the Forwarder
        try
        {
            // Filled by GetCounters along with the counter values.
            UInt64 paBootTime = 0;
            Dictionary<string, UInt64> counters = new Dictionary<string, UInt64>();
            bool bPaSucceeded = PerformanceCounters.GetCounters(true, counters, out paBootTime, out DateTime paWallTimeOfBoot);

            // Only when the counters were read is a telemetry event queued, so it is included in
            // the events serialized below.
            if (bPaSucceeded)
            {
                // generate a performance counter info event
                var perfInterval = new TelemetryInterval(paBootTime, 0);
                // The event goes to the same shared queue that Serialize reads next.
                ForwarderEventsQueue queue = ForwarderEventsQueue.GetInstance();
                queue.AddTelemetryPerformanceCounters(paWallTimeOfBoot, perfInterval, counters, PerformanceCounters.CountersRevision);
            }
            //  Grab the serialized event list from the Forwarder
            List<ForwarderEventsQueue.HostEvents> hostEvents = new List<ForwarderEventsQueue.HostEvents>();
            // Serialize fills the list passed in.
            ForwarderEventsQueue.GetInstance().Serialize(hostEvents);

            var serializeOptions = new JsonSerializerOptions
            {
                WriteIndented = true
            };
            // Indented JSON keeps events.json readable.
            String serializedEvents = JsonSerializer.Serialize(hostEvents, serializeOptions);

            String eventsJsonFile = Path.Combine(tempDir, "events.json");
            // CreateNew throws if the file exists; the folder is new, so the file is created
            // fresh.
            using (StreamWriter sw = new StreamWriter(eventsJsonFile, new FileStreamOptions
            {
                Access = FileAccess.Write,
                Mode = FileMode.CreateNew,
                Share = FileShare.Read | FileShare.Write | FileShare.Delete
            }))
            {
                sw.Write(serializedEvents);
            }
        }
        catch (Exception e)
        {
            // Covers both the counter and the serialization steps; the bundle is still zipped
            // without events.json.
            Log.Logger.Error($"{_moduleName}: Failed to write events: {e.Message}");
        }

        // Blocks until the async collection finishes so its file is in the folder before zipping.
        HashWorker.CollectOrphanedNativeImagesStat(Path.Combine(tempDir, "orphaned_native_images.txt")).GetAwaiter().GetResult();

        //  Write the zip...
        var logFilePath = Path.Combine(SwellCommon.GetAppDataPath(), "log_collection.zip");
        try
        {
            // CreateFromDirectory throws if the destination exists, so an older bundle is removed
            // first.
            if (File.Exists(logFilePath))
                File.Delete(logFilePath);

            // The zip holds the folder's contents, not the random-named folder itself.
            System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, logFilePath);
            Log.Logger.Information($"{_moduleName}: Wrote log_collection.zip");
        }
        catch (Exception e)
        {
            Log.Logger.Error($"{_moduleName}: Failed to write log_collection.zip: {e.Message}");
            // The finally block below still runs, so the temporary folder is removed even on
            // failure.
            return false;
        }
        finally
        {
            //  Remove the temporary directory and contents...
            try
            {
                // The temporary folder is removed on success and failure alike; errors during
                // deletion are ignored.
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch (Exception)
            {
                //  No-op.
            }
        }

        // Only the zip step decides the result; earlier partial failures still return true.
        return true;
    }

    /// <summary>
    /// Centres "filename command" in paddingChar to exactly totalLength. Example: "fltmc instances"
    /// is 15 characters, (120 - 15) / 2 = 52 on each side, and the tail adds 120 - 104 - 15 = 1
    /// more, giving 52 + 15 + 53 = 120.
    /// </summary>
    private static string CenterTextWithPadding(string filename, string command, char paddingChar, int totalLength)
    {
        string headerText = filename + " " + command;
        
        // Text of totalLength or more is returned unpadded and may exceed the footer width.
        if (headerText.Length >= totalLength)
        {
            // If the text is already longer than the total length, return it as is.
            return headerText;
        }

        // Calculate how much padding is needed on each side.
        int paddingLength = (totalLength - headerText.Length) / 2;

        // Create the padding strings.
        string padding = new string(paddingChar, paddingLength);

        // Combine the text with the padding to center it.
        return padding + headerText + padding + new string(paddingChar, totalLength - padding.Length * 2 - headerText.Length);    //  Need this to account for odd vs. even lengths of the original text.
    }

#endregion //Public Methods

}   //  DiagnosticCollection class

}   //  Actions namespace
}   //  QuameDor namespace
