/*
 * Holds the stored records that the domain rules read: an event and a participant with their
 * status, a participant's print jobs and reprint authorizations, and an attribute definition.
 * Each carries only the fields the rules use; statuses hold the strings in Status.cs.
 */
namespace CyroLin.Domain.Entities;

/// <summary>An event; Status is one of <see cref="EventStatus"/>.</summary>
public sealed class Event
{
    public string Status { get; set; } = EventStatus.Draft;
}

/// <summary>A registered participant; Status is Active or Inactive (<see cref="RecordStatus"/>).</summary>
public sealed class Participant
{
    public string Status { get; set; } = RecordStatus.Active;
}

/// <summary>One badge print attempt; JobType is a <see cref="PrintJobType"/>, Status a <see cref="PrintJobStatus"/>.</summary>
public sealed class PrintJob
{
    public long Id { get; set; }
    public string JobType { get; set; } = PrintJobType.Initial;
    public string Status { get; set; } = PrintJobStatus.Submitted;
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// An admin's permission to print again: Allowed uses, Used of them taken, open until ExpiresAt
/// (never when null). Status is an <see cref="AuthorizationStatus"/>.
/// </summary>
public sealed class ReprintAuthorization
{
    public string Status { get; set; } = AuthorizationStatus.Active;
    public int Used { get; set; }
    public int Allowed { get; set; } = 1;
    public DateTime? ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// An attribute of a participant object: its label, whether a value is required, its
/// <see cref="AttributeTypes"/> id, maximum length and constraints as JSON
/// (<see cref="Rules.AttributeValidation"/>).
/// </summary>
public sealed class AttributeDef
{
    public string Label { get; set; } = "";
    public bool IsRequired { get; set; }
    public string DataType { get; set; } = AttributeTypes.String;
    public int MaxLength { get; set; } = 150;
    public string? ValidationJson { get; set; }
}
