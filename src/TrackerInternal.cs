/*
 * Does the tracking work on the queue's worker thread: it starts and stops the TBApp library for
 * one module at a time, sends events at once or appends them to a delimited log file, and on a
 * later day sends that file's saved events as one batch. _module is the shared state: null means
 * not started, and every tracking path checks it. Registry values under RegistryKey switch the
 * tracker off, force immediate sends, trigger syncs and turn on debug message boxes. Debug
 * messages always go to a temp file as well.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using Trackerbird.Tracker;
using System.Reflection;
using System.Linq;

namespace ZenroRen
{
    /// <summary>
    /// used to wrap the tracker napi to prevent it from executing on the calling thread
    /// </summary>
    internal class TrackerInternal
    {

        /// <summary>
        /// Settings are read from this key in the 32-bit registry view, per user first and then per
        /// machine; see ReadRegistryObject.
        /// </summary>
        private const string RegistryKey = "Software\\Pelnero Dental Systems, Inc.\\Pelnero\\General";
        private const string CEIPDisabled = "DisableCEIP";
        private const string SNTrack = "CheckSerial";
        private const string DebugClient = "DebugTracker";
        private const string TrackNow = "TrackNow";
        private const string SubmitNowRegValue = "SubmitNow";
        private const string SubmissionURL = "analytics01.tracker.example";
        private const string ProductID = "YOUR_PRODUCT_ID";
        /// <summary>
        /// Separates module, event name and custom data in each saved log line.
        /// </summary>
        private const char FileDataDelim = '|';

        string _sessionID;
        string _logFile;
        string _module;
        string _sn;
        /// <summary>
        /// Registry flags read once and cached; null means not read yet, and a failed TrackNow read
        /// stays null so it is tried again on the next event.
        /// </summary>
        bool? _debugShow;
        bool? _trackNow;
        bool? _submitNow;
        string _tmpLogFile;

        // Handle for tracker;
        TrackerQueue _queue;

        /// <summary>
        /// The event log lives under the roaming application data folder, or under the temp folder
        /// when the process is not interactive; the temp debug file gets a fresh name on each
        /// construction.
        /// </summary>
        public TrackerInternal()
        {
            _queue = new TrackerQueue(this);

            _sn = string.Empty;
            _sessionID = string.Empty;
            _logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnero", "TB_Wait.bin");

            if (!Environment.UserInteractive)
            {
                _logFile = Path.Combine(Path.GetTempPath(), "Pelnero", "TB_Wait.bin");
            }

            // This file holds the path of the event log, followed by every debug message.
            _tmpLogFile = Path.GetTempFileName();
            File.AppendAllLines(_tmpLogFile, new String[] { _logFile });

            // File.AppendAllText creates a missing file but not its folder, so the folder is made
            // up front for later appends.
            Directory.CreateDirectory(Path.GetDirectoryName(_logFile));

            _module = null;
        }
          
        internal void QueueItem(Tuple<ETrackerAction, List<object>> queueThis)
        {
            _queue.Enqueue(queueThis);
        }

        /// <summary>
        /// Starts only when the tracker is enabled and no module is active; a second Start while
        /// one runs is ignored and the first module stays. Every failure sets _module back to null
        /// so a later Start can try again.
        /// </summary>
        internal void Start(string module, string serial)
        {
            try
            {
                ShowDebugMessage("Attempting startup for module '" + module + "'");
                if (TrackerEnabled())
                {
                    if (_module == null)
                    {
                        _module = module;
                        lock (_module)
                        {
                            string logdir = Path.GetDirectoryName(_logFile);
                            Directory.CreateDirectory(logdir);

                            // TBConfig keeps its files in the same folder as the event log; the
                            // config carries the submission host, the product ID and this
                            // assembly's version.
                            TBConfig.SetFilePath(logdir);
                            GenericReturn createcfgresult = TBConfig.CreateConfig(SubmissionURL, ProductID, Assembly.GetExecutingAssembly().GetName().Version.ToString(), string.Empty, true);

                            if (createcfgresult == GenericReturn.TB_SUCCESS)
                            {
                                GenericReturn startResult = TBApp.Start(false, true);
                                // Auto sync is switched off whatever the start result;
                                // TransmitEvents switches it on after sending a saved batch.
                                TBApp.StartAutoSync(false);
                                if (startResult == GenericReturn.TB_SUCCESS)
                                {
                                    // CheckSerial defaults to true, so the serial is registered
                                    // unless the registry turns it off or the read fails.
                                    if (SNValidation())
                                    {
                                        _sn = serial;
                                        ExecuteSNRegistration();
                                    }
                                }
                                else
                                {
                                    ShowDebugMessage("Failed to start: " + startResult.ToString());
                                    _module = null;
                                }
                            }
                            else
                            {
                                ShowDebugMessage("Failed to create config: " + createcfgresult.ToString());
                                _module = null;
                            }
                        }

                        // Only after a successful start are events saved on an earlier day sent.
                        if (_module != null)
                        {
                            SubmitOldLog();
                        }
                    }
                }
                else
                {
                    ShowDebugMessage("Tracker is disabled");
                }
            }
            catch (Exception e)
            {
                ShowDebugMessage("Exception Starting: " + e.Message);
                _module = null;
            }
        }

        private void ExecuteSNRegistration()
        {
            // A failed license update is only logged; tracking goes on.
            TBLicenseInfo licinfo = TBApp.KeyChanged(_sn);

            if (licinfo.ReturnStatus != GenericReturn.TB_SUCCESS)
            {
                ShowDebugMessage("Error occuring getting license info: " + licinfo.ReturnStatus.ToString());
            }
        }

        /// <summary>
        /// Clearing _module makes later tracking calls no-ops and lets Start run again; if an
        /// exception is thrown before that, _module stays set.
        /// </summary>
        internal void StopTracking()
        {
            try
            {
                ShowDebugMessage("Stop Requested");
                if (_module != null)
                {
                    lock (_module)
                    {
                        GenericReturn stopResult = GenericReturn.TB_SUCCESS;

                        // The session ID is never set, so only TBApp.Stop actually runs here.
                        if (!string.IsNullOrWhiteSpace(_sessionID))
                        {
                            stopResult = TBApp.SessionStop(_sessionID);

                            if (stopResult != GenericReturn.TB_SUCCESS)
                            {
                                ShowDebugMessage("Failed to stop session: " + stopResult.ToString());
                            }
                        }
                        stopResult = TBApp.Stop(false);

                        if (stopResult != GenericReturn.TB_SUCCESS)
                        {
                            ShowDebugMessage("Failed to stop tracking: " + stopResult.ToString());
                        }
                        ShowDebugMessage(String.Format("Tracking Stopped for {0}", _module));
                        _module = null;
                    }

                }
            }
            catch (Exception e)
            {
                ShowDebugMessage("Exception Stoping: " + e.Message);
            }
        }

        /// <summary>
        /// Each call first sends any log left from an earlier day, then tracks only while a module
        /// is set. now chooses between sending through TBApp at once and appending a line to
        /// _logFile for the later batch; TrackNow can only turn it on, never off.
        /// </summary>
        internal void TrackEvent(String eventname, string customdata, bool now = false)
        {
            try
            {
                SubmitOldLog();
                if (_module != null)
                {
                    GenericReturn trackresult = GenericReturn.TB_SUCCESS;
                    ForceNow(ref now);

                    // Null, empty or whitespace custom data records a plain event; the saved line
                    // then has two fields, for example "Mod|Open".
                    if (string.IsNullOrWhiteSpace(customdata))
                    {
                        if (now)
                        {
                            trackresult = TBApp.EventTrack(_module, eventname, _sessionID, false);
                        }
                        else
                        {
                            File.AppendAllText(_logFile, _module + FileDataDelim + eventname + System.Environment.NewLine);
                        }
                    }
                    else
                    {
                        string trunc_custom = customdata;
                        // Custom data over 400 characters is cut to 400.
                        if (trunc_custom.Length > 400)
                        {
                            trunc_custom = trunc_custom.Substring(0, 400);
                        }

                        if (now)
                        {
                            trackresult = TBApp.EventTrackTxt(_module, eventname, trunc_custom, _sessionID, false);
                        }
                        else
                        {
                            // Line breaks become spaces, so the event stays on one line of the file.
                            File.AppendAllText(_logFile, _module + FileDataDelim + eventname + FileDataDelim + trunc_custom.Replace('\r', ' ').Replace('\n', ' ') + System.Environment.NewLine);
                        }
                    }

                    // trackresult stays TB_SUCCESS when the line was only written to the file, so
                    // a SubmitNow setting still calls Sync then.
                    if (trackresult != GenericReturn.TB_SUCCESS)
                    {
                        ShowDebugMessage("Failed submitting event: " + trackresult.ToString());
                    }
                    else if (SubmitNow())
                    {
                        TBApp.Sync(false);
                    }
                }
            }
            catch (Exception e)
            {
                ShowDebugMessage("Exception tracking event: " + e.Message);
            }
        }

        /// <summary>
        /// Lets an event be recorded while no module is started by filing it under "Unknown" for
        /// this one call and then restoring null; with a module started it acts as a normal saved
        /// event.
        /// </summary>
        internal void ForceTrack(String eventname, string customdata)
        {            
            bool setModToUnknown = false;
            if (_module == null)
            {
                _module = "Unknown";
                setModToUnknown = true;
            }
            TrackEvent(eventname, customdata, false);
            if (setModToUnknown)
            {
                _module = null;
            }
        }

        /// <summary>
        /// Files one event under another module and then restores the current one. It needs a
        /// started module, because locking a null _module throws, and ExecuteTuple then catches and
        /// prints the exception. A null module argument makes TrackEvent skip the event.
        /// </summary>
        internal void OverrideTrack(String module, String eventname, string customdata)
        {
            lock (_module)
            {
                string stashmod = _module;
                _module = module;
                TrackEvent(eventname, customdata, false);
                _module = stashmod;
            }
        }

        private void ForceNow(ref bool now)
        {
            // Caches TrackNow on first use; when it is true every event is sent at once, otherwise
            // the caller's value is kept.
            if (!_trackNow.HasValue)
            {
                try
                {
                    _trackNow = Convert.ToBoolean(ReadRegistryObject(RegistryKey, TrackNow, bool.FalseString));
                }
                catch (Exception e)
                {
                    ShowDebugMessage("Error reading registry value for TrackNow: " + e.Message);
                }
            }
            if (_trackNow == true)
            {
                now = true;
            }
        }

        private bool SubmitNow()
        {
            // Unlike ForceNow, a failed read caches false, so SubmitNow is not read again for this
            // instance.
            if (!_submitNow.HasValue)
            {
                try
                {
                    _submitNow = Convert.ToBoolean(ReadRegistryObject(RegistryKey, SubmitNowRegValue, bool.FalseString));
                }
                catch (Exception e)
                {
                    ShowDebugMessage("Error reading registry value for SubmitNow:" + e.Message);
                    _submitNow = false;
                }
            }

            return _submitNow.Value;
        }

        /// <summary>
        /// Check the registry key to see if the developer/user doesn't want the tracker on
        /// </summary>
        /// <returns></returns>
        private bool TrackerEnabled()
        {
            // Read on every Start, not cached; an unreadable value counts as enabled, so only a
            // DisableCEIP value that converts to true turns the tracker off.
            bool isEnabled = true;
            try
            {
                isEnabled = !Convert.ToBoolean(ReadRegistryObject(RegistryKey, CEIPDisabled, bool.FalseString));
            }
            catch (Exception e)
            {
                ShowDebugMessage("Error reading registry value for tracker disabled: " + e.Message);
            }
            
            return isEnabled;
        }

        /// <summary>
        /// Check the registry key to see if we want to do serial number validation
        /// </summary>
        /// <returns></returns>
        private bool SNValidation()
        {
            // Defaults to "True" when no value is set, but a failed read returns false and skips
            // serial registration.
            bool toSendSN = false;
            try
            {
                toSendSN = Convert.ToBoolean(ReadRegistryObject(RegistryKey, SNTrack, bool.TrueString));
            }
            catch (Exception e)
            {
                ShowDebugMessage("Error reading registry value for submission data: " + e.Message);
            }
            
            return toSendSN;
        }

        /// <summary>
        /// Display a debug message tracker is failing, should not show up in shipped code
        /// </summary>
        /// <param name="msg">Message to display</param>
        private void ShowDebugMessage(string msg)
        {
            // Runs before the try block, so a failure writing this file goes back to the caller.
            File.AppendAllLines(_tmpLogFile, new String[] { msg });

            try
            {
                if (!_debugShow.HasValue)
                {
                    // Set before the read, so a message that the read itself shows does not read again.
                    _debugShow = false;
                    try
                    {
                        _debugShow = Convert.ToBoolean(ReadRegistryObject(RegistryKey, DebugClient, bool.FalseString));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Unable to read registry for Debug Messaging: " + e.Message);
                    }
                }

                if (_debugShow == true)
                {
                    // The modal box blocks the queue's single worker until dismissed, so later
                    // queued actions wait behind it.
                    MessageBox.Show(msg, "Debug Message");
                }
            }
            catch
            {
                Console.WriteLine("Debug Log Failed: " + msg);
            }
        }

        /// <summary>
        /// Read a registry value, search HKCU then HKLM just like the .net object
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="default_value"></param>
        /// <returns></returns>
        private string ReadRegistryObject(String key, String value, String default_value)
        {
            // Returns default_value when neither hive has a non-blank value. Values must be stored
            // as strings: another registry type makes the cast throw, which each caller catches.
            // Example: empty in HKCU and "True" in HKLM gives "True".
            String regval = default_value;
            String temp = string.Empty;
            Microsoft.Win32.RegistryKey basekey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, RegistryView.Registry32);
            basekey = basekey.OpenSubKey(key);

            if (basekey != null)
            {
                temp = (string)basekey.GetValue(value);
                basekey.Dispose();
            }

            // A missing or empty HKCU value falls back to HKLM.
            if (string.IsNullOrWhiteSpace(temp))
            {
                basekey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry32);
                basekey = basekey.OpenSubKey(key);

                if (basekey != null)
                {
                    // With the key present but the value missing, GetValue hands back
                    // default_value.
                    temp = (string)basekey.GetValue(value, default_value);
                    basekey.Dispose();
                }
                else
                {
                    ShowDebugMessage("Registry Key/Value was not found: " + value);
                }
            }

            if (!string.IsNullOrWhiteSpace(temp))
            {
                regval = temp;
            }

            return regval;
        }

        /// <summary>
        /// Simple logic checking to see if we have a log from a previous day in existence
        /// </summary>
        private void SubmitOldLog()
        {
            // A log last written before today's midnight counts as old; for example, one last
            // written at 23:59 yesterday is sent on the first event today.
            FileInfo oldLogFile = new FileInfo(_logFile);

            //File needs to be outdated and we need to have started and not stopped yet.
            if (oldLogFile.Exists && _module != null)
            {
                if(oldLogFile.LastWriteTime < DateTime.Now.Date)
                {
                    ProcessSavedEvents();
                }
            }
            else
            {
                //Make sure the directory exists so we have no issues with tracking events
                string dir = Path.GetDirectoryName(oldLogFile.FullName);
                // This branch also runs when the log exists but no module is set; it then only
                // makes sure the folder is there.
                if(!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
        }

        /// <summary>
        /// Process logging file when it's over a day old
        /// </summary>
        private void ProcessSavedEvents()
        {
            // Moving the log into a new randomly named folder under temp lets later events start a
            // fresh _logFile while the old lines are sent. A failed move or send is only logged; a
            // failed move leaves the log in place for the next try.
            try
            {
                string processFile = string.Empty;
                FileInfo oldLogFile = new FileInfo(_logFile);

                if (oldLogFile.Exists)
                {
                    processFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                    if (!Directory.Exists(processFile))        //Secure gets
                        Directory.CreateDirectory(processFile);

                    processFile = Path.Combine(processFile, oldLogFile.Name);
                    oldLogFile.MoveTo(processFile);
                }

                if (!string.IsNullOrWhiteSpace(processFile))
                {
                    TransmitEvents(processFile);
                }
            }
            catch (Exception e)
            {
                ShowDebugMessage("Failed to Process Saved Events: " + e.Message);
            }
        }

        /// <summary>
        /// Sends each grouped event Count times, with EventTrack when there is no custom text and
        /// EventTrackTxt otherwise, so events are not necessarily sent in file order. A failed send
        /// is logged and the loop goes on.
        /// </summary>
        private void TransmitEvents(string filename)
        {
            List<string> events = File.ReadAllLines(filename).ToList();

            Dictionary<string, SubmissionEvent> sendEvents = BuildSubmissionData(events);
            GenericReturn eResult = GenericReturn.TB_SUCCESS;

            foreach (string key in sendEvents.Keys)
            {
                SubmissionEvent sme = sendEvents[key];

                // Each counted event is sent as many times as it was saved.
                for (int i = 0; i < sme.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(sme.Cust))
                    {
                        //Sessionless logging
                        eResult = TBApp.EventTrack(sme.Module, sme.Name, _sessionID, false);
                    }
                    else
                    {
                        eResult = TBApp.EventTrackTxt(sme.Module, sme.Name, sme.Cust, _sessionID, false);
                    }
                    if (eResult != GenericReturn.TB_SUCCESS)
                    {
                        ShowDebugMessage("Failed Transmitting Events: " + eResult.ToString());
                    }
                }
            }

            // Auto sync is turned on here after a batch, while Start turns it off.
            eResult = TBApp.StartAutoSync(true);

            if (eResult != GenericReturn.TB_SUCCESS)
            {
                ShowDebugMessage("Failed turning on AutoSync: " + eResult.ToString());
            }

            // The moved file and its random folder are deleted even when some events failed to
            // send, so those events are lost rather than sent again later.
            File.Delete(filename);
            Directory.Delete(Path.GetDirectoryName(filename));
        }

        /// <summary>
        /// Groups identical lines by their full text. Example: "Mod|Open", "Mod|Open" and
        /// "Mod|Open|x" give two entries: "Mod|Open" with Count 2 and no Cust, and "Mod|Open|x"
        /// with Count 1 and Cust "x".
        /// </summary>
        private Dictionary<string, SubmissionEvent> BuildSubmissionData(List<string> lines)
        {
            Dictionary<string,SubmissionEvent> sendEvent = new Dictionary<string,SubmissionEvent>();
            string[] dataLine = null;

            foreach (string eventline in lines)
            {
                // At most three parts, so a delimiter in the custom data stays in it; a line with no
                // delimiter is passed over.
                dataLine = eventline.Split(new char[]{FileDataDelim}, 3);

                if (!string.IsNullOrWhiteSpace(eventline) && dataLine.Length > 1)
                {
                    if(!sendEvent.ContainsKey(eventline))
                    {
                        SubmissionEvent evt = new SubmissionEvent();
                        evt.Count = 1;
                        evt.Module = dataLine[0];
                        evt.Name = dataLine[1];

                        if (dataLine.Length > 2)
                        {
                            evt.Cust = dataLine[2];
                        }
                        sendEvent[eventline] = evt;
                    } 
                    else
                    {
                        sendEvent[eventline].Count += 1;
                    }                  
                }
            }

            return sendEvent;
        }

        internal void WaitForTaskToComplete()
        {
            // Used by Tracker.StopTracking for modules that wait for queued work on exit.
            _queue.WaitForTaskToComplete();
        }
    }
}
