/*
 * Connects to a capture runtime through a COM login, reads each published batch class's XML setup
 * file to offer batch, document, folder and form-type choices, and imports processed messages into
 * capture batches. Execute logs in when no session exists and builds a KcBatchStruct with
 * StructGenerator. ExportBatch then either adds to the open batch (tracked by batchTracker) or
 * closes it and creates a new one, and SetFields runs last. The session, login and open batch are
 * shared COM fields released with Marshal.FinalReleaseComObject. After a failure, a broken
 * connection is rebuilt from the stored credentials and this message's imported items are removed.
 */
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEConnectorKC.Exceptions;
using CEConnectorKC.Settings;
using CEConnectorKC.Structures;
using Kofax.AscentCaptureModule;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;

namespace CEConnectorKC;

public sealed partial class KcExporterDirect : IActivity, IDisposable
{
    /// <summary>
    /// Runtime session returned by the login; null means not logged in, which is what Execute
    /// checks to decide whether to log in.
    /// </summary>
    private Application m_oApp;
    /// <summary>
    /// Login object; while it is set, LoginToRuntimeSession skips the login loop and returns null.
    /// </summary>
    private ImportLogin m_oLogin;
    /// <summary>
    /// Batch currently open for imports; it is released and nulled whenever the batch is closed or
    /// deleted, or the connection is dropped.
    /// </summary>
    private Batch activeBatch;
    private long lastExternalBatchID = 0;
    private IProgress<ProgressMessage> progress;
    public int processId;
    private CancellationToken ct;
    /// <summary>
    /// Null means there is no batch to add to, so ExportBatch creates one; closing, deleting,
    /// resetting and disposing all clear it.
    /// </summary>
    private BatchTracker? batchTracker = null;
    public const string absAscentRegistryLocation = @"Software\Kofax Image Products\Ascent Capture\3.0";

    /// <summary>
    /// Filled on the first read of the matching property; nothing here clears them, so they keep
    /// their first lists across reconnects.
    /// </summary>
    private List<CEContentType>? cachedBatchClasses = null;
    private List<CEContentType>? cachedDocumentClasses = null;
    private List<CEContentType>? cachedFormTypes = null;
    private List<CEContentType>? cachedFolderClasses = null;

    /// <summary>
    /// Kept by LoginToRuntimeSession so that ResetConnection can log in again without the caller.
    /// </summary>
    private string? userName = null;
    private string? passWord = null;

    public KcExporterDirect(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        this.progress = progress;
        this.processId = processId;
        this.ct = ct;
    }

    /// <summary>
    /// LoadBatchClasses returns null without a session, so the cache stays null and a later read
    /// tries again.
    /// </summary>
    public List<CEContentType> BatchClassesCached
    {
        get
        {
            if (cachedBatchClasses != null)
                return cachedBatchClasses;
            else
            {
                cachedBatchClasses = LoadBatchClasses();
                return cachedBatchClasses;
            }
        }
    }

    /// <summary>
    /// Concatenates the lists of all batch classes. Each list starts with the loose-pages and
    /// unclassified entries, so those names appear once per batch class. A batch class that fails
    /// to load adds nothing.
    /// </summary>
    public List<CEContentType> DocumentClassesCached
    {
        get
        {
            if (cachedDocumentClasses != null)
                return cachedDocumentClasses;
            else
            {
                // The list is cached before it is filled, so a read made with no session caches
                // and keeps returning an empty list.
                cachedDocumentClasses = new List<CEContentType>();
                if (BatchClassesCached != null)
                {
                    foreach (var batchClass in BatchClassesCached)
                    {
                        cachedDocumentClasses.AddRange(LoadDocumentClasses(batchClass) ?? new List<CEContentType>());
                    }
                }
                return cachedDocumentClasses;
            }
        }
    }

    /// <summary>
    /// Each batch class adds its own no-folder entry followed by its folder classes, in batch class
    /// order.
    /// </summary>
    public List<CEContentType> FolderClassesCached
    {
        get
        {
            if (cachedFolderClasses != null)
                return cachedFolderClasses;
            else
            {
                cachedFolderClasses = new List<CEContentType>();

                foreach (var batchClass in BatchClassesCached)
                {
                    cachedFolderClasses.AddRange(LoadFolderClasses(batchClass));
                }
                return cachedFolderClasses;
            }
        }
    }

