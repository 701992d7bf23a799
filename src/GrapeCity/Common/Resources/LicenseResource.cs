/*
 * Looks up localized license dialog text, icons and images through one lazily created
 * ResourceManager and one optional culture override that every lookup shares. Public methods map a
 * license status, a trial flag and a day count to resource keys, pass format arguments such as the
 * product name and a line break, and return the formatted text. The body lookup also reports which
 * link to offer, and GetLinkText turns that link into its own text. GetLicenseDetails builds a
 * multi-line summary from assembly metadata, build information and a product key grouped by
 * FormatProductKey. The enums below supply the status, category and link values these methods
 * switch on.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Resources;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
namespace GrapeCity.Common.Resources
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal static class LicenseResource
    {
        /// <summary>
        /// Culture passed to every string and object lookup; while it is null, ResourceManager
        /// falls back to the current thread's UI culture.
        /// </summary>
        static System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        /// Cached manager, created on first read of ResourceManager unless the setter has already
        /// stored one.
        /// </summary>
        static ResourceManager resourceMan;
        /// <summary>
        /// Each constant is a resource key whose value equals its own identifier, so renaming an
        /// entry in the resource file means changing the matching string here.
        /// </summary>
        const string DialogText = "DialogText";
        const string OKButtonText = "OKButtonText";
        const string AboutButtonText = "AboutButtonText";
        const string DesignNotExistHeader = "DesignNotExistHeader";
        const string DesignNotExistBody = "DesignNotExistBody";
        const string DesignInvalidHeader = "DesignInvalidHeader";
        const string DesignInvalidBody = "DesignInvalidBody";
        const string DesignTrialNotExpiredHeader = "DesignTrialNotExpiredHeader";
        const string DesignTrialNotExpiredBodyFAQ = "DesignTrialNotExpiredBodyFAQ";
        const string DesignTrialNotExpiredBodyActivation = "DesignTrialNotExpiredBodyActivation";
        const string DesignTrialNotExpiredBodyShop = "DesignTrialNotExpiredBodyShop";
        const string DesignTrialExpiredHeader = "DesignTrialExpiredHeader";
        const string DesignTrialExpiredBody = "DesignTrialExpiredBody";
        const string DesignProductExpiredHeader = "DesignProductExpiredHeader";
        const string DesignProductExpiredBody = "DesignProductExpiredBody";
        const string DesignProductActivatedHeader = "DesignProductActivatedHeader";
        const string DesignProductActivatedBody = "DesignProductActivatedBody";
        const string DesignLinkRunActivateTool = "DesignLinkRunActivateTool";
        const string DesignLinkFAQ = "DesignLinkFAQ";
        const string DesignLinkActivation = "DesignLinkActivation";
        const string DesignLinkShop = "DesignLinkShop";
        const string DesignLinkHowToActivate = "DesignLinkHowToActivate";
        const string DesignLinkLicenseRenewal = "DesignLinkLicenseRenewal";
        const string RunNotExistHeader = "RunNotExistHeader";
        const string RunNotExistBody = "RunNotExistBody";
        const string RunInvalidHeader = "RunInvalidHeader";
        const string RunInvalidBody = "RunInvalidBody";
        const string RunTrialNotExpiredHeader = "RunTrialNotExpiredHeader";
        const string RunTrialNotExpiredBody = "RunTrialNotExpiredBody";
        const string RunTrialExpiredHeader = "RunTrialExpiredHeader";
        const string RunTrialExpiredBody = "RunTrialExpiredBody";
        const string RunProductExpiredHeader = "RunProductExpiredHeader";
        const string RunProductExpiredBody = "RunProductExpiredBody";
        const string RunProductActivatedHeader = "RunProductActivatedHeader";
        const string RunProductActivatedBody = "RunProductActivatedBody";
        const string RunBodyDetailHeader = "RunBodyDetailHeader";
        const string RunBodyDetailAssembly = "RunBodyDetailAssembly";
        const string RunBodyDetailAssemblyVersion = "RunBodyDetailAssemblyVersion";
        const string RunBodyDetailBuildDate = "RunBodyDetailBuildDate";
        const string RunBodyDetailBuildMachine = "RunBodyDetailBuildMachine";
        const string RunBodyDetailProductKey = "RunBodyDetailProductKey";
        const string ErrorCodeMessage = "ErrorCodeMessage";

        const string Exception_NoLicense = "Exception_NoLicense";
        const string Exception_LicenseNotExist = "Exception_LicenseNotExist";
        const string Exception_LicenseInvalid = "Exception_LicenseInvalid";
        const string Exception_LicenseExpired = "Exception_LicenseExpired";


        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static ResourceManager ResourceManager
        {
            get
            {
                // Lazy creation keyed on this class's type, so the resources are looked up by its
                // full type name.
                if ((resourceMan == null))
                {
                    resourceMan = new ResourceManager(typeof(LicenseResource));
                }
                return resourceMan;
            }
            set
            {
                // The new manager replaces the cached one only when none is cached or the base
                // names differ, compared without regard to case; a manager with the same base name
                // leaves the existing instance in place. When a manager is already cached, value
                // must not be null, because its BaseName is read.
                if (resourceMan == null || string.Compare(resourceMan.BaseName, value.BaseName, true) != 0)
                {
                    resourceMan = value;
                }
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        static string GetString(string name)
        {
            // Returns null when the key is missing, and callers pass that on unchanged.
            return ResourceManager.GetString(name, resourceCulture);
        }

        static string GetString(string name, params object[] args)
        {
            var resource = ResourceManager.GetString(name, resourceCulture);
            // Formats with the current culture, not resourceCulture, so numbers such as dayCount
            // follow the thread's formatting. A missing resource yields a null format string,
            // which makes string.Format throw.
            return string.Format(CultureInfo.CurrentCulture, resource, args);
        }

        /// <summary>
        /// Looks up a localized resource of type System.IO.MemoryStream.
        /// </summary>
        internal static MemoryStream ErrorIcon
        {
            get
            {
                // A missing resource comes back as null and the cast keeps it null; a resource of
                // any other type makes the cast throw InvalidCastException.
                object obj = ResourceManager.GetObject("error", resourceCulture);
                return ((MemoryStream)(obj));
            }
        }

        /// <summary>
        /// Looks up a localized resource of type System.IO.MemoryStream.
        /// </summary>
        internal static MemoryStream InfoIcon
        {
            get
            {
                object obj = ResourceManager.GetObject("info", resourceCulture);
                return ((MemoryStream)(obj));
            }
        }

        /// <summary>
        /// Looks up a localized resource of type System.IO.MemoryStream.
        /// </summary>
        internal static MemoryStream WarningIcon
        {
            get
            {
                object obj = ResourceManager.GetObject("warning", resourceCulture);
                return ((MemoryStream)(obj));
            }
        }


        internal static MemoryStream LogomarkImage
        {
            get
            {
                object obj = ResourceManager.GetObject("C1_Logomark", resourceCulture);
                return ((MemoryStream)(obj));
            }
        }

        /// <summary>
        /// Activated and TrialNotExpired count as Active, ProductExpired and TrialExpired as
        /// Expired, and NotExist, Invalid or any other value as Unlicensed.
        /// </summary>
        public static LicenseCategory GetLicenseCategory(LicenseStatus status)
        {
            switch (status)
            {
                case LicenseStatus.Activated:
                case LicenseStatus.TrialNotExpired:
                    return LicenseCategory.Active;
                case LicenseStatus.ProductExpired:
                case LicenseStatus.TrialExpired:
                    return LicenseCategory.Expired;
                default:
                    return LicenseCategory.Unlicensed;
            }
        }

        public static string GetDialogText()
        {
            return GetString(DialogText);
        }

        public static string GetOKButtonText()
        {
            return GetString(OKButtonText);
        }

        public static string GetAboutButtonText()
        {
            // '&' is the default access-key character passed into the format.
            return GetAboutButtonText('&');
        }

        /// <summary>
        /// The access key is boxed as the single format argument of the AboutButtonText resource.
        /// </summary>
        public static string GetAboutButtonText(char accessKey)
        {
            return GetString(AboutButtonText, accessKey);
        }

        public static string GetRunBodyDetailHeader()
        {
            return GetString(RunBodyDetailHeader);
        }

        public static string GetLicenseHeader(LicensedProduct product, bool isTrial, LicenseStatus status, int dayCount)
        {
            // Uses the platform line break; the overload below lets callers supply their own.
            return GetLicenseHeader(product, isTrial, status, dayCount, Environment.NewLine);
        }

        public static string GetLicenseHeader(LicensedProduct product, bool isTrial, LicenseStatus status, int dayCount, string newLine)
        {
            // A false isTrial selects the Design keys and a true one the Run keys; within each
            // branch the status picks the key.
            if (!isTrial)
            {
                switch (status)
                {
                    case LicenseStatus.NotExist:
                        return GetString(DesignNotExistHeader, product.ProductName, newLine);
                    case LicenseStatus.Invalid:
                    // default shares the Invalid key, so an unlisted status value reads as
                    // invalid.
                    default:
                        return GetString(DesignInvalidHeader, product.ProductName, newLine);
                    // Case order inside the switch doesn't matter, since every case returns.
                    case LicenseStatus.TrialExpired:
                        return GetString(DesignTrialExpiredHeader, product.ProductName, newLine);
                    case LicenseStatus.TrialNotExpired:
                        // Only the trial-not-expired header receives dayCount, as a third argument
                        // after the product name and line break.
                        return GetString(DesignTrialNotExpiredHeader, product.ProductName, newLine, dayCount);
                    case LicenseStatus.ProductExpired:
                        return GetString(DesignProductExpiredHeader, product.ProductName);
                    case LicenseStatus.Activated:
                        return GetString(DesignProductActivatedHeader, product.ProductName);
                }
            }
            else
            {
                switch (status)
                {
                    case LicenseStatus.NotExist:
                        return GetString(RunNotExistHeader, product.ProductName, newLine);
                    case LicenseStatus.Invalid:
                    default:
                        return GetString(RunInvalidHeader, product.ProductName, newLine);
                    case LicenseStatus.TrialExpired:
                        // The Run trial headers get no product name, only the line break and, for
                        // TrialNotExpired, dayCount.
                        return GetString(RunTrialExpiredHeader, newLine);
                    case LicenseStatus.TrialNotExpired:
                        return GetString(RunTrialNotExpiredHeader, newLine, dayCount);
                    case LicenseStatus.ProductExpired:
                        // The expired and activated headers pass only the product name, no line
                        // break.
                        return GetString(RunProductExpiredHeader, product.ProductName);
                    case LicenseStatus.Activated:
                        return GetString(RunProductActivatedHeader, product.ProductName);
                }
            }
        }

        public static string GetLicenseBody(LicensedProduct product, bool isTrial, LicenseStatus status, int dayCount, out LicenseLink link)
        {
            // Uses the platform line break; the link out value comes from the overload below.
            return GetLicenseBody(product, isTrial, status, dayCount, Environment.NewLine, out link);
        }

        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#")]
        public static string GetLicenseBody(LicensedProduct product, bool isTrial, LicenseStatus status, int dayCount, string newLine, out LicenseLink link)
        {
            // Starts as None, so any branch that doesn't set it leaves None. Callers must check
            // for None before calling GetLinkText, which throws on it.
            link = LicenseLink.None;

            // As with the header, a false isTrial selects the Design keys, each paired with a
            // link, and a true one selects the Run keys, which leave link as None.
            if (!isTrial)
            {
                switch (status)
                {
                    case LicenseStatus.NotExist:
                        link = LicenseLink.HowToActivate;
                        return GetString(DesignNotExistBody);
                    default:
                        link = LicenseLink.HowToActivate;
                        return GetString(DesignInvalidBody);
                    case LicenseStatus.TrialExpired:
                        link = LicenseLink.Shop;
                        // The same line break is passed as three format arguments.
                        return GetString(DesignTrialExpiredBody, newLine, newLine, newLine);
                    case LicenseStatus.TrialNotExpired:
                        // With more than three days left, the text and link are chosen at random;
                        // with three or fewer (including zero or negative counts) the Shop text
                        // and link are used. Example: dayCount 4 goes to the random pick and
                        // dayCount 3 falls through to Shop.
                        if (dayCount > 3)
                        {
                            DateTime time = DateTime.Now;
                            // Seeded from the current second (0–59), so calls within the same
                            // second get the same pick.
                            var r = new Random(time.Second);
                            // Next(0, 2) yields 0 or 1; the default arm is never reached but keeps
                            // the switch complete.
                            switch (r.Next(0, 2))
                            {
                                case 0:
                                    link = LicenseLink.Faq;
                                    return GetString(DesignTrialNotExpiredBodyFAQ);
                                case 1:
                                default:
                                    link = LicenseLink.Activation;
                                    return GetString(DesignTrialNotExpiredBodyActivation);
                            }
                        }
                        link = LicenseLink.Shop;
                        return GetString(DesignTrialNotExpiredBodyShop);
                    case LicenseStatus.ProductExpired:
                        link = LicenseLink.LicenseRenewal;
                        return GetString(DesignProductExpiredBody);
                    case LicenseStatus.Activated:
                        // The Design activated body sets no link, so link stays None.
                        return GetString(DesignProductActivatedBody, product.ProductName);
                }
            }
            else
            {
                switch (status)
                {
                    case LicenseStatus.NotExist:
                        return GetString(RunNotExistBody, product.ProductName);
                    default:
                        return GetString(RunInvalidBody, product.ProductName);
                    case LicenseStatus.TrialExpired:
                        return GetString(RunTrialExpiredBody, product.ProductName);
                    case LicenseStatus.TrialNotExpired:
                        return GetString(RunTrialNotExpiredBody, product.ProductName);
                    case LicenseStatus.ProductExpired:
                        return GetString(RunProductExpiredBody);
                    case LicenseStatus.Activated:
                        return GetString(RunProductActivatedBody, product.ProductName);
                }
            }
        }

        public static string GetRunActivateToolText()
        {
            return GetString(DesignLinkRunActivateTool);
        }

        /// <summary>
        /// Maps every link value except None to its text; None or any unknown value throws
        /// InvalidOperationException.
        /// </summary>
        public static string GetLinkText(LicenseLink link)
        {
            switch (link)
            {
                case LicenseLink.Faq:
                    return GetString(DesignLinkFAQ);
                case LicenseLink.Activation:
                    return GetString(DesignLinkActivation);
                case LicenseLink.Shop:
                    return GetString(DesignLinkShop);
                case LicenseLink.HowToActivate:
                    return GetString(DesignLinkHowToActivate);
                case LicenseLink.LicenseRenewal:
                    return GetString(DesignLinkLicenseRenewal);
                default:
                    throw new InvalidOperationException();
            }
        }

        public static string GetLicenseDetails(LicensedProduct product, bool isTrial, LicenseStatus status, DateTime? baseDate, String Machine, String Serial)
        {
            // Uses the platform line break for the overload below.
            return GetLicenseDetails(product, isTrial, status, baseDate, Machine, Serial, Environment.NewLine);
        }

        public static string GetLicenseDetails(LicensedProduct product, bool isTrial, LicenseStatus status, DateTime? baseDate, String Machine, String Serial, string newLine)
        {
            var buffer = new StringBuilder();

            // The first two lines always appear: the assembly's simple name and the product
            // version, each followed by newLine.
            buffer.Append(GetString(RunBodyDetailAssembly, GetAssemblyName(product.GetType().Assembly)));
            buffer.Append(newLine);
            buffer.Append(GetString(RunBodyDetailAssemblyVersion, product.ProductVersion));
            buffer.Append(newLine);

            // For NotExist and Invalid, the summary stops after those two lines.
            if (status != LicenseStatus.NotExist && status != LicenseStatus.Invalid)
            {
                if (!String.IsNullOrEmpty(Machine))
                {
                    buffer.Append(GetString(RunBodyDetailBuildMachine, Machine));
                    buffer.Append(newLine);
                }

                // A date is written only when it is present and not DateTime.MinValue, formatted
                // as year-month-day with the invariant culture, e.g. 2020-03-05 for 5 March 2020.
                if (baseDate != null)
                {
                    if (baseDate != DateTime.MinValue)
                    {
                        buffer.Append(GetString(RunBodyDetailBuildDate, baseDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                        buffer.Append(newLine);
                    }
                }
                // The product key is shown for both trial statuses and Activated, so
                // ProductExpired omits it. No line break follows the key, so it ends the text.
                if (status == LicenseStatus.TrialNotExpired || status == LicenseStatus.TrialExpired || status == LicenseStatus.Activated)
                {
                    if (!String.IsNullOrEmpty(Serial))
                    {
                        buffer.Append(GetString(RunBodyDetailProductKey, FormatProductKey(Serial)));
                    }
                }
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Prefers the file-version attribute; if that is absent, it falls back to the assembly
        /// name's version. A SecurityException during that fallback, or a null assembly, yields an
        /// empty string.
        /// </summary>
        internal static String GetAssemblyVersion(Assembly a)
        {
            if (a != null)
            {
                Object[] attrs = a.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true);
                if (attrs.Length > 0)
                {
                    AssemblyFileVersionAttribute attr = attrs[0] as AssemblyFileVersionAttribute;
                    if (attr != null)
                    {
                        return attr.Version;
                    }
                }

                try
                {
                    return a.GetName().Version.ToString();
                }
                catch (System.Security.SecurityException)
                { }
            }
            return String.Empty;
        }

        internal static String GetAssemblyName(Assembly a)
        {
            return a.FullName.Split(',')[0];
        }

        /// <summary>
        /// Splits the key into groups of four characters joined by dashes; the last group may be
        /// shorter. Example: "ABCDEFGHIJ" gives "ABCD", "EFGH", "IJ", which become "ABCD-EFGH-IJ".
        /// A null or empty key gives an empty string.
        /// </summary>
        internal static string FormatProductKey(string key)
        {
            if (String.IsNullOrEmpty(key))
            {
                return String.Empty;
            }

            var buffer = new List<string>();
            for (int i = 0; i < key.Length; i += 4)
            {
                buffer.Add(key.Substring(i, Math.Min(4, key.Length - i)));
            }

            return String.Join("-", buffer);
        }

        public static string GetErrorCodeMessage(int mainCode)
        {
            // Builds a code from a fixed prefix of 1 padded to two digits and mainCode padded to
            // at least three, e.g. 7 becomes "01-007" and 1234 stays "01-1234"; that code is then
            // inserted into the ErrorCodeMessage resource.
            return GetString(ErrorCodeMessage, String.Format(CultureInfo.InvariantCulture, "{0:D2}-{1:D3}", 1, mainCode));
        }
    }
}

/// <summary>
/// Read-only view of a license for one product type. T is covariant, so an ILicense of a derived
/// product can be used where a base product is expected; T must derive from LicensedProduct and
/// have a parameterless constructor.
/// </summary>
internal interface ILicense<out T> where T : LicensedProduct, new()
{
    T Product { get; }
    LicenseStatus Status { get; }
    string LicenseKey { get; }
    bool IsLicensed { get; }
    string Title { get; }
    string Message { get; }
    string Details { get; }
    string FaqUrl { get; }
    string ShopUrl { get; }
    bool IsTrial { get; }
    bool IsDesignMode { get; set; }
    bool IsExpired { get; }
    DateTime BaseDate { get; }
    int GetTrialDaysLeft();

#pragma warning disable CA1021 // Avoid out parameters
    /// <summary>
    /// Returns the status and a message together through out parameters.
    /// </summary>
    void GetStatus(out LicenseStatus status, out string message);
#pragma warning restore CA1021 // Avoid out parameters
}

/// <summary>
/// The status values that the header, body, category and details methods above switch on.
/// </summary>
internal enum LicenseStatus
{
    NotExist = 0,
    Invalid = 1,
    Activated = 2,
    ProductExpired = 3,
    TrialNotExpired = 4,
    TrialExpired = 5,
}

/// <summary>
/// Coarse grouping produced by GetLicenseCategory.
/// </summary>
internal enum LicenseCategory
{
    Active = 0,
    Expired = 1,
    Unlicensed = 2,
}

/// <summary>
/// Link chosen by GetLicenseBody; None means no link, and GetLinkText throws for it.
/// </summary>
internal enum LicenseLink
{
    None = 0,
    Faq = 1,
    Activation = 2,
    Shop = 3,
    HowToActivate = 4,
    LicenseRenewal = 5,
}
