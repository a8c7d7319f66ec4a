/*
 * Checks ExportSettings and AuthenticationSettings through an XML round trip, along with
 * ExportSettings' handling of missing values, its Validate messages and its Migrate renaming. Each
 * round trip saves with SaveToXml into a new XmlDocument and reads the element into a fresh object
 * with LoadFromXml; the other tests call Validate or Migrate directly.
 */
using CECommon.Exceptions;
using CECommon.Settings;
using CECommon.Structures;
using CEConnectorKC.Settings;
using System.Xml;
using Xunit;

namespace CEConnectorKC.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Loads with optional false, so any value missing from the saved element makes the round
        /// trip throw instead of falling back to a default.
        /// </summary>
        private static ExportSettings RoundTrip(ExportSettings settings)
        {
            return (ExportSettings)new ExportSettings().LoadFromXml(settings.SaveToXml(new XmlDocument()), false);
        }

        [Fact]
        public void ExportSettingsReadBackWhatTheySaved()
        {
            var authId = Guid.NewGuid();
            var batchClass = new CEContentType("Invoices");
            batchClass.FieldLinks.Add(new FieldLink("Supplier", "{SUPPLIER}"));
            // A link with an empty value: the round trip drops it, and only Supplier is read back.
            batchClass.FieldLinks.Add(new FieldLink("Unlinked", ""));
            var settings = new ExportSettings
            {
                BatchClass = batchClass,
                DocumentClass = new CEContentType("Invoice"),
                FolderClass = new CEContentType("Customer"),
                FormType = new CEContentType("Invoice Form"),
                ResponseTimeout = 30,
                BatchNameFormat = "Batch {NAME}",
                BatchDescription = "",
                BatchPriority = 3,
                AuthenticationSettingsId = authId,
            };

            var loaded = RoundTrip(settings);

            // The loaded object takes the saved Id instead of keeping the one it was created with.
            Assert.Equal(settings.Id, loaded.Id);
            Assert.Equal("Invoices", loaded.BatchClass.Name);
            var link = Assert.Single(loaded.BatchClass.FieldLinks);
            Assert.Equal(("Supplier", "{SUPPLIER}"), (link.Name, link.Value));
            Assert.Equal("Invoice", loaded.DocumentClass.Name);
            Assert.Equal("Customer", loaded.FolderClass.Name);
            Assert.Equal("Invoice Form", loaded.FormType.Name);
            Assert.Equal(30, loaded.ResponseTimeout);
            Assert.Equal("Batch {NAME}", loaded.BatchNameFormat);
            // An empty description reads back as empty, not null.
            Assert.Equal("", loaded.BatchDescription);
            Assert.Equal(3, loaded.BatchPriority);
            Assert.Equal(authId, loaded.AuthenticationSettingsId);
        }

        [Fact]
        public void PlaceholderContentTypesReadBackAsNull()
        {
            // Content types named by the placeholder constants mean that no real class was chosen.
            var settings = new ExportSettings
            {
                BatchClass = new CEContentType("Invoices"),
                DocumentClass = new CEContentType(ExportSettings.cLoosePagesString),
                FolderClass = new CEContentType(ExportSettings.cNoFolderClass),
                FormType = new CEContentType(ExportSettings.cNoFormType),
                EnableAutomaticSeparationAndFormId = true,
                AuthenticationSettingsId = Guid.NewGuid(),
            };

            var loaded = RoundTrip(settings);

            // Each placeholder name reads back as a null content type, the same as never setting
            // it.
            Assert.Null(loaded.DocumentClass);
            Assert.Null(loaded.FolderClass);
            Assert.Null(loaded.FormType);
            Assert.True(loaded.EnableAutomaticSeparationAndFormId);
        }

        [Fact]
        public void AuthenticationSettingsReadBackWhatTheySaved()
        {
            var auth = new AuthenticationSettings { UserName = "operator", PassWord = "secret", AuthenticationType = AuthenticationTypes.Kofax };

            var loaded = (AuthenticationSettings)new AuthenticationSettings().LoadFromXml(auth.SaveToXml(new XmlDocument()), false);

            Assert.Equal(auth.Id, loaded.Id);
            Assert.Equal("operator", loaded.UserName);
            Assert.Equal("secret", loaded.PassWord);
            Assert.Equal(AuthenticationTypes.Kofax, loaded.AuthenticationType);
        }

        [Fact]
        public void MissingValueThrowsUnlessOptional()
        {
            var xml = new ExportSettings { BatchClass = new CEContentType("Invoices"), AuthenticationSettingsId = Guid.NewGuid() }
                .SaveToXml(new XmlDocument());
            // Each value is saved as a child element named after its property, so removing the
            // BatchPriority element takes away just that value.
            xml.RemoveChild(xml.SelectSingleNode(nameof(ExportSettings.BatchPriority)));

            var e = Assert.Throws<LoadConfigFileException>(() => new ExportSettings().LoadFromXml(xml, false));
            Assert.Contains(nameof(ExportSettings.BatchPriority), e.Message);
            // With optional true, the missing value yields 0, not the 7 held by the object that
            // LoadFromXml is called on.
            Assert.Equal(0, ((ExportSettings)new ExportSettings { BatchPriority = 7 }.LoadFromXml(xml, true)).BatchPriority);
        }

        [Fact]
        public void ValidateReportsEachBrokenRule()
        {
            // A batch class alone is enough for Validate to report nothing, since the other values
            // pass with their defaults.
            Assert.Empty(new ExportSettings { BatchClass = new CEContentType("Invoices") }.Validate());

            var messages = new ExportSettings
            {
                DocumentClass = new CEContentType("Invoice"),
                EnableAutomaticSeparationAndFormId = true,
                BatchNameFormat = "",
            }.Validate().Select(p => p.Message);

            // The messages come in this order: batch class, then automatic separation, then name
            // format.
            Assert.Equal(new[]
            {
                "BatchClass not set",
                "EnableAutomaticSeparationAndFormId requires the use of loose pages",
                "BatchNameFormat not set",
            }, messages);
            // Automatic separation passes once DocumentClass names the loose-pages placeholder.
            Assert.Empty(new ExportSettings
            {
                BatchClass = new CEContentType("Invoices"),
                DocumentClass = new CEContentType(ExportSettings.cLoosePagesString),
                EnableAutomaticSeparationAndFormId = true,
            }.Validate());
        }

        [Fact]
        public void MigrateRenamesTheContentTypes()
        {
            var settings = new ExportSettings
            {
                BatchClass = new CEContentType("Old Invoices"),
                DocumentClass = new CEContentType("Old Invoice"),
                FolderClass = new CEContentType("Customer"),
            };

            // The map goes from old content type names to new ones.
            settings.Migrate(new ConfigMigration(new Dictionary<string, string>
            {
                ["Old Invoices"] = "Invoices",
                ["Old Invoice"] = "Invoice",
            }));

            Assert.Equal("Invoices", settings.BatchClass.Name);
            Assert.Equal("Invoice", settings.DocumentClass.Name);
            // Names absent from the map, such as Customer, are left as they are, and an unset
            // FormType stays null.
            Assert.Equal("Customer", settings.FolderClass.Name);
            Assert.Null(settings.FormType);
        }
    }
}
