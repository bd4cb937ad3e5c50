namespace CALTANOR.RelayProxy.Shared;

using Microsoft.AspNetCore.HttpLogging;

/// <summary>
/// Provides extension methods for configuring HTTP logging header whitelists.
/// These methods allow clearing default header logging and explicitly specifying
/// which request and response headers should be included in logs, reducing noise
/// and preventing sensitive data leakage.
/// </summary>
public static class HttpHeaderWhiteList
{
    /// <summary>
    /// Configures the HTTP logging options to only capture a predefined whitelist of request headers.
    /// This method clears any default request headers logged and replaces them with
    /// a curated set of common headers that are safe to log and useful for debugging.
    /// Headers like sensitive authentication tokens are excluded to protect credentials.
    /// 
    /// This function is intended to be used in YARP Reverse Proxy and simular HttpLogger classes.
    /// </summary>
    /// <param name="logging">The <see cref="HttpLoggingOptions"/> instance to configure with the request header whitelist.</param>
    /// <returns>The same <see cref="HttpLoggingOptions"/> instance with request header whitelist configured, allowing for method chaining.</returns>
    public static HttpLoggingOptions ConfigureRequestHeaderWhitelist(this HttpLoggingOptions logging)
    {
        // Clear all default request headers to start with a clean slate
        logging.RequestHeaders.Clear();

        // Add specific request headers to the logging whitelist
        // These headers are safe to log and useful for debugging request flow
        logging.RequestHeaders.Add("Accept");
        // Entries are matched case-insensitively, and adding a name that is already present leaves
        // the set unchanged, so casing and order here have no effect. Because the set was cleared
        // above, any header a caller added before this call is lost, so extra headers must be
        // added after it.
        logging.RequestHeaders.Add("Accept-Charset");
        logging.RequestHeaders.Add("Accept-Encoding");
        logging.RequestHeaders.Add("Accept-Language");
        logging.RequestHeaders.Add("Access-Control-Request-Method");
        logging.RequestHeaders.Add("Access-Control-Request-Headers");
        logging.RequestHeaders.Add("Cache-Control");
        logging.RequestHeaders.Add("Connection");
        logging.RequestHeaders.Add("Content-Encoding");
        logging.RequestHeaders.Add("Content-Length");
        logging.RequestHeaders.Add("Content-Type");
        // Correlation-ID, X-Request-ID and X-Correlation-ID are kept so a proxied request can be
        // matched with the logs of the client and the destination.
        logging.RequestHeaders.Add("Correlation-ID");
        logging.RequestHeaders.Add("Date");
        logging.RequestHeaders.Add("DNT");
        logging.RequestHeaders.Add("Expect");
        logging.RequestHeaders.Add("Forwarded");
        logging.RequestHeaders.Add("Host");
        logging.RequestHeaders.Add("HTTP2-Settings");
        logging.RequestHeaders.Add("If-Match");
        logging.RequestHeaders.Add("If-Modified-Since");
        logging.RequestHeaders.Add("If-None-Match");
        logging.RequestHeaders.Add("If-Range");
        logging.RequestHeaders.Add("If-Unmodified-Since");
        logging.RequestHeaders.Add("Max-Forwards");
        logging.RequestHeaders.Add("Origin");
        logging.RequestHeaders.Add("Pragma");
        logging.RequestHeaders.Add("Prefer");
        logging.RequestHeaders.Add("TE");
        logging.RequestHeaders.Add("User-Agent");
        logging.RequestHeaders.Add("Upgrade");
        logging.RequestHeaders.Add("Upgrade-Insecure-Requests");
        logging.RequestHeaders.Add("Via");
        logging.RequestHeaders.Add("Warning");
        logging.RequestHeaders.Add("X-Requested-With");
        // The X-Forwarded-* values are logged as they arrive, so they reflect whatever the client
        // or earlier proxies put there.
        logging.RequestHeaders.Add("X-Forwarded-For");
        logging.RequestHeaders.Add("X-Forwarded-Host");
        logging.RequestHeaders.Add("X-Forwarded-Proto");
        logging.RequestHeaders.Add("X-Request-ID");
        // A header missing from this set is still logged by name, but its value is replaced with a
        // redaction marker, so Authorization or Cookie values do not reach the log.
        logging.RequestHeaders.Add("X-Correlation-ID");

        // Return the configured instance to support method chaining
        return logging;
    }

