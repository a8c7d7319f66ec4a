using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

using System.Text.RegularExpressions;
using System.Threading;
using CECommon;
using CEConnectorKC;
using CEConnectorKC.Settings;
using CEConnectorKC.Structures;
using CECommon.Structures;
using CEConnectorKC.Exceptions;
using Kofax.AscentCaptureModule;
using Microsoft.Win32;
using System.Xml;

namespace CEConnectorKC
{
    partial class ExportWrapper
    {
        private PipeStream clientIn;
        private PipeStream clientOut;

        private string incomingHandle;
        private string outgoingHandle;
        private StreamWriter csw;
        public string ermsg;
        private string msgError;
        private bool running = false;

        public delegate void CallBack(String msg);
        CallBack callback;

        public delegate void DisconnectEvent();
        DisconnectEvent disconnectEvent;

        Kofax.AscentCaptureModule.Application m_oApp = null;
        Kofax.AscentCaptureModule.ImportLogin m_oLogin = null;
        Kofax.AscentCaptureModule.Batch activeBatch = null;
        string userName;
        string passWord;
        BatchTracker batchTracker = null;
        public const String absAscentRegistryLocation = @"Software\Kofax Image Products\Ascent Capture\3.0";

        public ExportWrapper(string clientHandle)
        {
            // Each incoming line becomes one command. Newlines in the error text are replaced with
            // ";;;" because the peer reads line by line, and a multi-line stack trace would
            // otherwise arrive as several messages.
            ConnectToPipe(clientHandle, msg =>
            {
                try
                {
                    HandleCommand(msg);
                }
                catch (Exception e)
                {
                    Console.WriteLine("sending errror: " + e.Message);
                    SendErrText((e.Message + " : " + e.StackTrace).Replace(System.Environment.NewLine, ";;;"));
                }
            }, () =>
            {
            });
        }

        /// <summary>
        /// Progress lines carry the "MSG:" prefix and errors "ERR:". SendObject writes its JSON
        /// with no prefix, which is how results are told apart.
        /// </summary>
        public bool SendText(string msg)
        {
            return SendText("MSG:" + msg, ref msgError);
        }
        public bool SendErrText(string msg)
        {
            return SendText("ERR:" + msg, ref msgError);
        }

        public bool SendObject(object o)
        {
            return SendText(ObjectToString(o), ref msgError);
        }

        /// <summary>
        /// This always returns true. Write and drain failures are absorbed, so the result carries
        /// no delivery status.
        /// </summary>
        public bool SendText(string msg, ref string errMsg)
        {
            try
            {
                csw.WriteLine(msg);
                // This blocks until the peer has read what was written, so messages go out one at
                // a time.
                clientOut.WaitForPipeDrain();
            }
            catch (Exception e)
            {

            }
            return true;
        }

        public String ObjectToString(object obj)
        {
            try
            {
                return JsonConvert.SerializeObject(obj, jsonSettings);
            }
            catch (Exception e)
            {
                throw new Exception("Serialization to base64 failed.", e);
            }
        }

        public object StringToObject(String jsonString, Type objectType)
        {
            try
            {
                return JsonConvert.DeserializeObject(jsonString, objectType, jsonSettings);
            }
            catch (Exception e)
            {
                throw new Exception("Deserialization from base64 failed.", e);
            }
        }

        public void ConnectToPipe(String clientHandles, CallBack callback, DisconnectEvent disconnectEvent)
        {
            // The handle string has the form "in:::out", for example "1234:::5678" gives incoming
            // "1234" and outgoing "5678". A string without the separator throws when handles[1] is
            // read.
            String[] handles = System.Text.RegularExpressions.Regex.Split(clientHandles, ":::");
            incomingHandle = handles[0];
            outgoingHandle = handles[1];
            this.callback = callback;
            this.disconnectEvent = disconnectEvent;
            running = true;
            // The pipes and the writer are created on this thread, so clientOut and csw are only
            // set once it starts running.
            Thread readThread = new Thread(delegate ()
            {
                clientIn = new AnonymousPipeClientStream(PipeDirection.In, incomingHandle);
                clientOut = new AnonymousPipeClientStream(PipeDirection.Out, outgoingHandle);
                csw = new StreamWriter(clientOut);
                csw.AutoFlush = true;
                using (StreamReader sr = new StreamReader(clientIn))
                {
                    String temp;
                    // Every line before the first one starting with SYNC is discarded. The SYNC
                    // line itself is not passed to the callback.
                    do
                    {
                        temp = sr.ReadLine();
                    } while (!temp.StartsWith("SYNC") && running);
                    // The loop ends at end of stream, at disconnection, or after Close clears
                    // running. Only then is disconnectEvent raised, once, on this thread.
                    while (running && clientIn.IsConnected)
                    {
                        if ((temp = sr.ReadLine()) == null) break;
                        if (temp != null)
                        {
                            callback.Invoke(temp);
                        }
                    }
                    running = false;
                    disconnectEvent.Invoke();
                }
            });
            readThread.Start();
        }


