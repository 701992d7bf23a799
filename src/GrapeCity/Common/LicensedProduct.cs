using System;
using System.ComponentModel;
using C1.Util.Licensing;
using GrapeCity.Common.Resources;

/// <summary>
/// A licensed product: a subclass that carries C1ProductInfoAttribute (code and GUID) and
/// C1AboutNameAttribute (display name); its assembly gives the version.
/// </summary>
internal abstract class LicensedProduct
{
  private C1ProductInfoAttribute ProductInfo
  {
    get { return (C1ProductInfoAttribute)Attribute.GetCustomAttribute(GetType(), typeof(C1ProductInfoAttribute)); }
  }

  public Guid Id
  {
    get { return new Guid(ProductInfo.ProductGUID); }
  }

  public string Name
  {
    get { return ProductInfo.ProductCode; }
  }

  public string ProductName
  {
    get
    {
      var about = (C1AboutNameAttribute)Attribute.GetCustomAttribute(GetType(), typeof(C1AboutNameAttribute));
      return about != null ? about.AboutName : Name;
    }
  }

  public string Version
  {
    get { return ProductVersion; }
  }

  public string ProductVersion
  {
    get { return LicenseResource.GetAssemblyVersion(GetType().Assembly); }
  }

  public bool InRuntime
  {
    get { return LicenseManager.UsageMode == LicenseUsageMode.Runtime; }
  }
}