    /// <summary>
    /// Configures the HTTP logging options to only capture a predefined whitelist of response headers.
    /// This method clears any default response headers logged and replaces them with
    /// a curated set of common headers that are safe to log and useful for monitoring.
    /// Headers like sensitive cookies and tokens are excluded to protect credentials.
    /// 
    /// This function is intended to be used in YARP Reverse Proxy and simular HttpLogger classes.
    /// </summary>
    /// <param name="logging">The <see cref="HttpLoggingOptions"/> instance to configure with the response header whitelist.</param>
    /// <returns>The same <see cref="HttpLoggingOptions"/> instance with response header whitelist configured, allowing for method chaining.</returns>
    public static HttpLoggingOptions ConfigureResponseHeaderWhitelist(this HttpLoggingOptions logging)
    {
        // Clear all default response headers to start with a clean slate
        logging.ResponseHeaders.Clear();

        // Add specific response headers to the logging whitelist
        // These headers are safe to log and useful for debugging and monitoring response flow
        logging.ResponseHeaders.Add("Accept-CH");
        // This set is separate from RequestHeaders, which is why Cache-Control, Connection and
        // similar names appear in both lists, and clearing one leaves the other untouched. The
        // same ordering rule applies, so extra response headers must be added after this call.
        logging.ResponseHeaders.Add("Access-Control-Allow-Origin");
        logging.ResponseHeaders.Add("Access-Control-Allow-Credentials");
        logging.ResponseHeaders.Add("Access-Control-Expose-Headers");
        logging.ResponseHeaders.Add("Access-Control-Max-Age");
        logging.ResponseHeaders.Add("Access-Control-Allow-Methods");
        logging.ResponseHeaders.Add("Access-Control-Allow-Headers");
        logging.ResponseHeaders.Add("Accept-Patch");
        logging.ResponseHeaders.Add("Accept-Ranges");
        logging.ResponseHeaders.Add("Age");
        logging.ResponseHeaders.Add("Allow");
        logging.ResponseHeaders.Add("Alt-Svc");
        logging.ResponseHeaders.Add("Cache-Control");
        logging.ResponseHeaders.Add("Connection");
        logging.ResponseHeaders.Add("Content-Encoding");
        logging.ResponseHeaders.Add("Content-Language");
        logging.ResponseHeaders.Add("Content-Length");
        logging.ResponseHeaders.Add("Content-Range");
        logging.ResponseHeaders.Add("Content-Type");
        logging.ResponseHeaders.Add("Content-Security-Policy");
        logging.ResponseHeaders.Add("Date");
        logging.ResponseHeaders.Add("ETag");
        logging.ResponseHeaders.Add("Expires");
        logging.ResponseHeaders.Add("Last-Modified");
        logging.ResponseHeaders.Add("Pragma");
        logging.ResponseHeaders.Add("Preference-Applied");
        logging.ResponseHeaders.Add("Proxy-Authenticate");
        logging.ResponseHeaders.Add("Public-Key-Pins");
        logging.ResponseHeaders.Add("Referrer-Policy");
        logging.ResponseHeaders.Add("Retry-After");
        logging.ResponseHeaders.Add("Server");
        logging.ResponseHeaders.Add("Transfer-Encoding");
        logging.ResponseHeaders.Add("Upgrade");
        logging.ResponseHeaders.Add("Vary");
        logging.ResponseHeaders.Add("Via");
        logging.ResponseHeaders.Add("Warning");
        logging.ResponseHeaders.Add("WWW-Authenticate");
        logging.ResponseHeaders.Add("X-Frame-Options");
        logging.ResponseHeaders.Add("X-Content-Security-Policy");
        logging.ResponseHeaders.Add("Status");
        logging.ResponseHeaders.Add("X-Content-Type-Options");
        logging.ResponseHeaders.Add("X-Powered-By");
        // X-Request-ID is also in the request list, so an ID echoed back by the destination can be
        // seen on both sides of one exchange.
        logging.ResponseHeaders.Add("X-Request-ID");
        logging.ResponseHeaders.Add("X-Correlation-ID");
        logging.ResponseHeaders.Add("X-UA-Compatible");
        logging.ResponseHeaders.Add("X-XSS-Protection");

        // Return the configured instance to support method chaining
        return logging;
    }
}
