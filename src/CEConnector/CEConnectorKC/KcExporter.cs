/*
 * Exports a batch by driving a separate helper process over a pair of anonymous pipes.
 * LoginToRuntimeSession starts the process, passes both client pipe handles as its command line,
 * and sends a sync line and the login line. Each request is one text line of "::"-separated parts,
 * some carrying JSON from ObjectToString. Each reply loop reads lines until HandleResponse yields
 * an object or an OK line arrives; "MSG:" lines are reported as progress and "ERR:" lines throw.
 * Execute logs in, builds the batch with StructGenerator, sends it with ExportBatch, then calls
 * SetFields, and always ends with Dispose, which closes the batch and the pipes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using CEConnectorKC.Settings;
using CEConnectorKC.Structures;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEConnectorKC
{
    /// <summary>
    /// Execute always calls Dispose in its finally block, so after one Execute call the pipes and
    /// the helper process handle are closed.
    /// </summary>
    public sealed class KcExporter : IActivity, IDisposable
    {
        /// <summary>
        /// Server end that writes requests to the helper; its client handle is the first half of
        /// the helper's argument string.
        /// </summary>
        AnonymousPipeServerStream outGoingServerPipe;
        /// <summary>
        /// Server end that reads the helper's replies; its client handle is the second half of the
        /// argument string.
        /// </summary>
        AnonymousPipeServerStream inComingServerPipe;
        private Process pipeClient;

        /// <summary>
        /// Holds the message of the exception that stopped the helper process from starting in
        /// LoginToRuntimeSession.
        /// </summary>
        public string ermsg;
        /// <summary>
        /// Receives the error text when the one-argument SendText fails, since that overload
        /// returns only a bool.
        /// </summary>
        private string msgError;
        /// <summary>
        /// Set once the helper process starts, and cleared when the start throws or Execute fails;
        /// every reply loop checks it before reading.
        /// </summary>
        private bool running = false;
        /// <summary>
        /// Writer over the outgoing pipe with AutoFlush on, so each WriteLine has reached the pipe
        /// before WaitForPipeDrain is called.
        /// </summary>
        private StreamWriter ssw;
        private CallBack callback;
        private DisconnectEvent disconnectEvent;

        public delegate void CallBack(string msg);
        public delegate void DisconnectEvent();
        /// <summary>
        /// Reader over the incoming pipe, created after the login request is written; every reply
        /// loop shares it, so one request's replies must be fully read before the next request is
        /// sent.
        /// </summary>
        private StreamReader isr;
        private System.IProgress<CECommon.Structures.ProgressMessage> progress;
        /// <summary>
        /// Attached to every ProgressMessage this class reports.
        /// </summary>
        public int processId;
        /// <summary>
        /// Only read by Timer_Elapsed: once cancellation is requested, the timeout no longer closes
        /// the pipes.
        /// </summary>
        private System.Threading.CancellationToken ct;

        /// <summary>
        /// One-shot response timeout started by Execute; when it fires it closes the pipes, cutting
        /// off the exchange with the helper.
        /// </summary>
        System.Timers.Timer timer;

        /// <summary>
        /// Only stores the reporting, id and cancellation values; no process or pipe exists until
        /// LoginToRuntimeSession runs.
        /// </summary>
        public KcExporter(System.IProgress<CECommon.Structures.ProgressMessage> progress, int processId, System.Threading.CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        private List<CEContentType> cachedBatchClasses;
        /// <summary>
        /// Fetched from the helper on first read and kept; needs a started session, because
        /// LoadBatchClasses writes to the pipe.
        /// </summary>
        public List<CEContentType> BatchClassesCached
        {
            get
            {
                // Null means not loaded yet; an empty list returned by the helper is kept and
                // never fetched again.
                if (cachedBatchClasses != null)
                    return cachedBatchClasses;
                cachedBatchClasses = LoadBatchClasses();
                return cachedBatchClasses;
            }
        }

        private List<CEContentType> cachedDocumentClasses;
        /// <summary>
        /// Document classes of every cached batch class, joined in batch-class order, each with its
        /// batch class as Parent; names can repeat across batch classes.
        /// </summary>
        public List<CEContentType> DocumentClassesCached
        {
            get
            {
                if (cachedDocumentClasses != null)
                    return cachedDocumentClasses;
                cachedDocumentClasses = new List<CEContentType>();
                if (BatchClassesCached != null)
                    foreach (var bc in BatchClassesCached)
                        cachedDocumentClasses.AddRange(LoadDocumentClasses(bc));
                return cachedDocumentClasses;
            }
        }

        private List<CEContentType> cachedFormTypes;
        /// <summary>
        /// Form types, loaded once per distinct document class name.
        /// </summary>
        public List<CEContentType> FormTypesCached
        {
            get
            {
                if (cachedFormTypes != null)
                    return cachedFormTypes;
                cachedFormTypes = new List<CEContentType>();
                // Grouping by Name keeps only the first document class of each name. Example: if
                // batch classes A and B both hold a class named Invoice, only one LoadFormTypes
                // call is made, for (A, Invoice).
                var docClasses = DocumentClassesCached.GroupBy(p => p.Name).Select(p => p.First());
                foreach (var dc in docClasses)
                    cachedFormTypes.AddRange(LoadFormTypes(dc.Parent as CEContentType, dc));
                return cachedFormTypes;
            }
        }

        private List<CEContentType> cachedFolderClasses;
        /// <summary>
        /// Folder classes of every cached batch class, each with its batch class as Parent.
        /// </summary>
        public List<CEContentType> FolderClassesCached
        {
            get
            {
                if (cachedFolderClasses != null)
                    return cachedFolderClasses;
                cachedFolderClasses = new List<CEContentType>();
                foreach (var bc in BatchClassesCached)
                    cachedFolderClasses.AddRange(LoadFolderClasses(bc));
                return cachedFolderClasses;
            }
        }

        /// <summary>
        /// Stored at the end of LoginToRuntimeSession, and only when a session was already running.
        /// </summary>
        string userName;
        string passWord;

        public const string AbsAscentRegistryLocation = @"Software\wow6432node\Kofax Image Products\Ascent Capture\3.0";


        /// <summary>
        /// Runs the export for one document process. baseSettings must be an ExportSettings whose
        /// AuthenticationSettings is an AuthenticationSettings. Returns true on success; any
        /// failure closes the pipes and rethrows.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, CECommon.Settings.SettingsProfile baseSettings,
            IFieldPopulator pop)
        {
            var exportSettings = baseSettings as ExportSettings;
            try
            {
                // ResponseTimeout is in seconds. For example, 30 gives a 30000 ms one-shot timer
                // that covers login, export and field update together, not each reply separately.
                // Zero or less means no timeout.
                if (exportSettings.ResponseTimeout > 0)
                {
                    timer = new System.Timers.Timer(exportSettings.ResponseTimeout * 1000);
                    timer.AutoReset = false;
                    timer.Elapsed += Timer_Elapsed;
                    timer.Start();
                }

                var userName = (exportSettings.AuthenticationSettings as AuthenticationSettings).UserName;
                var passWord = (exportSettings.AuthenticationSettings as AuthenticationSettings).PassWord;
                LoginToRuntimeSession(userName, passWord);

                // The batch and its per-document structures are built locally before anything is
                // sent to the helper.
                var structGenerator = new StructGenerator(progress, processId, ct);

                // GenerateBatchStruct also adds this local instance to docProcess.BatchStructures;
                // the helper's returned batch is added near the end of this method.
                KcBatchStruct batchStruct = structGenerator.GenerateBatchStruct(docProcess, exportSettings, pop);

                batchStruct.StatsExportDocsList = new List<StatsExportDoc>();

                // Each document is deep-copied by CECommon.ObjectCopier.Clone, and the copy is
                // stripped of extraction, type, validation, classifier and OCR data and of removed
                // pages. The originals stay unchanged.
                foreach (var page in batchStruct.StatsExportDocs)
                {
                    var copy = CECommon.ObjectCopier.Clone(page);
                    copy.WorkflowDocument.ExtractionResults = null;
                    copy.WorkflowDocument.DocumentTypes = null;
                    foreach (var med in copy.WorkflowDocument.Media)
                    {
                        med.ValidationPages = null;
                        med.ClassifierResults = null;
                        med.OcrResults = null;
                        med.RemovedPages.Clear();
                    }
                    batchStruct.StatsExportDocsList.Add(copy);
                }
                // Nulling the full list leaves only the stripped copies in the JSON that
                // ExportBatch sends.
                batchStruct.StatsExportDocs = null;

                // The reply is deserialized into a new KcBatchStruct, so from here batchStruct
                // refers to the helper's version.
                batchStruct = ExportBatch(batchStruct, exportSettings);

                // The stripped list that came back from the helper becomes StatsExportDocs again
                // before SetFields sends the batch a second time.
                batchStruct.StatsExportDocs = batchStruct.StatsExportDocsList;

                SetFields(batchStruct, exportSettings);

                docProcess.BatchStructures.Add(batchStruct);
                // Cleared after the batch is stored, so only StatsExportDocs holds the documents.
                batchStruct.StatsExportDocsList = null;
                return true;
            }
            catch (Exception ex)
            {
                running = false;
                // Closing the pipes here, before the finally block's Dispose, leaves them
                // disconnected, so Dispose skips the close-batch exchange for a failed session.
                ClosePipes();
                throw;
            }
            finally
            {
                // Errors while cleaning up the timer are swallowed so that Dispose still runs.
                try
                {
                    if (timer != null)
                    {
                        timer.Stop();
                        timer.Elapsed -= Timer_Elapsed;
                        timer.Dispose();
                    }
                }
                catch { }
                Dispose();
            }
        }

        /// <summary>
        /// Start process
        /// </summary>
        /// <returns>Client handle strings, separated with ":::"</returns>
        private string StartPipeServer()
        {
            // Inheritable handles let the started helper open the client ends from the handle
            // strings it receives.
            outGoingServerPipe = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
            inComingServerPipe = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
            // The result is "<out handle>:::<in handle>" and forms the helper's whole argument
            // string: the helper reads from the first handle and writes to the second.
            return outGoingServerPipe.GetClientHandleAsString() + ":::" + inComingServerPipe.GetClientHandleAsString();
        }
        /// <summary>
        /// Transfer text data to wrapper, synchonously
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool SendText(string msg)
        {
            // On failure the message lands in msgError and false is returned; the callers in this
            // class do not check the result.
            return SendText(msg, ref msgError);
        }

        public bool SendText(string msg, ref string errMsg)
        {
            try
            {
                ssw.WriteLine(msg);
                // Blocks until the helper has read everything written, so each send is
                // synchronous.
                outGoingServerPipe.WaitForPipeDrain();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from writing or draining, including one from a closed pipe,
                // becomes false plus its message.
                errMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Login to Ascent Runtime Session
        /// </summary>
        /// <param name="username"> Login Username</param>
        /// <param name="password"> Login password</param>
        /// <returns>Object of Settings.AuthenticationSettings returned by the wrapper, or null if already running</returns>
        public AuthenticationSettings LoginToRuntimeSession(string username, string password)
        {
            // If a session is already running, nothing is sent: the credentials are only stored
            // and null is returned.
            if (!running)
            {
                try
                {
                    callback = message =>
                    {
                        HandleResponse<object>(message);
                    };
                    disconnectEvent = () =>
                    {
                        throw new Exception("CEConnectorKCWrapper was disconnected!");
                    };
                    pipeClient = new Process();
                    // The helper executable is expected in a KCExport folder next to this
                    // assembly.
                    pipeClient.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                        , "KCExport", "CEConnectorKC.exe");
                    // The pipe servers are created first so that their client handles can be
                    // passed as arguments.
                    pipeClient.StartInfo.Arguments = StartPipeServer();
                    pipeClient.StartInfo.CreateNoWindow = true;
                    pipeClient.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // UseShellExecute must be false for the inherited pipe handles and the
                    // hidden-window settings to apply.
                    pipeClient.StartInfo.UseShellExecute = false;
                    pipeClient.Start();
                    running = true;
                }
                catch (Exception ex)
                {
                    ermsg = ex.Message;
                    running = false;
                    throw;
                }

                // After the child has started, this process releases its copies of the client
                // handles; otherwise the pipes would not report a disconnect when the helper
                // exits.
                outGoingServerPipe.DisposeLocalCopyOfClientHandle();
                inComingServerPipe.DisposeLocalCopyOfClientHandle();
                ssw = new System.IO.StreamWriter(outGoingServerPipe);
                ssw.AutoFlush = true;

                // SYNC goes out before the first command. Any OK, blank or MSG: line that arrives
                // before the login reply yields null, and the loop below keeps reading.
                SendText("SYNC");

                // Login line format: LoginToRuntimeSession::<user>::<password>.
                SendText("LoginToRuntimeSession" + "::" + username + "::" + password);
                isr = new StreamReader(inComingServerPipe);
                object objRes = null;
                // Reads until a line deserializes to a non-null object; an ERR: line throws out of
                // this method.
                while (objRes == null)
                {
                    // A stopped session or a disconnected reply pipe ends the wait with an
                    // exception.
                    if (running && inComingServerPipe.IsConnected)
                    {
                        String temp;
                        // ReadLine gives null at end of stream; HandleResponse treats null as
                        // blank, and the next pass checks the connection again.
                        temp = isr.ReadLine();
                        objRes = HandleResponse<AuthenticationSettings>(temp);
                        if (objRes != null)
                            return objRes as AuthenticationSettings;
                    }
                    else
                        throw new Exception("Invalid wrapper");
                }
            }
            userName = username;
            passWord = password;
            return null;
        }

        /// <summary>
        /// Classifies one reply line. Blank or OK gives null; MSG: is reported as progress and
        /// gives null; ERR: is reported and thrown with ";;;" turned into line breaks; anything
        /// else is deserialized from JSON as T. Example: "MSG:Loading" reports "Loading" and
        /// returns null.
        /// </summary>
        private object HandleResponse<T>(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;
            // Every non-blank reply line is echoed to the console.
            Console.WriteLine(s);
            // Nothing happen
            if (s.Equals("OK"))
                return null;
            // Progress message
            if (s.StartsWith("MSG:"))
            {
                progress.Report(new ProgressMessage(s.Substring(4), processId));
                return null;
            }
            // Error.
            if (s.StartsWith("ERR:"))
            {
                progress.Report(new ProgressMessage(s.Substring(4).Replace(";;;", Environment.NewLine), processId));
                throw new Exception(s.Substring(4).Replace(";;;", Environment.NewLine));
            }
            return StringToObject<T>(s);
        }

        /// <summary>
        /// Uses the same settings as StringToObject: $id/$ref reference tracking, $type names where
        /// the runtime type differs from the declared one, default values left out, and the
        /// resolver from CECommon. Both sides must agree on these settings.
        /// </summary>
        public string ObjectToString(object obj)
        {
            var jsonSettings = new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                ContractResolver = new CECommon.WritablePropertiesOnlyResolver(),
                TypeNameHandling = TypeNameHandling.Auto,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
            };

            return JsonConvert.SerializeObject(obj, jsonSettings);
        }

        /// <summary>
        /// The result is returned as object, and callers cast it with "as". Any deserialization
        /// failure reports the raw line as a warning and throws with that line as the message, so
        /// an unexpected text reply aborts the operation.
        /// </summary>
        public object StringToObject<T>(string jsonString)
        {
            try
            {
                var jsonSettings = new JsonSerializerSettings()
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                    PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    ContractResolver = new CECommon.WritablePropertiesOnlyResolver(),
                    TypeNameHandling = TypeNameHandling.Auto,
                    ObjectCreationHandling = ObjectCreationHandling.Replace,
                };
                return JsonConvert.DeserializeObject<T>(jsonString, jsonSettings);
            }
            catch (Exception ex)
            {
                progress.Report(new ProgressMessage(jsonString.Replace(";;;", Environment.NewLine), processId,
                    ProgressTypes.Warning));
                throw new Exception(jsonString);
            }
        }

        /// <summary>
        /// Any line ending in OK ends the wait, and so does a MSG: line that ends with OK. Other
        /// lines go through HandleResponse, whose result is ignored, so only an ERR: line or a lost
        /// connection ends the loop otherwise.
        /// </summary>
        public void CloseBatchNormal()
        {
            SendText("CloseBatchNormal");
            object objRes = null;
            while (objRes == null)
            {
                if (running && inComingServerPipe.IsConnected)
                {
                    String temp;
                    temp = isr.ReadLine();
                    if (temp.EndsWith("OK"))
                        return;
                    HandleResponse<string>(temp);
                }
                else
                    throw new Exception("Invalid wrapper");
            }
        }

        /// <summary>
        /// Returns a fixed 5 for any batch class name.
        /// </summary>
        public int GetPriority(string batchClass)
        {
            return 5;
        }

        /// <summary>
        /// Same request/reply pattern as login, but expects a JSON list of content types.
        /// </summary>
        public List<CEContentType> LoadBatchClasses()
        {
            SendText("LoadBatchClasses");
            object objRes = null;
            while (objRes == null)
            {
                if (running && inComingServerPipe.IsConnected)
                {
                    String temp;
                    temp = isr.ReadLine();
                    objRes = HandleResponse<List<CEContentType>>(temp);
                    if (objRes != null)
                        return objRes as List<CEContentType>;
                }
                else
                    throw new Exception("Invalid wrapper");
            }
            throw new Exception("Invalid wrapper");
        }

        /// <summary>
        /// Sends the batch class name and sets batchClass as the Parent of each returned class,
        /// which FormTypesCached later relies on.
        /// </summary>
        public List<CEContentType> LoadDocumentClasses(CEContentType batchClass)
        {
            SendText("LoadDocumentClasses" + "::" + batchClass.Name);
            object objRes = null;
            while (objRes == null)
            {
                if (running && inComingServerPipe.IsConnected)
                {
                    String temp;
                    temp = isr.ReadLine();
                    objRes = HandleResponse<List<CEContentType>>(temp);
                    var result = objRes as List<CEContentType>;
                    if (result != null)
                    {
                        foreach (var contentType in result)
                            contentType.Parent = batchClass;
                        return result;
                    }
                }
                else
                {
                    throw new Exception("Invalid wrapper");
                }
            }
            throw new Exception("Invalid wrapper");
        }

        /// <summary>
        /// The request names both the batch class and the document class; each returned form type
        /// gets docClass, not the batch class, as its Parent.
        /// </summary>
        public List<CEContentType> LoadFormTypes(CEContentType batchClass, CEContentType docClass)
        {
            SendText("LoadFormTypes" + "::" + batchClass.Name + "::" + docClass.Name);
            object objRes = null;
            while (objRes == null)
            {
                if (running && inComingServerPipe.IsConnected)
                {
                    String temp;
                    temp = isr.ReadLine();
                    objRes = HandleResponse<List<CEContentType>>(temp);
                    if (objRes != null)
                    {
                        foreach (var contentType in objRes as List<CEContentType>)
                            contentType.Parent = docClass;
                        return objRes as List<CEContentType>;
                    }
                }
                else
                    throw new Exception("Invalid wrapper");
            }
            throw new Exception("Invalid wrapper");
        }

        /// <summary>
        /// Each returned folder class gets batchClass as its Parent.
        /// </summary>
        public List<CEContentType> LoadFolderClasses(CEContentType batchClass)
        {
            SendText("LoadFolderClasses" + "::" + batchClass.Name);
            object objRes = null;
            while (objRes == null)
            {
                if (running && inComingServerPipe.IsConnected)
                {
                    String temp;
                    temp = isr.ReadLine();
                    objRes = HandleResponse<List<CEContentType>>(temp);
                    if (objRes != null)
                    {
                        foreach (var contentType in objRes as List<CEContentType>)
                            contentType.Parent = batchClass;
                        return objRes as List<CEContentType>;
                    }
                }
                else
                    throw new Exception("Invalid wrapper");
            }
            throw new Exception("Invalid wrapper");
        }

        private KcBatchStruct ExportBatch(KcBatchStruct batchStruct, ExportSettings settings)
        {
            // Request line: ExportBatch::1::<settings JSON>::<batch JSON>.
            SendText("ExportBatch" + "::1::" + ObjectToString(settings) + "::" + ObjectToString(batchStruct));

            object objRes = null;
            while (objRes == null)
            {
                if (running && inComingServerPipe.IsConnected)
                {
                    String temp;
                    temp = isr.ReadLine();
                    objRes = HandleResponse<KcBatchStruct>(temp);
                    if (objRes != null)
                        return objRes as KcBatchStruct;
                }
                else
                    throw new Exception("Invalid wrapper");
            }
            throw new Exception("Invalid wrapper");
        }

        public void DeleteCurrentBatchItemsAndClose(KcBatchStruct bStruct)
        {
            // Sends the batch as JSON and waits for an OK-terminated line, in the same way as
            // CloseBatchNormal.
            SendText("DeleteCurrentBatchItemsAndClose" + "::" + ObjectToString(bStruct));
            object objRes = null;
            while (objRes == null)
            {
                if (running && inComingServerPipe.IsConnected)
                {
                    String temp;
                    temp = isr.ReadLine();
                    if (temp.EndsWith("OK"))
                        return;
                    HandleResponse<object>(temp);
                }
                else
                    throw new Exception("Invalid wrapper");
            }
            throw new Exception("Invalid wrapper");
        }

        public void SetFields(KcBatchStruct batchStruct, ExportSettings settings)
        {
            // The argument order is the reverse of ExportBatch: batch JSON first, then settings
            // JSON.
            SendText("SetFields" + "::" + ObjectToString(batchStruct) + "::" + ObjectToString(settings));
            object objRes = null;
            while (objRes == null)
            {
                if (running && inComingServerPipe.IsConnected)
                {
                    String temp;
                    temp = isr.ReadLine();
                    if (temp.EndsWith("OK"))
                        return;
                    HandleResponse<object>(temp);
                }
                else
                    throw new Exception("Invalid wrapper");
            }
            throw new Exception("Invalid wrapper");
        }

        /// <summary>
        /// When both pipes are connected, closes the batch normally, sends DisposeConnection and
        /// waits for OK. Whether that returns early or throws, the finally block still closes the
        /// pipes.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // "?? false" treats pipes that were never created as disconnected, so Dispose on
                // an instance that never logged in only runs ClosePipes.
                if (inComingServerPipe?.IsConnected ?? false)
                    if (outGoingServerPipe?.IsConnected ?? false)
                    {
                        CloseBatchNormal();
                        SendText("DisposeConnection");
                        object objRes = null;
                        while (objRes == null)
                        {
                            if (running && inComingServerPipe.IsConnected)
                            {
                                String temp;
                                temp = isr.ReadLine();
                                if (temp.EndsWith("OK"))
                                    return;
                                HandleResponse<object>(temp);
                            }
                            else
                                throw new Exception("Invalid wrapper");
                        }
                    }

            }
            finally
            {
                ClosePipes();
            }
        }

        /// <summary>
        /// Each close is wrapped on its own, so one failure, or a null field on an instance that
        /// never logged in, does not stop the rest. Process.Close releases the Process object
        /// without ending the helper.
        /// </summary>
        private void ClosePipes()
        {
            try { pipeClient.Close(); } catch (Exception) { }
            try { outGoingServerPipe.Close(); } catch (Exception) { }
            try { inComingServerPipe.Close(); } catch (Exception) { }
            try { ssw.Close(); } catch (Exception) { }
            try { isr.Dispose(); } catch (Exception) { }
        }


        /// <summary>
        /// Runs on a thread-pool thread while Execute may be blocked reading a reply; it closes the
        /// pipes only when cancellation has not been requested.
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (ct.IsCancellationRequested == false)
                ClosePipes();
        }
    }
}
