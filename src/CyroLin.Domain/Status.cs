/*
 * Holds the fixed string values used for statuses, print job types, banner slots and portal roles,
 * grouped as constants so that every comparison uses the same spelling.
 */
namespace CyroLin.Domain;

/// <summary>Active / Inactive — a user account.</summary>
public static class UserStatus
{
    public const string Active = "Active";
    public const string Inactive = "Inactive";
}

/// <summary>Active / Inactive — general records.</summary>
public static class RecordStatus
{
    /// <summary>
    /// These are the same strings as UserStatus, so a stored value alone does not show which class
    /// it came from.
    /// </summary>
    public const string Active = "Active";
    public const string Inactive = "Inactive";
}

/// <summary>A print kiosk's lifecycle.</summary>
public static class KioskStatus
{
    public const string Active = "Active";
    public const string Inactive = "Inactive";
    /// <summary>
    /// Pending is a third state here, besides the Active and Inactive used by users and records.
    /// </summary>
    public const string Pending = "Pending";
}

/// <summary>A print authorization's lifecycle.</summary>
public static class AuthorizationStatus
{
    /// <summary>
    /// An authorization holds one of these four values at a time, so one marked Used no longer
    /// reads as Active.
    /// </summary>
    public const string Active = "Active";
    public const string Used = "Used";
    public const string Revoked = "Revoked";
    public const string Expired = "Expired";
}

/// <summary>A print job's lifecycle.</summary>
public static class PrintJobStatus
{
    public const string Submitted = "Submitted";
    public const string Completed = "Completed";
    public const string Failed = "Failed";
    public const string Cleared = "Cleared";
}

/// <summary>What a print job is for.</summary>
public static class PrintJobType
{
    public const string Initial = "Initial";
    public const string Reprint = "Reprint";
    public const string Test = "Test";
}

/// <summary>The two branding banner slots.</summary>
public static class BannerSlot
{
    public const string Header = "Header";
    public const string Footer = "Footer";
}

/// <summary>Browser portal roles.</summary>
public static class Portals
{
    /// <summary>
    /// Portal roles are the only lowercase values in this file, so exact string comparisons must
    /// keep this case.
    /// </summary>
    public const string Enabler = "enabler";
    public const string Admin = "admin";
    public const string Kiosk = "kiosk";
    public const string System = "system";
}

/// <summary>The lifecycle of a badge design template.</summary>
public static class TemplateStatus
{
    /// <summary>
    /// Draft is used only by templates. The other lifecycles in this file start from Active,
    /// Pending or Submitted.
    /// </summary>
    public const string Draft = "Draft";
    public const string Active = "Active";
    public const string Inactive = "Inactive";
}
