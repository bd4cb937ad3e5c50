/*
 * Wraps a list of validation errors under the fixed message "Invalid data provided", storing the
 * list reference as given.
 */
using System;
using System.Collections.Generic;
namespace CALTANOR.RelayProxy.Shared.Exceptions;

public class DataValidationException : Exception
{
	public DataValidationException(List<string> validationErrors) : base("Invalid data provided")
	{
		ValidationErrors = validationErrors;
	}

	public List<string> ValidationErrors { get; set; }
}
