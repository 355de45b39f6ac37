/*
 * Creates a Program Files tree in a unique temp folder with the license manager's executable and
 * its metadata XML, points the ProgramFiles environment variable there, and checks that
 * LicenseDescriptions reads descriptions from that XML. Hardware and software entries both count
 * and feature names match in any case. The variable is restored and the tree deleted in finally,
 * so other tests see the real setting.
 */
using System;
using System.Diagnostics;
using System.IO;
using Agilent.SA.LicenseHandler;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class LicenseDescriptionsTests
    {
        [Fact]
        public void DescriptionsComeFromTheLicenseManagersMetadataWhateverTheCase()
        {
            string programFiles = Path.Combine(Path.GetTempPath(), "ProgramFiles-" + Guid.NewGuid());
            string manager = Path.Combine(programFiles, "Agilent", "Agilent License Manager");
            Directory.CreateDirectory(manager);
            // Only the file's presence is set up; it is empty.
            File.WriteAllText(Path.Combine(manager, "Agilent License Manager.exe"), "");
            // The software entry repeats the hardware feature in lower case with another text; the
            // expected result shows the hardware description wins.
            File.WriteAllText(Path.Combine(manager, "LicenseMetadata.xml"),
                "<my:Licenses xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD/2005-05-15T22:01:04\">" +
                "<my:HWLicenseInfo><my:HW_ID-FeatureName>N9030B-B40</my:HW_ID-FeatureName><my:HW_Description>40 MHz bandwidth</my:HW_Description></my:HWLicenseInfo>" +
                "<my:SWLicenseInfo><my:SW_ID-FeatureName>n9030b-b40</my:SW_ID-FeatureName><my:SW_Description>ignored</my:SW_Description></my:SWLicenseInfo>" +
                "<my:SWLicenseInfo><my:SW_ID-FeatureName>N9030B-SW1</my:SW_ID-FeatureName><my:SW_Description>Phase noise</my:SW_Description></my:SWLicenseInfo>" +
                "</my:Licenses>");
            // Kept so finally can put the variable back, including when it was unset and is null.
            string saved = Environment.GetEnvironmentVariable("ProgramFiles");
            Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
            try
            {
                var descriptions = new LicenseDescriptions(new TraceSwitch("LicenseDescriptionsTests", ""), null);

                // The lower-case name finds the hardware entry's description, not the duplicate's
                // "ignored".
                Assert.Equal("40 MHz bandwidth", descriptions.GetDescription("n9030b-b40"));
                Assert.Equal("Phase noise", descriptions.GetDescription("N9030B-SW1"));
                // A feature absent from the metadata gives null.
                Assert.Null(descriptions.GetDescription("N9030B-B25"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramFiles", saved);
                Directory.Delete(programFiles, true);
            }
        }
    }
}
