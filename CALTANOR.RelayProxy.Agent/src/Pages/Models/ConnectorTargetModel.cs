/*
 * Form model for a connector target: a name of 2 to 50 letters, digits or hyphens, a URL without
 * whitespace, and a target type.
 */
using System.ComponentModel.DataAnnotations;
using CALTANOR.RelayProxy.Shared;

namespace CALTANOR.RelayProxy.Agent.Pages.Models;

public class ConnectorTargetModel
{
    [Required]
    [Length(2, 50)]
    //only accept alphanumeric characters and hyphens in target name
    [RegularExpression("^[a-zA-Z0-9\\-]+$", ErrorMessage = "Name can only contain alphanumeric characters and hyphens.")]
    public string Name { get; set; } = string.Empty;

    [Required]
    [Url]
    [RegularExpression(@"^[^\s\t]+$", ErrorMessage = "URL darf keine Leerzeichen oder Tabulatorzeichen enthalten.")]
    public string Url { get; set; } = string.Empty;

    public ConnectorTargetType Type { get; set; }

}