        public void Close()
        {
            // running is cleared first so the read loop stops at its next check. Each close has
            // its own try, so one failure does not skip the rest.
            running = false;
            try
            {
                clientOut.Close();
            }
            catch (Exception e)
            {

            }
            try
            {
                clientIn.Close();
            }
            catch (Exception e)
            {

            }
            try
            {
                csw.Close();
            }
            catch (Exception e)
            {

            }
        }
        public AuthenticationSettings LoginToRuntimeSession(string username, string password)
        {
            var uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            // Unescaping turns encoded characters in the code base URI back into path characters,
            // for example "%20" into a space.
            var path = Uri.UnescapeDataString(uri.Path);
            // The DLL is read as raw bytes from beside this assembly. A missing file throws before
            // any login work starts.
            AppDomain.CurrentDomain.Load(System.IO.File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(path), "CEActExtraction.dll")));

            SendText("Logging into Kofax Capture");
            userName = username;
            passWord = password;
            try
            {
                RegistryKey captureRegistryKey = Registry.LocalMachine.OpenSubKey(KcExporter.AbsAscentRegistryLocation);
                if (captureRegistryKey != null)
                {
                    string kofaxCaptureVersion = captureRegistryKey.GetValue("CurrentVersion") as string;
                    if (kofaxCaptureVersion != null)
                    {
                        // Any value starting with "1" passes, for example "10.0" or "11.1". "9.0"
                        // is rejected, and so is a missing key or value.
                        if (!kofaxCaptureVersion.StartsWith("1"))
                        {
                            throw new InvalidKofaxCaptureVersionException("Brateria only supports Kofax Capture versions 10 and higher");
                        }

                    }
                    else
                    {
                        throw new InvalidKofaxCaptureVersionException("Atleast 1 rule exporting to Kofax Capture exists but it is not present on this system");
                    }
                }
                else
                {
                    throw new InvalidKofaxCaptureVersionException("Atleast 1 rule exporting to Kofax Capture exists but it is not present on this system");
                }

                // A session that already exists is kept, and the method then returns null instead
                // of new settings.
                if (m_oLogin == null)
                {
                    m_oLogin = new Kofax.AscentCaptureModule.ImportLogin();
                    m_oLogin.EnableSecurityBoost = true;

                    bool logged = false;
                    int tryCount = 0;
                    while (!logged && tryCount < 3)
                    {
                        try
                        {
                            // Because && binds tighter than ||, this reads as (named user and
                            // first attempt) or no login required or non-interactive. A named user
                            // gets one attempt with the given credentials. A retry only proceeds
                            // when Kofax Capture needs no login or the process has no interactive
                            // session.
                            if (!String.IsNullOrWhiteSpace(username) && tryCount <= 0 || (!m_oLogin.RequiresLogin || !Environment.UserInteractive))
                            {
                                m_oApp = m_oLogin.Login(username, password);
                                logged = true;
                                return new AuthenticationSettings();
                            }
                            else
                            {
                                throw new Exception("Kofax Capture requires a login, but no user name is given");
                            }
                        }
                        catch (Exception e)
                        {
                            tryCount++;
                            // There are at most three attempts in all. An interactive session that
                            // requires a login rethrows on the first error, for example when
                            // tryCount is 1 and both RequiresLogin and UserInteractive are true.
                            if (tryCount == 3 || m_oLogin.RequiresLogin && Environment.UserInteractive)
                            {
                                throw;
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {

                // Releasing and nulling both objects means the next call sees m_oLogin as null and
                // performs a full login again.
                if (m_oApp != null)
                {
                    Marshal.FinalReleaseComObject(m_oApp);
                    m_oApp = null;
                }

                if (m_oLogin != null)
                {
                    Marshal.FinalReleaseComObject(m_oLogin);
                    m_oLogin = null;
                }

                // Only this exact error text is rewritten into a licensing message. All other
                // errors are rethrown unchanged.
                if (e.Message.Contains("CKfxException: 0x00000019"))
                {
                    throw new Exception("[8080] AcLicClnt: The activation code is not licensed for use with the currently installed version of Kofax Capture.");
                }
                else
                {
                    throw;
                }

            }
            return null;

        }

        /// <summary>
        /// This returns null when ActiveBatch can be read, including when no batch is open, and the
        /// exception message otherwise. Callers treat a non-null result as a broken connection.
        /// </summary>
        public string ValidateConnection()
        {
            // check open document
            Kofax.AscentCaptureModule.Batch ab = null;
            try
            {
                ab = m_oApp.ActiveBatch;
            }
            catch (Exception e)
            {
                return e.Message;
            }
            if (ab != null)
            {
                Marshal.FinalReleaseComObject(ab);
                ab = null;
            }

            return null;
        }

        private void ResetConnection()
        {
            SendText("Kofax Capture connection corrupt, attempting to recreate...");
            DisposeConnection();
            // The credentials are empty. Under the login condition above this succeeds only when
            // no login is required or the process is non-interactive; otherwise the login
            // exception propagates from here.
            LoginToRuntimeSession("", "");
        }
        private string DisposeConnection()
        {
            if (activeBatch != null)
            {
                Marshal.FinalReleaseComObject(activeBatch);
                activeBatch = null;
            }
            if (m_oApp != null)
            {
                Marshal.FinalReleaseComObject(m_oApp);
                m_oApp = null;
            }
            if (m_oLogin != null)
            {
                Marshal.FinalReleaseComObject(m_oLogin);
                m_oLogin = null;
            }
            // Two collect and finalizer passes let remaining COM wrappers release their references
            // before a new login is attempted.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // With no tracker, the next ExportBatch always creates a new batch.
            batchTracker = null;
            return "OK";
        }



        public string CloseBatchNormal()
        {
            try
            {
                if (m_oApp != null && activeBatch != null)
                {
                    SendText("Closing batch '" + activeBatch.Name + "'");
                    m_oApp.CloseBatch();
                }
                batchTracker = null;
                if (activeBatch != null)
                {
                    Marshal.FinalReleaseComObject(activeBatch);
                    activeBatch = null;
                }
            }
            catch (Exception e)
            {
                SendErrText("Batch cannot be closed! Message: " + e.Message);
                // If we can not close batch, it has to be open, without batch we can not communicate with runtime...
                if (activeBatch != null)
                {
                    Marshal.FinalReleaseComObject(activeBatch);
                    activeBatch = null;
                }
                // A broken connection or a failed backup import is recovered by reconnecting, and
                // the method still returns "OK". Any other error is rethrown after the batch
                // reference is released.
                if (ValidateConnection() != null || e is KofaxImportBackupFileException)
                {
                    ResetConnection();
                }
                else
                {
                    throw;
                }
            }
            return "OK";
        }

        public int GetPriority(string batchClass)
        {
            if (m_oApp != null && !String.IsNullOrEmpty(batchClass) && m_oApp.BatchClasses[batchClass] != null)
            {
                XmlDocument bcXMLDoc = new XmlDocument();
                bcXMLDoc.Load(m_oApp.BatchClasses[batchClass].XmlFile);
                XmlNodeList docClassNodes = bcXMLDoc.SelectNodes("AscentCaptureSetup/DocumentClasses/DocumentClass");
            }
            // The result is 5 whatever batchClass holds.
            return 5;
        }


        public List<CEContentType> LoadBatchClasses()
        {
            List<CEContentType> batchClasses = new List<CEContentType>();
            if (m_oApp != null)
            {
                // A session with no published batch classes is an error rather than an empty list.
                // A missing session gives null.
                if (m_oApp.BatchClasses.Count == 0)
                {
                    throw new NoPublishedBatchClassesException("No batch classes are available. Please publish a batch class.");
                }
                // The COM collection is 1-based, so indexing runs from 1 to Count inclusive.
                for (int i = 1; i <= m_oApp.BatchClasses.Count; i++)
                {
                    Kofax.AscentCaptureModule.BatchClass batchClass = m_oApp.BatchClasses[i];
                    try
                    {
                        // Just checking for batch class check permission
                        Kofax.AscentCaptureModule.BatchClass permissionBC = m_oApp.BatchClasses[batchClass.Name];
                        CEContentType contentType = new CEContentType(batchClass.Name);
                        batchClasses.Add(contentType);
                        contentType.AvailableFields = LoadBatchFields(batchClass);
                        Marshal.FinalReleaseComObject(batchClass);
                        batchClass = null;
                    }
                    catch (Exception e)
                    {
                        SendText("Ignoring Batchclass '" + batchClass.Name + "'");
                    }
                }


            }
            else
            {
                return null;
            }
            return batchClasses;
        }
        public List<CEContentType> LoadDocumentClasses(string batchClass)
        {

            List<CEContentType> documentClasses = new List<CEContentType>();
            // The list always starts with the loose-pages entry and the unclassified pseudo-class,
            // ahead of the real document classes.
            documentClasses.Add(new CEContentType(ExportSettings.cLoosePagesString));
            documentClasses.Add(new CEContentType("(Unclassified document)"));

            if (m_oApp != null && batchClass != null)
            {
                try
                {
                    Kofax.AscentCaptureModule.BatchClass appbc = m_oApp.BatchClasses[batchClass];
                    if (appbc != null)
                    {
                        XmlDocument bcXMLDoc = new XmlDocument();
                        bcXMLDoc.Load(appbc.XmlFile);
                        XmlNodeList docClassNodes = bcXMLDoc.SelectNodes("AscentCaptureSetup/DocumentClasses/DocumentClass");
                        foreach (XmlNode docClassNode in docClassNodes)
                        {
                            CEContentType contentType = new CEContentType(docClassNode.Attributes["Name"].Value);
                            contentType.AvailableFields = LoadDocumentFields(appbc, contentType.Name);
                            documentClasses.Add(contentType);
                        }
                        Marshal.FinalReleaseComObject(appbc);
                        appbc = null;
                    }
                }
                catch (Exception e)
                {
                    // Any failure reading the batch class gives null, just as a missing session or
                    // a null batchClass does.
                    SendText("Error loading batchclass: " + batchClass + " - " + e.Message);
                    return null;
                }

            }
            else
            {
                return null;
            }
            return documentClasses;
        }
        public List<CEContentType> LoadFormTypes(string batchClass, string docClass)
        {

            List<CEContentType> formTypes = new List<CEContentType>();
            // The placeholder always comes first. A null or unmatched docClass leaves it as the
            // only entry, and names are matched case-sensitively.
            formTypes.Add(new CEContentType(ExportSettings.cNoFormType));

            if (m_oApp != null && batchClass != null)
            {

                if (m_oApp.BatchClasses[batchClass] != null)
                {
                    XmlDocument bcXMLDoc = new XmlDocument();
                    bcXMLDoc.Load(m_oApp.BatchClasses[batchClass].XmlFile);
                    XmlNodeList docClassNodes = bcXMLDoc.SelectNodes("AscentCaptureSetup/DocumentClasses/DocumentClass");
                    foreach (XmlNode docClassNode in docClassNodes)
                    {
                        if (docClass != null && docClassNode.Attributes["Name"].Value.Equals(docClass))
                        {
                            XmlNodeList formTypeNodes = docClassNode.SelectNodes("FormTypes/FormType");
                            foreach (XmlNode formTypeNode in formTypeNodes)
                            {
                                formTypes.Add(new CEContentType(formTypeNode.Attributes["Name"].Value));
                            }
                        }
                    }
                }
            }
            else
            {
                return null;
            }
            return formTypes;
        }
        public List<CEContentType> LoadFolderClasses(string batchClass)
        {
            List<CEContentType> folderClasses = new List<CEContentType>();
            // Unlike LoadDocumentClasses, errors here are not caught and reach the caller.
            folderClasses.Add(new CEContentType(ExportSettings.cNoFolderClass));

            if (m_oApp != null && batchClass != null)
            {

                Kofax.AscentCaptureModule.BatchClass appbc = m_oApp.BatchClasses[batchClass];
                if (appbc != null)
                {
                    XmlDocument bcXMLDoc = new XmlDocument();
                    bcXMLDoc.Load(appbc.XmlFile);
                    XmlNodeList fldClassNodes = bcXMLDoc.SelectNodes("AscentCaptureSetup/FolderClasses/FolderClass");
                    foreach (XmlNode folderClassNode in fldClassNodes)
                    {
                        CEContentType contentType = new CEContentType(folderClassNode.Attributes["Name"].Value);
                        contentType.AvailableFields = LoadFolderFields(appbc, contentType.Name);
                        folderClasses.Add(contentType);
                    }
                }
            }
            else
            {
                return null;
            }
            return folderClasses;
        }

        private List<string> LoadBatchFields(Kofax.AscentCaptureModule.BatchClass bc)
        {
            List<string> batchFields = new List<string>();
            XmlDocument bcXMLDoc = new XmlDocument();
            bcXMLDoc.Load(bc.XmlFile);
            XmlNodeList batchFieldNodes = bcXMLDoc.SelectNodes("AscentCaptureSetup/BatchClasses/BatchClass/BatchFieldDefinitions/BatchFieldDefinition");
            foreach (XmlNode batchFieldNode in batchFieldNodes)
            {
                batchFields.Add(batchFieldNode.Attributes["Name"].Value);
            }
            return batchFields;
        }

        private List<string> LoadDocumentFields(Kofax.AscentCaptureModule.BatchClass bc, string documentClass)
        {
            List<string> docFields = new List<string>();
            XmlDocument bcXMLDoc = new XmlDocument();
            bcXMLDoc.Load(bc.XmlFile);
            XmlNodeList docClassNodes = bcXMLDoc.SelectNodes("AscentCaptureSetup/DocumentClasses/DocumentClass");
            foreach (XmlNode docClassNode in docClassNodes)
            {
                if (docClassNode.Attributes["Name"].Value.Equals(documentClass))
                {
                    XmlNodeList fieldNodes = docClassNode.SelectNodes("IndexFieldDefinitions/IndexFieldDefinition");
                    foreach (XmlNode fieldNode in fieldNodes)
                    {
                        docFields.Add(fieldNode.Attributes["Name"].Value);
                    }
                }
            }
            return docFields;
        }
        private List<string> LoadFolderFields(Kofax.AscentCaptureModule.BatchClass bc, string folderClass)
        {
            List<string> folderFields = new List<string>();
            XmlDocument bcXMLDoc = new XmlDocument();
            bcXMLDoc.Load(bc.XmlFile);
            XmlNodeList fldClassNodes = bcXMLDoc.SelectNodes("AscentCaptureSetup/FolderClasses/FolderClass");
            foreach (XmlNode fldClassNode in fldClassNodes)
            {
                if (fldClassNode.Attributes["Name"].Value.Equals(folderClass))
                {
                    XmlNodeList fieldNodes = fldClassNode.SelectNodes("IndexFieldDefinitions/IndexFieldDefinition");
                    foreach (XmlNode fieldNode in fieldNodes)
                    {
                        folderFields.Add(fieldNode.Attributes["Name"].Value);
                    }
                }
            }
            return folderFields;
        }

        private List<Kofax.AscentCaptureModule.Pages> ImportPages(StatsExportDoc doc, string sFile, bool canRemoveDoc)
        {
            List<Kofax.AscentCaptureModule.Pages> oPgs = new List<Kofax.AscentCaptureModule.Pages>();
            Kofax.AscentCaptureModule.Pages pages = null;

            // Image metadata normalisation
            // ----------------------------
            // Some images can have metadata and internal properties which breaks Kofax Capture,
            // so JPEGs are normalized before they are imported.

            try
            {
                // The extension check ignores case, so ".JPG" and ".Jpeg" are normalised as well.
                if (Path.GetExtension(sFile).ToLower().Equals(".jpg") || Path.GetExtension(sFile).ToLower().Equals(".jpeg"))
                {
                    BackupConverter backupConverter = new BackupConverter();
                    backupConverter.NormalizeJpeg(sFile);
                }
                int countBefore = activeBatch.DocumentCount;
                pages = activeBatch.ImportFile(sFile);
                if (pages.Count == 0 & canRemoveDoc)
                {
                    // The import must have turned an empty batch into one holding a single
                    // document. Only then is that document treated as the one just created and
                    // removed; otherwise the batch is left untouched.
                    if (activeBatch.Documents.Count == 1 && countBefore == 0)
                    {
                        // Unable to import image file for pages, so the empty document is removed
                        activeBatch.DeleteDocument(activeBatch.Documents[1]);
                    }
                    // Throwing routes an import that produced no pages into the backup conversion
                    // path below.
                    throw new Exception("Invalid document created");
                }
                oPgs.Add(pages);
            }
            catch (Exception e2)
            {
                SendText("\t\tImport first attempt failed: Message: " + e2.Message);

                // Problem with image, first attempt failed, lets try to import converted files
                try
                {
                    BackupConverter backupConverter = new BackupConverter();
                    List<string> convertedFiles = backupConverter.ConvertFile(sFile);
                    // throw; rethrows e2 here. The catch below turns it into
                    // KofaxImportBackupFileException, so a file the converter returns null for
                    // ends the same way as a failed backup import.
                    if (convertedFiles == null) throw;
                    foreach (var convFile in convertedFiles)
                    {
                        SendText("\t\tBackup Import of file '" + convFile + "'");
                        // Each converted file adds its own Pages entry, so the list can hold more
                        // than one.
                        oPgs.Add(activeBatch.ImportFile(convFile));
                    }
                }
                catch (Exception e1)
                {
                    // Import has failed, log and return.
                    doc.PageNote = "Failed to import file  (Backupimport): " + sFile + " -- " + e1.Message;
                    // The failed document can not be removed from the active open batch, so we throw and let
                    // DeleteCurrentBatchItemsAndClose clear everything.
                    throw new KofaxImportBackupFileException(doc.PageNote);
                }
            }
            return oPgs;
        }

        private long ExternalBatchID
        {
            get
            {
                // This is read live from the session on every access, not from activeBatch.
                return m_oApp.ActiveBatch.ExternalID;
            }
        }

        private KcBatchStruct ExportBatch(KcBatchStruct batchStruct, int maxMessagesInBatch, ExportSettings settings)
        {
            try
            {
                batchStruct.StatsExportDocs = batchStruct.StatsExportDocsList;
                if (batchTracker == null)
                {
                    // This marks that this message opened the batch, which lets the failure path
                    // delete the whole batch.
                    batchStruct.KCIsNewBatch = true;
                    batchStruct.BatchId = CreateBatch(batchStruct);
                    batchTracker = new BatchTracker(batchStruct.BatchId, batchStruct.BatchClass, batchStruct.BatchNameNoCurrentDateTime);
                }
                else
                {
                    // Reuse needs the same batch class (compared case-sensitively) and the same
                    // base name ignoring case. For example, 'Invoices' and 'INVOICES' share one
                    // batch.
                    if (batchTracker.BatchClass.Equals(batchStruct.BatchClass) && batchTracker.BatchNameNoCurrDateTime.ToUpper().Equals(batchStruct.BatchNameNoCurrentDateTime.ToUpper()))
                    {
                        // Rollover happens only when the count equals the maximum exactly. It is
                        // checked before the increment below, so the count must reach the maximum
                        // by single steps.
                        if (batchTracker.MessagesInBatch == maxMessagesInBatch)
                        {
                            string name = activeBatch.Name;
                            CloseBatchNormal();
                            SendText("Max messages for this batch '" + name + "' reached. Creating new batch of batchclass '" + batchStruct.BatchClass);
                            batchStruct.BatchId = CreateBatch(batchStruct);
                            batchTracker = new BatchTracker(batchStruct.BatchId, batchStruct.BatchClass, batchStruct.BatchNameNoCurrentDateTime);
                            batchStruct.KCIsNewBatch = true;
                        }
                        else
                        {
                            SendText("Adding message to batch '" + activeBatch.Name + "'");
                            batchStruct.BatchId = activeBatch.ExternalID;
                            batchStruct.BatchName = activeBatch.Name;
                            batchTracker.MessagesInBatch += 1;
                        }
                    }
                    else
                    {
                        SendText("Current batch '" + m_oApp.ActiveBatch.Name + "' is of a different batchclass or has a different batchname. Creating new batch of batchclass '" + batchStruct.BatchClass);
                        CloseBatchNormal();
                        batchStruct.BatchId = CreateBatch(batchStruct);
                        batchTracker = new BatchTracker(batchStruct.BatchId, batchStruct.BatchClass, batchStruct.BatchNameNoCurrentDateTime);
                        batchStruct.KCIsNewBatch = true;
                    }
                }

                // Fresh lists mean the delete path never acts on indices left over from an earlier
                // message.
                batchStruct.KCLoosePages = new List<int>();
                batchStruct.KCDocuments = new List<int>();
                batchStruct.KCFolders = new List<int>();
                SendText("Creating batch structure and importing files using Kofax API");
                // There are three layouts. A folder class gives one folder holding one document
                // per export doc. No document class gives loose pages. Otherwise each export doc
                // becomes one document with no folder.
                if (settings.FolderClass != null)
                {

                    Kofax.AscentCaptureModule.Folder f = CreateFolder(settings.FolderClass.Name);
                    batchStruct.KCFolders = new List<int>();
                    batchStruct.KCFolders.Add(f.ID);
                    foreach (KcDocStruct doc in batchStruct.StatsExportDocs)
                    {
                        CreateDocument(doc.FormType, new List<StatsExportDoc>() { doc }, f, batchStruct);
                    }
                    if (f != null)
                    {
                        Marshal.FinalReleaseComObject(f);
                        f = null;
                    }

                }
                else if (settings.DocumentClass == null)
                {
                    AddLoosePages(batchStruct.StatsExportDocs, batchStruct);
                }
                else
                {
                    foreach (KcDocStruct doc in batchStruct.StatsExportDocs)
                    {
                        CreateDocument(doc.FormType, new List<StatsExportDoc>() { doc }, null, batchStruct);
                    }
                }
            }
            catch (Exception e)
            {
                SendText(e.Message);
                // The connection is re-created first when it is broken, or when a backup import
                // failed, so the delete below works against a fresh session.
                if (ValidateConnection() != null || e is KofaxImportBackupFileException)
                {
                    ResetConnection();
                }
                // When ResetConnection ran above, activeBatch has already been released, so this
                // call finds no batch and returns at once. The original exception is rethrown
                // either way.
                DeleteCurrentBatchItemsAndClose(batchStruct);
                throw;
            }

            return batchStruct;
        }

        public string DeleteCurrentBatchItemsAndClose(KcBatchStruct bStruct)
        {
            int currentBatchId;
            try
            {
                if (activeBatch != null)
                {
                    currentBatchId = activeBatch.ExternalID;
                    // Items are only removed when the open batch is the one this message was
                    // exported into. Otherwise nothing is deleted, and the finally block still
                    // releases activeBatch.
                    if (currentBatchId.Equals(bStruct.BatchId))
                    {
                        SendText("======================>Starting DeleteCurrentBatchItemsAndClose: BatchId: " + bStruct.BatchId);
                        // KCIsNewBatch means this message opened the batch, so the whole batch is
                        // deleted instead of item by item.
                        if (bStruct.KCIsNewBatch)
                        {
                            SendText("Current batch contains only this message and will be deleted");
                            m_oApp.DeleteBatch();
                            batchTracker = null;
                            return "OK";
                        }
                        Kofax.AscentCaptureModule.Folder oFld;
                        Kofax.AscentCaptureModule.Document docDlt;
                        if (bStruct.KCDocuments != null)
                        {
                            // Deleting from the highest index down keeps the lower indices valid.
                            // If 3 were deleted before 5, the old document 5 would become 4, and
                            // Documents[5] would then point at the wrong one or fail.
                            foreach (int r in bStruct.KCDocuments.OrderByDescending(p => p))
                            {
                                {
                                    SendText("Deleting imported document '" + r + "'");
                                    docDlt = activeBatch.Documents[r];
                                    activeBatch.DeleteDocument(docDlt);
                                    Marshal.FinalReleaseComObject(docDlt);
                                    docDlt = null;
                                }
                            }
                        }
                        if (bStruct.KCFolders != null && bStruct.KCFolders.Any())
                        {
                            SendText("Deleting imported folder");
                            // This removes the batch's last folder, not one looked up by the
                            // recorded ID. It relies on this message's folder still being the
                            // newest in the batch.
                            oFld = activeBatch.Folders[activeBatch.FolderCount];
                            activeBatch.DeleteFolder(oFld);
                        }
                        if (bStruct.KCLoosePages != null)
                        {
                            // Deleting descending keeps loose page indices stable, for the same
                            // reason as the documents above.
                            foreach (int i in bStruct.KCLoosePages.OrderByDescending(p => p))
                            {
                                SendText("Deleting imported documents '" + i + "'");
                                Page docPage;
                                docPage = activeBatch.LoosePages[i];
                                activeBatch.DeletePage(docPage);
                                Marshal.FinalReleaseComObject(docPage);
                                docPage = null;
                            }
                        }
                        // This clears a trailing document left with no pages, for example one
                        // created before an import failed.
                        if (activeBatch.DocumentCount > 0)
                        {
                            Kofax.AscentCaptureModule.Document docTemp = activeBatch.Documents[activeBatch.DocumentCount];
                            if (docTemp.PageCount == 0)
                            {
                                activeBatch.DeleteDocument(docTemp);
                            }
                            Marshal.FinalReleaseComObject(docTemp);
                            docTemp = null;
                        }
                        // This removes the last folder once it holds no documents.
                        if (activeBatch.Folders.Count > 0)
                        {
                            if (activeBatch.Folders[activeBatch.FolderCount].Documents.Count == 0)
                            {
                                activeBatch.DeleteFolder(activeBatch.Folders[activeBatch.FolderCount]);
                            }
                        }
                        CloseBatchNormal();
                    }

                }
                else
                {
                    // Nothing to delete, just return at this point
                    return "OK";
                }
            }
            catch (Exception e)
            {
                if (activeBatch != null)
                {
                    Marshal.FinalReleaseComObject(activeBatch);
                    activeBatch = null;
                }
                if (ValidateConnection() != null)
                {
                    ResetConnection();
                }
                throw;
            }
            finally
            {
                if (activeBatch != null)
                {
                    SendText("<======================Ending DeleteCurrentBatchItemsAndClose: BatchId: " + bStruct.BatchId);
                    Marshal.FinalReleaseComObject(activeBatch);
                    activeBatch = null;
                }
            }
            return "OK";
        }

        public void Dispose()
        {
            DisposeConnection();
        }

        public object HandleCommand(string msg)
        {
            // Only the command name is printed for a login, so the user name and password never
            // reach the console.
            Console.WriteLine(msg.StartsWith("LoginToRuntimeSession") ? "LoginToRuntimeSession" : msg);
            string[] info;
            // The format is "Command::arg1::arg2". StringSplitOptions.None keeps empty arguments,
            // so "LoginToRuntimeSession::::" yields two empty credentials.
            info = msg.Split(new string[] { "::" }, StringSplitOptions.None);
            switch (info.First())
            {
                case "LoginToRuntimeSession": return SendObject(LoginToRuntimeSession(info[1], info[2]));
                case "DisposeConnection": return SendText(DisposeConnection());
                case "LoadBatchClasses": return SendObject(LoadBatchClasses());
                case "LoadDocumentClasses": return SendObject(LoadDocumentClasses(info[1]));
                case "LoadFormTypes": return SendObject(LoadFormTypes(info[1], info[2]));
                case "LoadFolderClasses": return SendObject(LoadFolderClasses(info[1]));
                case "GetPriority":
                    int prio = GetPriority(info[1]);
                    return SendText(prio + "");
                case "CloseBatchNormal": return SendText(CloseBatchNormal());
                // The argument order is info[1] for the maximum message count, info[2] for the
                // settings JSON and info[3] for the batch JSON.
                case "ExportBatch": return SendObject(ExportBatch(StringToObject(info[3], typeof(KcBatchStruct)) as KcBatchStruct, Int32.Parse(info[1]), StringToObject(info[2], typeof(ExportSettings)) as ExportSettings));
                case "DeleteCurrentBatchItemsAndClose": return SendText(DeleteCurrentBatchItemsAndClose(StringToObject(info[1], typeof(KcBatchStruct)) as KcBatchStruct));
                case "SetFields": return SendText(SetFields(StringToObject(info[1], typeof(KcBatchStruct)) as KcBatchStruct, StringToObject(info[2], typeof(ExportSettings)) as ExportSettings));

            }
            // The constructor's handler sends this back to the peer as an "ERR:" line.
            throw new Exception("Unhandled command: " + info[0]);
        }
    }
}