    public List<CEContentType> FormTypesCached
    {
        get
        {
            if (cachedFormTypes != null)
                return cachedFormTypes;
            else
            {
                cachedFormTypes = new List<CEContentType>();
                // Keeps only the first document class of each name. For example, with three batch
                // classes the loose-pages entry is queried once, under the batch class it first
                // came from.
                var docClasses = DocumentClassesCached.GroupBy(p => p.Name).Select(p => p.First());
                foreach (var doc in docClasses)
                {
                    // Parent was set to the owning batch class by LoadDocumentClasses, and it
                    // picks the setup file to search.
                    cachedFormTypes.AddRange(LoadFormTypes(doc.Parent as CEContentType, doc));
                }
                return cachedFormTypes;
            }
        }
    }

    /// <summary>
    /// The settings profile is cast to export and authentication settings. The struct is added to
    /// BatchStructures only after the import and field filling succeed; failures propagate to the
    /// caller.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
        var settings = baseSettings as ExportSettings;

        var authSettings = settings.AuthenticationSettings as AuthenticationSettings;
        string username = authSettings.UserName;
        string password = authSettings.PassWord;

        // A session that already exists is reused, so the credentials matter only on the first
        // call or after a reset has cleared m_oApp.
        if (m_oApp == null)
            LoginToRuntimeSession(username, password);

        StructGenerator pg = new StructGenerator(progress, processId, ct);
        KcBatchStruct bStruct = pg.GenerateBatchStruct(docProcess, settings, pop);
        // The batch and its documents must exist before SetFields can fill them, so this order is
        // required.
        ExportBatch(bStruct, settings.MaxBatchSize, settings, processId);
        SetFields(bStruct, settings, processId);

        docProcess.BatchStructures.Add(bStruct);

