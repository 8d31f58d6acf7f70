namespace CalriRel.Models;

/// <summary>Optional provider capabilities exposed by a reader.</summary>
[Flags]
public enum EmailCapabilities
{
    /// <summary>No optional capability is supported.</summary>
    None = 0,
    /// <summary>Folders/labels can be listed.</summary>
    Folders = 1 << 0,
    /// <summary>Read flags can be changed.</summary>
    Flags = 1 << 1,
    /// <summary>Messages can be moved.</summary>
    Move = 1 << 2,
    /// <summary>Individual delete operations are exposed.</summary>
    Delete = 1 << 3,
    /// <summary>Provider-side search can be used.</summary>
    ServerSideSearch = 1 << 4,
    /// <summary>Attachments can be downloaded individually.</summary>
    IndividualAttachments = 1 << 5,
    /// <summary>All current optional capabilities.</summary>
    All = Folders | Flags | Move | Delete | ServerSideSearch | IndividualAttachments
}

/// <summary>Priority values accepted by message creation.</summary>
public enum EmailPriority
{
    /// <summary>Low importance.</summary>
    Low,
    /// <summary>Normal importance.</summary>
    Normal,
    /// <summary>High importance.</summary>
    High
}
