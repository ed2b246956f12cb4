/*
 * Drives a remote mixer through HTTP GET commands sent relative to a configurable base address,
 * and parses its XML status document into a list of inputs. Every command goes through
 * SendCommand, which in safe mode only logs and returns a fixed demo string; otherwise it logs the
 * request and answer, and on failure stores the message in LastError and rethrows. Each wrapper
 * method catches that exception and returns false. GetStatus rebuilds the shared vMixInputs list
 * under _clientLock, and PollLiveInputs, GetGUID and AddInputAndResolveGuid refresh it and then
 * read it under the same lock. _clientLock also guards swapping the HttpClient when BaseAddress
 * changes.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Xml;
using System.IO;

namespace Schedulr
{
    public class vMixWebClient
    {
        // Encapsulate the HTTP Client within this class
        private HttpClient _httpClient;
        /// <summary>
        /// Always ends in "/" after the setter or constructor has normalized it.
        /// </summary>
        private string _baseAddress;
        /// <summary>
        /// Guards both the _httpClient reference and the contents of vMixInputs.
        /// </summary>
        private readonly object _clientLock = new();
        /// <summary>
        /// Serializes choosing a log file, rolling it over and appending to it.
        /// </summary>
        private readonly object _logLock = new();
        /// <summary>
        /// Stays false until the first WriteLog call has chosen a file.
        /// </summary>
        private volatile bool _logInitialized;
        /// <summary>
        /// This is 5,242,880 bytes. The size is checked before each append, so a file can grow past
        /// it by one line.
        /// </summary>
        private const long MaxLogBytes = 5 * 1024 * 1024; // 5 MB per log file
        /// <summary>
        /// GetStatus clears and refills this list in place under _clientLock. PollLiveInputs hands
        /// out a copy taken under that lock.
        /// </summary>
        public List<vMixInput> vMixInputs = new();
        /// <summary>
        /// These three flags change only when GetStatus finds the matching node and its text parses
        /// as a bool. Otherwise they keep their last value.
        /// </summary>
        public bool IsExternalActive { get; private set; }
        public bool IsStreamingActive { get; private set; }
        public bool IsRecordingActive { get; private set; }
        /// <summary>
        /// Holds the message of the most recent failure. Later successful calls do not reset it.
        /// </summary>
        public string LastError { get; private set; } = "";

        private string _logFile = "";

        /// <summary>
        /// Defaults to true. While set, no HTTP request is made.
        /// </summary>
        public bool IsSafeMode { get; set; } = true;

        public string BaseAddress
        {
            get => _baseAddress;
            set
            {
                // Normalize the URL ending so HttpClient handles relative paths correctly
                string trimmed = string.IsNullOrWhiteSpace(value) ? "http://127.0.0.1:8088/" : value.Trim();
                _baseAddress = trimmed.EndsWith("/") ? trimmed : trimmed + "/";
                // Builds a fresh client so the new address takes effect. A command already running
                // keeps the client reference it captured.
                ReGenerateHttpClient();
            }
        }

        /// <summary>
        /// Repeats the setter's normalization but writes the field directly, so the client has to
        /// be built explicitly at the end.
        /// </summary>
        public vMixWebClient(string baseAddress = "http://127.0.0.1:8088/", bool safeMode = true)
        {
            string trimmed = string.IsNullOrWhiteSpace(baseAddress) ? "http://127.0.0.1:8088/" : baseAddress.Trim();
            _baseAddress = trimmed.EndsWith("/") ? trimmed : trimmed + "/";
            IsSafeMode = safeMode;
            ReGenerateHttpClient();
        }

        /// <summary>
        /// Creates a timestamped log file under the Schedulr data folder and
        /// prunes all but the 7 most recent logs. Falls back to %TEMP% if the
        /// data folder can’t be created.
        /// </summary>
        private string InitializeLogFile()
        {
            try
            {
                string logFolder = System.IO.Path.Combine(AppSettings.DataFolder, "logs");
                System.IO.Directory.CreateDirectory(logFolder);

                var dir = new System.IO.DirectoryInfo(logFolder);
                // Sorting newest first and skipping seven leaves the seven most recent files. The
                // new file does not exist yet, so after its first append there can be eight.
                var oldLogs = dir.GetFiles("Logfile_*.log")
                    .OrderByDescending(f => f.CreationTimeUtc)
                    .Skip(7);

                foreach (var log in oldLogs)
                {
                    // A file that cannot be deleted is skipped, so pruning carries on with the
                    // rest.
                    try { log.Delete(); } catch { }
                }

                // The name is precise to the second. Two rollovers within the same second produce
                // the same path, and appending then continues that file.
                return System.IO.Path.Combine(logFolder, $"Logfile_{System.DateTime.Now:yyMMdd-HHmmss}.log");
            }
            catch
            {
                // Used when creating or listing the logs folder throws. Files written here are not
                // pruned.
                return System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Schedulr_Log_{System.DateTime.Now:yyMMdd-HHmmss}.log");
            }
        }

        /// <summary>
        /// Picks the file lazily on first use. Every exception is swallowed, so a logging failure
        /// never reaches the command that triggered it.
        /// </summary>
        private void WriteLog(string line)
        {
            lock (_logLock)
            {
                try
                {
                    if (!_logInitialized || string.IsNullOrEmpty(_logFile))
                    {
                        _logFile = InitializeLogFile();
                        _logInitialized = true;
                    }
                    else if (System.IO.File.Exists(_logFile) && new System.IO.FileInfo(_logFile).Length > MaxLogBytes)
                    {
                        // Roll over to a fresh file once the current one hits 5 MB.
                        _logFile = InitializeLogFile();
                    }
                    // Creates the file if it does not exist yet.
                    System.IO.File.AppendAllText(_logFile, line);
                }
                catch { }
            }
        }

        /// <summary>
        /// The 3-second timeout applies to every command. A slower answer throws inside
        /// GetStringAsync, which SendCommand then logs and rethrows.
        /// </summary>
        public void ReGenerateHttpClient()
        {
            lock (_clientLock)
            {
                _httpClient = new HttpClient
                {
                    BaseAddress = new System.Uri(_baseAddress),
                    Timeout = System.TimeSpan.FromSeconds(3)
                };
            }
        }

        /// <summary>
        /// The query is relative to the base address, for example
        /// "api?function=Play&amp;Input=...". The call blocks the calling thread until the answer
        /// arrives or the timeout expires.
        /// </summary>
        public string SendCommand(string query, bool suppressSuccessPayloadLog = false)
        {
            // Safe mode logs with a DEMO tag even when the suppress flag is set.
            if (IsSafeMode)
            {
                WriteLog($"{System.DateTime.Now:HH:mm:ss} [DEMO MODE]: {query}{System.Environment.NewLine}");
                return "Function completed successfully. [DEMO]";
            }

            try
            {
                // The suppress flag hides only the REQ and ANS lines. Errors are always logged.
                if (!suppressSuccessPayloadLog)
                {
                    WriteLog($"{System.DateTime.Now:HH:mm:ss} REQ: {query}{System.Environment.NewLine}");
                }

                HttpClient localClient;
                // The reference is copied under the lock and the request runs outside it. This way
                // a slow call does not hold up ReGenerateHttpClient or readers of vMixInputs.
                lock (_clientLock)
                {
                    localClient = _httpClient;
                }

                var sw = Stopwatch.StartNew();
                // A non-success HTTP status makes GetStringAsync throw, so callers see it as an
                // exception, not as a result string.
                string result = localClient.GetStringAsync(query).GetAwaiter().GetResult();
                sw.Stop();

                // Mute the noisy status polling logs when the caller asks for it
                if (!suppressSuccessPayloadLog)
                {
                    WriteLog($"{System.DateTime.Now:HH:mm:ss} ANS ({sw.ElapsedMilliseconds} ms): {result}{System.Environment.NewLine}");
                }

                return result;
            }
            catch (System.Exception ex)
            {
                LastError = ex.Message;
                WriteLog($"{System.DateTime.Now:HH:mm:ss} ERR ({query}): {ex.Message}{System.Environment.NewLine}");
                // The exception is rethrown so each wrapper can set its own prefixed LastError and
                // return false.
                throw;
            }
        }

        public bool GetStatus()
        {
            // In safe mode, external output is reported as active and the input list is left
            // untouched.
            if (IsSafeMode)
            {
                IsExternalActive = true;
                return true;
            }

            // The new list is built completely before the swap. If parsing fails partway, the
            // previous list stays in place.
            var tempInputs = new List<vMixInput>();
            var xmlDoc = new XmlDocument();
            try
            {
                // Passes true because status is polled often, which would otherwise flood the log
                // with full XML answers.
                string result = SendCommand("api", true);
                xmlDoc.LoadXml(result);
                XmlNodeList? versions = xmlDoc.SelectNodes("vmix/version");
                // A response without a vmix/version node counts as a failure, even if it parsed as
                // XML.
                if (versions == null || versions.Count == 0)
                {
                    LastError = "Invalid API response from vMix";
                    return false;
                }

                // external
                XmlNode? extNode = xmlDoc.SelectSingleNode("vmix/external");
                if (extNode != null && bool.TryParse(extNode.InnerText, out bool ext))
                {
                    IsExternalActive = ext;
                }

                // streaming
                XmlNode? stmNode = xmlDoc.SelectSingleNode("vmix/streaming");
                if (stmNode != null && bool.TryParse(stmNode.InnerText, out bool stm))
                {
                    IsStreamingActive = stm;
                }

                // recording
                XmlNode? recNode = xmlDoc.SelectSingleNode("vmix/recording");
                if (recNode != null && bool.TryParse(recNode.InnerText, out bool rec))
                {
                    IsRecordingActive = rec;
                }

                XmlNodeList? inputs = xmlDoc.SelectNodes("vmix/inputs/input");
                if (inputs != null)
                {
                    foreach (XmlNode inp in inputs)
                    {
                        // Uses the title attribute when present and falls back to the node's text
                        // otherwise.
                        string titleAttr = inp.Attributes?.GetNamedItem("title")?.Value ?? "";
                        if (string.IsNullOrWhiteSpace(titleAttr))
                        {
                            titleAttr = inp.InnerText;
                        }

                        // A missing or unparsable number, position or duration becomes 0, and loop
                        // becomes false. Missing text attributes become "".
                        tempInputs.Add(new vMixInput
                        {
                            Guid = inp.Attributes?.GetNamedItem("key")?.Value ?? "",
                            Number = int.TryParse(inp.Attributes?.GetNamedItem("number")?.Value, out int num) ? num : 0,
                            Type = inp.Attributes?.GetNamedItem("type")?.Value ?? "",
                            State = inp.Attributes?.GetNamedItem("state")?.Value ?? "",
                            Position = int.TryParse(inp.Attributes?.GetNamedItem("position")?.Value, out int pos) ? pos : 0,
                            Duration = int.TryParse(inp.Attributes?.GetNamedItem("duration")?.Value, out int dur) ? dur : 0,
                            Loop = bool.TryParse(inp.Attributes?.GetNamedItem("loop")?.Value, out bool lp) && lp,
                            Name = titleAttr
                        });
                    }
                }

                // Clear and AddRange run under one lock, so readers see either the old list or the
                // new one in full.
                lock (_clientLock)
                {
                    vMixInputs.Clear();
                    vMixInputs.AddRange(tempInputs);
                }

                return true;
            }
            catch (System.Exception ex)
            {
                LastError = "GetStatus Error: " + ex.Message;
                return false;
            }
        }



        /// <summary>
        /// Refreshes the status and returns a snapshot of the current inputs.
        /// </summary>
        public List<vMixInput> PollLiveInputs()
        {
            if (IsSafeMode)
            {
                return new List<vMixInput>();
            }

            if (!GetStatus())
            {
                return new List<vMixInput>();
            }

            lock (_clientLock)
            {
                return new List<vMixInput>(vMixInputs);
            }
        }

        public bool GetGUID(string inputName, out string guid)
        {
            // The guid starts as a fresh random value. Safe mode returns that value with true. A
            // failed refresh or no match also leaves it set, but returns false.
            guid = System.Guid.NewGuid().ToString();
            if (IsSafeMode)
            {
                return true;
            }

            if (!GetStatus())
            {
                return false;
            }

            lock (_clientLock)
            {
                foreach (var input in vMixInputs)
                {
                    // The name comparison ignores case, and the first matching input wins.
                    if (input.Name.Equals(inputName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        guid = input.Guid;
                        return true;
                    }
                }
            }
            return false;
        }

        public bool AddInput(string type, string path, string guid)
        {
            try
            {
                // Type and path are joined with "|" and escaped as one value. For example, "Video"
                // and "C:\a b.mp4" are sent as Value=Video%7CC%3A%5Ca%20b.mp4.
                string encodedValue = System.Uri.EscapeDataString(type + "|" + path);
                SendCommand($"api?function=AddInput&Value={encodedValue}", false);
                return true;
            }
            catch (System.Exception ex)
            {
                LastError = "AddInput Error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds media and polls vMix for the newly created input GUID, diffing
        /// against the keys known before and falling back to a filename match.
        /// Leaves resolvedGuid at fallbackGuid when no GUID could be read back;
        /// returns false only when the command itself failed.
        /// </summary>
        public bool AddInputAndResolveGuid(string vMixType, string path, string fallbackGuid, out string resolvedGuid)
        {
            // Assigned first so that every return path, including the catch, yields a value.
            resolvedGuid = fallbackGuid;
            if (IsSafeMode) return true;

            try
            {
                // Snapshot keys vMix already knows about so we can pick out
                // the *new* input after AddInput returns (Inputs[] is not
                // guaranteed to be ordered by creation).
                var priorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // If this refresh fails, priorKeys stays empty, and any input found later will be
                // taken as the new one.
                if (GetStatus())
                {
                    lock (_clientLock)
                    {
                        foreach (var existing in vMixInputs)
                        {
                            if (!string.IsNullOrEmpty(existing.Guid))
                                priorKeys.Add(existing.Guid);
                        }
                    }
                }

                string encodedValue = System.Uri.EscapeDataString(vMixType + "|" + path);
                SendCommand($"api?function=AddInput&Value={encodedValue}", false);

                string targetName = System.IO.Path.GetFileName(path);
                // Polls up to four times and sleeps 120 ms before each retry, which adds at most
                // 360 ms of waiting on top of the request times.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    if (attempt > 0) System.Threading.Thread.Sleep(120);
                    if (!GetStatus()) continue;

                    lock (_clientLock)
                    {
                        // Takes the last listed input whose key was not present before AddInput
                        // was sent.
                        var fresh = vMixInputs.LastOrDefault(x => !string.IsNullOrEmpty(x.Guid) && !priorKeys.Contains(x.Guid));
                        if (fresh != null)
                        {
                            resolvedGuid = fresh.Guid;
                            return true;
                        }

                        // Accepts the file name with or without its extension, e.g. "clip.mp4" or
                        // "clip", of an input that was not there before.
                        var byName = vMixInputs.LastOrDefault(x =>
                            x.Name.Equals(targetName, System.StringComparison.OrdinalIgnoreCase) ||
                            x.Name.Equals(System.IO.Path.GetFileNameWithoutExtension(path), System.StringComparison.OrdinalIgnoreCase));
                        if (byName != null && !string.IsNullOrEmpty(byName.Guid) && !priorKeys.Contains(byName.Guid))
                        {
                            resolvedGuid = byName.Guid;
                            return true;
                        }
                    }
                }

                // vMix accepted AddInput but we couldn't read the new GUID back;
                // keep the caller's fallback so flow still continues.
                return true;
            }
            catch (System.Exception ex)
            {
                // Reached when SendCommand throws for the AddInput command. resolvedGuid still
                // holds fallbackGuid.
                LastError = "AddInput Error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends three commands in order. If one throws, the remaining ones are not sent, and
        /// settings already applied stay in place.
        /// </summary>
        public bool SetupSlideshow(int interval, string transitionEffect, int transitionTime, string guid)
        {
            try
            {
                string safeGuid = System.Uri.EscapeDataString(guid);
                string safeFilter = System.Uri.EscapeDataString(transitionEffect);

                SendCommand($"api?function=SetPictureTransition&Input={safeGuid}&Value={interval}", false);
                SendCommand($"api?function=SetPictureEffect&Input={safeGuid}&Value={safeFilter}", false);
                SendCommand($"api?function=SetPictureEffectDuration&Input={safeGuid}&Value={transitionTime}", false);
                return true;
            }
            catch (System.Exception ex)
            {
                LastError = "SetupSlideshow Error: " + ex.Message;
                return false;
            }
        }

        public bool SetLoop(string guid, bool loop)
        {
            try
            {
                string func = loop ? "LoopOn" : "LoopOff";
                SendCommand($"api?function={func}&Input={System.Uri.EscapeDataString(guid)}", false);
                return true;
            }
            catch (System.Exception ex)
            {
                LastError = "SetLoop Error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Negative positions are clamped to 0, for example -500 is sent as 0.
        /// </summary>
        public bool ForwardTo(string guid, int positionMs)
        {
            try
            {
                SendCommand($"api?function=SetPosition&Value={System.Math.Max(0, positionMs)}&Input={System.Uri.EscapeDataString(guid)}", false);
                return true;
            }
            catch (System.Exception ex)
            {
                LastError = "ForwardTo Error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The transition type is used as the function name itself. For example, "Fade" with 800
        /// produces function=Fade&amp;Duration=800&amp;Input=....
        /// </summary>
        public bool Transition(string guid, string transitionType, int durationMs)
        {
            try
            {
                SendCommand($"api?function={System.Uri.EscapeDataString(transitionType)}&Duration={System.Math.Max(0, durationMs)}&Input={System.Uri.EscapeDataString(guid)}", false);
                return true;
            }
            catch (System.Exception ex)
            {
                LastError = "Transition Error: " + ex.Message;
                return false;
            }
        }

        public bool CloseInput(string guid)
        {
            try
            {
                SendCommand($"api?function=RemoveInput&Input={System.Uri.EscapeDataString(guid)}", false);
                return true;
            }
            catch (System.Exception ex)
            {
                LastError = "CloseInput Error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The flag is set as soon as the command succeeds. The next GetStatus can overwrite it
        /// with what the mixer reports.
        /// </summary>
        public bool StartExternal()
        {
            try
            {
                SendCommand("api?function=StartExternal", false);
                IsExternalActive = true;
                return true;
            }
            catch (System.Exception ex)
            {
                LastError = "StartExternal Error: " + ex.Message;
                return false;
            }
        }

        public bool OpenPreset(string presetPath)
        {
            try
            {
                SendCommand($"api?function=OpenPreset&Value={System.Uri.EscapeDataString(presetPath)}", false);
                return true;
            }
            catch (System.Exception ex)
            {
                LastError = "OpenPreset Error: " + ex.Message;
                return false;
            }
        }

        public bool TriggerOverlay(int overlayNumber, string guid, bool inOut)
        {
            // Out-of-range numbers are pulled into 1 to 8, so 0 becomes 1 and 12 becomes 8.
            // Overlay 3 with inOut true sends OverlayInput3In.
            int overlay = Math.Clamp(overlayNumber, 1, 8);
            string baseFunc = inOut ? $"OverlayInput{overlay}In" : $"OverlayInput{overlay}Out";
            try
            {
                SendCommand($"api?function={baseFunc}&Input={System.Uri.EscapeDataString(guid)}", false);
                return true;
            }
            catch (System.Exception ex)
            {
                LastError = "Overlay Error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// This catch does not set LastError itself. It still holds the raw message that
        /// SendCommand stored before rethrowing.
        /// </summary>
        public bool PlayInput(string guid)
        {
            try
            {
                SendCommand($"api?function=Play&Input={System.Uri.EscapeDataString(guid)}", false);
                return true;
            }
            catch { return false; }
        }

        public bool PauseInput(string guid)
        {
            try
            {
                SendCommand($"api?function=Pause&Input={System.Uri.EscapeDataString(guid)}", false);
                return true;
            }
            catch { return false; }
        }

        public bool SetTitleText(string guid, string text, string? fieldName = null)
        {
            try
            {
                string safeGuid = System.Uri.EscapeDataString(guid);
                string encodedValue = System.Uri.EscapeDataString(text);
                // A null or blank fieldName leaves out SelectedName, so only the Input and Value
                // parameters are sent.
                string cmd = string.IsNullOrWhiteSpace(fieldName)
                    ? $"api?function=SetText&Input={safeGuid}&Value={encodedValue}"
                    : $"api?function=SetText&Input={safeGuid}&SelectedName={System.Uri.EscapeDataString(fieldName)}&Value={encodedValue}";
                SendCommand(cmd, false);
                return true;
            }
            catch { return false; }
        }
    }
}
