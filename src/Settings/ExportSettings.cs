/*
 * Holds a capture export profile: which batch, document, folder and form-type classes to use,
 * batch naming and priority, timeouts, and a link to an authentication profile. The "none" choices
 * are shown through sentinel names, which SaveToXml omits and LoadFromXml turns into null. The
 * authentication profile is not stored here. It is looked up through the static
 * GetKcAuthentication event by id, so a handler must be subscribed before AuthenticationSettingsId
 * or AuthenticationSettings is read. StoreItems and LinkStoredProfiles move that profile in and
 * out of the shared stored-profile list.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CEConnectorKC.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CEConnectorKC.Settings
{
    [Serializable]
    public class ExportSettings : SettingsProfile, CECommon.Interfaces.IExportSettings, CECommon.Interfaces.IValidate, CECommon.Interfaces.IMigrate
    {
        /// <summary>
        /// These display strings are compared with content-type names to mean "no selection", so
        /// changing their text breaks recognition of already-saved choices.
        /// </summary>
        public static string cLoosePagesString = "(Loose pages - No documents will be created)";
        public static string cNoFormType = "(Undefined - No formtype will be used)";
        public static string cNoFolderClass = "(Undefined - No folders will be created)";

        private const string cAuthenticationSettings = "AuthenticationSettings";

        public enum ImportTypes
        {
            FileSystemFolder,
            SingleFile,
            XMLDataSet,
            CSVFile,
        }

        public ICEContentType BatchClass { get; set; }

        public ICEContentType DocumentClass { get; set; }

        public ICEContentType FolderClass { get; set; }

        public ICEContentType FormType { get; set; }

        public DestinationTypes type { get; set; }

        public IExportDestination IDestination { get; set; }

        public ICEContentType DocumentContentType { get; set; }

        public int ResponseTimeout { get; set; }

        public string BatchNameFormat { get; set; }
        public string BatchDescription { get; set; }
        public int BatchPriority { get; set; }

        public bool EnableAutomaticSeparationAndFormId { get; set; }

        /// <summary>
        /// Supplies the authentication profile for a given id; with Guid.Empty, the handler decides
        /// what to return.
        /// </summary>
        public static event Func<Guid, AuthenticationSettings> GetKcAuthentication;

        private Guid authenticationsettingsId = Guid.Empty;

        public Guid AuthenticationSettingsId
        {
            get
            {
                // On first read with an empty id, the event is asked for a profile and its Id is
                // cached; if it returns null the id stays empty and the lookup repeats on the next
                // read.
                if (authenticationsettingsId == Guid.Empty)
                {
                    authenticationsettingsId = GetKcAuthentication.Invoke(authenticationsettingsId)?.Id ?? Guid.Empty;
                }

                return authenticationsettingsId;
            }
            set => authenticationsettingsId = value;
        }

        public SettingsProfile AuthenticationSettings
        {
            get
            {
                // Passes the raw field rather than the property, so no lazy resolution happens
                // here.
                return GetKcAuthentication.Invoke(authenticationsettingsId);
            }
        }

        public ExportSettings()
        {
            // Default batch name made of two placeholders, presumably filled in when the batch is
            // created.
            BatchNameFormat = "{CECurrentDate} {CECurrentTime}";
            BatchDescription = "";
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the runtime type, so a subclass would be saved under
            // its own full type name.
            XmlElement xn = xml.CreateElement(this.GetType().FullName);

            xn = SaveBaseToXml(xml, xn);

            // Only the id is written; the authentication profile itself is saved elsewhere through
            // StoreItems.
            XmlElement xe = xml.CreateElement(cAuthenticationSettings+"Id");
            xe.InnerText = AuthenticationSettingsId.ToString();
            xn.AppendChild(xe);

            if (BatchClass != null)
                xn.AppendChild(BatchClass.SaveToXml(xml, "BatchClass"));

            // Sentinel selections are not written, so on reload the element is missing and the
            // property becomes null.
            if (DocumentClass != null && !DocumentClass.Name.Equals(cLoosePagesString))
                xn.AppendChild(DocumentClass.SaveToXml(xml, "DocumentClass"));

            if (FolderClass != null && !FolderClass.Name.Equals(cNoFolderClass))
                xn.AppendChild(FolderClass.SaveToXml(xml, "FolderClass"));

            if (FormType != null && !FormType.Name.Equals(cNoFormType))
                xn.AppendChild(FormType.SaveToXml(xml, "FormType"));

            xe = xml.CreateElement("ResponseTimeout");
            xe.InnerText = ResponseTimeout.ToString();
            xn.AppendChild(xe);

            xe = xml.CreateElement(nameof(BatchNameFormat));
            // BatchNameFormat and BatchDescription must not be null here, because ToString is
            // called on them.
            xe.InnerText = BatchNameFormat.ToString();
            xn.AppendChild(xe);

            xe = xml.CreateElement(nameof(BatchDescription));
            xe.InnerText = BatchDescription.ToString();
            xn.AppendChild(xe);

            xe = xml.CreateElement(nameof(BatchPriority));
            xe.InnerText = BatchPriority.ToString();
            xn.AppendChild(xe);

            xe = xml.CreateElement(nameof(EnableAutomaticSeparationAndFormId));
            xe.InnerText = EnableAutomaticSeparationAndFormId.ToString();
            xn.AppendChild(xe);

            return xn;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The base data is loaded first and without the optional flag, unlike the entries that
            // follow.
            base.LoadBaseToXml(xnMain);
            //set the batch class
            BatchClass = new CEContentType().LoadFromXml(xnMain, optional, "BatchClass");

            DocumentClass = new CEContentType().LoadFromXml(xnMain, optional, "DocumentClass");
            // Guards against a saved sentinel name as well, so "none" is always represented as
            // null after loading.
            if (DocumentClass != null && DocumentClass.Name.Equals(cLoosePagesString))
                DocumentClass = null;

            FolderClass = new CEContentType().LoadFromXml(xnMain, optional, "FolderClass");
            if (FolderClass != null && FolderClass.Name.Equals(cNoFolderClass))
                FolderClass = null;

            FormType = new CEContentType().LoadFromXml(xnMain, optional, "FormType");
            if (FormType != null && FormType.Name.Equals(cNoFormType))
                FormType = null;

            ResponseTimeout = CECommon.SettingsLoader.LoadInteger(xnMain, "ResponseTimeout", optional);

            BatchNameFormat = CECommon.SettingsLoader.LoadString(xnMain, nameof(BatchNameFormat), optional);

            BatchDescription = CECommon.SettingsLoader.LoadString(xnMain, nameof(BatchDescription), optional);

            BatchPriority = CECommon.SettingsLoader.LoadInteger(xnMain, nameof(BatchPriority), optional);

            EnableAutomaticSeparationAndFormId = CECommon.SettingsLoader.LoadBoolean(xnMain, nameof(EnableAutomaticSeparationAndFormId), optional);

            // Sets the field through the property setter, so no event lookup happens during
            // loading.
            AuthenticationSettingsId = CECommon.SettingsLoader.LoadGuid(xnMain, cAuthenticationSettings+"Id", optional);

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> validateResults = new List<ValidateResult>();

            if (BatchClass == null)
                validateResults.Add(new ValidateResult("BatchClass not set"));

            // Automatic separation needs loose pages, e.g. a DocumentClass named "Invoice" with
            // the flag on gives an error, while a null DocumentClass passes.
            if (DocumentClass != null && !DocumentClass.Name.Equals(cLoosePagesString)
                    && EnableAutomaticSeparationAndFormId)
                validateResults.Add(new ValidateResult("EnableAutomaticSeparationAndFormId requires the use of loose pages"));

            // Both null and "" count as unset.
            if (string.IsNullOrEmpty(BatchNameFormat))
                validateResults.Add(new ValidateResult("BatchNameFormat not set"));

            return validateResults;
        }

        /// <summary>
        /// Only the four class names are passed through the migration; field links and other
        /// settings are left unchanged.
        /// </summary>
        public override void Migrate(ConfigMigration migration)
        {
            if (BatchClass != null)
            {
                BatchClass.Name = migration.Migrate(BatchClass.Name);
            }
            if (DocumentClass != null)
            {
                DocumentClass.Name = migration.Migrate(DocumentClass.Name);
            }
            if (FolderClass != null)
            {
                FolderClass.Name = migration.Migrate(FolderClass.Name);
            }
            if (FormType != null)
            {
                FormType.Name = migration.Migrate(FormType.Name);
            }
        }

        public override void LinkStoredProfiles(List<SettingsProfile> storedProfiles)
        {
            // Takes the first stored profile's id and ignores any others; an empty list resets the
            // id to Guid.Empty.
            AuthenticationSettingsId = storedProfiles.FirstOrDefault()?.Id ?? Guid.Empty;
        }

        public override void StoreItems()
        {
            // Default authentication profiles are not stored, and the Contains check keeps the
            // same profile from being added twice.
            if(!AuthenticationSettings.IsDefault
                    && !StoredProfiles.Contains(AuthenticationSettings))
            {
                StoredProfiles.Add(AuthenticationSettings);
            }
        }
    }
}
