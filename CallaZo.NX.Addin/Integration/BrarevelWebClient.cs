/*
 * Sends part, measurement and assembly requests to a desktop application over HTTP, and records
 * each request in two logs. Every public method first calls RefreshHttpClientSettings, which
 * reloads BrarevelConfiguration and swaps in a new HttpClient when the stored base address or
 * timeout differs, so _httpClient can point to a different instance from one call to the next.
 * Request bodies are serialized to JSON with Newtonsoft, written through LogFileWriter, and
 * appended to a workspace log file whose path is resolved once and then cached. Transport errors,
 * timeouts and non-success statuses reach callers as HttpRequestException, except in
 * VerifyConnectionAsync, which returns a bool instead.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CallaZo.NX.Addin.Configuration;
using CallaZo.NX.APIConnector.Models;
using CallaZo.NX.APIConnector.Session;
using CallaZo.Shared.DataModels;
using Newtonsoft.Json;
using NXOpen;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using CallaZo.Shared.Tools;

namespace CallaZo.NX.Addin.Integration
{
    /// <summary>
    /// Holds one current HttpClient. RefreshHttpClientSettings may replace it at the start of any
    /// public call, and Dispose releases it.
    /// </summary>
    public sealed class BrarevelWebClient : IDisposable
    {
        /// <summary>
        /// Not readonly because RefreshHttpClientSettings replaces it whenever the loaded base
        /// address or timeout differs from the current client's.
        /// </summary>
        private HttpClient _httpClient;
        private readonly Session _session;
        private readonly UIThreadDispatcher _uiDispatcher;
        /// <summary>
        /// Null until GetWorkspaceLogPath first runs. After that the resolved path is reused for
        /// the life of this instance, so environment changes made later are not picked up.
        /// </summary>
        private string _cachedWorkspaceLogPath;
        /// <summary>
        /// Set once the first WriteToWorkspaceLog call gets past directory creation, so
        /// CreateDirectory is not attempted again on this instance. If CreateDirectory throws, the
        /// flag stays false and the next write tries again.
        /// </summary>
        private bool _workspaceLogDirEnsured;

        /// <summary>
        /// configuration supplies only the starting base address and timeout. Each public method
        /// reloads settings with BrarevelConfiguration.Load, so stored settings that differ from
        /// these replace the client on the first call. For example, if the object is built with one
        /// base URI while the stored settings hold another, the first SendMeasurementsAsync builds
        /// a new client for the stored URI. session and uiDispatcher are stored without null
        /// checks.
        /// </summary>
        public BrarevelWebClient(BrarevelConfiguration configuration, Session session, UIThreadDispatcher uiDispatcher = null)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            _httpClient = new HttpClient
            {
                BaseAddress = configuration.BrarevelBaseUri,
                Timeout = configuration.HttpTimeout
            };
            _session = session;
            _uiDispatcher = uiDispatcher;
        }

        /// <summary>
        /// Single path for every diagnostic message in this class; it forwards the text to
        /// LogFileWriter.Write.
        /// </summary>
        private void SafeLogToNx(string message)
        {
            LogFileWriter.Write(message);
        }

        /// <summary>
        /// Refresh HttpClient settings from current configuration
        /// This ensures Settings Dialog changes are applied
        /// </summary>
        private void RefreshHttpClientSettings()
        {
            // Any failure in this block, such as Load throwing, is logged and swallowed, so the
            // caller goes on with the client it already had.
            try
            {
                // Settings are loaded afresh on every call rather than cached, so the cost of Load
                // is paid once per request.
                var config = BrarevelConfiguration.Load();
                var newBaseUri = config.BrarevelBaseUri;
                var newTimeout = config.HttpTimeout;
                // An HttpClient's settings can't change once it has sent a request: changed settings take a new client
                var oldClient = _httpClient;
                
                // Update base address if changed
                if (_httpClient.BaseAddress == null || !_httpClient.BaseAddress.Equals(newBaseUri))
                {
                    // Captured before the swap so the log shows the previous address. "(none)"
                    // marks a client that had no BaseAddress.
                    var oldUri = _httpClient.BaseAddress?.ToString() ?? "(none)";
                    // The new client takes both loaded values. When the address has changed, the
                    // timeout check below therefore finds them equal and does not build a second
                    // client.
                    _httpClient = new HttpClient { BaseAddress = newBaseUri, Timeout = newTimeout };
                    SafeLogToNx($"CallaZo: Updated Brarevel Desktop base address from {oldUri} to {newBaseUri}");
                }
                
                // Update timeout if changed
                if (_httpClient.Timeout != newTimeout)
                {
                    // Reached only when the address matched but the timeout differs, for example a
                    // stored 30-second timeout against a client built with 100 seconds. newBaseUri
                    // equals the current address here.
                    _httpClient = new HttpClient { BaseAddress = newBaseUri, Timeout = newTimeout };
                    SafeLogToNx($"CallaZo: Updated Brarevel Desktop timeout to {newTimeout.TotalSeconds} seconds");
                }

                // Reference comparison: oldClient is disposed only when one of the branches above
                // replaced it, so an unchanged configuration keeps the same client and its open
                // connections.
                if (_httpClient != oldClient)
                {
                    oldClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                SafeLogToNx($"CallaZo: Failed to refresh Brarevel Desktop configuration: {ex.Message}");
                // Continue with current settings if refresh fails
            }
        }

        public async Task SendMeasurementsAsync(NxMeasurementData data)
        {
            // Refresh settings from configuration to ensure Settings Dialog changes are applied
            RefreshHttpClientSettings();

            // Serialized before any logging, so the same string is logged, written to the
            // workspace log and sent.
            var payload = JsonConvert.SerializeObject(data, Formatting.Indented);
            
            // Emphasize SearchFace in logs for visibility
            SafeLogToNx("CallaZo: SearchFace: Sending face measurement data");
            SafeLogToNx($"CallaZo: SearchFace: Surface Type = {data.SurfaceType}");
            if (data.IsHole)
            {
                SafeLogToNx("CallaZo: SearchFace: Detected as Hole");
            }
            
            // Log a preview of the payload but not the entire thing if it's huge
            if (payload.Length > 2000)
            {
                // For example, a 5,000-character payload logs only its first 2,000 characters
                // here, while the workspace log below still receives the whole payload.
                SafeLogToNx($"CallaZo: SearchFace: JSON (first 2000 chars): {payload.Substring(0, 2000)}");
            }
            else
            {
                SafeLogToNx($"CallaZo: SearchFace: JSON payload: {payload}");
            }

            // The workspace log is written before the request, so a failed send still leaves its
            // payload on disk. WriteToWorkspaceLog does not throw.
            WriteToWorkspaceLog("=== CallaZo Face Search Request ===");
            WriteToWorkspaceLog($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            WriteToWorkspaceLog(payload);
            // A blank line separates this entry from the next one in the appended file.
            WriteToWorkspaceLog("");

            try
            {
                SafeLogToNx($"CallaZo: SearchFace: Attempting to send data to {_httpClient.BaseAddress}/receive-data");
                
                // Local-clock timestamps, used only in the two log lines that bracket the request.
                var requestStartTime = DateTime.Now;
                SafeLogToNx($"CallaZo: SearchFace: HTTP request starting at {requestStartTime:HH:mm:ss.fff}");
                
                // The using declaration disposes the response at the end of the try block, after
                // the status check below has read it.
                using var response = await _httpClient.PostAsync("/receive-data", new StringContent(payload, Encoding.UTF8, "application/json")).ConfigureAwait(false);
                var requestEndTime = DateTime.Now;
                SafeLogToNx($"CallaZo: SearchFace: HTTP response received at {requestEndTime:HH:mm:ss.fff}");
                
                // The response body is read only on failure and folded into the exception message.
                // An empty or whitespace body becomes "(no error details)".
                if (!response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var errorMessage = $"Request failed with status {response.StatusCode}: {(string.IsNullOrWhiteSpace(responseContent) ? "(no error details)" : responseContent)}";
                    SafeLogToNx($"CallaZo: SearchFace: ERROR: {errorMessage}");
                    SafeLogToNx($"CallaZo: SearchFace: Base address: {_httpClient.BaseAddress}");
                    // Thrown inside the try, so the HttpRequestException handler below logs it a
                    // second time before it reaches the caller.
                    throw new HttpRequestException(errorMessage);
                }
                
                response.EnsureSuccessStatusCode();
                SafeLogToNx("CallaZo: SearchFace: payload sent to Brarevel successfully");
            }
            catch (HttpRequestException ex)
            {
                // Covers connection failures from PostAsync as well as the status failure thrown
                // above. The original exception is rethrown unchanged.
                SafeLogToNx($"CallaZo: SearchFace: HTTP error sending measurements: {ex.Message}");
                if (ex.InnerException != null)
                {
                    SafeLogToNx($"CallaZo: SearchFace: Inner exception: {ex.InnerException.Message}");
                }
                SafeLogToNx($"CallaZo: SearchFace: Base address: {_httpClient.BaseAddress}");
                SafeLogToNx($"CallaZo: SearchFace: Timeout: {_httpClient.Timeout.TotalSeconds} seconds");
                SafeLogToNx("CallaZo: SearchFace: Please ensure Brarevel Desktop Application is running and listening on the configured port.");
                throw;
            }
            catch (TaskCanceledException ex)
            {
                // Reached when HttpClient.Timeout elapses, which surfaces as
                // TaskCanceledException. It is wrapped below so callers only handle
                // HttpRequestException, with the cancellation kept as InnerException.
                SafeLogToNx($"CallaZo: SearchFace: Request timed out after {_httpClient.Timeout.TotalSeconds} seconds");
                SafeLogToNx($"CallaZo: SearchFace: Base address: {_httpClient.BaseAddress}");
                SafeLogToNx("CallaZo: SearchFace: Please check if Brarevel Desktop Application is running and firewall settings.");
                throw new HttpRequestException("Request to Brarevel Desktop Application timed out. Please ensure Brarevel is running and accessible.", ex);
            }
        }

        /// <summary>
        /// Returns true as soon as any HTTP response arrives for GET /, whatever its status, so a
        /// 404 or 500 still counts as a reachable server. Each failed attempt is logged and
        /// followed by a wait of delayMs, except the last, which returns false. With the defaults,
        /// five refused connections cost four one-second pauses plus the time of the attempts
        /// themselves.
        /// </summary>
        public async Task<bool> VerifyConnectionAsync(int maxRetries = 5, int delayMs = 1000)
        {
            // Refresh settings from configuration to ensure Settings Dialog changes are applied
            RefreshHttpClientSettings();

            // Attempts are numbered from 1. When maxRetries is zero or negative, the loop never
            // runs and the method returns false without sending anything.
            var attempt = 1;
            while (attempt <= maxRetries)
            {
                try
                {
                    SafeLogToNx($"CallaZo: Verifying connection to {_httpClient.BaseAddress} (attempt {attempt}/{maxRetries})");
                    
                    // Use GET request with root path - most web servers handle this properly
                    // Since we have valid BaseAddress, attempting root should work for standard HTTP servers
                    using (var request = new HttpRequestMessage(HttpMethod.Get, "/"))
                    using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        // The status is logged but not checked. Reaching this line only means a
                        // response came back.
                        SafeLogToNx($"CallaZo: Connection verified - server responded with status {response.StatusCode}");
                        return true;
                    }
                }
                catch (HttpRequestException ex)
                {
                    // Computed before logging so the same attempt decides between pausing and
                    // giving up. attempt equals maxRetries only on the final pass.
                    var isLastAttempt = attempt == maxRetries;
                    SafeLogToNx($"CallaZo: Connection attempt {attempt}/{maxRetries} failed: {ex.Message}");
                    if (ex.InnerException != null)
                    {
                        SafeLogToNx($"CallaZo: Inner exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                        
                        // Provide more specific guidance for WinError 10061
                        if (ex.InnerException is System.Net.Sockets.SocketException socketEx)
                        {
                            SafeLogToNx($"CallaZo: Socket error code: {socketEx.SocketErrorCode}, Error code: {socketEx.ErrorCode}");
                            // ConnectionRefused means nothing accepted the TCP connection on that
                            // port, as opposed to a timeout, so the hint names the port. A missing
                            // BaseAddress prints an empty port through the null-conditional.
                            if (socketEx.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
                            {
                                SafeLogToNx($"CallaZo: Connection refused - Brarevel Desktop Application may not be running or not listening on port {_httpClient.BaseAddress?.Port}");
                            }
                        }
                    }
                    // ex.ToString() includes the inner exception chain and stack trace, so the log
                    // keeps full detail beyond the summary lines above.
                    SafeLogToNx($"CallaZo: Full exception: {ex}");
                    
                    if (isLastAttempt)
                    {
                        SafeLogToNx($"CallaZo: All connection attempts failed. Please ensure Brarevel Desktop Application is running and listening on {_httpClient.BaseAddress}");
                        SafeLogToNx($"CallaZo: Check: 1) Is Brarevel Desktop Application running? 2) Is it configured to listen on port {_httpClient.BaseAddress?.Port}? 3) Check firewall settings.");
                        return false;
                    }
                    // The pause happens only between attempts. The counter advances at the bottom
                    // of the loop, after this catch block.
                    await Task.Delay(delayMs).ConfigureAwait(false);
                }
                catch (TaskCanceledException ex)
                {
                    // Reached when HttpClient.Timeout elapses for this attempt. It is handled like
                    // a connection failure, with the same pause-then-retry or give-up rule.
                    var isLastAttempt = attempt == maxRetries;
                    SafeLogToNx($"CallaZo: Connection attempt {attempt}/{maxRetries} timed out after {_httpClient.Timeout.TotalSeconds} seconds: {ex.Message}");
                    if (ex.InnerException != null)
                    {
                        SafeLogToNx($"CallaZo: Timeout inner exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                    }
                    
                    if (isLastAttempt)
                    {
                        SafeLogToNx("CallaZo: Connection timeout. Please check if Brarevel Desktop Application is running and firewall settings.");
                        SafeLogToNx($"CallaZo: Timeout configured: {_httpClient.Timeout.TotalSeconds} seconds, Base address: {_httpClient.BaseAddress}");
                        return false;
                    }
                    await Task.Delay(delayMs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Catches anything else SendAsync can throw and follows the same retry rule.
                    // For example, a client with no BaseAddress throws InvalidOperationException
                    // for the relative "/" URI.
                    var isLastAttempt = attempt == maxRetries;
                    SafeLogToNx($"CallaZo: Connection attempt {attempt}/{maxRetries} failed with unexpected error: {ex.GetType().Name}: {ex.Message}");
                    if (ex.InnerException != null)
                    {
                        SafeLogToNx($"CallaZo: Unexpected error inner exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                    }
                    SafeLogToNx($"CallaZo: Full unexpected exception: {ex}");
                    
                    if (isLastAttempt)
                    {
                        SafeLogToNx("CallaZo: All connection attempts failed with unexpected errors. Please check Brarevel Desktop Application status and configuration.");
                        return false;
                    }
                    await Task.Delay(delayMs).ConfigureAwait(false);
                }

                // Reached only after a caught failure that was not the last attempt, because
                // success returns from inside the try.
                attempt++;
            }

            // Reached only when maxRetries is below 1.
            return false;
        }

        public async Task BringToForegroundAsync()
        {
            // Refresh settings from configuration to ensure Settings Dialog changes are applied
            RefreshHttpClientSettings();

            try
            {
                using var response = await _httpClient.PostAsync("unminized", null).ConfigureAwait(false);
                // Throws HttpRequestException for any non-2xx status. The handler below logs it
                // with the base address and timeout, then rethrows it.
                response.EnsureSuccessStatusCode();
                SafeLogToNx("CallaZo: Successfully brought Brarevel to foreground");
            }
            catch (HttpRequestException ex)
            {
                SafeLogToNx($"CallaZo: ERROR bringing Brarevel to foreground: {ex.Message}");
                if (ex.InnerException != null)
                {
                    SafeLogToNx($"CallaZo: Inner exception: {ex.InnerException.Message}");
                }
                SafeLogToNx($"CallaZo: Base address: {_httpClient.BaseAddress}");
                SafeLogToNx($"CallaZo: Timeout: {_httpClient.Timeout.TotalSeconds} seconds");
                throw;
            }
            catch (TaskCanceledException ex)
            {
                SafeLogToNx($"CallaZo: ERROR bringing Brarevel to foreground: Request timed out after {_httpClient.Timeout.TotalSeconds} seconds");
                SafeLogToNx($"CallaZo: Base address: {_httpClient.BaseAddress}");
                throw new HttpRequestException("Request to Brarevel Desktop Application timed out. Please ensure Brarevel is running and accessible.", ex);
            }
        }

        /// <summary>
        /// Appends one line to the workspace log file, opening and closing the file on every call.
        /// Any failure, such as a locked file, a missing directory or no write permission, is
        /// reported through SafeLogToNx and not thrown, so logging never interrupts a request.
        /// </summary>
        private void WriteToWorkspaceLog(string message)
        {
            try
            {
                var logPath = GetWorkspaceLogPath();
                // CreateDirectory does nothing when the directory already exists, so the first
                // call is harmless even for an existing folder.
                if (!_workspaceLogDirEnsured)
                {
                    var logDir = Path.GetDirectoryName(logPath);
                    if (!string.IsNullOrEmpty(logDir))
                    {
                        Directory.CreateDirectory(logDir);
                    }
                    _workspaceLogDirEnsured = true;
                }
                // AppendAllText creates the file when it is absent and adds Environment.NewLine,
                // so each message becomes one line. An empty message yields a blank separator
                // line.
                File.AppendAllText(logPath, message + Environment.NewLine);
            }
            catch (Exception ex)
            {
                SafeLogToNx($"CallaZo: Failed to write to workspace log: {ex.Message}");
            }
        }

        /// <summary>
        /// Resolves the log directory in a fixed order and caches the result:
        /// BRAREVEL_WORKSPACE_LOG_DIR, then WORKSPACE_PATH, then the folder holding the file named
        /// by UGII_CUSTOM_DIRECTORY_FILE, and finally the CallaZo subfolder of the temp path. For
        /// example, with the first two unset and UGII_CUSTOM_DIRECTORY_FILE pointing at an existing
        /// D:\ws\custom_dirs.dat, the log becomes D:\ws\callazo_workspace.log.
        /// </summary>
        private string GetWorkspaceLogPath()
        {
            if (_cachedWorkspaceLogPath != null)
            {
                return _cachedWorkspaceLogPath;
            }

            // The first two lookups read the process environment, so they see variables inherited
            // at start-up or set within this process.
            string logDir = Environment.GetEnvironmentVariable("BRAREVEL_WORKSPACE_LOG_DIR");
            if (string.IsNullOrEmpty(logDir))
            {
                logDir = Environment.GetEnvironmentVariable("WORKSPACE_PATH");
            }

            if (string.IsNullOrEmpty(logDir))
            {
                // This lookup reads the persisted User scope first and the Machine scope second,
                // not the process block, so a value set only in the process is ignored here.
                var customDirFile = Environment.GetEnvironmentVariable("UGII_CUSTOM_DIRECTORY_FILE", EnvironmentVariableTarget.User)
                                  ?? Environment.GetEnvironmentVariable("UGII_CUSTOM_DIRECTORY_FILE", EnvironmentVariableTarget.Machine);
                // The directory is used only when the named file exists. A stale or mistyped value
                // falls through to the temp folder.
                if (!string.IsNullOrEmpty(customDirFile) && File.Exists(customDirFile))
                {
                    var workspaceDir = Path.GetDirectoryName(customDirFile);
                    if (!string.IsNullOrEmpty(workspaceDir))
                    {
                        logDir = workspaceDir;
                    }
                }
            }

            if (string.IsNullOrEmpty(logDir))
            {
                // Last resort, so the method always returns a path. The subfolder is created later
                // by WriteToWorkspaceLog, not here.
                logDir = Path.Combine(Path.GetTempPath(), "CallaZo");
            }

            _cachedWorkspaceLogPath = Path.Combine(logDir, "callazo_workspace.log");
            return _cachedWorkspaceLogPath;
        }

        /// <summary>
        /// Sends a part replacement request for the file at filePath, optionally with placeLike
        /// values naming an existing component or file. The path is made absolute and converted to
        /// forward slashes, diagnostics about the file and its folder are logged, and the JSON is
        /// posted to "partReplacement". There are at most two attempts under one overall deadline.
        /// The method returns only on a success status; a final 503, any other failure status or a
        /// timeout ends as HttpRequestException.
        /// </summary>
        public async Task SendPartReplacementAsync(string filePath, string placeLikeComponentTitle = null, string placeLikeFilePath = null)
        {
            // Refresh settings from configuration to ensure Settings Dialog changes are applied
            RefreshHttpClientSettings();
            
            // Checked after the settings refresh, so even a rejected call may swap the HttpClient.
            // A null, empty or whitespace path throws ArgumentException outside the try blocks, so
            // it is not logged.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));
            }

            // Convert relative paths to absolute paths
            string normalizedPath = filePath;
            // Everything in this block only logs. If GetFullPath fails, for example on illegal
            // characters, normalizedPath keeps the original string. A missing file only produces a
            // warning, and the request is still sent.
            try
            {
                // Relative paths resolve against the process's current directory. For example,
                // parts\a.prt with a current directory of C:\work becomes C:\work\parts\a.prt.
                normalizedPath = Path.GetFullPath(filePath);
                // Tested on the original argument, since the result of GetFullPath is always
                // rooted.
                if (!Path.IsPathRooted(filePath))
                {
                    SafeLogToNx($"CallaZo: PartReplacement: Converted relative path to absolute: {normalizedPath}");
                }
                
                // Verify file exists
                if (!File.Exists(normalizedPath))
                {
                    SafeLogToNx($"CallaZo: PartReplacement: WARNING - File does not exist: {normalizedPath}");
                }
                
                // Check if file directory exists and list files
                var dir = Path.GetDirectoryName(normalizedPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    var dirInfo = new DirectoryInfo(dir);
                    SafeLogToNx($"CallaZo: PartReplacement: File directory: {dir}");
                    SafeLogToNx($"CallaZo: PartReplacement: Directory exists: {dirInfo.Exists}");
                    if (dirInfo.Exists)
                    {
                        // GetFiles lists the whole folder just to log a count. An access error
                        // here is caught by the handler below like the other diagnostics.
                        SafeLogToNx($"CallaZo: PartReplacement: Directory files count: {dirInfo.GetFiles().Length}");
                    }
                }
            }
            catch (Exception ex)
            {
                SafeLogToNx($"CallaZo: PartReplacement: Error normalizing path: {ex.Message}");
            }

            // Convert backslashes to forward slashes for consistency
            var normalizedFilePath = normalizedPath.Replace("\\", "/");
            
            // Always use structured format with a JSON object for /partReplacement
            object payload;
            // The fuller payload is chosen when either placeLike value has text. The other value
            // is then still sent: a null or whitespace title passes through unchanged, and a blank
            // file path is sent as null, since Newtonsoft includes null properties by default.
            if (!string.IsNullOrWhiteSpace(placeLikeComponentTitle) || !string.IsNullOrWhiteSpace(placeLikeFilePath))
            {
                // Include placeLike parameters if provided
                var placeLikeFilePathNormalized = !string.IsNullOrWhiteSpace(placeLikeFilePath)
                    ? placeLikeFilePath.Replace("\\", "/")
                    : null;
                // For example, filePath C:\work\a.prt and placeLikeFilePath C:\work\b.prt produce
                // "C:/work/a.prt" and "C:/work/b.prt". The placeLike path only has its slashes
                // converted; it is not made absolute.
                payload = new { 
                    filePath = normalizedFilePath,
                    placeLikeComponentTitle = placeLikeComponentTitle,
                    placeLikeFilePath = placeLikeFilePathNormalized,
                    replaceExisting = true  // Default to true for replacing
                };
                SafeLogToNx($"CallaZo: PartReplacement: Including placeLike fields - ComponentTitle: '{placeLikeComponentTitle}', FilePath: '{placeLikeFilePathNormalized}', ReplaceExisting: true");
            }
            else
            {
                // Without placeLike values, the body carries filePath alone and no replaceExisting
                // flag.
                payload = new { filePath = normalizedFilePath };
            }
            var jsonPayload = JsonConvert.SerializeObject(payload, Formatting.Indented);

            SafeLogToNx($"CallaZo: PartReplacement: Sending request for file: {normalizedPath}");
            SafeLogToNx($"CallaZo: PartReplacement: JSON payload: {jsonPayload}");
            
            WriteToWorkspaceLog("=== CallaZo Part Replacement Request ===");
            WriteToWorkspaceLog($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            WriteToWorkspaceLog($"Original File Path: {filePath}");
            WriteToWorkspaceLog($"Normalized File Path: {normalizedPath}");
            WriteToWorkspaceLog($"JSON Payload: {jsonPayload}");
            WriteToWorkspaceLog("");

            try
            {
                SafeLogToNx($"CallaZo: PartReplacement: Attempting to send data to {_httpClient.BaseAddress}partReplacement");
                SafeLogToNx($"CallaZo: PartReplacement: Using timeout: {_httpClient.Timeout.TotalSeconds} seconds");
                
                var requestStartTime = DateTime.Now;
                SafeLogToNx($"CallaZo: PartReplacement: HTTP request starting at {requestStartTime:HH:mm:ss.fff}");
                
                // Add operation-specific longer timeout to prevent premature timeouts
                var operationTimeout = TimeSpan.FromSeconds(Math.Max(30d, _httpClient.Timeout.TotalSeconds));
                // This token bounds the whole operation, including both attempts and the
                // two-second pause, while HttpClient.Timeout still bounds each single post. For
                // example, a 10-second client timeout gives a 30-second operation deadline, but
                // each attempt still stops at 10 seconds. A 60-second timeout gives 60 seconds for
                // the whole sequence.
                using (var cancellationTokenSource = new CancellationTokenSource(operationTimeout))
                {
                    SafeLogToNx($"CallaZo: PartReplacement: Extended timeout for this operation: {operationTimeout.TotalSeconds} seconds");
                    
                    HttpResponseMessage response = null;
                    // Retry logic for 503 errors
                    const int maxRetries = 2;
                    // At most two passes. A 503 on the first pass disposes that response, waits
                    // two seconds and posts again. Any other status, or a 503 on the second pass,
                    // leaves the loop with that response held in response.
                    for (int attempt = 1; attempt <= maxRetries; attempt++)
                    {
                        // Note: Do not set Content-Type header manually - it's already set by StringContent with correct charset
                        response = await _httpClient.PostAsync("partReplacement", new StringContent(jsonPayload, Encoding.UTF8, "application/json"), cancellationTokenSource.Token).ConfigureAwait(false);
                        var requestEndTime = DateTime.Now;
                        SafeLogToNx($"CallaZo: PartReplacement: HTTP response received at {requestEndTime:HH:mm:ss.fff}");
                        SafeLogToNx($"CallaZo: PartReplacement: Response status: {response.StatusCode} ({(int)response.StatusCode}), attempt {attempt}/{maxRetries}");
                        
                        // Retry on ServiceUnavailable (503)
                        if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                        {
                            if (attempt < maxRetries)
                            {
                                SafeLogToNx("CallaZo: PartReplacement: ServiceUnavailable (503). Retrying after 2 seconds...");
                                response.Dispose();
                                // If the deadline passes during this pause, TaskCanceledException
                                // is thrown, and the outer handler turns it into
                                // HttpRequestException.
                                await Task.Delay(TimeSpan.FromSeconds(2), cancellationTokenSource.Token).ConfigureAwait(false);
                                continue;
                            }
                        }
                        // Only retry on ServiceUnavailable (503), exit loop on other status codes
                        break;
                    }
                    
                    // Read response content for error details
                    string responseContent = null;
                    // The body of the final response is read whatever its status, so both success
                    // and failure are recorded in the workspace log.
                    try
                    {
                        responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!string.IsNullOrWhiteSpace(responseContent))
                        {
                            SafeLogToNx($"CallaZo: PartReplacement: Response content: {responseContent}");
                            WriteToWorkspaceLog($"Response Status: {response.StatusCode}");
                            WriteToWorkspaceLog($"Response Content: {responseContent}");
                        }
                        else
                        {
                            SafeLogToNx($"CallaZo: PartReplacement: Response content is empty");
                            WriteToWorkspaceLog($"Response Status: {response.StatusCode}");
                            WriteToWorkspaceLog($"Response Content: (empty)");
                        }
                    }
                    catch (Exception ex)
                    {
                        // On a read failure responseContent stays null, so an error below reports
                        // "(no error details)".
                        SafeLogToNx($"CallaZo: PartReplacement: Failed to read response content: {ex.Message}");
                        WriteToWorkspaceLog($"ERROR reading response: {ex.Message}");
                    }
                    response?.Dispose(); // its content is read above; its status stays readable
                    
                    // response is null only if the loop never assigned it. In that case the status
                    // shown is default(HttpStatusCode), which prints as 0.
                    if (response == null || !response.IsSuccessStatusCode)
                    {
                        var statusCode = response?.StatusCode ?? default(System.Net.HttpStatusCode);
                        var errorMessage = $"Request failed with status {statusCode}: {(string.IsNullOrWhiteSpace(responseContent) ? "(no error details)" : responseContent)}";
                        SafeLogToNx($"CallaZo: PartReplacement: ERROR: {errorMessage}");
                        SafeLogToNx($"CallaZo: PartReplacement: Base address: {_httpClient.BaseAddress}");
                        WriteToWorkspaceLog($"ERROR: {errorMessage}");
                        // Thrown inside the outer try, so it passes through the
                        // HttpRequestException handler, which logs it again and rethrows it to the
                        // caller.
                        throw new HttpRequestException(errorMessage);
                    }
                    
                    response.EnsureSuccessStatusCode();
                    
                    SafeLogToNx("CallaZo: PartReplacement: Request sent successfully");
                    // The body was already written above, so a successful non-empty response
                    // appears twice in the workspace log.
                    if (!string.IsNullOrWhiteSpace(responseContent))
                    {
                        SafeLogToNx($"CallaZo: PartReplacement: Response details: {responseContent}");
                        WriteToWorkspaceLog($"Response Content: {responseContent}");
                    }
                    WriteToWorkspaceLog("Request completed successfully");
                    WriteToWorkspaceLog("NOTE: If sync-metadata is displayed continuously in Brarevel Desktop Application,");
                    WriteToWorkspaceLog("this indicates a Brarevel Desktop Application issue, not an NX add-in issue.");
                    WriteToWorkspaceLog("Please check Brarevel Desktop Application logs for sync-metadata errors.");
                    WriteToWorkspaceLog("");
                }
            }
            catch (HttpRequestException ex)
            {
                SafeLogToNx($"CallaZo: PartReplacement: HTTP error: {ex.Message}");
                if (ex.InnerException != null)
                {
                    SafeLogToNx($"CallaZo: PartReplacement: Inner exception: {ex.InnerException.Message}");
                }
                SafeLogToNx($"CallaZo: PartReplacement: Base address: {_httpClient.BaseAddress}");
                SafeLogToNx($"CallaZo: PartReplacement: Timeout: {_httpClient.Timeout.TotalSeconds} seconds");
                SafeLogToNx("CallaZo: PartReplacement: Please ensure Brarevel Desktop Application is running and listening on the configured port.");
                throw;
            }
            catch (TaskCanceledException ex)
            {
                // Catches cancellation from the operation token, from HttpClient.Timeout or from
                // the retry pause. The seconds logged are the client timeout even when the longer
                // operation deadline was the one that fired.
                SafeLogToNx($"CallaZo: PartReplacement: Request timed out after {_httpClient.Timeout.TotalSeconds} seconds");
                SafeLogToNx($"CallaZo: PartReplacement: Base address: {_httpClient.BaseAddress}");
                SafeLogToNx("CallaZo: PartReplacement: Please check if Brarevel Desktop Application is running and firewall settings.");
                throw new HttpRequestException("Request to Brarevel Desktop Application timed out. Please ensure Brarevel is running and accessible.", ex);
            }
        }


        /// <summary>
        /// Sends only the normalized assembly file path to "assemblyInspection". assemblyData, when
        /// given, feeds the log lines but is not part of the request body. Path handling, the
        /// single 503 retry, the overall deadline and the error mapping work as in
        /// SendPartReplacementAsync, without the folder listing.
        /// </summary>
        public async Task SendAssemblyInspectionAsync(string filePath, AssemblyData assemblyData = null)
        {
            // Refresh settings from configuration to ensure Settings Dialog changes are applied
            RefreshHttpClientSettings();
            
            // As in the other path-based methods, this check follows the settings refresh and
            // throws ArgumentException without logging.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));
            }

            // Convert relative paths to absolute paths
            string normalizedPath = filePath;
            try
            {
                // If this fails, the original string is kept and the request still goes out with
                // it.
                normalizedPath = Path.GetFullPath(filePath);
                if (!Path.IsPathRooted(filePath))
                {
                    SafeLogToNx($"CallaZo: AssemblyInspection: Converted relative path to absolute: {normalizedPath}");
                }
                
                // Verify file exists
                if (!File.Exists(normalizedPath))
                {
                    SafeLogToNx($"CallaZo: AssemblyInspection: WARNING - File does not exist: {normalizedPath}");
                }
            }
            catch (Exception ex)
            {
                SafeLogToNx($"CallaZo: AssemblyInspection: Error normalizing path: {ex.Message}");
            }

            // Convert backslashes to forward slashes for consistency
            var normalizedFilePath = normalizedPath.Replace("\\", "/");
            
            // Build payload with filePath only
            var payload = new { 
                filePath = normalizedFilePath
            };
            // Reads assemblyData.ChildrenList.Count, so when assemblyData is given its
            // ChildrenList is expected to be set.
            if (assemblyData != null)
            {
                SafeLogToNx($"CallaZo: AssemblyInspection: Sending file path for assembly with {assemblyData.ChildrenList.Count} components");
            }
            else
            {
                SafeLogToNx($"CallaZo: AssemblyInspection: Sending file path only");
            }
            SafeLogToNx($"CallaZo: AssemblyInspection: File path: {normalizedFilePath}");
            var jsonPayload = JsonConvert.SerializeObject(payload, Formatting.Indented);

            SafeLogToNx($"CallaZo: AssemblyInspection: Sending request for file: {normalizedPath}");
            // For example, a 2,500-character payload logs its first 2,000 characters followed by
            // "..."; the full text still goes to the workspace log.
            if (jsonPayload.Length > 2000)
            {
                SafeLogToNx($"CallaZo: AssemblyInspection: JSON payload (first 2000 chars): {jsonPayload.Substring(0, 2000)}...");
            }
            else
            {
                SafeLogToNx($"CallaZo: AssemblyInspection: JSON payload: {jsonPayload}");
            }

            WriteToWorkspaceLog("=== CallaZo Assembly Inspection Request ===");
            WriteToWorkspaceLog($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            WriteToWorkspaceLog($"Original File Path: {filePath}");
            WriteToWorkspaceLog($"Normalized File Path: {normalizedPath}");
            if (assemblyData != null)
            {
                WriteToWorkspaceLog($"Assembly Root: {assemblyData.AssemblyRoot}");
                WriteToWorkspaceLog($"Component Count: {assemblyData.ChildrenList.Count}");
            }
            WriteToWorkspaceLog($"JSON Payload: {jsonPayload}");
            WriteToWorkspaceLog("");

            try
            {
                SafeLogToNx($"CallaZo: AssemblyInspection: Attempting to send data to {_httpClient.BaseAddress}assemblyInspection");
                SafeLogToNx($"CallaZo: AssemblyInspection: Using timeout: {_httpClient.Timeout.TotalSeconds} seconds");
                
                var requestStartTime = DateTime.Now;
                SafeLogToNx($"CallaZo: AssemblyInspection: HTTP request starting at {requestStartTime:HH:mm:ss.fff}");
                
                // Add operation-specific longer timeout to prevent premature timeouts
                var operationTimeout = TimeSpan.FromSeconds(Math.Max(30d, _httpClient.Timeout.TotalSeconds));
                // Same overall deadline as in SendPartReplacementAsync: at least 30 seconds, or
                // the client timeout when that is longer, covering both attempts and the pause.
                using (var cancellationTokenSource = new CancellationTokenSource(operationTimeout))
                {
                    SafeLogToNx($"CallaZo: AssemblyInspection: Extended timeout for this operation: {operationTimeout.TotalSeconds} seconds");
                    
                    HttpResponseMessage response = null;
                    // Retry logic for 503 errors
                    const int maxRetries = 2;
                    for (int attempt = 1; attempt <= maxRetries; attempt++)
                    {
                        // A new StringContent is built for each attempt, so the second post never
                        // reuses content from the first.
                        var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                        // Note: Do not set Content-Type header manually - it's already set by StringContent with correct charset
                        response = await _httpClient.PostAsync("assemblyInspection", content, cancellationTokenSource.Token).ConfigureAwait(false);
                        var requestEndTime = DateTime.Now;
                        SafeLogToNx($"CallaZo: AssemblyInspection: HTTP response received at {requestEndTime:HH:mm:ss.fff}");
                        SafeLogToNx($"CallaZo: AssemblyInspection: Response status: {response.StatusCode} ({(int)response.StatusCode}), attempt {attempt}/{maxRetries}");
                        
                        // Retry on ServiceUnavailable (503)
                        if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                        {
                            if (attempt < maxRetries)
                            {
                                SafeLogToNx("CallaZo: AssemblyInspection: ServiceUnavailable (503). Retrying after 2 seconds...");
                                response.Dispose();
                                await Task.Delay(TimeSpan.FromSeconds(2), cancellationTokenSource.Token).ConfigureAwait(false);
                                continue;
                            }
                        }
                        // Only retry on ServiceUnavailable (503), exit loop on other status codes
                        break;
                    }
                    
                    // Read response content for error details
                    string responseContent = null;
                    // The body of the final response is read whatever its status. Here a
                    // successful body is written to the workspace log only once.
                    try
                    {
                        responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!string.IsNullOrWhiteSpace(responseContent))
                        {
                            SafeLogToNx($"CallaZo: AssemblyInspection: Response content: {responseContent}");
                            WriteToWorkspaceLog($"Response Status: {response.StatusCode}");
                            WriteToWorkspaceLog($"Response Content: {responseContent}");
                        }
                        else
                        {
                            SafeLogToNx($"CallaZo: AssemblyInspection: Response content is empty");
                            WriteToWorkspaceLog($"Response Status: {response.StatusCode}");
                            WriteToWorkspaceLog($"Response Content: (empty)");
                        }
                    }
                    catch (Exception ex)
                    {
                        SafeLogToNx($"CallaZo: AssemblyInspection: Failed to read response content: {ex.Message}");
                        WriteToWorkspaceLog($"ERROR reading response: {ex.Message}");
                    }
                    response?.Dispose(); // its content is read above; its status stays readable
                    
                    // Any status outside 2xx, including a 503 left after the second attempt,
                    // becomes HttpRequestException carrying the response body.
                    if (response == null || !response.IsSuccessStatusCode)
                    {
                        var statusCode = response?.StatusCode ?? default(System.Net.HttpStatusCode);
                        var errorMessage = $"Request failed with status {statusCode}: {(string.IsNullOrWhiteSpace(responseContent) ? "(no error details)" : responseContent)}";
                        SafeLogToNx($"CallaZo: AssemblyInspection: ERROR: {errorMessage}");
                        SafeLogToNx($"CallaZo: AssemblyInspection: Base address: {_httpClient.BaseAddress}");
                        WriteToWorkspaceLog($"ERROR: {errorMessage}");
                        throw new HttpRequestException(errorMessage);
                    }
                    
                    response.EnsureSuccessStatusCode();
                    
                    SafeLogToNx("CallaZo: AssemblyInspection: Request sent successfully");
                    WriteToWorkspaceLog("Request completed successfully");
                    WriteToWorkspaceLog("");
                }
            }
            catch (HttpRequestException ex)
            {
                SafeLogToNx($"CallaZo: AssemblyInspection: HTTP error: {ex.Message}");
                if (ex.InnerException != null)
                {
                    SafeLogToNx($"CallaZo: AssemblyInspection: Inner exception: {ex.InnerException.Message}");
                }
                SafeLogToNx($"CallaZo: AssemblyInspection: Base address: {_httpClient.BaseAddress}");
                SafeLogToNx($"CallaZo: AssemblyInspection: Timeout: {_httpClient.Timeout.TotalSeconds} seconds");
                throw;
            }
            catch (TaskCanceledException ex)
            {
                // Timeouts from the client, the operation token or the pause all end here and are
                // rethrown as HttpRequestException with the cancellation as InnerException.
                SafeLogToNx($"CallaZo: AssemblyInspection: Request timed out after {_httpClient.Timeout.TotalSeconds} seconds");
                SafeLogToNx($"CallaZo: AssemblyInspection: Base address: {_httpClient.BaseAddress}");
                throw new HttpRequestException("Request to Brarevel Desktop Application timed out. Please ensure Brarevel is running and accessible.", ex);
            }
        }

        // Search Assembly method - uses full assembly payload (assemblyRoot + children)
        public async Task SendSearchAssemblyAsync(string filePath, AssemblyData assemblyData)
        {
            // Refresh settings from configuration to ensure Settings Dialog changes are applied
            RefreshHttpClientSettings();
            
            // This method sends the assembly contents in the body, but the path is still required:
            // a blank filePath throws ArgumentException after the settings refresh.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));
            }

            // Convert relative paths to absolute paths
            string normalizedPath = filePath;
            try
            {
                // A relative path resolves against the current directory. If resolution fails, the
                // original string is sent as is.
                normalizedPath = Path.GetFullPath(filePath);
                if (!Path.IsPathRooted(filePath))
                {
                    SafeLogToNx($"CallaZo: SearchAssembly: Converted relative path to absolute: {normalizedPath}");
                }
                
                // Verify file exists
                if (!File.Exists(normalizedPath))
                {
                    SafeLogToNx($"CallaZo: SearchAssembly: WARNING - File does not exist: {normalizedPath}");
                }
            }
            catch (Exception ex)
            {
                SafeLogToNx($"CallaZo: SearchAssembly: Error normalizing path: {ex.Message}");
            }

            // Convert backslashes to forward slashes for consistency
            var normalizedFilePath = normalizedPath.Replace("\\", "/");
            
            // Build payload with filePath and children list for SearchAssembly
            var payload = new { 
                filePath = normalizedFilePath,
                assemblyRoot = assemblyData?.AssemblyRoot ?? "",
                userInstruction = assemblyData?.UserInstruction ?? "",
                children = assemblyData?.ChildrenList ?? new List<Child>()
            };
            
            // Counts come from the payload, not from assemblyData, so a null assemblyData logs 0
            // components. In that case the body carries empty assemblyRoot and userInstruction
            // strings and an empty children array.
            SafeLogToNx($"CallaZo: SearchAssembly: Sending file path for assembly with {payload.children.Count} components");
            SafeLogToNx($"CallaZo: SearchAssembly: File path: {normalizedFilePath}");
            var jsonPayload = JsonConvert.SerializeObject(payload, Formatting.Indented);

            SafeLogToNx($"CallaZo: SearchAssembly: Sending request for file: {normalizedPath}");
            if (jsonPayload.Length > 2000)
            {
                SafeLogToNx($"CallaZo: SearchAssembly: JSON payload (first 2000 chars): {jsonPayload.Substring(0, 2000)}...");
            }
            else
            {
                SafeLogToNx($"CallaZo: SearchAssembly: JSON payload: {jsonPayload}");
            }

            WriteToWorkspaceLog("=== CallaZo Search Assembly Request ===");
            WriteToWorkspaceLog($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            WriteToWorkspaceLog($"Original File Path: {filePath}");
            WriteToWorkspaceLog($"Normalized File Path: {normalizedPath}");
            // Unlike the payload, these lines read assemblyData.ChildrenList directly, so they
            // expect a non-null list whenever assemblyData is present.
            if (assemblyData != null)
            {
                WriteToWorkspaceLog($"Assembly Root: {assemblyData.AssemblyRoot}");
                WriteToWorkspaceLog($"Component Count: {assemblyData.ChildrenList.Count}");
            }
            WriteToWorkspaceLog($"JSON Payload: {jsonPayload}");
            WriteToWorkspaceLog("");

            try
            {
                SafeLogToNx($"CallaZo: SearchAssembly: Attempting to send data to {_httpClient.BaseAddress}searchAssembly");
                SafeLogToNx($"CallaZo: SearchAssembly: Using timeout: {_httpClient.Timeout.TotalSeconds} seconds");
                
                var requestStartTime = DateTime.Now;
                SafeLogToNx($"CallaZo: SearchAssembly: HTTP request starting at {requestStartTime:HH:mm:ss.fff}");
                
                // Add operation-specific longer timeout to prevent premature timeouts
                var operationTimeout = TimeSpan.FromSeconds(Math.Max(30d, _httpClient.Timeout.TotalSeconds));
                // Deadline for the whole exchange: 30 seconds, or the client timeout if longer,
                // spanning both attempts and the two-second pause.
                using (var cancellationTokenSource = new CancellationTokenSource(operationTimeout))
                {
                    SafeLogToNx($"CallaZo: SearchAssembly: Extended timeout for this operation: {operationTimeout.TotalSeconds} seconds");
                    
                    HttpResponseMessage response = null;
                    // Retry logic for 503 errors
                    const int maxRetries = 2;
                    // At most two posts. Only a 503 on the first pass leads to a second post.
                    for (int attempt = 1; attempt <= maxRetries; attempt++)
                    {
                        var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                        // Note: Do not set Content-Type header manually - it's already set by StringContent with correct charset
                        response = await _httpClient.PostAsync("searchAssembly", content, cancellationTokenSource.Token).ConfigureAwait(false);
                        var requestEndTime = DateTime.Now;
                        SafeLogToNx($"CallaZo: SearchAssembly: HTTP response received at {requestEndTime:HH:mm:ss.fff}");
                        SafeLogToNx($"CallaZo: SearchAssembly: Response status: {response.StatusCode} ({(int)response.StatusCode}), attempt {attempt}/{maxRetries}");
                        
                        // Retry on ServiceUnavailable (503)
                        if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                        {
                            if (attempt < maxRetries)
                            {
                                SafeLogToNx("CallaZo: SearchAssembly: ServiceUnavailable (503). Retrying after 2 seconds...");
                                response.Dispose();
                                // The pause uses the operation token, so it cannot outlast the
                                // deadline.
                                await Task.Delay(TimeSpan.FromSeconds(2), cancellationTokenSource.Token).ConfigureAwait(false);
                                continue;
                            }
                        }
                        // Only retry on ServiceUnavailable (503), exit loop on other status codes
                        break;
                    }
                    
                    // Read response content for error details
                    string responseContent = null;
                    try
                    {
                        responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!string.IsNullOrWhiteSpace(responseContent))
                        {
                            SafeLogToNx($"CallaZo: SearchAssembly: Response content: {responseContent}");
                            WriteToWorkspaceLog($"Response Status: {response.StatusCode}");
                            WriteToWorkspaceLog($"Response Content: {responseContent}");
                        }
                        else
                        {
                            SafeLogToNx($"CallaZo: SearchAssembly: Response content is empty");
                            WriteToWorkspaceLog($"Response Status: {response.StatusCode}");
                            WriteToWorkspaceLog($"Response Content: (empty)");
                        }
                    }
                    catch (Exception ex)
                    {
                        SafeLogToNx($"CallaZo: SearchAssembly: Failed to read response content: {ex.Message}");
                        WriteToWorkspaceLog($"ERROR reading response: {ex.Message}");
                    }
                    response?.Dispose(); // its content is read above; its status stays readable
                    
                    // A final non-2xx status, including a second 503, becomes HttpRequestException
                    // with the body text. The handler below logs it again before it reaches the
                    // caller.
                    if (response == null || !response.IsSuccessStatusCode)
                    {
                        var statusCode = response?.StatusCode ?? default(System.Net.HttpStatusCode);
                        var errorMessage = $"Request failed with status {statusCode}: {(string.IsNullOrWhiteSpace(responseContent) ? "(no error details)" : responseContent)}";
                        SafeLogToNx($"CallaZo: SearchAssembly: ERROR: {errorMessage}");
                        SafeLogToNx($"CallaZo: SearchAssembly: Base address: {_httpClient.BaseAddress}");
                        WriteToWorkspaceLog($"ERROR: {errorMessage}");
                        throw new HttpRequestException(errorMessage);
                    }
                    
                    response.EnsureSuccessStatusCode();
                    
                    SafeLogToNx("CallaZo: SearchAssembly: Request sent successfully");
                    WriteToWorkspaceLog("Request completed successfully");
                    WriteToWorkspaceLog("");
                }
            }
            catch (HttpRequestException ex)
            {
                SafeLogToNx($"CallaZo: SearchAssembly: HTTP error: {ex.Message}");
                if (ex.InnerException != null)
                {
                    SafeLogToNx($"CallaZo: SearchAssembly: Inner exception: {ex.InnerException.Message}");
                }
                SafeLogToNx($"CallaZo: SearchAssembly: Base address: {_httpClient.BaseAddress}");
                SafeLogToNx($"CallaZo: SearchAssembly: Timeout: {_httpClient.Timeout.TotalSeconds} seconds");
                throw;
            }
            catch (TaskCanceledException ex)
            {
                // Timeouts from the client or the operation token are converted, so callers see
                // HttpRequestException with the cancellation as InnerException.
                SafeLogToNx($"CallaZo: SearchAssembly: Request timed out after {_httpClient.Timeout.TotalSeconds} seconds");
                SafeLogToNx($"CallaZo: SearchAssembly: Base address: {_httpClient.BaseAddress}");
                throw new HttpRequestException("Request to Brarevel Desktop Application timed out. Please ensure Brarevel is running and accessible.", ex);
            }
        }

        /// <summary>
        /// Disposes only the client held at this moment. Clients replaced earlier were already
        /// disposed inside RefreshHttpClientSettings.
        /// </summary>
        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
