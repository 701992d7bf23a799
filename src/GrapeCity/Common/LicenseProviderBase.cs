using System;
using System.ComponentModel;
using System.Diagnostics;
using GrapeCity.Common.Resources;

/// <summary>
/// Looks up a product's design-time or run-time license and shows it when it is not licensed.
/// </summary>
internal abstract class LicenseProviderBase<LIC> : LicenseProvider where LIC : LicensedProduct, new()
{
  protected abstract void ShowLicense(LIC eula, LicenseStatus status, ILicense<LIC> license, object consumer);

  public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
  {
    ProductLicense<LIC> license;
    if (context != null && context.UsageMode == LicenseUsageMode.Designtime)
    {
      license = LicenseManager2<LIC>.DesignTimeLicense;
      LicenseManager2<LIC>.SaveLicenseKey(context);
    }
    else
    {
      license = LicenseManager2<LIC>.RunTimeLicense;
    }
    if (!license.IsLicensed)
    {
      ShowLicense(new LIC(), license.Status, license, instance);
    }
    return license;
  }

  protected Tuple<string, LicenseCategory, string> GetLicenseMessage(LIC eula, LicenseStatus status, ILicense<LIC> license)
  {
    var days = license.GetTrialDaysLeft();
    var text = LicenseResource.GetLicenseHeader(eula, license.IsTrial, status, days) + Environment.NewLine +
      LicenseResource.GetLicenseBody(eula, license.IsTrial, status, days, out _);
    return Tuple.Create(LicenseResource.GetDialogText(), LicenseResource.GetLicenseCategory(status), text);
  }

  // The activation tool is a separate host program; its "how to activate" page stands in for it.
  public static void RunActivateTool()
  {
    try
    {
      Process.Start(new ProcessStartInfo("http://developer.vendor.example/docs/license/online-license/overview.html") { UseShellExecute = true });
    }
    catch
    {
    }
  }
}
