/*
 * Checks that every listed message key has non-empty text in each of seven language tables. Each
 * table is read by reflection from a non-public static Resources_ property on the generated
 * Resources class. The table is then loaded as resx XML, and each key is looked up with XPath.
 */
using System.Reflection;
using System.Xml;
using MS4AppECUpdater;
using Xunit;

public class ResourcesTests
{
    private static readonly string[] Messages =
    {
        "StringBackupFiles", "StringBackwardsEc", "StringConnectPower", "StringExit", "StringFailed", "StringLoadingEc",
        "StringOK", "StringSuccess", "StringUnknownPower", "StringUpToDateEc", "StringWarning", "StringMissingDriver",
        "StringIncompatible", "StringNotResponding", "StringCorrupt", "StringUnknownManufacturer", "StringNotMs4"
    };

    [Fact]
    public void EveryMessageHasTextInEachTable()
    {
        foreach (string language in new[] { "en", "de", "es", "fr", "ja", "nl", "pt" })
        {
            // If the class or property is absent, GetType or GetProperty returns null, so the test
            // throws instead of failing an assertion.
            PropertyInfo table = typeof(DriverAccess).Assembly.GetType("MS4AppECUpdater.Properties.Resources")
                .GetProperty("Resources_" + language, BindingFlags.Static | BindingFlags.NonPublic);
            XmlDocument rsx = new XmlDocument();
            rsx.LoadXml((string)table.GetValue(null));
            foreach (string message in Messages)
            {
                XmlNode value = rsx.SelectSingleNode("root/data[@name='" + message + "']/value");
                // The null-conditional makes a missing node fail as empty text, and the message
                // names the language and key.
                Assert.False(string.IsNullOrEmpty(value?.InnerText), language + ": " + message);
            }
        }
    }
}
