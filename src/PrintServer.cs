/*
 * Runs a local HTTP server that answers JSON requests for status, printer lists, LAN printer
 * discovery and network configuration, and print jobs sent as raw base64 bytes or as a base64 PDF
 * that is turned into a printer byte stream. Start launches two background threads: an accept
 * thread that creates the HttpListener when needed and queues each request to the thread pool, and
 * a watchdog that recreates the listener if it stops listening. Both threads share the listener
 * field under listenerLock and exit once running turns false. HandleRequest checks the request's
 * origin value, adds CORS headers, then dispatches on method and normalised path, with token-gated
 * branches for port-named printers and network work. Every branch answers once through WriteJson,
 * and PDF jobs render on a separate STA thread that the request waits on for up to 12 seconds.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace App.Printing
{
    /// <summary>
    /// listenerLock and renderLock are static, so the listener guard and the one-render-at-a-time
    /// rule are shared by every instance; the serializer, threads and listener belong to each
    /// instance.
    /// </summary>
    public class PrintServer
    {
        /// <summary>
        /// TCP port placed between the two prefix strings whenever the listener is built; it is
        /// fixed for the instance, so Restart and the watchdog reuse it.
        /// </summary>
        private readonly int port;
        /// <summary>
        /// Replaced or set to null only inside listenerLock, by StartListener and StopListener;
        /// AcceptLoop reads it outside the lock while it blocks on GetContext.
        /// </summary>
        private HttpListener listener;
        /// <summary>
        /// Both thread fields are set by Start, and Stop does not join either thread; each thread
        /// ends by itself after running turns false.
        /// </summary>
        private Thread acceptThread;
        private Thread watchdogThread;
        /// <summary>
        /// Volatile because Start and Stop write it from the caller's thread while the accept and
        /// watchdog loops read it on their own threads; once it is false, both loops leave at their
        /// next check.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// MaxJsonLength at int.MaxValue lifts the serializer's default length cap, so large base64
        /// PDF or raw payloads can be deserialised and long printer lists serialised.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue
        };
        private static readonly object stateLock = new object();
        /// <summary>
        /// Guards creating, stopping and replacing the listener across the accept loop, the
        /// watchdog, Restart and Stop.
        /// </summary>
        private static readonly object listenerLock = new object();
        /// <summary>
        /// UTF-8 encoding passed to the StreamReader that reads each request body.
        /// </summary>
        private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);
        /// <summary>
        /// Static, so at most one PDF render runs at a time in the process, even for different
        /// printers; a job blocked here waits inside its own render thread, and that wait counts
        /// against its 12-second join.
        /// </summary>
        private static readonly object renderLock = new object();

        /// <summary>
        /// Uses port 18080 when the caller passes none.
        /// </summary>
        public PrintServer(int port = 18080)
        {
            this.port = port;
        }

        /// <summary>
        /// Does not open the listener itself: the accept thread creates it on its first pass, and
        /// the watchdog first checks it 15 seconds later. Both threads are background threads, so
        /// neither keeps the process alive at exit.
        /// </summary>
        public void Start()
        {
            // Set before either thread starts, because both loops test it first and would exit at
            // once if it were still false.
            running = true;
            acceptThread = new Thread(AcceptLoop)
            {
                IsBackground = true,
                Name = Resources.StringTable.GetString222()
            };
            acceptThread.Start();

            watchdogThread = new Thread(WatchdogLoop)
            {
                IsBackground = true,
                Name = Resources.StringTable.GetString223()
            };
            watchdogThread.Start();
        }

        /// <summary>
        /// Holding listenerLock across both calls keeps the accept loop and the watchdog from
        /// creating a listener between the stop and the new start. A GetContext call blocked on the
        /// old listener throws, and the accept loop picks up the new listener after its one-second
        /// pause.
        /// </summary>
        public void Restart()
        {
            lock (listenerLock)
            {
                StopListener();
                StartListener();
            }
        }

        /// <summary>
        /// running is cleared before the listener is stopped, so the accept loop's exception
        /// handlers see false and break instead of sleeping and retrying; the watchdog leaves at
        /// its next wake-up, within 15 seconds.
        /// </summary>
        public void Stop()
        {
            running = false;
            lock (listenerLock)
            {
                StopListener();
            }
        }

        /// <summary>
        /// Runs with listenerLock held, either directly or through StartListener. Stop and Close
        /// are tried separately so that a failing Stop still lets Close run, and the field is set
        /// to null so later checks treat the server as not listening.
        /// </summary>
        private void StopListener()
        {
            try
            {
                if (listener != null)
                {
                    try
                    {
                        listener.Stop();
                    }
                    catch
                    {
                    }
                    try
                    {
                        listener.Close();
                    }
                    catch
                    {
                    }
                    listener = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Always tears down any existing listener first, so calling it while a listener is open
        /// replaces that listener. Returns true once the new listener has started. On any failure
        /// it logs, closes the half-built listener, leaves the field null and returns false.
        /// </summary>
        private bool StartListener()
        {
            StopListener();
            try
            {
                listener = new HttpListener();
                // The prefix is built from two table strings around the port number; the same
                // trailing string is reused in the log message that follows.
                listener.Prefixes.Add(Resources.StringTable.GetString224() + port + Resources.StringTable.GetString225());
                listener.Start();
                FileLogger.AppendLog(Resources.StringTable.GetString226() + port + Resources.StringTable.GetString225());
                return true;
            }
            catch (System.Exception ex)
            {
                FileLogger.AppendException(Resources.StringTable.GetString227(), ex);
                try
                {
                    if (listener != null)
                    {
                        listener.Close();
                    }
                }
                catch
                {
                }
                listener = null;
                return false;
            }
        }

        /// <summary>
        /// Sleeps first, so the first check comes 15 seconds after Start. Checking running again
        /// after waking keeps it from reopening a listener that Stop has just closed. Exceptions
        /// are swallowed so the loop keeps running.
        /// </summary>
        private void WatchdogLoop()
        {
            while (running)
            {
                try
                {
                    Thread.Sleep(15000);
                    if (!running)
                    {
                        break;
                    }
                    lock (listenerLock)
                    {
                        // A null listener covers both a failed StartListener and a Stop;
                        // IsListening being false covers a listener that was stopped but not
                        // cleared.
                        if (listener == null || !listener.IsListening)
                        {
                            FileLogger.AppendLog(Resources.StringTable.GetString228());
                            StartListener();
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Each pass makes sure a listener is running, blocks for one request and queues it to the
        /// thread pool, so a slow print never holds up accepting the next request.
        /// </summary>
        private void AcceptLoop()
        {
            while (running)
            {
                try
                {
                    bool bReady;
                    lock (listenerLock)
                    {
                        if (listener == null || !listener.IsListening)
                        {
                            bReady = StartListener();
                        }
                        else
                        {
                            bReady = true;
                        }
                    }
                    // StartListener failed; waiting two seconds keeps the loop from spinning on a
                    // port that cannot be opened.
                    if (!bReady)
                    {
                        Thread.Sleep(2000);
                        continue;
                    }

                    HttpListenerContext context = null;
                    try
                    {
                        // listenerLock is released before GetContext, because GetContext blocks
                        // until a request arrives, and holding the lock would stop Restart, Stop
                        // and the watchdog from running. If the listener is stopped or closed
                        // while GetContext waits, the call throws, and the catch blocks below
                        // handle it.
                        if (listener != null && listener.IsListening)
                        {
                            context = listener.GetContext();
                        }
                    }
                    catch (HttpListenerException)
                    {
                        // These exceptions are the normal result of Stop or Restart closing the
                        // listener under GetContext, so they are not logged; while running is
                        // still true, the loop waits a second and goes round to reuse or recreate
                        // the listener.
                        if (!running)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                        continue;
                    }
                    catch (System.ObjectDisposedException)
                    {
                        if (!running)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                        continue;
                    }
                    catch (System.Exception ex)
                    {
                        // Any other failure is logged, then follows the same break-or-retry rule.
                        FileLogger.AppendException(Resources.StringTable.GetString229(), ex);
                        if (!running)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                        continue;
                    }

                    // context stays null when the listener was not listening at the check, and the
                    // loop simply goes round again.
                    if (context != null)
                    {
                        // ProcessRequest receives the context as its state object and is
                        // responsible for the response from here on.
                        ThreadPool.QueueUserWorkItem(ProcessRequest, context);
                    }
                }
                catch (System.Exception ex)
                {
                    // Catches anything thrown outside GetContext, such as from QueueUserWorkItem;
                    // it logs and waits one second unless the server is stopping.
                    FileLogger.AppendException(Resources.StringTable.GetString230(), ex);
                    if (!running)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Returns false for any value that is not an absolute URI, so a bare host name or a
        /// malformed value is rejected. The host is lower-cased before comparing, and the port is
        /// never checked, so any port on an allowed host passes.
        /// </summary>
        private static bool IsAllowedOrigin(string origin)
        {
            if (!System.Uri.TryCreate(origin, System.UriKind.Absolute, out System.Uri uri))
            {
                return false;
            }
            string host = uri.Host.ToLowerInvariant();
            // These three hosts are accepted only over HTTPS; an HTTP origin for them falls
            // through to the second check and is rejected unless it matches one of those two
            // hosts.
            if (uri.Scheme == System.Uri.UriSchemeHttps)
            {
                if (host == Resources.StringTable.GetString231() || host == Resources.StringTable.GetString174() || host == Resources.StringTable.GetString175())
                {
                    return true;
                }
            }
            // Two more hosts are accepted over either HTTP or HTTPS; any other scheme is never
            // accepted.
            if (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps)
            {
                if (host == Resources.StringTable.GetString232() || host == Resources.StringTable.GetString233())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Echoes the request's own origin value and sets the header that follows it only when an
        /// origin was sent; that header's value is the same table string the origin was read under.
        /// The three fixed headers are always set. The last header is echoed only when the request
        /// header matches the given value, ignoring case. Errors are swallowed so a header failure
        /// never stops the request.
        /// </summary>
        private void AddCorsHeaders(HttpListenerRequest request, HttpListenerResponse response, string origin)
        {
            try
            {
                if (!string.IsNullOrEmpty(origin))
                {
                    response.Headers[Resources.StringTable.GetString234()] = origin;
                    response.Headers[Resources.StringTable.GetString235()] = Resources.StringTable.GetString236();
                }

                response.Headers[Resources.StringTable.GetString237()] = Resources.StringTable.GetString238();
                response.Headers[Resources.StringTable.GetString239()] = Resources.StringTable.GetString240();
                response.Headers[Resources.StringTable.GetString241()] = Resources.StringTable.GetString242();
                if (string.Equals(request.Headers[Resources.StringTable.GetString243()], Resources.StringTable.GetString244(), System.StringComparison.OrdinalIgnoreCase))
                {
                    response.Headers[Resources.StringTable.GetString245()] = Resources.StringTable.GetString244();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Dispatches in order: the origin check, CORS headers, a method answered with a bare 200,
        /// then method and path pairs; the first match writes the response and returns, and an
        /// unmatched path gets 404. Exceptions from any branch, such as bad base64 or a body that
        /// fails to parse, are caught at the end and answered with 500 and the exception message.
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            var req = context.Request;
            var res = context.Response;
            try
            {
                var origin = req.Headers[Resources.StringTable.GetString236()];
                // A request with no origin value skips the check, so callers that send none are
                // served. A rejected origin is logged with the method and path and gets 403 before
                // any CORS header is added.
                if (!string.IsNullOrEmpty(origin) && !IsAllowedOrigin(origin))
                {
                    FileLogger.AppendLog(Resources.StringTable.GetString246() + origin + Resources.StringTable.GetString247() + req.HttpMethod + Resources.StringTable.GetString218() + (req.Url != null ? req.Url.AbsolutePath : Resources.StringTable.GetString136()));
                    WriteJson(res, 403, new Dictionary<string, object>
                    {
                        { Resources.StringTable.GetString248(), Resources.StringTable.GetString249() }
                    });
                    return;
                }

                // CORS headers are added before the method check, so the bare 200 below and every
                // later response carry them.
                AddCorsHeaders(req, res, origin);

                // This method is answered with status 200 and no body; Close is called directly
                // here, not through WriteJson.
                if (req.HttpMethod.Equals(Resources.StringTable.GetString250(), System.StringComparison.OrdinalIgnoreCase))
                {
                    res.StatusCode = 200;
                    try
                    {
                        res.Close();
                    }
                    catch
                    {
                    }
                    return;
                }

                // Trailing slashes are trimmed and the path is lower-cased, so "/Foo/" and "/foo"
                // reach the same branch.
                var path = req.Url != null ? req.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant() : Resources.StringTable.GetString136();
                // Despite its name, isLocal holds only whether LicenseVerifier.IsTokenValid
                // accepts this header. It is the only gate for port-named printers, the full
                // printer list, LAN scanning and network configuration, and the status reply
                // reports it too.
                var isLocal = LicenseVerifier.IsTokenValid(req.Headers[Resources.StringTable.GetString251()]);
                if (req.HttpMethod.Equals(Resources.StringTable.GetString252(), System.StringComparison.OrdinalIgnoreCase))
                {
                    // Three paths share one status reply, which includes AppState.IsReady and the
                    // token result.
                    if (path == Resources.StringTable.GetString253() || path == Resources.StringTable.GetString136() || path == Resources.StringTable.GetString254())
                    {
                        WriteJson(res, 200, new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString255(), Resources.StringTable.GetString104() },
                            { Resources.StringTable.GetString256(), AppState.IsReady },
                            { Resources.StringTable.GetString257(), true },
                            { Resources.StringTable.GetString258(), true },
                            { Resources.StringTable.GetString259(), isLocal },
                            { Resources.StringTable.GetString260(), Resources.StringTable.GetString261() },
                            { Resources.StringTable.GetString262(), Resources.StringTable.GetString12() }
                        });
                        return;
                    }
                }
                if (req.HttpMethod.Equals(Resources.StringTable.GetString252(), System.StringComparison.OrdinalIgnoreCase) && path == Resources.StringTable.GetString263())
                {
                    try
                    {
                        // Token holders get every printer and also trigger
                        // PrinterDiscovery.StartScanIfDue with a three-minute interval; other
                        // callers get only local printers.
                        var printers = isLocal
                            ? AppState.GetAllPrinters()
                            : AppState.GetLocalPrinters();
                        if (isLocal)
                            PrinterDiscovery.StartScanIfDue(System.TimeSpan.FromMinutes(3));
                        WriteJson(res, 200, new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString264(), printers }
                        });
                        FileLogger.AppendLog(Resources.StringTable.GetString265() + printers.Count + Resources.StringTable.GetString266());
                    }
                    catch (System.Exception ex)
                    {
                        // Failures still answer 200, with an empty list and the error message, so
                        // a client reading the list field always finds one.
                        FileLogger.AppendException(Resources.StringTable.GetString267(), ex);
                        WriteJson(res, 200, new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString264(), new string[0] },
                            { Resources.StringTable.GetString248(), ex.Message }
                        });
                    }
                    return;
                }
                if (req.HttpMethod.Equals(Resources.StringTable.GetString268(), System.StringComparison.OrdinalIgnoreCase) && path == Resources.StringTable.GetString269())
                {
                    // Refuses with 500 until AppState.IsReady is true. The flag set to true uses
                    // the same key that carries !rendered on print failures.
                    if (!AppState.IsReady)
                    {
                        WriteJson(res, 500, new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString248(), Resources.StringTable.GetString270() },
                            { Resources.StringTable.GetString271(), true }
                        });
                        return;
                    }

                    string body;
                    using (var sr = new System.IO.StreamReader(req.InputStream, Utf8NoBom))
                    {
                        body = sr.ReadToEnd();
                    }
                    // When deserialisation yields null, every field below takes its default.
                    var payload = serializer.Deserialize<Dictionary<string, object>>(body);
                    string printerName = payload != null && payload.ContainsKey(Resources.StringTable.GetString272())
                        ? System.Convert.ToString(payload[Resources.StringTable.GetString272()])
                        : Resources.StringTable.GetString136();
                    string document = payload != null && payload.ContainsKey(Resources.StringTable.GetString273())
                        ? System.Convert.ToString(payload[Resources.StringTable.GetString273()])
                        : Resources.StringTable.GetString136();
                    // cutPaper defaults to true and openDrawer to false when their keys are
                    // missing. Convert.ToBoolean accepts JSON booleans, numbers and the strings
                    // "true" or "false" in any case; any other string throws and ends in the outer
                    // 500.
                    bool cutPaper = payload != null && payload.ContainsKey(Resources.StringTable.GetString274())
                        ? System.Convert.ToBoolean(payload[Resources.StringTable.GetString274()])
                        : true;
                    bool openDrawer = payload != null && payload.ContainsKey(Resources.StringTable.GetString275())
                        ? System.Convert.ToBoolean(payload[Resources.StringTable.GetString275()])
                        : false;

                    // Answers 400 when either the printer name or the document is null or empty.
                    if (string.IsNullOrEmpty(printerName) || string.IsNullOrEmpty(document))
                    {
                        WriteJson(res, 400, new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString248(), Resources.StringTable.GetString276() }
                        });
                        return;
                    }

                    // Port-named printers need a valid token. This check comes before the online
                    // check, so a request without a valid token never makes the server probe the
                    // port.
                    if (PrinterDiscovery.IsPrinterPortName(printerName) && !isLocal)
                    {
                        RespondForbidden(res);
                        return;
                    }

                    // For port names only, an offline printer is rejected with 400 and retryable
                    // true before any rendering is done.
                    if (PrinterDiscovery.IsPrinterPortName(printerName) && !PrinterDiscovery.IsPrinterOnline(printerName))
                    {
                        RespondPrinterUnavailable(res, printerName);
                        return;
                    }

                    // Both flags are set through PrintPdf's out parameters inside the lambda; the
                    // starting values remain only if the lambda never runs.
                    bool rendered = false, retryable = true;
                    // The print goes through KeyedExecutionGate.RunSerializedByKey with the
                    // printer name as key, and its return value is PrintPdf's result.
                    var error = KeyedExecutionGate.RunSerializedByKey(printerName, () => PrintPdf(printerName, document, cutPaper, openDrawer, out rendered, out retryable));
                    // A null result means the job printed. Any other value is the error text,
                    // answered with 500 along with !rendered and retryable, so the client can tell
                    // whether rendering finished and whether to try again.
                    if (error == null)
                    {
                        WriteJson(res, 200, new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString277(), true },
                            { Resources.StringTable.GetString278(), Resources.StringTable.GetString279() }
                        });
                    }
                    else
                    {
                        WriteJson(res, 500, new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString248(), error },
                            { Resources.StringTable.GetString271(), !rendered },
                            { Resources.StringTable.GetString280(), retryable }
                        });
                    }
                    return;
                }
                // Raw jobs have no AppState.IsReady check, and the decoded bytes are sent
                // unchanged.
                if (req.HttpMethod.Equals(Resources.StringTable.GetString268(), System.StringComparison.OrdinalIgnoreCase) && path == Resources.StringTable.GetString281())
                {
                    var body = Resources.StringTable.GetString136();
                    using (var sr = new System.IO.StreamReader(req.InputStream, Utf8NoBom))
                    {
                        body = sr.ReadToEnd();
                    }
                    var payload = serializer.Deserialize<Dictionary<string, object>>(body);
                    string printerName = payload != null && payload.ContainsKey(Resources.StringTable.GetString272())
                        ? System.Convert.ToString(payload[Resources.StringTable.GetString272()])
                        : Resources.StringTable.GetString136();
                    string rawBase64 = payload != null && payload.ContainsKey(Resources.StringTable.GetString282())
                        ? System.Convert.ToString(payload[Resources.StringTable.GetString282()])
                        : Resources.StringTable.GetString136();

                    if (string.IsNullOrEmpty(printerName) || string.IsNullOrEmpty(rawBase64))
                    {
                        WriteJson(res, 400, new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString248(), Resources.StringTable.GetString283() }
                        });
                        return;
                    }

                    if (PrinterDiscovery.IsPrinterPortName(printerName) && !isLocal)
                    {
                        RespondForbidden(res);
                        return;
                    }

                    // FromBase64String throws on invalid input, and the outer catch turns that
                    // into a 500.
                    var rawData = System.Convert.FromBase64String(rawBase64);
                    // The online probe runs only for port names whose payload starts with byte 27;
                    // a raw job starting with any other byte, or one that decodes to no bytes,
                    // goes to the printer without a probe.
                    if (PrinterDiscovery.IsPrinterPortName(printerName) && rawData.Length > 0 && rawData[0] == 27 && !PrinterDiscovery.IsPrinterOnline(printerName))
                    {
                        RespondPrinterUnavailable(res, printerName);
                        return;
                    }

                    // Level.Zero is treated as printed; any other level is a failure.
                    var level = KeyedExecutionGate.RunSerializedByKey(printerName, () => RawPrinter.PrintRawDetailed(printerName, rawData));
                    bool printed = level == Level.Zero;
                    if (printed)
                    {
                        FileLogger.AppendLog(Resources.StringTable.GetString284() + printerName + Resources.StringTable.GetString285() + rawData.Length + Resources.StringTable.GetString286());
                        WriteJson(res, 200, new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString277(), true },
                            { Resources.StringTable.GetString278(), Resources.StringTable.GetString287() }
                        });
                    }
                    else
                    {
                        // Level.One gets a message that differs for port names and other printers
                        // and is flagged retryable; any other level gets a third message with
                        // retryable false.
                        WriteJson(res, 500, new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString248(), level == Level.One
                                ? (PrinterDiscovery.IsPrinterPortName(printerName) ? Resources.StringTable.GetString291() + printerName + Resources.StringTable.GetString292() : Resources.StringTable.GetString289() + printerName + Resources.StringTable.GetString290())
                                : Resources.StringTable.GetString288() + printerName + Resources.StringTable.GetString23() },
                            { Resources.StringTable.GetString280(), level == Level.One }
                        });
                    }
                    return;
                }
                if (req.HttpMethod.Equals(Resources.StringTable.GetString252(), System.StringComparison.OrdinalIgnoreCase) && path == Resources.StringTable.GetString293())
                {
                    // Available only with a valid token. PrinterDiscovery.ScanPrinters is called
                    // before LanPrinters is read, and the reply also carries
                    // PrinterDiscovery.KnownAddresses.
                    if (!isLocal)
                    {
                        RespondForbidden(res);
                        return;
                    }
                    PrinterDiscovery.ScanPrinters();
                    var entries = new List<object>();
                    foreach (var entry in PrinterDiscovery.LanPrinters)
                    {
                        // The return value of TryParseHostPort is not checked, so host and
                        // hostPort are sent as that method leaves them.
                        PrinterDiscovery.TryParseHostPort(entry.Name, out var host, out var hostPort);
                        // An empty MacAddress is replaced by a fixed table string; the other entry
                        // fields are passed through as they are.
                        entries.Add(new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString294(), host },
                            { Resources.StringTable.GetString295(), hostPort },
                            { Resources.StringTable.GetString296(), string.IsNullOrEmpty(entry.MacAddress) ? Resources.StringTable.GetString297() : entry.MacAddress },
                            { Resources.StringTable.GetString298(), entry.Address },
                            { Resources.StringTable.GetString299(), entry.ProductCode },
                            { Resources.StringTable.GetString300(), entry.FirmwareVersion },
                            { Resources.StringTable.GetString301(), entry.IsSecure }
                        });
                    }
                    WriteJson(res, 200, new Dictionary<string, object>
                    {
                        { Resources.StringTable.GetString264(), entries },
                        { Resources.StringTable.GetString302(), PrinterDiscovery.KnownAddresses }
                    });
                    return;
                }
                if (req.HttpMethod.Equals(Resources.StringTable.GetString268(), System.StringComparison.OrdinalIgnoreCase) && path == Resources.StringTable.GetString303())
                {
                    // Available only with a valid token. A body that deserialises to null becomes
                    // an empty parameter map, and getParameter turns missing or null values into
                    // one default string.
                    if (!isLocal)
                    {
                        RespondForbidden(res);
                        return;
                    }
                    string body;
                    using (var sr = new System.IO.StreamReader(req.InputStream, Utf8NoBom))
                    {
                        body = sr.ReadToEnd();
                    }
                    var parameters = serializer.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
                    System.Func<string, string> getParameter = sKey => parameters.ContainsKey(sKey) && parameters[sKey] != null
                        ? System.Convert.ToString(parameters[sKey])
                        : Resources.StringTable.GetString136();
                    // secure is false unless its key is present and converts to true; a value that
                    // cannot convert throws into the outer 500.
                    bool secure = parameters.ContainsKey(Resources.StringTable.GetString301()) && System.Convert.ToBoolean(parameters[Resources.StringTable.GetString301()]);
                    bool configured = PrinterDiscovery.SendNetworkConfig(getParameter(Resources.StringTable.GetString304()), getParameter(Resources.StringTable.GetString296()), getParameter(Resources.StringTable.GetString305()), getParameter(Resources.StringTable.GetString299()), getParameter(Resources.StringTable.GetString300()), secure);
                    // The result of PrinterDiscovery.SendNetworkConfig alone picks between 200 and
                    // 500.
                    WriteJson(res, configured ? 200 : 500, configured
                        ? new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString277(), true }
                        }
                        : new Dictionary<string, object>
                        {
                            { Resources.StringTable.GetString248(), Resources.StringTable.GetString306() }
                        });
                    return;
                }
                // These two paths answer 200 for any method, since the method is not checked here.
                if (path == Resources.StringTable.GetString307() || path == Resources.StringTable.GetString308())
                {
                    WriteJson(res, 200, new Dictionary<string, object>
                    {
                        { Resources.StringTable.GetString277(), true },
                        { Resources.StringTable.GetString260(), Resources.StringTable.GetString261() }
                    });
                    return;
                }
                // Nothing matched, so the request gets 404.
                WriteJson(res, 404, new Dictionary<string, object>
                {
                    { Resources.StringTable.GetString248(), Resources.StringTable.GetString309() }
                });
            }
            catch (System.Exception ex)
            {
                // Logs the method and path. The write sits in its own try because a branch may
                // already have answered before throwing, and WriteJson closes the response.
                FileLogger.AppendException(Resources.StringTable.GetString310() + req.HttpMethod + Resources.StringTable.GetString218() + (req.Url != null ? req.Url.AbsolutePath : Resources.StringTable.GetString136()), ex);
                try
                {
                    WriteJson(res, 500, new Dictionary<string, object>
                    {
                        { Resources.StringTable.GetString248(), ex.Message }
                    });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Answers 400 using the same keys as print failures: the !rendered field set to false and
        /// retryable set to true.
        /// </summary>
        private void RespondPrinterUnavailable(HttpListenerResponse response, string printerName)
        {
            FileLogger.AppendLog(Resources.StringTable.GetString311() + printerName);
            WriteJson(response, 400, new Dictionary<string, object>
            {
                { Resources.StringTable.GetString248(), Resources.StringTable.GetString23() + printerName + Resources.StringTable.GetString312() },
                { Resources.StringTable.GetString271(), false },
                { Resources.StringTable.GetString280(), true }
            });
        }

        /// <summary>
        /// Logs, then answers 403 with the !rendered field false, retryable true, and one more flag
        /// set to true that no other response here sets.
        /// </summary>
        private void RespondForbidden(HttpListenerResponse response)
        {
            FileLogger.AppendLog(Resources.StringTable.GetString313());
            WriteJson(response, 403, new Dictionary<string, object>
            {
                { Resources.StringTable.GetString248(), Resources.StringTable.GetString314() },
                { Resources.StringTable.GetString271(), false },
                { Resources.StringTable.GetString280(), true },
                { Resources.StringTable.GetString315(), true }
            });
        }

        /// <summary>
        /// Always closes the response in finally, so each request must call this once and write
        /// nothing afterwards. Serialisation or write failures are swallowed, and the client may
        /// get a short or empty reply. ContentLength64 is set from the UTF-8 byte count before the
        /// write.
        /// </summary>
        private void WriteJson(HttpListenerResponse response, int statusCode, object body)
        {
            try
            {
                response.StatusCode = statusCode;
                response.ContentType = Resources.StringTable.GetString316();
                var bytes = System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(body));
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.OutputStream.Flush();
            }
            catch
            {
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns null on success or an error string, and does not let exceptions escape. It
        /// decodes the PDF, writes a temp file, renders it on a separate thread, waits, then sends
        /// the bytes. rendered becomes true only once a non-empty byte stream exists, and retryable
        /// stays true for every failure before the send.
        /// </summary>
        private string PrintPdf(string printerName, string base64Pdf, bool cutPaper, bool openDrawer, out bool rendered, out bool retryable)
        {
            string tempPath = null;
            rendered = false;
            retryable = true;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var linesPrinted = 0;
            try
            {
                // Bad base64 throws here and returns through the catch below with rendered false
                // and retryable true.
                var pdfBytes = System.Convert.FromBase64String(base64Pdf);
                // The folder sits two levels under the user's local application data;
                // CreateDirectory creates any missing level.
                var folder = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    Resources.StringTable.GetString18(),
                    Resources.StringTable.GetString317());
                if (!System.IO.Directory.Exists(folder))
                    System.IO.Directory.CreateDirectory(folder);
                // A new Guid in the file name keeps concurrent jobs from overwriting each other's
                // temp file. The finally block deletes the file on every exit path, and the
                // render thread deletes it when it ends.
                tempPath = System.IO.Path.Combine(folder, Resources.StringTable.GetString318() + System.Guid.NewGuid().ToString(Resources.StringTable.GetString135()) + Resources.StringTable.GetString319());
                System.IO.File.WriteAllBytes(tempPath, pdfBytes);

                string renderError = null;
                byte[] output = null;
                // Rendering runs on its own thread so the wait can be limited with Join. The
                // closure writes renderError and output, which are read only after Join returns
                // true.
                var renderThread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        lock (renderLock)
                        {
                            using (var pdf = PdfiumViewer.PdfDocument.Load(tempPath))
                            {
                                // A document with no pages is reported as an error before any
                                // bytes are produced.
                                if (pdf.PageCount == 0)
                                {
                                    renderError = Resources.StringTable.GetString521();
                                    return;
                                }
                                // PdfiumViewer reports page sizes in points, 72 per inch. The
                                // first page's width alone picks the paper width: 144 points (2.0
                                // inches) gives 384 dots, and 164 points (about 2.28 inches) gives
                                // 576.
                                double widthInches = pdf.PageSizes[0].Width / 72d;
                                int printableDots = widthInches <= 2.2 ? 384 : 576;
                                // The division is exact for both widths: 384 dots give 48 bytes
                                // per row and 576 give 72.
                                int bytesPerRow = printableDots / 8;
                                using (var stream = new System.IO.MemoryStream())
                                {
                                    // A fixed five-byte prefix starts the stream once, before the
                                    // first page.
                                    stream.WriteByte(27);
                                    stream.WriteByte(64);
                                    stream.WriteByte(27);
                                    stream.WriteByte(74);
                                    stream.WriteByte(24);
                                    for (int page = 0; page < pdf.PageCount; page++)
                                    {
                                        var pageSize = pdf.PageSizes[page];
                                        const int dpi = 203;
                                        // Each page is rendered at 203 dpi from its own size, so a
                                        // page 204 points wide becomes round(204 / 72 × 203) = 575
                                        // pixels. Columns past printableDots are dropped, and a
                                        // narrower page leaves the rest of each row blank.
                                        int pixelWidth = (int)System.Math.Round(pageSize.Width / 72d * dpi);
                                        int pixelHeight = (int)System.Math.Round(pageSize.Height / 72d * dpi);
                                        using (var bitmap = (System.Drawing.Bitmap)pdf.Render(page, pixelWidth, pixelHeight, dpi, dpi, PdfiumViewer.PdfRenderFlags.Annotations))
                                        {
                                            int width = bitmap.Width;
                                            int height = bitmap.Height;
                                            // In memory, Format32bppArgb stores each pixel as
                                            // blue, green, red, alpha bytes, the order IsInk
                                            // reads.
                                            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                                            try
                                            {
                                                int stride = data.Stride;
                                                int size = System.Math.Abs(stride) * height;
                                                var pixels = new byte[size];
                                                // The pixels are copied out once, so the scans below
                                                // read a managed array instead of the locked bitmap
                                                // memory.
                                                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, size);

                                                // A pixel counts as ink only when alpha is above 128
                                                // and its weighted luminance (299 R + 587 G + 114 B,
                                                // divided by 1000) is below 160. Opaque black gives
                                                // 0 and prints; grey 128,128,128 gives 128 and
                                                // prints; 200,200,200 gives 200 and stays blank.
                                                bool IsInk(int offset)
                                                {
                                                    if (pixels[offset + 3] <= 128)
                                                        return false;
                                                    int luminance = (pixels[offset + 2] * 299 + pixels[offset + 1] * 587 + pixels[offset] * 114) / 1000;
                                                    return luminance < 160;
                                                }

                                                // Scans from the bottom for the last row with ink;
                                                // if none is found, lastInkRow stays at the bottom
                                                // row and a blank page is sent at full height.
                                                int lastInkRow = height - 1;
                                                for (int y = height - 1; y >= 0; y--)
                                                {
                                                    bool hasInk = false;
                                                    int rowStart = y * stride;
                                                    // The scan stops at printableDots even on a wider
                                                    // bitmap, so ink beyond the paper width does not
                                                    // keep extra rows.
                                                    for (int x = 0; x < width && x < printableDots; x++)
                                                    {
                                                        if (IsInk(rowStart + x * 4))
                                                        {
                                                            hasInk = true;
                                                            break;
                                                        }
                                                    }
                                                    if (hasInk)
                                                    {
                                                        lastInkRow = y;
                                                        break;
                                                    }
                                                }

                                                // Keeps eight rows below the last ink and drops the
                                                // rest: with ink ending at row 100 of 1000, rows is
                                                // 108, and ink on the bottom row caps rows at
                                                // height.
                                                int rows = System.Math.Min(height, lastInkRow + 8);
                                                // Counts rows sent across all pages, for the stats
                                                // log only.
                                                linesPrinted += rows;
                                                var rowBuffer = new byte[bytesPerRow];
                                                for (int y = 0; y < rows; y++)
                                                {
                                                    // The image goes out in bands of at most 200 rows,
                                                    // each preceded by an eight-byte header whose last
                                                    // four bytes hold bytesPerRow and the band height,
                                                    // low byte first. For 450 rows, the bands are 200,
                                                    // 200 and 50 rows.
                                                    if (y % 200 == 0)
                                                    {
                                                        int band = System.Math.Min(200, rows - y);
                                                        var header = new byte[]
                                                        {
                                                            29, 118, 48, 0,
                                                            (byte)(bytesPerRow % 256), (byte)(bytesPerRow / 256),
                                                            (byte)(band % 256), (byte)(band / 256)
                                                        };
                                                        stream.Write(header, 0, 8);
                                                    }
                                                    // Cleared for every row, because bits are only ever
                                                    // set, never reset.
                                                    System.Array.Clear(rowBuffer, 0, bytesPerRow);
                                                    int rowStart = y * stride;
                                                    for (int x = 0; x < width && x < printableDots; x++)
                                                    {
                                                        if (IsInk(rowStart + x * 4))
                                                        {
                                                            // Bits are packed most significant first: x = 10
                                                            // goes into byte 1 with mask 1 << 5, which is 0x20.
                                                            rowBuffer[x / 8] |= (byte)(1 << (7 - x % 8));
                                                        }
                                                    }
                                                    stream.Write(rowBuffer, 0, bytesPerRow);
                                                }
                                            }
                                            finally
                                            {
                                                bitmap.UnlockBits(data);
                                            }
                                        }
                                    }
                                    // These sequences are added once, after all pages: the
                                    // cutPaper sequence first, then the openDrawer sequence.
                                    if (cutPaper)
                                    {
                                        stream.Write(new byte[] { 29, 86, 66, 0 }, 0, 4);
                                    }
                                    if (openDrawer)
                                    {
                                        stream.Write(new byte[] { 27, 112, 0, 25, 250 }, 0, 5);
                                    }
                                    output = stream.ToArray();
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A load or render failure becomes renderError, which the caller returns
                        // with rendered still false.
                        FileLogger.AppendException(Resources.StringTable.GetString522(), ex);
                        renderError = Resources.StringTable.GetString523() + ex.Message;
                    }
                    finally
                    {
                        // The caller may have stopped waiting, so the thread deletes the temp
                        // file itself once the PDF is closed.
                        try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { }
                    }
                });
                // SetApartmentState must be called before Start; the thread is a background
                // thread, so a render that never ends does not keep the process alive.
                renderThread.SetApartmentState(System.Threading.ApartmentState.STA);
                renderThread.IsBackground = true;
                renderThread.Start();
                // After 12 seconds the caller returns a timeout message while the render thread
                // may still be running and holding renderLock; rendered stays false and retryable
                // stays true. Time spent waiting for renderLock counts toward this limit.
                if (!renderThread.Join(12000))
                    return Resources.StringTable.GetString320();
                if (renderError != null)
                    return renderError;
                // A render that produced no bytes and no error is still reported as a failure.
                if (output == null || output.Length == 0)
                    return Resources.StringTable.GetString321();

                rendered = true;
                var renderMs = stopwatch.ElapsedMilliseconds;
                // Sent directly, still inside the KeyedExecutionGate call that wraps this whole
                // method in HandleRequest.
                var level = RawPrinter.PrintRawDetailed(printerName, output);
                // Once bytes reach the send step, only Level.One is retryable; Level.Zero means
                // success and any other level is final.
                retryable = level == Level.One;
                var printed = level == Level.Zero;
                // Stats hold the rows sent, the byte count, the time when rendering finished and
                // the total time including the send, all from one stopwatch.
                var stats = Resources.StringTable.GetString322() + linesPrinted
                                          + Resources.StringTable.GetString323() + output.Length
                                          + Resources.StringTable.GetString324() + renderMs
                                          + Resources.StringTable.GetString325() + stopwatch.ElapsedMilliseconds
                                          + Resources.StringTable.GetString326();
                if (printed)
                {
                    FileLogger.AppendLog(Resources.StringTable.GetString330() + printerName + stats);
                    return null;
                }
                FileLogger.AppendLog(Resources.StringTable.GetString327() + printerName + stats);
                return Resources.StringTable.GetString328() + printerName + Resources.StringTable.GetString329();
            }
            catch (System.Exception ex)
            {
                // Catches decode, folder and file errors; rendered and retryable keep the values
                // they had when the exception was thrown.
                FileLogger.AppendException(Resources.StringTable.GetString331(), ex);
                return Resources.StringTable.GetString332() + ex.Message;
            }
            finally
            {
                if (!string.IsNullOrEmpty(tempPath))
                {
                    // Any exception from the delete is ignored, so cleanup never changes the
                    // returned result.
                    try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Thread-pool callback that catches everything so no exception escapes the pool thread,
        /// where it would end the process. It writes no response, since HandleRequest already
        /// answers its own failures.
        /// </summary>
        private void ProcessRequest(object state)
        {
            try
            {
                HandleRequest((HttpListenerContext)state);
            }
            catch (System.Exception ex)
            {
                FileLogger.AppendException(Resources.StringTable.GetString333(), ex);
            }
        }
    }
}
