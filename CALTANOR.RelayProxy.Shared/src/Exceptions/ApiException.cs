/*
 * Carries an HTTP status and a user-facing message, which also becomes the exception Message, plus
 * optional technical detail and validation errors. Only ValidationErrors can be changed after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace CALTANOR.RelayProxy.Shared.Exceptions;

public class ApiException : Exception
{
	public ApiException(string userMessage, HttpStatusCode statusCode, string? technicalMessage = null, List<string>? validationErrors = null) : base(userMessage)
	{
		UserMessage = userMessage;
		TechnicalMessage = technicalMessage;
		StatusCode = statusCode;
		ValidationErrors = validationErrors;
	}

	public string UserMessage { get; }
	public string? TechnicalMessage { get; }
	public HttpStatusCode StatusCode { get; }
	public List<string>? ValidationErrors { get; set; }
}
