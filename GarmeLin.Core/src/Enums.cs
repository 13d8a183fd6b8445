/*
 * Declares the core enumerations. None gives its members explicit values, so each numbers from
 * zero in declaration order, and a default value of any of these types is its first member.
 */
namespace GarmeLin.Core;

public enum AdviceLevel
{
    Required,
    Recommended,
    Optional,
    NotNeeded,
}

public enum AppMode
{
    Client,
    TrialMaster,
    Master,
}

/// <summary>
/// An unassigned BackupAnswer reads as NotAsked, because that member is zero.
/// </summary>
public enum BackupAnswer
{
    NotAsked,
    ClientHasCopy,
    NotNeeded,
    CopyRequested,
}

/// <summary>
/// None is zero, so a default CabinetRefusal is None; reordering members would renumber every later
/// one.
/// </summary>
public enum CabinetRefusal
{
    None,
    NoKey,
    Locked,
    NotPaired,
    KeyExpired,
    KeyRevoked,
    OtherMedium,
    BadMedium,
    NotConfirmed,
    Quota,
    BadTerm,
    NotOwn,
    Unknown,
    LicenseClosed,
    BadInput,
}

public enum Confidence
{
    Measured,
    Vendor,
    NotReported,
    NeedsAdmin,
    Manual,
    Estimate,
}

public enum DeviceKind
{
    Unknown,
    Laptop,
    Desktop,
    AllInOne,
    MiniPc,
}

public enum Feature
{
    Orders,
    Purchase,
    Passport,
    Sticker,
    IntakeHandover,
    ConditionPhotos,
    ReportProof,
    ChecksTable,
    Workshop,
}

public enum GateState
{
    Ok,
    Warning,
    Expired,
    NeedsUpdate,
    Revoked,
    Ended,
    WrongMedium,
}

/// <summary>
/// A default Grade is None, the zero member, not Good.
/// </summary>
public enum Grade
{
    None,
    Good,
    Warning,
    Bad,
}

public enum ImportResult
{
    Installed,
    RenewalOnly,
    Nothing,
    BadLicense,
    OtherMedium,
    BadRenewal,
}

public enum LabelSize
{
    Tape62,
    A4,
}

public enum LicenseState
{
    Valid,
    Missing,
    Damaged,
    BadSignature,
}

public enum ManualKind
{
    Test,
    Inspection,
}

public enum OrderStatus
{
    Accepted,
    Diagnosis,
    WaitingApproval,
    WaitingParts,
    InRepair,
    Ready,
    Issued,
    Refused,
}

/// <summary>
/// Stop is 0 and Fine is 3, so numeric comparisons follow this declared order.
/// </summary>
public enum PurchaseLevel
{
    Stop,
    Caution,
    Unknown,
    Fine,
}

/// <summary>How a value found on the sticker relates to what the board reports.</summary>
public enum StickerMatch
{
    Same,
    Different,
    Unknown,
}

/// <summary>
/// Low is 0 and SuperPlus is 4, rising in declaration order.
/// </summary>
public enum UsbLink
{
    Low,
    Full,
    High,
    Super,
    SuperPlus,
}

public enum VisitStage
{
    Check,
    Intake,
    Handover,
}
