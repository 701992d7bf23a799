/*
 * Works out and shows a product's license state for WPF components. A per-thread runtime license
 * is taken first from the saved key in the component-model LicenseContext, then from ".gclicx"
 * manifest resources of the entry assembly or other loaded assemblies, which are matched by public
 * key token, assembly name or module name; if neither yields one, a placeholder license is used. A
 * design-time license is read from files under a per-machine folder, and its key can be written
 * back into a LicenseContext as a "date;key" string. A diagnostic logger dumps the loaded
 * assemblies and their license resources when a log folder exists, an RSA helper checks SHA-256
 * PKCS#1 signatures against an embedded public key, and a WPF dialog or message box displays the
 * resulting status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

#region LicenseCrypto
internal static class LicenseCrypto
{
  /// <summary>
  /// The signature may arrive without base64 padding, because DecodeBase64 restores it; a mismatch
  /// returns false, while text that is not base64 makes Convert throw FormatException out of this
  /// method.
  /// </summary>
  public static bool VerifySignature(string data, string signature)
  {
    using (RSA rsa = RSA.Create())
    {
      rsa.ImportParameters(PublicKey);
      return rsa.VerifyData(Encoding.UTF8.GetBytes(data), DecodeBase64(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
  }

  /// <summary>
  /// Drops trailing '=' so the output pairs with DecodeBase64; for example bytes 00 01 02 03 encode
  /// to "AAECAw==" and come back as "AAECAw".
  /// </summary>
  public static string ToBase64Trimmed(byte[] source)
  {
    string text = Convert.ToBase64String(source);
    return text.TrimEnd('=');
  }

  public static byte[] DecodeBase64(string source)
  {
    // Null or empty input yields an empty array instead of throwing.
    if (string.IsNullOrEmpty(source))
    {
      return new byte[0];
    }
    // Pads back to a multiple of four; a length of 6 gets 4 - 2 = 2 '=' characters, making 8,
    // while a length of 4k+1 gets three and is then rejected by FromBase64String.
    if (source.Length % 4 != 0)
    {
      int num = 4 - source.Length % 4;
      source += new string('=', num);
    }
    return Convert.FromBase64String(source);
  }

  /// <summary>
  /// Each access decodes and builds a fresh RSAParameters value; nothing is cached.
  /// </summary>
  private static RSAParameters PublicKey => new RSAParameters
  {
    Modulus = DecodeBase64("meBrcUfc15zfhK63Aa-gvoSiBlPmrARf08k7ba8ZJZqdVi51pYBDUhERcOfPf_LHPw6CY-BC6weD0_YzONQ9XFVPMIxMLymaORlkKRe1jqiD666sA3MUudTB7Jh1g9lOhUWEDzi_sjiiJQCQQ6tKjoIXn9T-ljgW4BHUQUWI2i8"),
    Exponent = DecodeBase64("AQAB")
  };
}
#endregion

#region LicenseLogger
internal static class LicenseLogger
{
  /// <summary>
  /// Must be set before IsLoggingEnabled or WriteLogFile runs; RunTimeLicense fills it from
  /// GetLicenseFolder when it is still null.
  /// </summary>
  public static string LogRoot;
  /// <summary>
  /// Null until the first check; after that the answer is fixed for the process, so a log folder
  /// created later is not noticed.
  /// </summary>
  private static bool? _enabled;

  /// <summary>
  /// Logging counts as on only when the folder &lt;LogRoot&gt;/gclm/log already exists; nothing
  /// here creates it.
  /// </summary>
  public static bool IsLoggingEnabled()
  {
    if (!_enabled.HasValue)
    {
      var path = Path.Combine(LogRoot, "gclm", "log");
      _enabled = Directory.Exists(path);
    }
    return _enabled.Value;
  }

  public static void WriteLogFile(LicensedProduct obj)
  {
    // The name is the local time to the second, and File.CreateText overwrites, so two dumps
    // within the same second leave only the later one.
    var stream = File.CreateText(Path.Combine(LogRoot, "gclm", "log", $"{DateTime.Now:yyMMddHHmmss}.log"));
    stream.WriteLine($"Product: {obj.Name}, {obj.Version}, {obj.Id}");
    stream.WriteLine($"Entry Assembly: {GetAssemblyName(Assembly.GetEntryAssembly())}");
    stream.WriteLine($"Calling Assembly: {GetAssemblyName(Assembly.GetCallingAssembly())}");
    stream.WriteLine($"Executing Assembly: {GetAssemblyName(Assembly.GetExecutingAssembly())}");
    stream.WriteLine(new string('-', 80));
    // Failures for a single assembly are caught inside WriteAssembly, so one bad assembly does not
    // stop the rest of the dump.
    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
    {
      WriteAssembly(stream, asm);
    }
    stream.Close();
  }

  /// <summary>
  /// Writes the assembly name, then either a dynamic marker or its modules and its license resource
  /// contents; any exception is written into the log at that point instead of being thrown.
  /// </summary>
  private static void WriteAssembly(StreamWriter write, Assembly asm)
  {
    try
    {
      write.WriteLine("- " + asm.GetName());
      // Dynamic assemblies are skipped after the name line, since their modules and resources are
      // not read here.
      if (asm.IsDynamic)
      {
        write.WriteLine("  - [Dynamic]");
        return;
      }
      write.WriteLine("  - Modules");
      foreach (var module in asm.Modules)
      {
        write.WriteLine($"    - {module.Name}({module.ScopeName})");
      }
      write.WriteLine("  - Resources");
      foreach (var manifestResource in asm.GetManifestResourceNames())
      {
        // Only resources whose names end in these two suffixes (any case) are dumped, each as
        // base64 of the whole content.
        if (manifestResource.EndsWith(".gclicx", StringComparison.OrdinalIgnoreCase) ||
          manifestResource.EndsWith(".licenses", StringComparison.OrdinalIgnoreCase))
        {
          write.WriteLine($"    - {manifestResource}= {ReadResourceBase64(asm, manifestResource)}");
        }
      }
    }
    catch (Exception ex)
    {
      write.WriteLine("- Exception:" + ex.GetType());
      write.WriteLine(ex.Message);
      write.WriteLine(ex.StackTrace);
    }
  }

  private static string GetAssemblyName(Assembly asm)
  {
    // The entry assembly can be null, for instance when managed code is hosted by an unmanaged
    // process, so this placeholder keeps the header lines writable.
    if (asm == null)
      return "[null]";
    return asm.GetName().ToString();
  }

  private static string ReadResourceBase64(Assembly asm, string name)
  {
    // A missing resource gives a null stream and the reader then throws; WriteAssembly's catch
    // logs that case.
    Stream stream = asm.GetManifestResourceStream(name);
    using (BinaryReader reader = new BinaryReader(stream))
    {
      return Convert.ToBase64String(reader.ReadBytes((int)stream.Length));
    }
  }
}
#endregion LicenseLogger

#region LicenseManager2{}
/// <summary>
/// Static fields belong to each closed generic type, so every LIC product type keeps its own cached
/// design-time and runtime licenses.
/// </summary>
internal static class LicenseManager2<LIC> where LIC : LicensedProduct, new()
{
  #region DT
  /// <summary>
  /// ThreadStatic makes the cache per thread: each new thread starts with null and loads the
  /// license files again on first access.
  /// </summary>
  [ThreadStatic]
  static ProductLicense<LIC> _designtimes;
  public static ProductLicense<LIC> DesignTimeLicense
  {
    get
    {
      if (_designtimes == null)
      {
        // LoadLicenseFile never returns null, so this load runs at most once per thread.
        _designtimes = LoadLicenseFile(new LIC());
      }
      return _designtimes;
    }
  }
  #endregion DT

  #region RT
  [ThreadStatic]
  static ProductLicense<LIC> _runtimes;

  /// <summary>
  /// Resolution order is the LicenseContext saved key, then assembly resources, then a placeholder,
  /// so the getter never returns null.
  /// </summary>
  public static ProductLicense<LIC> RunTimeLicense
  {
    get
    {
      if (_runtimes == null)
      {
        // try from context
        ProductLicense<LIC> prod = null;
        try
        {
          // The context is cleared before being read back so the lookup uses whatever context
          // LicenseManager supplies when none is set, and the caller's context is put back
          // afterwards.
          var oldContext = LicenseManager.CurrentContext;
          LicenseManager.CurrentContext = null;
          prod = FromLicenseContext(LicenseManager.CurrentContext);
          LicenseManager.CurrentContext = oldContext;
        }
        catch
        {
        }

        // The resource search runs only when the context gave nothing or an expired trial. In the
        // expired-trial case the context result is replaced only by a non-null resource license
        // whose IsExpired is true; otherwise the context result stays.
        if (prod == null || prod.Status == LicenseStatus.TrialExpired)
        {
          var file = RuntimeFrom(new LIC());
          if (prod == null || file != null && file.IsExpired)
          {
            prod = file;
          }
        }
        if (prod == null)
        {
          // Placeholder with no key, runtime flag set and a MinValue date, used when no source
          // produced a license.
          prod = new ProductLicense<LIC>(null, true, DateTime.MinValue);
        }

        // Logging is best effort: any error here is swallowed and cannot change the license
        // result.
        try
        {
          if (LicenseLogger.LogRoot == null)
          {
            LicenseLogger.LogRoot = GetLicenseFolder();
          }
          if (LicenseLogger.IsLoggingEnabled())
          {
            LicenseLogger.WriteLogFile(new LIC());
          }
        }
        catch
        {
        }
        // Even the placeholder is cached, so assemblies loaded later on this thread are not
        // searched again.
        _runtimes = prod;
      }
      return _runtimes;
    }
  }
  #endregion RT

  /// <summary>
  /// Windows uses the machine-wide CommonApplicationData folder; the listed non-Windows platform
  /// values use the per-user LocalApplicationData folder instead.
  /// </summary>
  internal static string GetLicenseFolder()
  {
    bool isWindows = true;
    var plat = Environment.OSVersion.Platform;
    if (plat == PlatformID.MacOSX || plat == PlatformID.Unix || plat == (PlatformID)128)
      isWindows = false;
    return Path.Combine(Environment.GetFolderPath(isWindows ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData), "GrapeCity");
  }

  /// <summary>
  /// Missing or empty files leave a null key and a MinValue activation date; both values are
  /// trimmed of surrounding whitespace when present.
  /// </summary>
  private static ProductLicense<LIC> LoadLicenseFile(LIC eula)
  {
    string key = null;
    string saved = null;
    var folder = GetLicenseFolder();
    var keyfile = Path.Combine(folder, $"{eula.Id}", ".license");
    if (File.Exists(keyfile))
    {
      key = File.ReadAllText(keyfile);
      if (!string.IsNullOrEmpty(key))
      {
        key = key.Trim();
      }
    }
    var datefile = Path.Combine(folder, $"{eula.Id}", ".data");
    if (File.Exists(datefile))
    {
      saved = File.ReadAllText(datefile);
      if (!string.IsNullOrEmpty(saved))
      {
        saved = saved.Trim();
      }
    }
    var savedate = LoadActivationDate(eula.Id, saved);

    return new ProductLicense<LIC>(key, false, savedate);
  }

  #region load activation date
  /// <summary>
  /// Rebuilds an 8-byte DateTime binary value from two Guids. Byte i comes from XOR-ing the id and
  /// saved bytes at positions 2i and 2i+1; it is kept only when both XORs agree, otherwise it
  /// becomes 0xFF. For example, XORs 0x12 and 0x12 give 0x12, while 0x12 and 0x13 give 0xFF.
  /// </summary>
  private static DateTime LoadActivationDate(Guid id, string value)
  {
    if (string.IsNullOrEmpty(value))
    {
      return DateTime.MinValue;
    }
    // DeObfuscate
    var savedDate = DateTime.MinValue;
    // A value that is not a Guid, or bytes that DateTime.FromBinary rejects, leave the result at
    // MinValue.
    try
    {
      var idPart = id;
      var savedPart = Guid.Parse(value);
      var idBytes = idPart.ToByteArray();
      var savedBytes = savedPart.ToByteArray();
      var dt = (long)0;
      for (int index = 0; index < 8; ++index)
      {
        byte ns = 0xFF;
        if ((idBytes[index * 2] ^ savedBytes[index * 2]) == (idBytes[index * 2 + 1] ^ savedBytes[index * 2 + 1]))
          ns = (byte)(idBytes[index * 2] ^ savedBytes[index * 2]);
        dt |= ((long)ns & 0x00000000000000FF) << (8 * index);
      }
      savedDate = DateTime.FromBinary(dt);
    }
    catch
    {
    }
    return savedDate;
  }
  #endregion

  #region FromLicenseContext{} Write/Read
  /// <summary>
  /// Assigning a LicenseContext to this write-only property saves the design-time key into it.
  /// </summary>
  public static LicenseContext WriteLicenseContextProp
  {
    set
    {
      SaveLicenseKey(value);
    }
  }

  /// <summary>
  /// Stores "&lt;DateTime.ToBinary&gt;;&lt;key&gt;" under the proxy type; nothing is saved when
  /// there is no design-time key. FromLicenseContext accepts only three ';' fields, so the key must
  /// itself contain exactly one ';'.
  /// </summary>
  public static void SaveLicenseKey(LicenseContext context)
  {
    var license = DesignTimeLicense;
    var key = license?.NativeData;
    if (string.IsNullOrEmpty(key))
      return;
    var segs = new List<string>();
    // An expired trial is saved with MinValue instead of today's date.
    var dt = license.Status == LicenseStatus.TrialExpired ? DateTime.MinValue : DateTime.Today;
    segs.Add(dt.ToBinary().ToString(CultureInfo.InvariantCulture));
    segs.Add(key);
    var value = string.Join(";", segs);
    context.SetSavedLicenseKey(new LicenseTypeProxy(), value);
  }

  private static ProductLicense<LIC> FromLicenseContext(LicenseContext context)
  {
    bool crossAssembly = false;
    var type = new LicenseTypeProxy();
    // A lookup with no assembly comes first; only when that is empty are the loaded assemblies
    // tried one by one.
    var value = context.GetSavedLicenseKey(type, null);
    if (string.IsNullOrEmpty(value))
    {
      var entry = Assembly.GetEntryAssembly();
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
      {
        value = context.GetSavedLicenseKey(type, asm);
        if (!string.IsNullOrEmpty(value))
        {
          // A key found in an assembly whose public key token matches the entry assembly's counts
          // as local. An unsigned assembly or a null entry assembly never matches, so those cases
          // are marked cross-assembly.
          if (CheckAsmSig(asm, entry))
            break;
          crossAssembly = true;
          break;
        }
      }
    }
    if (string.IsNullOrEmpty(value))
      return null;

    var segs = value.Split(new char[] { ';' });
    // Anything other than exactly three fields is ignored; a date field that is not an Int64
    // throws FormatException, which RunTimeLicense's catch absorbs.
    if (segs.Length != 3)
      return null;
    var dt = DateTime.FromBinary(Int64.Parse(segs[0], CultureInfo.InvariantCulture));
    var prod = new ProductLicense<LIC>(segs[1] + ";" + segs[2], true, dt);
    // A cross-assembly key is accepted only in runtime mode or when the license message carries
    // the "[plugin-lic]" marker.
    if (crossAssembly)
    {
      var lic = new LIC();
      if (lic.InRuntime)
        return prod;
      var message = prod.Message;
      if (!string.IsNullOrEmpty(message) && message.Contains("[plugin-lic]"))
        return prod;
      return null;
    }
    return prod;
  }
  #endregion

  #region RuntimeFrom{} EntryAssembly/GCMLResource
  /// <summary>
  /// Tries the entry assembly's own resources first with no owner constraint, then every loaded
  /// assembly constrained to the entry assembly, then every assembly without a constraint. That
  /// last result is accepted only in runtime mode or with the plugin marker.
  /// </summary>
  private static ProductLicense<LIC> RuntimeFrom(LIC eula)
  {
    var entryAssembly = Assembly.GetEntryAssembly();
    if (entryAssembly == null)
    {
      // Without an entry assembly, the unconstrained search result is returned directly, with no
      // runtime or plugin check.
      return FromAssemblies(eula, null);
    }
    var prod = FromAssembly(eula, entryAssembly, null);
    if (prod != null)
    {
      return prod;
    }

    prod = FromAssemblies(eula, entryAssembly);
    if (prod != null)
    {
      return prod;
    }
    prod = FromAssemblies(eula, null);
    if (prod != null)
    {
      if (eula.InRuntime)
        return prod;
      var message = prod.Message;
      if (!string.IsNullOrEmpty(message) && message.Contains("[plugin-lic]"))
        return prod;
    }
    return null;
  }

  /// <summary>
  /// Assemblies are searched in AppDomain order and the first match wins; prodAssembly, when given,
  /// is the owner that matches must be tied to.
  /// </summary>
  private static ProductLicense<LIC> FromAssemblies(LIC eula, Assembly prodAssembly)
  {
    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
    {
      var prod = FromAssembly(eula, assembly, prodAssembly);
      if (prod != null)
        return prod;
    }
    return null;
  }

  private static ProductLicense<LIC> FromAssembly(LIC eula, Assembly asm, Assembly prodAssembly)
  {
    ProductLicense<LIC> prod = null;
    // Dynamic assemblies are skipped.
    if (asm.IsDynamic)
      return prod;
    foreach (var manifestResource in asm.GetManifestResourceNames())
    {
      if (manifestResource.EndsWith(".gclicx", StringComparison.OrdinalIgnoreCase))
      {
        // Read or parse errors on one resource are swallowed and the next ".gclicx" resource is
        // tried.
        try
        {
          var manifestStream = asm.GetManifestResourceStream(manifestResource);
          prod = FromLicenseStream(eula, asm, prodAssembly, manifestStream);
        }
        catch
        {
        }
        if (prod != null)
          break;
      }
    }
    return prod;
  }

  /// <summary>
  /// Picks the first non-empty line that starts, in any case, with the product Id in Guid's default
  /// hyphenated form; the reader closes the resource stream.
  /// </summary>
  private static ProductLicense<LIC> FromLicenseStream(LIC eula, Assembly asm, Assembly prodAssembly, Stream stream)
  {
    var lines = new List<string>();
    using (var reader = new StreamReader(stream))
    {
      while (!reader.EndOfStream)
      {
        lines.Add(reader.ReadLine());
      }
    }
    var flag = eula.Id.ToString();
    string data = null;
    foreach (var item in lines)
    {
      if (!string.IsNullOrEmpty(item))
      {
        if (item.StartsWith(flag, StringComparison.OrdinalIgnoreCase))
        {
          data = item;
          break;
        }
      }
    }
    if (!string.IsNullOrEmpty(data))
    {
      return FromLicenseString(asm, prodAssembly, data);
    }
    return null;
  }

  /// <summary>
  /// Expects five ';' fields: id, binary date, base64 UTF-8 target, and two key fields that are
  /// rejoined. For example "id;637;QUJD;A;B" yields target "ABC" and key "A;B".
  /// </summary>
  private static ProductLicense<LIC> FromLicenseString(Assembly asm, Assembly prodAssembly, string data)
  {
    var segs = data.Split(new char[] { ';' });
    if (segs.Length != 5)
      return null;

    var dt = DateTime.FromBinary(Int64.Parse(segs[1], CultureInfo.InvariantCulture));
    var entind = Encoding.UTF8.GetString(Convert.FromBase64String(segs[2]));
    var seg23 = segs[3] + ";" + segs[4];
    // A line matching the owner assembly is accepted directly. Failing that, it is accepted only
    // if it matches the scanned assembly and that assembly has the same public key token as the
    // owner.
    if (Check(asm, prodAssembly, entind))
    {
      return new ProductLicense<LIC>(seg23, true, dt);
    }
    else if (prodAssembly != null)
    {
      if (Check(asm, null, entind) && CheckAsmSig(asm, prodAssembly))
      {
        return new ProductLicense<LIC>(seg23, true, dt);
      }
    }
    return null;
  }

  /// <summary>
  /// When an owner is given, the target must begin with "&lt;owner token&gt;." or "&lt;owner
  /// name&gt;."; that prefix is removed and the rest must equal the scanned assembly's token or
  /// name one of its modules. For example, "ABCD1234.MyApp" with owner token ABCD1234 leaves
  /// "MyApp" to be matched.
  /// </summary>
  private static bool Check(Assembly asm, Assembly prodAssembly, string entind)
  {
    string asmPkStr;
    if (prodAssembly != null)
    {
      bool confirmed = false;
      var pkStr = GetPublicKeyToken(prodAssembly);
      if (!string.IsNullOrEmpty(pkStr))
      {
        confirmed = Confirm(ref entind, pkStr);
      }
      if (!confirmed)
      {
        var name = prodAssembly.GetName().Name;
        if (!string.IsNullOrEmpty(name))
        {
          confirmed = Confirm(ref entind, name);
        }
      }
      if (!confirmed)
      {
        return false;
      }
    }
    asmPkStr = GetPublicKeyToken(asm);
    // match same asm
    if (!string.IsNullOrEmpty(asmPkStr) && entind.Equals(asmPkStr, StringComparison.OrdinalIgnoreCase))
    {
      return true;
    }
    // support cross asm
    return IsLinked(asm, entind);
  }

  /// <summary>
  /// Compares names with .exe and .dll removed, ignoring case. An entry assembly with no Location
  /// is also checked against the file name in the first command-line argument.
  /// </summary>
  private static bool IsLinked(Assembly asm, string with)
  {
    with = StripExePostfix(with);
    if (string.IsNullOrEmpty(asm.Location) && asm == Assembly.GetEntryAssembly())
    {
      var envParams = Environment.GetCommandLineArgs();
      if (envParams != null && envParams.Length > 0)
      {
        if (string.Compare(StripExePostfix(new FileInfo(envParams[0]).Name), with, StringComparison.OrdinalIgnoreCase) == 0)
        {
          return true;
        }
      }
    }
    var modules = asm.GetLoadedModules();
    foreach (var item in modules)
    {
      var name = StripExePostfix(item.Name);
      // Module names wrapped in angle brackets are replaced by the module's ScopeName before
      // comparing.
      if(name.StartsWith("<")&& name.EndsWith(">"))
      {
        name = StripExePostfix(item.ScopeName);
      }

      if (string.Compare(name, with, StringComparison.OrdinalIgnoreCase) == 0)
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Returns the token as uppercase hex without dashes, for example "B77A5C56"; unsigned assemblies
  /// and errors give an empty string.
  /// </summary>
  private static string GetPublicKeyToken(Assembly asm)
  {
    try
    {
      var pkBytes = asm.GetName().GetPublicKeyToken();
      if (pkBytes != null && pkBytes.Length > 0)
      {
        return BitConverter.ToString(pkBytes).Replace("-", string.Empty);
      }
    }
    catch
    {
    }
    return string.Empty;
  }

  /// <summary>
  /// False whenever asm is unsigned, so two unsigned assemblies never count as matching; a null
  /// prodAssembly also ends up as a mismatch.
  /// </summary>
  private static bool CheckAsmSig(Assembly asm, Assembly prodAssembly)
  {
    var asmPkStr = GetPublicKeyToken(asm);
    if (!string.IsNullOrEmpty(asmPkStr))
    {
      var prodPkStr = GetPublicKeyToken(prodAssembly);
      if (string.Compare(asmPkStr, prodPkStr, StringComparison.OrdinalIgnoreCase) == 0)
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// On success the matched "with." prefix is cut from that through ref, so callers continue with
  /// the remainder; an empty with matches without changing anything.
  /// </summary>
  private static bool Confirm(ref string that, string with)
  {
    if (string.IsNullOrEmpty(with))
      return true;
    var pkStrPrefix = with + ".";
    if (that.StartsWith(pkStrPrefix, StringComparison.OrdinalIgnoreCase))
    {
      that = that.Substring(pkStrPrefix.Length);
      return true;
    }
    return false;
  }

  /// <summary>
  /// Removes one four-character suffix only, so "a.dll.exe" becomes "a.dll".
  /// </summary>
  private static string StripExePostfix(string name)
  {
    if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
      name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
    {
      name = name.Substring(0, name.Length - 4);
    }
    return name;
  }
  #endregion FromAssembly

  #region LicenseTypeProxy
  /// <summary>
  /// Stands in for LIC when saved keys are stored or looked up, reporting the product Id string as
  /// its assembly-qualified name. A context that keys entries by that name therefore files them
  /// under the Id.
  /// </summary>
  private class LicenseTypeProxy : TypeDelegator
  {
    public LicenseTypeProxy()
      : base(typeof(LIC))
    {
    }

    public override string AssemblyQualifiedName
    {
      get
      {
        return new LIC().Id.ToString();
      }
    }
  }
  #endregion
}
#endregion

namespace GrapeCity.Common
{
  /// <summary>
  /// Everything is built in the constructor, so the dialog's content reflects the license state at
  /// construction time.
  /// </summary>
  internal class WpfLicenseDialog<T> : System.Windows.Window where T : LicensedProduct, new()
  {
    private T _product;
    private ILicense<T> _license;
    System.Action _showAboutBox;

    /// <summary>
    /// Passing null for showAboutBox hides the About button.
    /// </summary>
    public WpfLicenseDialog(T product, ILicense<T> license, Action showAboutBox)
    {
      _product = product;
      _license = license;
      _showAboutBox = showAboutBox;

      Icon = System.Windows.Media.Imaging.BitmapFrame.Create(GrapeCity.Common.Resources.LicenseResource.LogomarkImage, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
      Title = GrapeCity.Common.Resources.LicenseResource.GetDialogText();
      ResizeMode = System.Windows.ResizeMode.NoResize;
      SizeToContent = SizeToContent.WidthAndHeight;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      SnapsToDevicePixels = true;

      Content = CreateContent();
    }

    LicenseInfoPanel CreateContent()
    {
      var product = _product;
      // IsTrial selects between the link layout and the detail layout below.
      var runtimeLocked = _license.IsTrial;
      var status = _license.Status;
      var leftDays = _license.GetTrialDaysLeft();

      var panel = new LicenseInfoPanel();

      BitmapDecoder bitmapDecoder;
      Brush headerBackground;
      Brush headerForeground;

      // The category sets the icon and header colours; a category outside the three handled ones
      // throws InvalidOperationException.
      switch (GrapeCity.Common.Resources.LicenseResource.GetLicenseCategory(status))
      {
        case LicenseCategory.Active:
          bitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder.Create(GrapeCity.Common.Resources.LicenseResource.InfoIcon, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.Default);
          headerBackground = System.Windows.Media.Brushes.Green;
          headerForeground = System.Windows.Media.Brushes.White;
          break;
        case LicenseCategory.Expired:
          bitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder.Create(GrapeCity.Common.Resources.LicenseResource.WarningIcon, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.Default);
          headerBackground = System.Windows.Media.Brushes.Orange;
          headerForeground = System.Windows.Media.Brushes.Black;
          break;
        case LicenseCategory.Unlicensed:
          bitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder.Create(GrapeCity.Common.Resources.LicenseResource.ErrorIcon, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.Default);
          headerBackground = System.Windows.Media.Brushes.Orange;
          headerForeground = System.Windows.Media.Brushes.Black;
          break;

        default:
          throw new InvalidOperationException();
      }

      panel.headerIcon.Source = bitmapDecoder.Frames[0];
      panel.headerPanel.Background = headerBackground;
      panel.headerText.Foreground = headerForeground;
      panel.headerText.Text = GrapeCity.Common.Resources.LicenseResource.GetLicenseHeader(product, runtimeLocked, status, leftDays);
      panel.headerText.FontSize = System.Windows.SystemFonts.MessageFontSize + 2;

      // The loop body runs exactly once.
      do
      {
        panel.bodyText.Text = GrapeCity.Common.Resources.LicenseResource.GetLicenseBody(product, runtimeLocked, status, leftDays, out var webtype);

        // Without a trial, the details are hidden and the activate link, an optional web link and
        // the About button are shown; with a trial, the links and About are hidden and the details
        // are shown instead.
        if (runtimeLocked == false)
        {
          panel.bodyDetailHeader.Visibility = Visibility.Collapsed;
          panel.bodyDetail.Visibility = Visibility.Collapsed;
          panel.bodyActivateLinkBlock.Visibility = Visibility.Visible;
          panel.bodyActivateLinkText.Text = GrapeCity.Common.Resources.LicenseResource.GetRunActivateToolText();

          // Handlers are attached once, because CreateContent runs once per dialog.
          panel.bodyActivateLink.Click += RunActivateTool;

          // A web type of 0 means no web link; values not listed below leave NavigateUri unset.
          if (webtype != 0)
          {
            panel.bodyWebLinkBlock.Visibility = Visibility.Visible;
            panel.bodyWebLinkText.Text = GrapeCity.Common.Resources.LicenseResource.GetLinkText(webtype);
            panel.bodyWebLink.Click += bodyWebLink_Click;
            switch (webtype)
            {
              case LicenseLink.Faq:
                panel.bodyWebLink.NavigateUri = new Uri("http://developer.vendor.example/get-started/");
                break;
              case LicenseLink.Activation:
                panel.bodyWebLink.NavigateUri = new Uri("http://developer.vendor.example/get-started/");
                break;
              case LicenseLink.Shop:
                panel.bodyWebLink.NavigateUri = new Uri("http://developer.vendor.example/pricing");
                break;
              case LicenseLink.HowToActivate:
                panel.bodyWebLink.NavigateUri = new Uri("http://developer.vendor.example/docs/license/online-license/overview.html");
                break;
              case LicenseLink.LicenseRenewal:
                panel.bodyWebLink.NavigateUri = new Uri("https://developer.vendor.example/sales/faq/");
                break;
              default:
                break;
            }
          }
          // '_' is passed so the returned text can mark an access key, which AccessText turns into
          // a keyboard shortcut.
          panel.aboutButton.Content = CreateAccessText(GrapeCity.Common.Resources.LicenseResource.GetAboutButtonText('_'));
          if (_showAboutBox == null)
          {
            panel.aboutButton.Visibility = Visibility.Collapsed;
          }
          else
          {
            panel.aboutButton.Visibility = Visibility.Visible;
            panel.aboutButton.Click += ShowAboutBox;
          }
        }
        else
        {
          panel.bodyLinkPanel.Visibility = Visibility.Collapsed;
          panel.aboutButton.Visibility = Visibility.Collapsed;
          panel.bodyWebLinkBlock.Visibility = Visibility.Collapsed;

          panel.bodyDetailHeader.Visibility = Visibility.Visible;
          panel.bodyDetailHeader.Text = GrapeCity.Common.Resources.LicenseResource.GetRunBodyDetailHeader();
          panel.bodyDetail.Visibility = Visibility.Visible;
          panel.bodyDetail.Text = GrapeCity.Common.Resources.LicenseResource.GetLicenseDetails(product, runtimeLocked, status, _license.BaseDate, _license.ShopUrl, _license.FaqUrl);
        }
      } while (false);

      panel.okButton.Content = CreateAccessText(GrapeCity.Common.Resources.LicenseResource.GetOKButtonText());

      return panel;
    }

    private void bodyWebLink_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // UseShellExecute is set so the URI opens in the default handler, since .NET Core leaves
        // it off by default; any failure is ignored.
        Process.Start(new ProcessStartInfo((e.Source as Hyperlink).NavigateUri.ToString()) { UseShellExecute = true });
      }
      catch
      {
      }
    }

    private static AccessText CreateAccessText(string content)
    {
      return new AccessText { Text = content };
    }

    private void RunActivateTool(object sender, RoutedEventArgs e)
    {
      LicenseProviderBase<T>.RunActivateTool();
    }

    private void ShowAboutBox(object sender, RoutedEventArgs e)
    {
      if (_showAboutBox != null)
        _showAboutBox();
    }
  }

  internal partial class LicenseInfoPanel : System.Windows.Controls.UserControl
  {
    /// <summary>
    /// Raised by the OK button; closing the window is left to whoever subscribes.
    /// </summary>
    public event System.EventHandler StateChanged;

    public LicenseInfoPanel()
    {
      // SkipToThemeNow makes resource lookup skip the host application's resources and go straight
      // to the theme, so the app's styles do not restyle the panel.
      InheritanceBehavior = System.Windows.InheritanceBehavior.SkipToThemeNow;
      InitializeComponent();
    }

    private void okButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      if (StateChanged != null)
        StateChanged(this, EventArgs.Empty);
    }
  }
}

#region WpfLicenseProvider
/// <summary>
/// Subclasses decide whether an About box exists and how it is shown.
/// </summary>
internal abstract class WpfLicenseProvider<LIC> : LicenseProviderBase<LIC> where LIC : LicensedProduct, new()
{
  protected abstract void ShowAboutBox();

  protected abstract bool IsAboutBoxAvailable();

  protected override void ShowLicense(LIC eula, LicenseStatus slic, ILicense<LIC> prod, object consumer)
  {
    // When browser-hosted, a plain message box is used instead of a window.
    var dialog = System.Windows.Interop.BrowserInteropHelper.IsBrowserHosted;
    if (!dialog)
    {
      System.Windows.Window cDlg = null;
      if (IsAboutBoxAvailable())
      {
        cDlg = new GrapeCity.Common.WpfLicenseDialog<LIC>(eula, prod, ShowAboutBox);
      }
      else
      {
        cDlg = new GrapeCity.Common.WpfLicenseDialog<LIC>(eula, prod, null);
      }
      // Trials and license-compiler hosts get the modal dialog at once; otherwise the dialog is
      // queued on the current dispatcher at Render priority, so this call returns before the
      // dialog appears.
      if (prod.IsTrial || IsLicenseCompilerHost())
      {
        cDlg.ShowDialog();
        return;
      }
      System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => cDlg.ShowDialog()), System.Windows.Threading.DispatcherPriority.Render);
      return;
    }
    ShowMessageBox(eula, slic, prod);
  }

  /// <summary>
  /// True only when the entry assembly's full name starts with "lc" and ends with this exact
  /// PublicKeyToken suffix, both compared ignoring case.
  /// </summary>
  private static bool IsLicenseCompilerHost()
  {
    Assembly entryAssembly = Assembly.GetEntryAssembly();
    if (entryAssembly != null)
    {
      string fullName = entryAssembly.FullName;
      if (fullName != null &&
        fullName.StartsWith("lc", StringComparison.OrdinalIgnoreCase) &&
        fullName.EndsWith("PublicKeyToken=b03f5f7f11d50a3a", StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }
    }
    return false;
  }

  private void ShowMessageBox(LIC eula, LicenseStatus slic, ILicense<LIC> prod)
  {
    // Item1 is used as the caption, Item2 as the category and Item3 as the message text.
    var msg = GetLicenseMessage(eula, slic, prod);
    var icon = System.Windows.MessageBoxImage.Information;
    // Active and any other category keep the Information icon.
    switch (msg.Item2)
    {
      case LicenseCategory.Expired:
        icon = System.Windows.MessageBoxImage.Warning;
        break;
      case LicenseCategory.Unlicensed:
        icon = System.Windows.MessageBoxImage.Error;
        break;
    }
    System.Windows.MessageBox.Show(msg.Item3, msg.Item1, System.Windows.MessageBoxButton.OK, icon);
  }
}
#endregion
