using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Agent.Options;

/// <summary>
/// IconPath is stored as an absolute path, resolved against the install folder when set.
/// </summary>
public class WebInterfaceShortcutOptions
{
    private string? fullIconPath;
    [Required]
    public string DisplayName { get; set; } = null!;
    [Required]
    public string IconPath { get {return fullIconPath!;} set { fullIconPath = Path.GetFullPath(value, AppContext.BaseDirectory); } }
}