        return true;
    }

    /// <summary>
    /// Checks the installed version before logging in. Credentials are stored even when the login
    /// then fails, so a later reset retries with the same values.
    /// </summary>
    public AuthenticationSettings? LoginToRuntimeSession(string username, string password)
    {
        progress.Report(new ProgressMessage("Logging into Kofax Capture", ProcessId: processId, ProgressType: ProgressTypes.Information));
        userName = username;
        passWord = password;

        try
        {
            // Reads the 32-bit registry view. A missing key or value means the capture runtime is
            // not installed.
            RegistryKey? myKey = Registry.LocalMachine.OpenSubKey(@"Software\wow6432node\Kofax Image Products\Ascent Capture\3.0");

            if (myKey == null)
                throw new InvalidKofaxCaptureVersionException("Atleast 1 rule exporting to Kofax Capture exists but it is not present on this system");

            string? kcVersion = myKey.GetValue("CurrentVersion") as string;

            // Only versions whose text begins with "1" are accepted. For example, "10.0" and
            // "11.1" pass, while "9.0" is rejected.
            if (kcVersion == null)
                throw new InvalidKofaxCaptureVersionException("Atleast 1 rule exporting to Kofax Capture exists but it is not present on this system");
            else if (!kcVersion.StartsWith("1"))
                throw new InvalidKofaxCaptureVersionException("Octobox only supports Kofax Capture versions 10 and higher");

            // When a login object already exists, no login is attempted and the method returns
            // null at the end.
            if (m_oLogin == null)
            {
                m_oLogin = new ImportLoginClass();
                m_oLogin.EnableSecurityBoost = true;

                bool success = false;
                int count = 0;

                // Up to three attempts are made, but the catch only lets a retry happen in the
                // non-interactive or no-login-required cases.
                while (!success && count < 3)
                {
                    try
                    {
                        // allow empty username/password if user isn't interactive (e.g. service)
                        if ((!String.IsNullOrWhiteSpace(username) && count <= 0) || !m_oLogin.RequiresLogin || !Environment.UserInteractive)
                        {
                            m_oApp = m_oLogin.Login(username, password);
                            success = true;
                            // dirty, but otherwise I'd have to go defensive everywhere (for people making the same rule twice)
                            return new AuthenticationSettings();
                        }
                        else
                            throw new Exception("Kofax Capture requires a login, but no user name is given");
                    }
                    catch (Exception)
                    {
                        count++;
                        // This parses as count == 3 || (RequiresLogin && UserInteractive). For
                        // example, an interactive user with a blank name and a login required
                        // fails on the first attempt and is rethrown at once.
                        if (count == 3 || m_oLogin.RequiresLogin && Environment.UserInteractive)
                            throw;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Any failure releases both COM objects, so the next call starts again from a fresh
            // login object.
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
            // The licence error is recognised by its text in the message and turned into a
            // dedicated exception; all other errors are rethrown unchanged.
            if (e.Message.Contains("CKfxException: 0x00000019"))
            {
                throw new KofaxNotLicensedException("[8080] AcLicClnt: The activation code is not licensed for use with the currently installed version of Kofax Capture.");
            }
            else
                throw;
        }
        // Reached only when m_oLogin was already set on entry.
        return null;
    }

    /// <summary>
    /// Reads ActiveBatch as a probe. It returns the error text when the session cannot be reached
    /// (including when m_oApp is null) and null when it can.
    /// </summary>
    public string? ValidateConnection()
    {
        Batch? testBatch = null;
        try
        {
            testBatch = m_oApp.ActiveBatch;
        }
        catch (Exception e)
        {
            return e.Message;
        }
        if (testBatch != null)
        {
            // Releases the probe's reference so it does not keep an extra hold on the batch.
            Marshal.FinalReleaseComObject(testBatch);
            testBatch = null;
        }
        return null;
    }

    /// <summary>
    /// Runs the same registry version check as the login, with the same messages, but without
    /// connecting.
    /// </summary>
    public void ValidateExporter()
    {
        RegistryKey? myKey = Registry.LocalMachine.OpenSubKey(@"Software\wow6432node\Kofax Image Products\Ascent Capture\3.0");

        if (myKey != null)
        {
            string? kcVersion = myKey.GetValue("CurrentVersion") as string;

            if (kcVersion == null)
                throw new InvalidKofaxCaptureVersionException("Atleast 1 rule exporting to Kofax Capture exists but it is not present on this system");
            else if (!kcVersion.StartsWith("1"))
                throw new InvalidKofaxCaptureVersionException("Octobox only supports Kofax Capture versions 10 and higher");
        }
        else
            throw new InvalidKofaxCaptureVersionException("Atleast 1 rule exporting to Kofax Capture exists but it is not present on this system");
    }

    /// <summary>
    /// Drops the batch, session, login and batch tracker before logging in again, so the next
    /// ExportBatch starts a new batch.
    /// </summary>
    private void ResetConnection(int processId)
    {
        progress.Report(new ProgressMessage("Kofax Capture connection corrupt, attempting to recreate...", ProcessId: processId));
        DisposeConnection();
        LoginToRuntimeSession(userName, passWord);
    }

    /// <summary>
    /// Releases the batch first, then the session, then the login object.
    /// </summary>
    public void DisposeConnection()
    {
        if (activeBatch != null)
        {
            Marshal.FinalReleaseComObject(activeBatch);
            activeBatch = null;
        }
        if (this.m_oApp != null)
        {
            Marshal.FinalReleaseComObject(this.m_oApp);
            this.m_oApp = null;
        }
        if (m_oLogin != null)
        {
            Marshal.FinalReleaseComObject(m_oLogin);
            m_oLogin = null;
        }
        // Two collect-and-wait rounds let finalizers of leftover runtime wrappers run, so their
        // COM references are let go now rather than at some later collection.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        batchTracker = null;
    }

    /// <summary>
    /// The runtime close call is made only when both a session and an open batch exist; the tracker
    /// is cleared in every non-throwing path.
    /// </summary>
    public void CloseBatchNormal()
    {
        try
        {
            if (m_oApp != null && activeBatch != null)
            {
                progress.Report(new ProgressMessage("Closing batch '" + activeBatch.Name + "'"));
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
            progress.Report(new ProgressMessage("Batch cannot be closed! Message: " + e.Message, e));

            // The batch reference is dropped before the decision below, so both branches leave
            // activeBatch null.
            if (activeBatch != null)
            {
                Marshal.FinalReleaseComObject(activeBatch);
                activeBatch = null;
            }

            // A broken connection or a failed backup import is absorbed by reconnecting. Any other
            // close error is rethrown to the caller.
            if (ValidateConnection() != null || e is KofaxImportBackupFileException)
            {
                ResetConnection(0);
                return;
            }
            else
                throw;
        }
    }

    public int GetPriority(string batchClass)
    {
        // can no longer use priority methods!
        if (m_oApp != null && !String.IsNullOrEmpty(batchClass) && m_oApp.BatchClasses[batchClass] != null)
        {
            XmlDocument bcDoc = new XmlDocument();
            bcDoc.Load(m_oApp.BatchClasses[batchClass].XmlFile);
            XmlNodeList docClassList = bcDoc.SelectNodes("AscentCaptureSetup/DocumentClasses/DocumentClass");
        }

        return 5;
    }

    /// <summary>
    /// Returns null without a session and throws when no batch class is published. The runtime
    /// collection is indexed from 1 to Count.
    /// </summary>
    public List<CEContentType> LoadBatchClasses()
    {
        List<CEContentType> toReturn = new List<CEContentType>();
        if (m_oApp != null)
        {
            if (m_oApp.BatchClasses.Count == 0)
                throw new NoPublishedBatchClassesException("No batch classes are available. Please publish a batch class.");

            for (int i = 1; i <= m_oApp.BatchClasses.Count; i++)
            {
                var bc = m_oApp.BatchClasses[i];
                try
                {
                    // Looking the class up by name makes classes that cannot be opened by name
                    // throw, and those are reported and skipped.
                    var newBc = m_oApp.BatchClasses[bc.Name];
                    var addBc = new CEContentType(bc.Name);
                    toReturn.Add(addBc);
                    addBc.AvailableFields = LoadBatchFields(bc);
                    // Released after its fields are read, because each class is a separate COM
                    // reference.
                    Marshal.FinalReleaseComObject(bc);
                    bc = null;
                }
                catch (Exception)
                {
                    progress.Report(new ProgressMessage("Ignoring Batchclass '" + bc.Name + "'", processId, ProgressTypes.Information));
                    continue;
                }
            }
        }
        else
            return null;


        return toReturn;
    }

    public List<CEContentType> LoadDocumentClasses(CEContentType batchClass)
    {
        var toReturn = new List<CEContentType>();
        // Two fixed entries let loose pages and unclassified documents be chosen like real
        // document classes; they carry no fields.
        toReturn.Add(new CEContentType(ExportSettings.cLoosePagesString));
        toReturn.Add(new CEContentType("(Unclassified document)"));

        if (m_oApp != null && batchClass != null)
        {
            try
            {
                // Any error while reading this batch class discards its whole list and returns
                // null, which the cached property treats as an empty list.
                BatchClass? bc = m_oApp.BatchClasses[batchClass.Name];
                if (bc != null)
                {
                    XmlDocument bcDoc = new XmlDocument();
                    bcDoc.Load(bc.XmlFile);
                    XmlNodeList docClassList = bcDoc.SelectNodes("AscentCaptureSetup/DocumentClasses/DocumentClass");

                    foreach (XmlNode docClass in docClassList)
                    {
                        CEContentType newClass = new CEContentType(docClass.Attributes["Name"].Value);
                        // LoadDocumentFields parses the setup file again for each class. A batch
                        // class with N document classes is therefore parsed N + 1 times.
                        newClass.AvailableFields = LoadDocumentFields(bc, newClass.Name);
                        toReturn.Add(newClass);
                    }

                    Marshal.FinalReleaseComObject(bc);
                    bc = null;
                }
            }
            catch (Exception e)
            {
                progress.Report(new ProgressMessage("Error loading batchclass: " + batchClass.Name + " - " + e.Message));
                return null;
            }

            // All entries, including the two fixed ones, get the batch class as Parent, which
            // FormTypesCached later relies on.
            foreach (var item in toReturn)
            {
                item.Parent = batchClass;
            }

            return toReturn;
        }
        else
            return null;
    }

    /// <summary>
    /// Always starts with the no-form entry and then adds the form types of the document class
    /// whose Name matches exactly. For the fixed loose-pages or unclassified entries no node
    /// matches, so only the no-form entry is returned.
    /// </summary>
    public List<CEContentType> LoadFormTypes(CEContentType batchClass, CEContentType docClass)
    {
        List<CEContentType> toReturn = new List<CEContentType>();

        // noform class must be an option
        toReturn.Add(new CEContentType(ExportSettings.cNoFormType));

        if (m_oApp != null && batchClass != null)
        {
            // XmlFile gives the path of the batch class's setup XML, which is loaded here with
            // XmlDocument.
            if (m_oApp.BatchClasses[batchClass.Name] != null)
            {
                XmlDocument bcDoc = new XmlDocument();
                bcDoc.Load(m_oApp.BatchClasses[batchClass.Name].XmlFile);
                XmlNodeList docClassList = bcDoc.SelectNodes("AscentCaptureSetup/DocumentClasses/DocumentClass");

                foreach (XmlNode node in docClassList)
                {
                    if (docClass != null && node.Attributes["Name"].Value.Equals(docClass.Name))
                    {
                        XmlNodeList formTypeList = node.SelectNodes("FormTypes/FormType");

                        foreach (XmlNode formType in formTypeList)
                        {
                            toReturn.Add(new CEContentType(formType.Attributes["Name"].Value));
                        }
                    }
                }
            }

            // Form types point to their document class, not to the batch class.
            foreach (var item in toReturn)
            {
                item.Parent = docClass;
            }

            return toReturn;
        }
        else
            return null;
    }

    /// <summary>
    /// Starts with the no-folder entry and then adds each folder class with its index field names.
    /// It returns null without a session or batch class.
    /// </summary>
    public List<CEContentType> LoadFolderClasses(CEContentType batchClass)
    {
        List<CEContentType> toReturn = new List<CEContentType>();

        // no folder class must be an option
        toReturn.Add(new CEContentType(ExportSettings.cNoFolderClass));

        if (m_oApp != null && batchClass != null)
        {
            // A name that does not resolve to a batch class still yields the no-folder entry.
            BatchClass? bc = m_oApp.BatchClasses[batchClass.Name];
            if (bc != null)
            {
                XmlDocument bcDoc = new XmlDocument();
                bcDoc.Load(bc.XmlFile);
                XmlNodeList folderClassList = bcDoc.SelectNodes("AscentCaptureSetup/FolderClasses/FolderClass");

                foreach (XmlNode folderClass in folderClassList)
                {
                    CEContentType newClass = new CEContentType(folderClass.Attributes["Name"].Value);
                    newClass.AvailableFields = LoadFolderFields(bc, newClass.Name);
                    toReturn.Add(newClass);
                }
            }
            foreach (var item in toReturn)
            {
                item.Parent = batchClass;
            }

            return toReturn;
        }
        else
            return null;
    }

    /// <summary>
    /// Collects BatchFieldDefinition names. The path runs through every BatchClass node of the
    /// file, so each one present adds its fields.
    /// </summary>
    private List<string> LoadBatchFields(BatchClass bc)
    {
        List<string> toReturn = new List<string>();
        XmlDocument batchDoc = new XmlDocument();
        batchDoc.Load(bc.XmlFile);

        XmlNodeList batchFieldDefs = batchDoc.SelectNodes("AscentCaptureSetup/BatchClasses/BatchClass/BatchFieldDefinitions/BatchFieldDefinition");

        // batch fields
        foreach (XmlNode field in batchFieldDefs)
        {
            toReturn.Add(field.Attributes["Name"].Value);
        }
        return toReturn;
    }

    /// <summary>
    /// Returns the index field names of the document class whose Name equals documentClass. An
    /// unknown name gives an empty list.
    /// </summary>
    private List<string> LoadDocumentFields(BatchClass bc, string documentClass)
    {
        List<string> toReturn = new List<string>();
        XmlDocument batchDoc = new XmlDocument();
        batchDoc.Load(bc.XmlFile);

        XmlNodeList batchFieldDefs = batchDoc.SelectNodes("AscentCaptureSetup/DocumentClasses/DocumentClass");

        foreach (XmlNode docClass in batchFieldDefs)
        {
            if (docClass.Attributes["Name"].Value.Equals(documentClass))
            {
                var indexFields = docClass.SelectNodes("IndexFieldDefinitions/IndexFieldDefinition");
                foreach (XmlNode field in indexFields)
                {
                    toReturn.Add(field.Attributes["Name"].Value);
                }
            }
        }
        return toReturn;
    }

    /// <summary>
    /// Same lookup as LoadDocumentFields, but over folder classes.
    /// </summary>
    private List<string> LoadFolderFields(BatchClass bc, string folderClass)
    {
        List<string> toReturn = new List<string>();
        XmlDocument batchDoc = new XmlDocument();
        batchDoc.Load(bc.XmlFile);

        XmlNodeList batchFieldDefs = batchDoc.SelectNodes("AscentCaptureSetup/FolderClasses/FolderClass");

        foreach (XmlNode folderNode in batchFieldDefs)
        {
            if (folderNode.Attributes["Name"].Value.Equals(folderClass))
            {
                var indexFields = folderNode.SelectNodes("IndexFieldDefinitions/IndexFieldDefinition");
                foreach (XmlNode field in indexFields)
                {
                    toReturn.Add(field.Attributes["Name"].Value);
                }
            }
        }
        return toReturn;
    }

    /// <summary>
    /// Imports one file into the open batch and returns the page collections created. If the direct
    /// import fails, the file is converted by BackupConverter into one or more files, which are
    /// imported one by one.
    /// </summary>
    private List<Pages> ImportPages(KcDocStruct doc, string sFile, int processId, bool canRemoveDoc)
    {
        List<Pages> toReturn = new List<Pages>();
        Pages oPages = null;

        try
        {
            // normalize jpg - dirty hack for spanish hospital which send 16bit jpeg
            if (Path.GetExtension(sFile).ToLower().Equals(".jpg") || Path.GetExtension(sFile).ToLower().Equals(".jpeg"))
            {
                BackupConverter backupConv = new BackupConverter();
                backupConv.NormalizeJpeg(sFile);
            }

            // UP5-279 only delete shell document if it's fresh
            var docCount = activeBatch.DocumentCount;
            oPages = activeBatch.ImportFile(sFile);

            // UP5-539 check if page actually got created, for defensive reasons
            if (oPages.Count == 0 & canRemoveDoc)
            {
                // The document is deleted only if the batch went from zero documents to exactly
                // one, so a document that already existed is never removed here.
                if (activeBatch.Documents.Count == 1 && docCount == 0)
                {
                    activeBatch.DeleteDocument(activeBatch.Documents[1]);
                }
                throw new Exception("Invalid document created");
            }
            toReturn.Add(oPages);
        }
        catch (Exception e)
        {
            progress.Report(new ProgressMessage("\t\tImport first attempt failed: Message: " + e.Message, processId));
            try
            {
                BackupConverter backupConv = new BackupConverter();
                var backupFiles = backupConv.ConvertFile(sFile);
                // When the converter has no fallback, the original error is rethrown inside this
                // try. It lands in the catch below and gets wrapped like any other backup failure.
                if (backupFiles == null)
                    throw;
                foreach (string file in backupFiles)
                {
                    progress.Report(new ProgressMessage("\t\tBackup Import of file '" + file + "'", processId));
                    // Each converted file adds its own Pages entry. Files imported before a later
                    // failure stay in the batch.
                    toReturn.Add(activeBatch.ImportFile(file));
                }
            }
            catch (Exception e2)
            {
                // The note is kept on the document and becomes the message of the exception, which
                // callers use to trigger a reconnect.
                doc.PageNote = "Failed to import file  (Backupimport): " + sFile + " -- " + e2.Message;
                throw new KofaxImportBackupFileException(doc.PageNote);
            }
        }
        return toReturn;
    }

    /// <summary>
    /// Read through the session's active batch on every access, not from activeBatch.
    /// </summary>
    private long ExternalBatchID
    {
        get
        {
            return m_oApp.ActiveBatch.ExternalID;
        }
    }

    // RULE manages batch structure
    private void ExportBatch(KcBatchStruct batchStruct, int maxMessagesInBatch, ExportSettings settings, int processId)
    {
        // Decides which batch receives this message, records the new items in the struct and
        // imports the documents. KCIsNewBatch tells the rollback whether the whole batch may be
        // deleted.
        try
        {
            // UP-791 generic batch handling
            if (this.batchTracker == null)
            {
                // No batch is being tracked, so a new batch is created and tracking starts from
                // it.
                batchStruct.KCIsNewBatch = true;
                batchStruct.BatchId = createBatch(batchStruct, processId);
                this.batchTracker = new BatchTracker(batchStruct.BatchId, batchStruct.BatchClass, batchStruct.BatchNameNoCurrentDateTime);
            }
            else if (this.batchTracker.BatchClass.Equals(batchStruct.BatchClass) && this.batchTracker.BatchNameNoCurrDateTime.ToUpper().Equals(batchStruct.BatchNameNoCurrentDateTime.ToUpper()))
            {
                // The open batch is reused when the batch class matches exactly and the base batch
                // name matches ignoring case, for example "Invoices" and "INVOICES". It is closed
                // once the tracker's count equals maxMessagesInBatch.
                if (this.batchTracker.MessagesInBatch == maxMessagesInBatch)
                {
                    // close batch and create new batch
                    var kcBatchName = activeBatch.Name;
                    // The name was copied above because CloseBatchNormal releases and nulls
                    // activeBatch.
                    CloseBatchNormal();
                    progress.Report(new ProgressMessage("Max messages for this batch '" + kcBatchName + "' reached. Creating new batch of batchclass '" + batchStruct.BatchClass, processId, ProgressTypes.Information));
                    batchStruct.BatchId = createBatch(batchStruct, processId);
                    this.batchTracker = new BatchTracker(batchStruct.BatchId, batchStruct.BatchClass, batchStruct.BatchNameNoCurrentDateTime);
                    batchStruct.KCIsNewBatch = true;
                }
                else
                {
                    progress.Report(new ProgressMessage("Adding message to batch '" + activeBatch.Name + "'", processId));
                    // A reused batch keeps its runtime external ID and name, so the struct points
                    // to the batch that already exists.
                    batchStruct.BatchId = activeBatch.ExternalID;
                    batchStruct.BatchName = activeBatch.Name;
                    this.batchTracker.MessagesInBatch++;
                }
            }
            else
            {
                // A different batch class or name always closes the current batch and opens a new
                // one, so one batch never mixes classes or names.
                progress.Report(new ProgressMessage("Current batch '" + m_oApp.ActiveBatch.Name + "' is of a different batchclass or has a different batchname. Creating new batch of batchclass '" + batchStruct.BatchClass, processId, ProgressTypes.Information));
                CloseBatchNormal();
                batchStruct.BatchId = createBatch(batchStruct, processId);
                this.batchTracker = new BatchTracker(batchStruct.BatchId, batchStruct.BatchClass, batchStruct.BatchNameNoCurrentDateTime);
                batchStruct.KCIsNewBatch = true;
            }
            // These lists record only what this message adds, so a rollback can remove this
            // message without touching earlier ones in a shared batch.
            batchStruct.KCLoosePages = new List<int>();
            batchStruct.KCDocuments = new List<int>();
            batchStruct.KCFolders = new List<int>();
            progress.Report(new ProgressMessage("Creating batch structure and importing files using Kofax API", processId));

            // flow control to get desired structure in KC
            if (settings.FolderClass != null)
            // folderclass is all folderclasses in KC except no folderclass in octobox rule
            {
                // folder
                // UP-813 use batch classes formtype and exportsetting for doc classbecause flexible mapping
                Folder oFolder = CreateFolder(settings.FolderClass.Name, processId);
                // With a folder class set, all documents go into one new folder. Recording its ID
                // tells the rollback that a folder was added.
                batchStruct.KCFolders = new List<int>();
                batchStruct.KCFolders.Add(oFolder.ID);
                // document -- use formtype of docs because folders are pre-classified
                foreach (KcDocStruct doc in batchStruct.StatsExportDocs)
                {
                    // Each export document becomes its own document and is classified by its own
                    // form type, wrapped in a one-item list.
                    createDocument(doc.FormType, new List<StatsExportDoc>() { doc }, oFolder, processId, batchStruct);
                }
                if (oFolder != null)
                {
                    // The folder wrapper is released once all documents are in, because only its
                    // ID is kept.
                    Marshal.FinalReleaseComObject(oFolder);
                    oFolder = null;
                }
            }
            else if (settings.DocumentClass == null)
            {
                // loose pages
                AddLoosePages(batchStruct.StatsExportDocs, processId, batchStruct);
            }
            else
            {
                // With a document class and no folder class, each document is created at batch
                // level.
                foreach (KcDocStruct doc in batchStruct.StatsExportDocs)
                {
                    createDocument(doc.FormType, new List<StatsExportDoc>() { doc }, null, processId, batchStruct);
                }
            }
        }
        catch (Exception e)
        {
            // The connection is rebuilt first, so that the rollback below runs against a working
            // session. The original exception is rethrown afterwards.
            if (ValidateConnection() != null || e is KofaxImportBackupFileException)
                ResetConnection(processId);

            // delete what we already did if any error occurs -- UP5-470 delete current batch to get close to normal workflow
            DeleteCurrentBatchItemsAndClose(batchStruct, processId);
            throw;
        }
    }


    /// <summary>
    /// Undoes this message only when the open batch is the one it went into. A batch created for
    /// this message is deleted whole; otherwise the recorded items are deleted and the batch is
    /// closed. When the IDs differ nothing is deleted, but the finally block still releases
    /// activeBatch.
    /// </summary>
    public void DeleteCurrentBatchItemsAndClose(KcBatchStruct bStruct, int processId)
    {
        try
        {
            if (activeBatch != null)
            {
                if (activeBatch.ExternalID.Equals(bStruct.BatchId))
                {
                    progress.Report(new ProgressMessage("======================>Starting DeleteCurrentBatchItemsAndClose: BatchId: " + bStruct.BatchId.ToString(), processId));
                    if (bStruct.KCIsNewBatch)
                    {
                        progress.Report(new ProgressMessage("Current batch contains only this message and will be deleted", processId));
                        m_oApp.DeleteBatch();
                        this.batchTracker = null;
                    }
                    else
                    {
                        if (bStruct.KCDocuments != null)
                        {
                            // Indexes are deleted from highest to lowest because deleting shifts
                            // later positions. For example, with [2, 3], index 3 goes first, so 2
                            // still names the right document.
                            foreach (int docIndex in bStruct.KCDocuments.OrderByDescending(p => p))
                            {
                                progress.Report(new ProgressMessage("Deleting imported document '" + docIndex.ToString() + "'", processId));
                                var doc = activeBatch.Documents[docIndex];
                                activeBatch.DeleteDocument(doc);
                                Marshal.FinalReleaseComObject(doc);
                                doc = null;
                            }
                        }
                        if (bStruct.KCFolders != null)
                        {
                            if (bStruct.KCFolders.Any())
                            {
                                progress.Report(new ProgressMessage("Deleting imported folder", processId));
                                // Only the last folder is deleted, since this message adds at most
                                // one folder and it is appended last.
                                Folder fold = activeBatch.Folders[activeBatch.FolderCount];
                                activeBatch.DeleteFolder(fold);
                            }
                        }
                        if (bStruct.KCLoosePages != null)
                        {
                            // Loose pages are removed in descending order for the same
                            // index-shifting reason as documents.
                            foreach (int pageIndex in bStruct.KCLoosePages.OrderByDescending(p => p))
                            {
                                progress.Report(new ProgressMessage("Deleting imported documents '" + pageIndex.ToString() + "'", processId));
                                var page = activeBatch.LoosePages[pageIndex];
                                activeBatch.DeletePage(page);
                                Marshal.FinalReleaseComObject(page);
                                page = null;
                            }
                        }
                        if (activeBatch.DocumentCount > 0)
                        {
                            // A document left with no pages, such as one whose import failed, is
                            // removed as well.
                            var shellDoc = activeBatch.Documents[activeBatch.DocumentCount];
                            if (shellDoc.PageCount == 0)
                            {
                                activeBatch.DeleteDocument(shellDoc);
                            }
                            Marshal.FinalReleaseComObject(shellDoc);
                            shellDoc = null;
                        }
                        if (activeBatch.Folders.Count > 0)
                        {
                            // A last folder left with no documents is removed as well.
                            if (activeBatch.Folders[activeBatch.FolderCount].Documents.Count == 0)
                                activeBatch.DeleteFolder(activeBatch.Folders[activeBatch.FolderCount]);
                        }
                        CloseBatchNormal();
                    }
                }
            }
            return;
        }
        catch (Exception)
        {
            // On failure the batch reference is dropped and, if the session no longer answers, the
            // connection is rebuilt before the error is rethrown.
            if (activeBatch != null)
            {
                Marshal.FinalReleaseComObject(activeBatch);
                activeBatch = null;
            }
            if (ValidateConnection() != null)
                ResetConnection(processId);
            throw;
        }
        finally
        {
            // Also covers the whole-batch delete path, where activeBatch is still set after
            // DeleteBatch.
            if (activeBatch != null)
            {
                progress.Report(new ProgressMessage("<======================Ending DeleteCurrentBatchItemsAndClose: BatchId: " + bStruct.BatchId.ToString(), processId));
                Marshal.FinalReleaseComObject(activeBatch);
                activeBatch = null;
            }
        }
    }

    /// <summary>
    /// The open batch is closed before the session is released, because closing needs a live
    /// session.
    /// </summary>
    public void Dispose()
    {
        CloseBatchNormal();
        DisposeConnection();
    }
}
