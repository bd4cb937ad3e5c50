using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace CALTANOR.RelayProxy.Connector.Middleware;

/// <summary>
/// <para>
/// Removes the first route segment (example: '/clusterId/') from <see cref="HttpRequest.Path"/> and prepends it to <see cref="HttpRequest.PathBase"/>.
/// Since we don't use UsePathBase the unmodified URI will be logged as a <seealso cref="HttpRequest.Path"/>.
/// </para>
/// </summary>
internal class BasePathMiddleware(RequestDelegate next)
{
    /// <summary>
    /// Moves the first segment of Path onto PathBase so that later handlers see the remaining path.
    /// </summary>
    public async Task InvokeAsync(HttpContext context)
    {
        if (!context.Request.Path.HasValue)
        {
            await next(context);
            return;
        }

        // Example path: '/clusterId/a/b/c'
        // find idx of second '/'
        var path = context.Request.Path.Value.AsSpan();
        var slash = path.IndexOf('/');

        // IndexOf works on the whole path, so an empty path also ends up here.
        if (slash < 0)
        {
            // this should already have been validated
            await next(context);
            return;
        }

        // nextSlash is measured from just after the leading slash, so it equals the length of the
        // first segment. For '/clusterId/a' it is 9.
        var nextSlash = path[(slash + 1)..].IndexOf('/');
        
        // With no second slash the segment runs to the end of the path. For '/clusterId' this
        // gives 10 - 1 = 9.
        if (nextSlash < 0)
        {
            // example: '/clusterId' with no trailing slash
            nextSlash = path.Length - 1;
        }

        // Example value after this line: 'clusterId'
        var firstSegment = path.Slice(1, nextSlash);

        // A path of '/' or one starting '//' has an empty first segment and is passed on
        // unchanged.
        if (firstSegment.IsEmpty)
        {
            await next(context);
            return;
        }

        // Example PathBase value after this line: '/clusterId'
        if (context.Request.PathBase.Value?.EndsWith('/') == true)
        {
            // Avoid double '/' in PathBase, can happen when deployed in a subpath:
            context.Request.PathBase = string.Concat(context.Request.PathBase.Value.AsSpan(), firstSegment);
        }
        else
        {
            // The slice includes the leading slash. For '/clusterId/a/b' it takes '/clusterId' and
            // leaves '/a/b' as Path.
            context.Request.PathBase = string.Concat(context.Request.PathBase.Value.AsSpan(), path[..(nextSlash + 1)]);
        }

        // Example path value after this line: '/a/b/c'
        context.Request.Path = path[(nextSlash + 1)..].ToString();

        await next(context);
    }
}
