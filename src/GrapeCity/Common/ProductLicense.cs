/*
 * Holds one key together with its status, which is worked out once in the constructor and never
 * changes afterwards. Every text property is rebuilt from that status by the resource helpers each
 * time it is read.
 */
using System;
using System.ComponentModel;
using GrapeCity.Common.Resources;

/// <summary>
/// A product's license as LicenseManager2 finds it: a key counts only when its signature
/// (the key's two ';'-separated parts: signed data, signature) verifies.
/// </summary>
internal class ProductLicense<LIC> : License, ILicense<LIC> where LIC : LicensedProduct, new()
{
  private string _key;
  private bool _runtime;
  private DateTime _date;
  private LIC _product = new LIC();

  public ProductLicense(string key, bool runtime, DateTime date)
  {
    _key = key;
    _runtime = runtime;
    _date = date;
    Status = GetKeyStatus(key);
  }

  private static LicenseStatus GetKeyStatus(string key)
  {
    if (string.IsNullOrEmpty(key))
      return LicenseStatus.NotExist;
    // Example: "a;b;c" gives three parts and is Invalid without any verification; "data;sig" is
    // Activated only if VerifySignature accepts it.
    var segs = key.Split(';');
    // Any exception thrown during verification ends as Invalid rather than escaping the
    // constructor.
    try
    {
      if (segs.Length == 2 && LicenseCrypto.VerifySignature(segs[0], segs[1]))
        return LicenseStatus.Activated;
    }
    catch
    {
    }
    return LicenseStatus.Invalid;
  }

  public LIC Product => _product;
  public LicenseStatus Status { get; }
  /// <summary>
  /// The raw key is returned even when it did not verify.
  /// </summary>
  public override string LicenseKey => _key;
  public string NativeData => _key;
  public bool IsLicensed => LicenseResource.GetLicenseCategory(Status) == LicenseCategory.Active;
  public string Title => LicenseResource.GetLicenseHeader(_product, IsTrial, Status, GetTrialDaysLeft());
  public string Message => LicenseResource.GetLicenseBody(_product, IsTrial, Status, GetTrialDaysLeft(), out _);
  public string Details => LicenseResource.GetLicenseDetails(_product, IsTrial, Status, BaseDate, ShopUrl, FaqUrl);
  public string FaqUrl => null;
  public string ShopUrl => null;
  /// <summary>
  /// IsTrial just reports the runtime flag given to the constructor.
  /// </summary>
  public bool IsTrial => _runtime;
  public bool IsDesignMode { get; set; }
  public bool IsExpired => LicenseResource.GetLicenseCategory(Status) == LicenseCategory.Expired;
  public DateTime BaseDate => _date;

  public int GetTrialDaysLeft()
  {
    return 0;
  }

  public void GetStatus(out LicenseStatus status, out string message)
  {
    status = Status;
    message = Message;
  }

  public override void Dispose()
  {
  }
}
