/*
 * Renders an error title with a list of messages, filled either from a single message by OnGet or
 * from a list through the "Errors" handler.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Collections.Generic;
using System.Linq;

namespace CALTANOR.RelayProxy.Agent.Pages;

public class Error : PageModel
{
    public string Title { get; set; } = string.Empty;

    public string[] Errors { get; set; } = [];

    public IActionResult OnGet(string title, string message)
    {

        Title = title;
        // A null message leaves Errors empty, so only the title shows.
        if (message != null)
        {
            Errors = new []{message};
        }
        return Page();
    }

    public IActionResult OnGetErrors(string title, IEnumerable<string> errors)
    {
        Title = title;
        Errors = errors.ToArray();
        return Page();
    }
}
