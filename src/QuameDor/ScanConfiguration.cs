/*
 * Keeps backscan progress in a Configuration store: a result per volume keyed by its GUID, a
 * status, total and completed volume counts, start and complete timestamps, and an optional end
 * time. Every per-volume read or write first reduces the volume name to an uppercase GUID through
 * GetGuidFromVolumeName, so a name it cannot parse is neither marked nor counted complete. Getters
 * turn a missing or mistyped value into a sentinel: -1 for counts, 0 for timestamps, UNSPECIFIED
 * for status and null for the end time. IsLegacyIsBackscanComplete walks the volumes reported by
 * Win32Interop and needs each one to carry the "Complete" marker.
 */
using Serilog;
using MivoRia;
using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace QuameDor
{
    public class ScanConfiguration
    {
        public static readonly string _fullVolumeScanName = CommonNames.configuration_FullVolumeScan;
        public static readonly string _backscanStatusName = "BackscanStatus";
        public static readonly string _backscanStartedTimeName = "BackscanStarted";
        public static readonly string _backscanCompleteTimeName = "BackscanComplete";
        public static readonly string _backscanEndTime = "BackscanEndTime";
        public static readonly string _totalVolumesName = "TotalVolumes";
        public static readonly string _volumesCompleteName = "VolumesComplete";
        /// <summary>
        /// Written for a finished volume; IsVolumeScanComplete compares with case-sensitive Equals,
        /// so any other text, such as an error from MarkVolumeScanError, reads as not complete.
        /// </summary>
        public static readonly string _volumeCompleteValue = "Complete";
        /// <summary>
        /// Set once at construction; every getter and setter goes through it.
        /// </summary>
        private Configuration _configuration;
        private static readonly string _modulename = "ScanConfiguration";

        public ScanConfiguration(Configuration configuration)
        {
            _configuration = configuration;
        }

        public static bool GetGuidFromVolumeName(string volume, out string guid)
        {
            guid = null;
            if (String.IsNullOrEmpty(volume))
            {
                Log.Logger.Warning(_modulename + ".GetGuidFromVolumeName: Empty volume input");
                return false;
            }
            // Group 2 is everything between "Volume{" and the last "}" after it, since the
            // captures are greedy; for example @"\\?\Volume{abc-def}\" gives "abc-def".
            Match match = Regex.Match(volume, @"(.*)Volume{(.+)}(.*)");
            if (!match.Success)
            {
                Log.Logger.Warning($"{_modulename}.{MethodBase.GetCurrentMethod().Name}: Could not get volume GUID from {volume}");
                return false;
            }

            // Uppercasing makes "abc-def" and "ABC-DEF" map to the same setting name, "ABC-DEF".
            string value = match.Groups[2].Value.ToUpper();
            if (string.IsNullOrEmpty(value))
            {
                Log.Logger.Error($"{_modulename}.{MethodBase.GetCurrentMethod().Name}: match groups returned an unexpected value for {volume}");    
                return false;
            }
            guid = value;

            return true;
        }
        
        public bool MarkVolumeScanComplete(string volume)
        {
            if (!GetGuidFromVolumeName(volume, out string guid))
            {
                Log.Logger.Warning($"{_modulename}.{MethodBase.GetCurrentMethod().Name}: Not marking {volume} complete");
                return false;
            }
        
            // The setting name is the GUID itself and its value the string "Complete".
            return _configuration.SetValue(guid, _volumeCompleteValue);
        }
        
        public bool MarkVolumeScanError(string volume, string error)
        {
            if (!GetGuidFromVolumeName(volume, out string guid))
            {
                Log.Logger.Warning($"{_modulename}.{MethodBase.GetCurrentMethod().Name}: Not marking {volume}");
                return false;
            }
        
            // Overwrites any earlier "Complete" under the same GUID, so the volume then reads as
            // incomplete.
            return _configuration.SetValue(guid, error);
        }

        public bool SetBackscanStatus(BackscanStatus status)
        {
            // Stored as an int, which is what GetBackscanStatus reads back.
            return _configuration.SetValue( _backscanStatusName, (int)status );
        }
        public BackscanStatus GetBackscanStatus()
        {
            // A missing value, a non-int value or one outside 0..MAX-1 (for example -1 or MAX
            // itself) all give UNSPECIFIED.
            if ( _configuration.GetIntValue(_backscanStatusName, out int status ) && status >=0 && status < (int)BackscanStatus.MAX )
            {
                return (BackscanStatus) status;
            }
            return BackscanStatus.UNSPECIFIED;
        }

        public bool ShouldScanVolumes()
        {
            //value can be an integer (GPO) or a string (gotten from a transition where it was set manually)
            if (_configuration.GetIntValue(ScanConfiguration._fullVolumeScanName, out int intValue))
            {
                // Only an int 0 or a string exactly "0" turns scanning off; the string is tried
                // only when the int read fails, so "00", " 0" or an int 2 all leave it on, as does
                // a missing setting.
                if (intValue== 0) return false;
            }
            else
            {
                if (_configuration.GetStringValue(ScanConfiguration._fullVolumeScanName, out string stringValue))
                {
                    if (stringValue.Equals("0")) return false;
                }
            }
            return true;
        }
        
        public bool IsVolumeScanComplete(string volume)
        {
            if (!GetGuidFromVolumeName(volume, out string guid))
            {
                Log.Logger.Warning($"{_modulename}.{MethodBase.GetCurrentMethod().Name}: Unexpected {volume} string");
                return false;
            }
        
            if (_configuration.GetStringValue(guid, out string value))
            {
                return value.Equals(_volumeCompleteValue);
            }
            return false;
        }

        public bool SetTotalVolumes(int volumes)
        {
            return _configuration.SetValue(_totalVolumesName, volumes);
        }

        //increment's the number of volumes that have been scanned this cycle
        //this is the api preferred was to increment the volume count, as it handles the
        //logic of knowing volume serial numbers etc.
        public bool IncrementVolumesCompleteCount()
        {
            // -1 means missing or not an int; any negative stored value restarts the count at 1,
            // while for example a stored 3 becomes 4.
            int count = GetVolumesCompleteCount();
            if (count < 0)
            {
                count = 1;
            }
            else count++;

            return SetVolumesCompleteCount(count); 
        }
        public bool SetVolumesCompleteCount(int volumes)
        {
            return _configuration.SetValue(_volumesCompleteName, volumes);
        }

        public int GetTotalVolumesCount()
        {
            if (_configuration.GetIntValue(_totalVolumesName, out int result) )
            {
                return result;
            }
            // -1 separates "not set" from a stored 0.
            return -1;
        }
        public int GetVolumesCompleteCount()
        {
            if (_configuration.GetIntValue(_volumesCompleteName, out int result))
            {
                return result;
            }
            return -1;
        }

        //represents UTC time
        public long GetBackscanTimeStarted()
        {
            // A value stored as an int instead of a long also fails GetLongValue and yields 0.
            if (_configuration.GetLongValue(_backscanStartedTimeName, out long value))
            {
                return value;
            }
            return 0;
        }
        public bool SetBackscanStarted(long timestamp)
        {
            return _configuration.SetValue(_backscanStartedTimeName, timestamp);
        }
        public DateTime? GetBackscanEndTime()
        {
            if (_configuration.GetStringValue(_backscanEndTime, out string endtime))
            {
                try
                {
                    // Parse reads the text written by SetBackscanEndTime with DateTime.ToString;
                    // both use the current culture, and the default format drops fractions of a
                    // second.
                    return DateTime.Parse(endtime);
                }
                catch (Exception ex)
                {
                    // A value that cannot be parsed is logged and then treated like a missing one.
                    Log.Logger.Error($"{_modulename}: Cannot parse backscan end time {endtime}: {ex.Message}");
                }
            }
            return null;
        }
        public bool IsVolumeGuid(string volumeId)
        {
            // Anchored 8-4-4-4-12 hex form with no braces, so "{...}"-wrapped or whole volume
            // paths do not match; a null volumeId throws from IsMatch.
            string pattern = @"^[A-Fa-f0-9]{8}-[A-Fa-f0-9]{4}-[A-Fa-f0-9]{4}-[A-Fa-f0-9]{4}-[A-Fa-f0-9]{12}$";
            Regex regex = new Regex(pattern,RegexOptions.IgnoreCase);
            return regex.IsMatch(volumeId);
        }
        public bool SetBackscanEndTime(DateTime? backscanEndTime)
        {
            if (backscanEndTime.HasValue)
            {
                return _configuration.SetValue(ScanConfiguration._backscanEndTime, backscanEndTime.ToString());
            }
            else
            {
                // Clearing the setting makes GetBackscanEndTime return null afterwards.
                return _configuration.DeleteValue(ScanConfiguration._backscanEndTime);
            }
        }

        //represents UTC time
        public long GetBackscanTimeComplete()
        {
            if (_configuration.GetLongValue(_backscanCompleteTimeName, out long value))
            {
                return value;
            }
            return 0;
        }
        public bool SetBackscanTimeComplete(long timestamp)
        {
            return _configuration.SetValue(_backscanCompleteTimeName, timestamp);
        }

        /// <summary>
        /// This will check every volume to see if it's actually finished. This means that
        /// it MUST have the status of COMPLETE, and must be REAL (have a GUID).
        /// If there are no volumes, this returns false.
        /// </summary>
        public bool IsLegacyIsBackscanComplete()
        {
            string[] volumes = Win32Interop.GetVolumes();
            // No volumes, or a failed query, counts as not complete rather than trivially
            // complete.
            if ((volumes is null)||(volumes.Length==0))
            {
                Log.Logger.Warning(_modulename+".IsLegacyIsBackscanComplete: Could not get volumes");
                return false;
            }
            foreach(string volume in volumes)
            {
                // Stops at the first volume that is not complete; an unparsable volume name also
                // counts as not complete.
                if (!IsVolumeScanComplete(volume))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
