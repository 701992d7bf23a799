/*
 * Tests the license lookup and its messages against a test product described only by its two
 * attributes. TestProvider records the status it is asked to show instead of displaying anything,
 * and it exposes the protected message builder. The checks cover lookup with no installed key and
 * which key strings verify. They also check that header and body texts are filled in with the
 * product name, and that the dialog's images, button texts and compiled page are present as
 * resources.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Resources;
using C1.C1Zip;
using C1.Util.Licensing;
using GrapeCity.Common.Resources;
using Xunit;

/// <summary>
/// These attributes are what LicensedProduct reads: the code and GUID give Name and Id, and the
/// about name gives ProductName.
/// </summary>
[C1ProductInfo("TZ", "0b5f0b8e-6c1e-4c43-9a51-3f2a4d1c7e21")]
[C1AboutName("Test Zip Product")]
internal class TestProduct : LicensedProduct
{
}

internal class TestProvider : LicenseProviderBase<TestProduct>
{
    /// <summary>
    /// It stays null until ShowLicense runs, so a test can tell whether anything was shown.
    /// </summary>
    public LicenseStatus? Shown;

    protected override void ShowLicense(TestProduct eula, LicenseStatus status, ILicense<TestProduct> license, object consumer)
    {
        Shown = status;
    }

    public Tuple<string, LicenseCategory, string> Message(LicenseStatus status, ILicense<TestProduct> license)
    {
        return GetLicenseMessage(new TestProduct(), status, license);
    }
}

// The licensing part's lookup, key check and texts; its WPF dialog is compiled, not run.
public class LicenseTests
{
    [Fact]
    public void LicenseLookupWithNoKeyIsNotLicensed()
    {
        var runtime = LicenseManager2<TestProduct>.RunTimeLicense;
        Assert.Equal(LicenseStatus.NotExist, runtime.Status);
        Assert.False(runtime.IsLicensed);
        // IsTrial follows the runtime flag, so the run-time license reports true even without a
        // key.
        Assert.True(runtime.IsTrial);
        Assert.Equal("Test Zip Product", runtime.Product.ProductName);
        Assert.Contains("Test Zip Product", runtime.Title);
        Assert.Equal(LicenseStatus.NotExist, LicenseManager2<TestProduct>.DesignTimeLicense.Status);

        var provider = new TestProvider();
        // A design-time context takes the DesignTimeLicense path, which also calls SaveLicenseKey;
        // because that license is not licensed, its status is passed to ShowLicense.
        var license = provider.GetLicense(new DesigntimeLicenseContext(), typeof(TestProduct), null, false);
        Assert.Same(LicenseManager2<TestProduct>.DesignTimeLicense, license);
        Assert.Equal(LicenseStatus.NotExist, provider.Shown);
        provider.Shown = null;
        // LicenseManager.CurrentContext is a run-time context by default, so the same
        // RunTimeLicense object comes back.
        Assert.Same(runtime, provider.GetLicense(LicenseManager.CurrentContext, typeof(TestProduct), null, false));
        Assert.Equal(LicenseStatus.NotExist, provider.Shown);
    }

    [Fact]
    public void KeyCountsOnlyWithAVerifiedSignature()
    {
        Assert.Equal(LicenseStatus.NotExist, new ProductLicense<TestProduct>(null, true, DateTime.MinValue).Status);
        Assert.Equal(LicenseStatus.NotExist, new ProductLicense<TestProduct>("", false, DateTime.MinValue).Status);
        // Each of the four keys fails in a different way: a signature that does not verify, no ';'
        // at all, a signature part that is not base64, and three parts.
        string forgedSignature = LicenseCrypto.ToBase64Trimmed(new byte[128]);
        foreach (string key in new[] { "data;" + forgedSignature, "no signature", "data;!!not base64!!", "a;b;c" })
        {
            var license = new ProductLicense<TestProduct>(key, false, DateTime.Today);
            Assert.Equal(LicenseStatus.Invalid, license.Status);
            Assert.False(license.IsLicensed);
            Assert.Equal(key, license.LicenseKey);
        }
    }

    /// <summary>
    /// Each row pairs a header status and a body status that are expected to fall into the same
    /// category.
    /// </summary>
    [Theory]
    [InlineData((int)LicenseStatus.Activated, (int)LicenseStatus.Activated, (int)LicenseCategory.Active)]
    [InlineData((int)LicenseStatus.ProductExpired, (int)LicenseStatus.TrialExpired, (int)LicenseCategory.Expired)]
    [InlineData((int)LicenseStatus.NotExist, (int)LicenseStatus.Invalid, (int)LicenseCategory.Unlicensed)]
    public void TextsLoadAndCarryTheProductName(int headerStatus, int bodyStatus, int category)
    {
        var product = new TestProduct();
        foreach (bool runtime in new[] { false, true })
        {
            string header = LicenseResource.GetLicenseHeader(product, runtime, (LicenseStatus)headerStatus, 0);
            Assert.Contains(product.ProductName, header);
            // No "{" left means every placeholder in the header format was filled.
            Assert.DoesNotContain("{", header);
        }
        Assert.Contains(product.ProductName, LicenseResource.GetLicenseBody(product, true, (LicenseStatus)bodyStatus, 0, out _));
        Assert.Equal((LicenseCategory)category, LicenseResource.GetLicenseCategory((LicenseStatus)headerStatus));
        Assert.Equal((LicenseCategory)category, LicenseResource.GetLicenseCategory((LicenseStatus)bodyStatus));

        // the message box text of a status: its caption, category and text
        var message = new TestProvider().Message((LicenseStatus)bodyStatus, new ProductLicense<TestProduct>(null, true, DateTime.MinValue));
        // The license passed has no key, but the message takes the status argument; Item3 joins
        // header and body with a new line.
        Assert.Equal(LicenseResource.GetDialogText(), message.Item1);
        Assert.Equal((LicenseCategory)category, message.Item2);
        Assert.Contains(product.ProductName, message.Item3);
    }

    [Fact]
    public void DialogResourcesAndCompiledPanel()
    {
        foreach (var image in new[] { LicenseResource.ErrorIcon, LicenseResource.InfoIcon, LicenseResource.WarningIcon, LicenseResource.LogomarkImage })
        {
            Assert.IsAssignableFrom<MemoryStream>(image);
            Assert.Equal(0x89, image.ReadByte());
        }
        // The character passed in appears in the returned text.
        Assert.Contains("A", LicenseResource.GetAboutButtonText('_'));
        Assert.Contains("_", LicenseResource.GetAboutButtonText('_'));
        Assert.False(string.IsNullOrEmpty(LicenseResource.GetRunActivateToolText()));

        // LicenseInfoPanel.xaml is compiled into the assembly as a page
        var assembly = typeof(C1ZipFile).Assembly;
        // Compiled pages are stored in "<assembly name>.g.resources" under lowercased paths with a
        // .baml extension.
        using (var reader = new ResourceReader(assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources")))
            Assert.Contains("grapecity/common/licenseinfopanel.baml", reader.Cast<DictionaryEntry>().Select(e => (string)e.Key));
    }
}
